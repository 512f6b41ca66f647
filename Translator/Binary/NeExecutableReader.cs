/*
 * Parses a 16-bit NE executable image. It checks the DOS MZ stub, finds the NE header through the
 * dword at offset 60 and reads its 64 bytes into NeMetadata. Read then checks the table starts
 * against each other and against the file. It walks the segments, entries, resident and
 * nonresident names, imported names, module references and resources in that order, checking name
 * ordinals against entries and module references against imported names. Range and the other
 * checks report failures as InvalidDataException carrying the file offset.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Translator.Binary;

/// <summary>
/// Stateless front end; all parsing state lives in a Parser built per call.
/// </summary>
public sealed class NeExecutableReader
{
    /// <summary>
    /// Throws InvalidDataException for a missing signature or truncated header; the header is
    /// never parsed beyond its 64 bytes.
    /// </summary>
    public NeMetadata ReadHeader(ReadOnlySpan<byte> image) => new Parser(image.ToArray()).ReadHeader();

    /// <summary>
    /// Each call copies the span into a new Parser, so calls share nothing and the caller may reuse
    /// its buffer afterwards.
    /// </summary>
    public NeExecutable Read(ReadOnlySpan<byte> image) => new Parser(image.ToArray()).Read();

    /// <summary>
    /// Accepts the image only if the 64-byte DOS header, the MZ word, the NE header and the DOS
    /// relocation list all fit.
    /// </summary>
    private static int HeaderOffset(ReadOnlySpan<byte> image)
    {
        Range(image.Length, 0, 64, "DOS header");
        if (U16(image, 0) != 0x5A4D) throw Error(0, "Missing DOS MZ signature");
        var ne = BinaryPrimitives.ReadUInt32LittleEndian(image[60..]);
        Range(image.Length, ne, 64, "NE header");
        // The NE header may not start inside the 64-byte DOS header.
        if (ne < 64 || U16(image, (int)ne) != 0x454E) throw Error(ne, "Missing NE signature");
        // The header size is counted in 16-byte units, so a word of 4 gives exactly 64 bytes.
        var headerBytes = U16(image, 8) * 16;
        if (headerBytes < 64 || headerBytes > ne) throw Error(8, "Invalid DOS header size");
        // The DOS relocation list, made of 4-byte items counted at offset 6 and starting at offset
        // 24, must fit within the header: 3 items at 0x40 need 0x4C bytes.
        Range(headerBytes, U16(image, 24), (long)U16(image, 6) * 4, "DOS relocations");
        return (int)ne;
    }

    private static ushort U16(ReadOnlySpan<byte> bytes, int offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]);

    private static InvalidDataException Error(long offset, string message) =>
        new($"NE format at file 0x{offset:X}: {message}.");

    /// <summary>
    /// Compares length with limit minus offset rather than adding them, so large values cannot
    /// overflow: with limit 100, offset 98 and length 4, 4 &gt; 2 throws.
    /// </summary>
    private static void Range(int limit, long offset, long length, string table)
    {
        if (offset < 0 || length < 0 || offset > limit || length > limit - offset)
            throw Error(offset, $"Truncated or out-of-bounds {table} (length {length})");
    }

    private sealed class Parser(byte[] bytes)
    {
        /// <summary>
        /// Only ReadHeader, which Read calls first, sets _ne and _h; every other member assumes it has run.
        /// </summary>
        private byte[] _image = bytes;
        /// <summary>
        /// Empty until Read's segment loop runs, so End calls made earlier see no segment
        /// boundaries.
        /// </summary>
        private readonly List<NeSegment> _segments = [];
        private int _ne;
        private NeMetadata _h = null!;

        /// <summary>
        /// Bounds-checked word read against the whole image, not against any single table.
        /// </summary>
        private ushort W(int p)
        {
            Range(_image.Length, p, 2, "word");
            return U16(_image, p);
        }

        private uint D(int p)
        {
            Range(_image.Length, p, 4, "dword");
            return BinaryPrimitives.ReadUInt32LittleEndian(_image.AsSpan(p));
        }

        /// <summary>
        /// NE table offsets count from the NE header start, for example 0x40 at header 0x80 gives
        /// file offset 0xC0.
        /// </summary>
        private int Relative(ushort offset) => _ne + offset;

        /// <summary>
        /// Finds the nearest boundary after start: any nonzero table start, the nonresident table
        /// if it lies in the image, any segment holding file data, or the image end. Tables without
        /// a stored length, such as the resident and imported names, end there.
        /// </summary>
        private int End(int start) => new[] { _h.SegmentTableOffset, _h.ResourceTableOffset,
            _h.ResidentNameTableOffset, _h.ModuleReferenceTableOffset, _h.ImportedNameTableOffset,
            _h.EntryTableOffset }.Where(x => x != 0).Select(Relative)
            .Concat([_image.Length, _h.NonResidentNameTableOffset > 0 &&
            _h.NonResidentNameTableOffset <= _image.Length ? (int)_h.NonResidentNameTableOffset : _image.Length])
            .Concat(_segments.Where(s => s.FileLength > 0).Select(s => s.FileOffset))
            .Where(x => x > start).DefaultIfEmpty(_image.Length).Min();

        /// <summary>
        /// A length of 0 only checks that the start lies past the NE header and within the image.
        /// </summary>
        private void Table(int start, long length, string name)
        {
            if (start < _ne + 64) throw Error(start, name + " overlaps NE header");
            Range(End(start), start, length, name);
        }

        /// <summary>
        /// Reads a length-prefixed Latin-1 string and moves p past it; both the length byte and the
        /// body must lie before end.
        /// </summary>
        private string Text(ref int p, int end)
        {
            Range(end, p, 1, "name length");
            var n = _image[p++];
            Range(end, p, n, "name bytes");
            var s = Encoding.Latin1.GetString(_image, p, n);
            p += n;
            return s;
        }

        /// <summary>
        /// Turns a shifted unit count into a byte offset, for example raw 0x10 with shift 9 gives
        /// 0x2000; results over int.MaxValue throw.
        /// </summary>
        private int Shift(ushort raw, int shift, int source)
        {
            if (shift > 31 || (long)raw << shift > int.MaxValue) throw Error(source, "Invalid alignment or shifted offset");
            return (int)((uint)raw << shift);
        }

        /// <summary>
        /// The NE header is already known to be 64 bytes long, so the direct byte reads at +54 and
        /// +55 stay in range. Arguments follow NeMetadata's parameter order, not file order: +22
        /// comes before +20.
        /// </summary>
        public NeMetadata ReadHeader()
        {
            _ne = HeaderOffset(_image);
            return _h = new NeMetadata(_ne, W(_ne + 2), D(_ne + 8), W(_ne + 12), W(_ne + 14), W(_ne + 16), W(_ne + 18),
                W(_ne + 22), W(_ne + 20), W(_ne + 26), W(_ne + 24), W(_ne + 28), W(_ne + 30), W(_ne + 4),
                W(_ne + 6), W(_ne + 34), W(_ne + 36), W(_ne + 38), W(_ne + 40), W(_ne + 42), D(_ne + 44),
                W(_ne + 32), W(_ne + 48), W(_ne + 50), W(_ne + 52), _image[_ne + 54], _image[_ne + 55], W(_ne + 56),
                W(_ne + 58), W(_ne + 60), W(_ne + 62));
        }

        public NeExecutable Read()
        {
            ReadHeader();
            // Only target OS values 2 and 4 pass.
            if (_h.TargetOs is not 2 and not 4) throw Error(_ne + 54, $"Unsupported NE target OS {_h.TargetOs}; Windows resource layout required");
            if (_h.AlignmentShift > 31) throw Error(_ne + 50, "Invalid segment alignment");
            // Checked before the segment table is read, so End bounds these starts only by other
            // tables and the image size.
            foreach (var offset in new[] { _h.SegmentTableOffset, _h.ResourceTableOffset, _h.ResidentNameTableOffset,
                _h.ModuleReferenceTableOffset, _h.ImportedNameTableOffset, _h.EntryTableOffset }.Where(x => x != 0))
                Table(Relative(offset), 0, "table offset");
            var starts = new[] { _h.SegmentTableOffset, _h.ResourceTableOffset, _h.ResidentNameTableOffset,
                _h.ModuleReferenceTableOffset, _h.ImportedNameTableOffset, _h.EntryTableOffset };
            // Resource and resident name tables may share a start; Resources treats that case as
            // empty. An empty segment or module reference table may share the next table's start.
            var empty = new[] { _h.SegmentCount == 0, false, false, _h.ModuleReferenceCount == 0, false, false };
            // Rejects any two equal nonzero starts, except when one of the tables is declared
            // empty, or for the resource and resident name pair at indices 1 and 2.
            for (var a = 0; a < starts.Length; a++) for (var b = a + 1; b < starts.Length; b++)
                    if (starts[a] != 0 && starts[a] == starts[b] && !empty[a] && !empty[b] && (a != 1 || b != 2))
                        throw Error(Relative(starts[a]), "Overlapping table starts");
            var segmentOffset = Relative(_h.SegmentTableOffset);
            if (_h.SegmentCount > 0) Table(segmentOffset, _h.SegmentCount * 8L, "segment table");
            for (var i = 0; i < _h.SegmentCount; i++)
            {
                var r = segmentOffset + i * 8;
                var raw = W(r);
                var dataLength = W(r + 2);
                var flags = W(r + 4);
                var minimumAllocation = W(r + 6);
                // An alignment shift of 0 is treated as 9, so raw sector 3 maps to file offset
                // 0x600.
                var alignmentShift = _h.AlignmentShift == 0 ? 9 : _h.AlignmentShift;
                var offset = Shift(raw, alignmentShift, r);
                // Sector 0 means the segment has no file data; otherwise a stored length of 0
                // means 65536 bytes.
                var backed = raw != 0 ? dataLength != 0 ? dataLength : 65536 : 0;
                Range(_image.Length, offset, backed, $"segment {i + 1}");
                // A minimum allocation of 0 also means 65536; the memory length is the larger of
                // the file and requested sizes.
                var requested = minimumAllocation != 0 ? minimumAllocation : 65536;
                _segments.Add(new NeSegment(i + 1, r, raw, dataLength, flags, minimumAllocation, offset,
                    backed, requested, Math.Max(backed, requested), alignmentShift));
                // With this flag, a word count follows the segment data, then that many 8-byte
                // relocation records.
                if ((flags & 0x0100) != 0)
                {
                    if (backed == 0) throw Error(r, "Unbacked segment declares relocations");
                    var rel = offset + backed;
                    Range(_image.Length, rel, 2, "relocation count");
                    Range(_image.Length, rel + 2, W(rel) * 8L, "relocation records");
                }
            }
            // Segment numbers are 1-based; 0 passes here and means none.
            foreach (var segmentNumber in new[] { _h.InitialCs, _h.InitialSs, _h.AutoDataSegment })
                if (segmentNumber > _segments.Count)
                    throw Error(_ne, $"Invalid header segment index {segmentNumber}");
            // The start segment must not be a data segment, and IP must fall below its memory
            // length.
            if (_h.InitialCs != 0 && (_segments[_h.InitialCs - 1].IsData ||
                _h.InitialIp >= _segments[_h.InitialCs - 1].MemoryLength)) throw Error(_ne + 20, "Invalid initial CS:IP");
            // Entries are read first so that name ordinals can be checked against them.
            var entries = Entries();
            var resident = Names(_h.ResidentNameTableOffset == 0 ? 0 : Relative(_h.ResidentNameTableOffset), null);
            // The nonresident table uses an absolute file offset and a stored length, unlike the
            // resident table.
            Range(_image.Length, _h.NonResidentNameTableOffset, _h.NonResidentNameTableLength, "nonresident names");
            var nonResident = Names(_h.NonResidentNameTableLength == 0 ? 0 : (int)_h.NonResidentNameTableOffset,
                _h.NonResidentNameTableLength);
            // Unused entries are not exports; ordinal 0 in a name table is exempt from the check.
            var exported = entries.Where(e => e.Kind != "Unused").Select(e => e.Ordinal).ToHashSet();
            foreach (var name in resident.Concat(nonResident))
                if (name.Ordinal != 0 && !exported.Contains(name.Ordinal))
                    throw Error(name.SourceFileOffset, $"Name references invalid entry ordinal {name.Ordinal}");
            var imports = new List<NeImportedName>();
            // Every byte up to the next boundary is parsed as a run of names; TableOffset keeps
            // each name's offset from the table start for module references.
            var importBase = Relative(_h.ImportedNameTableOffset);
            if (_h.ImportedNameTableOffset != 0)
            {
                var p = importBase;
                var end = End(importBase);
                while (p < end)
                {
                    var offset = p;
                    var name = Text(ref p, end);
                    imports.Add(new(offset, offset - importBase, name));
                }
            }
            // Keys are unique because p only moves forward.
            var importsByOffset = imports.ToDictionary(n => n.TableOffset);
            var modules = new List<NeModuleReference>();
            if (_h.ModuleReferenceCount > 0)
            {
                var m = Relative(_h.ModuleReferenceTableOffset);
                Table(m, _h.ModuleReferenceCount * 2L, "module references");
                for (var i = 0; i < _h.ModuleReferenceCount; i++)
                {
                    var nameOffset = W(m + i * 2);
                    // A module reference must point exactly at the start of a nonempty imported
                    // name.
                    importsByOffset.TryGetValue(nameOffset, out var name);
                    if (name is null || name.Name.Length == 0)
                        throw Error(m + i * 2, "Invalid imported module name offset");
                    modules.Add(new(i + 1, m + i * 2, nameOffset, name.Name));
                }
            }
            // The hash is the lowercase hex SHA-256 of the whole image; the DOS header record
            // takes words 2 to 26 and bytes 28 to 59 as hex.
            var result = new NeExecutable(_image.Length, Convert.ToHexString(SHA256.HashData(_image)).ToLowerInvariant(),
                new NeDosHeader(0, W(2), W(4), W(6), W(8), W(10), W(12), W(14), W(16), W(18), W(20), W(22), W(24),
                    W(26), Convert.ToHexString(_image.AsSpan(28, 32)), (uint)_ne), _h, _segments, entries, resident,
                nonResident, imports, modules, Resources());
            // Relocations are filled in last, from the complete record.
            return result with { Relocations = NeRelocationReader.Read(_image, result) };
        }

        /// <summary>
        /// Each item is a length-prefixed name followed by an ordinal word; a zero-length name ends
        /// the table, and reaching end first throws. A null length means the table ends at the next
        /// boundary.
        /// </summary>
        private List<NeName> Names(int start, int? length)
        {
            var result = new List<NeName>();
            if (start == 0) return result;
            var p = start;
            var end = length is null ? End(start) : start + length.Value;
            Table(start, end - start, "name table");
            // Text has already moved p past the name, so the step of 2 skips the ordinal.
            for (; p < end; p += 2)
            {
                var nameOffset = p;
                var name = Text(ref p, end);
                if (name.Length == 0) return result;
                Range(end, p, 2, "name ordinal");
                result.Add(new(nameOffset, name, W(p)));
            }
            throw Error(p, "Unterminated name table");
        }

        /// <summary>
        /// Bundles hold a count byte and a type byte; ordinals run from 1 across all bundles. Type
        /// 0 adds unused ordinals with no record bytes, 255 reads 6-byte movable records, and every
        /// other type reads 3-byte records. For example, bundles (2, 0) then (1, 1) give unused
        /// ordinals 1 and 2 and ordinal 3 fixed in segment 1.
        /// </summary>
        private List<NeEntry> Entries()
        {
            var result = new List<NeEntry>();
            if (_h.EntryTableLength == 0) return result;
            var table = Relative(_h.EntryTableOffset);
            var end = table + _h.EntryTableLength;
            Table(table, _h.EntryTableLength, "entry table");
            var p = table;
            while (p < end)
            {
                var count = _image[p++];
                if (count == 0) return result;
                Range(end, p, 1, "entry bundle");
                var type = _image[p++];
                for (var i = 0; i < count; i++)
                {
                    // Ordinals are stored as words, so at most 65535 entries are allowed.
                    if (result.Count == ushort.MaxValue) throw Error(p, "Entry ordinal overflow");
                    var source = p;
                    var ordinal = result.Count + 1;
                    if (type == 0) { result.Add(new(ordinal, source, "Unused", 0, null, null, null)); continue; }
                    Range(end, p, type == 255 ? 6 : 3, "entry record");
                    var flags = _image[p++];
                    ushort? movableSignature = null;
                    var segment = type;
                    if (type == 255)
                    {
                        movableSignature = W(p); p += 2;
                        segment = _image[p++];
                        if (movableSignature != 0x3FCD) throw Error(source, "Invalid movable entry signature");
                    }
                    var offset = W(p); p += 2;
                    // Constant entries carry a value, not a segment offset, so they skip the
                    // segment check.
                    if (type != 254 && (segment == 0 || segment > _segments.Count || offset >=
                        _segments[segment - 1].MemoryLength)) throw Error(source, "Invalid entry segment or offset");
                    result.Add(new(ordinal, source, type == 255 ? "Movable" : type == 254 ? "Constant" : "Fixed",
                        flags, type == 254 ? null : segment, offset, movableSignature));
                }
            }
            throw Error(p, "Unterminated entry table");
        }

        /// <summary>
        /// The table holds an alignment shift word and then type blocks; each block is a type word
        /// (0 ends the table), a count, a reserved dword and that many 12-byte records. A table
        /// sharing its start with the resident names yields no resources.
        /// </summary>
        private List<NeResource> Resources()
        {
            var result = new List<NeResource>();
            if (_h.ResourceTableOffset == 0 || _h.ResourceTableOffset == _h.ResidentNameTableOffset) return result;
            var start = Relative(_h.ResourceTableOffset); var p = start; var end = End(start);
            // With the high bit set an id is a number; otherwise it is an offset from the table
            // start to a length-prefixed name, which must be nonzero.
            NeResourceIdentity Identity(ushort raw)
            {
                if ((raw & 0x8000) != 0) return new(raw, raw & 0x7FFF, null);
                var offset = start + raw;
                if (raw == 0) throw Error(offset, "Invalid resource name offset");
                return new(raw, null, Text(ref offset, end));
            }
            Table(start, 2, "resource alignment"); var shift = W(p); p += 2;
            if (shift > 31) throw Error(start, "Invalid resource alignment");
            while (p < end)
            {
                Range(end, p, 2, "resource type"); var raw = W(p); p += 2;
                if (raw == 0) return result;
                Range(end, p, 6, "resource type header");
                // The block's reserved dword is copied onto each of its resources.
                var count = W(p); var reserved = D(p + 2); p += 6;
                Range(end, p, count * 12L, "resource records");
                var type = Identity(raw);
                for (var i = 0; i < count; i++)
                {
                    var rawOffset = W(p); var rawLength = W(p + 2);
                    // Offset and length share the table's shift, for example raw offset 0x20 with
                    // shift 4 gives 0x200.
                    var offset = Shift(rawOffset, shift, p); var length = Shift(rawLength, shift, p + 2);
                    Range(_image.Length, offset, length, "resource payload");
                    result.Add(new(p, type, Identity(W(p + 6)), rawOffset, rawLength, shift, offset, length,
                        W(p + 4), W(p + 8), W(p + 10), reserved));
                    p += 12;
                }
            }
            throw Error(p, "Unterminated resource table");
        }
    }
}
