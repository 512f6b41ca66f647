using System.Buffers.Binary;
using System.Text;
using Iced.Intel;

namespace ChipShift64.Tests;

/// <summary>
/// Builds a small Win16 NE image in memory: DOS stub, NE header, segment table, resource table,
/// resident names, module references, imported names, entry table, nonresident names, segment data
/// with relocation records, then resource data. Segments and resources are aligned to 16 bytes.
/// Segment and entry numbers are 1-based, as in the file.
/// </summary>
internal sealed class NeImageBuilder
{
    public const ushort RtBitmap = 2, RtMenu = 4, RtDialog = 5, RtString = 6;
    private const int Shift = 4;

    private sealed record Segment(byte[] Bytes, ushort Flags, ushort MinimumAllocation, List<Fixup> Fixups);
    private sealed record Fixup(byte Type, byte Flags, ushort[] Sites, string? Module, string? Name, ushort Target1, ushort Target2);
    private sealed record Entry(int Segment, ushort Offset, bool Movable, byte Flags);

    private readonly List<Segment> _segments = [];
    private readonly List<Entry> _entries = [];
    private readonly List<(string Name, ushort Ordinal)> _resident = [], _nonResident = [];
    private readonly List<string> _modules = [];
    private readonly List<(object Type, object Id, byte[] Data)> _resources = [];

    public string ModuleName { get; set; } = "TEST";
    public string Description { get; set; } = "Test image";
    public ushort Flags { get; set; } = 0x0302;
    public ushort AutoDataSegment { get; set; }
    public ushort StartSegment { get; set; }
    public ushort StartOffset { get; set; }
    public ushort HeapSize { get; set; } = 0x400;
    public ushort StackSize { get; set; } = 0x1000;
    public byte TargetOs { get; set; } = 2;

    /// <summary>Assembles 16-bit code placed at offset 0 of its segment.</summary>
    public static byte[] Assemble(Action<Assembler> emit)
    {
        var assembler = new Assembler(16);
        emit(assembler);
        var stream = new MemoryStream();
        assembler.Assemble(new StreamCodeWriter(stream), 0);
        return stream.ToArray();
    }

    /// <summary>Adds a code segment; returns its number. A minimum allocation of 0 takes the data length.</summary>
    public int Code(byte[] bytes, ushort minimumAllocation = 0) => Add(bytes, 0x0010, minimumAllocation);

    /// <summary>Adds a data segment; returns its number.</summary>
    public int Data(byte[] bytes, ushort minimumAllocation = 0) => Add(bytes, 0x0011, minimumAllocation);

    private int Add(byte[] bytes, ushort flags, ushort minimumAllocation)
    {
        _segments.Add(new(bytes.ToArray(), flags, minimumAllocation != 0 ? minimumAllocation : (ushort)bytes.Length, []));
        return _segments.Count;
    }

    /// <summary>Adds an exported entry (flags 1) and optional names for it; returns its ordinal.</summary>
    public int Export(int segment, ushort offset, string? residentName = null, string? nonResidentName = null, bool movable = false)
    {
        _entries.Add(new(segment, offset, movable, 1));
        if (residentName is not null) _resident.Add((residentName, (ushort)_entries.Count));
        if (nonResidentName is not null) _nonResident.Add((nonResidentName, (ushort)_entries.Count));
        return _entries.Count;
    }

    /// <summary>
    /// Relocations of segment <paramref name="segment"/> at the given sites. Address types: 0 low
    /// byte, 2 selector, 3 far pointer, 5 offset. Several sites form one chain; additive gives one
    /// record per site and leaves the site bytes as they are.
    /// </summary>
    public NeImageBuilder ImportOrdinal(int segment, ushort[] sites, string module, ushort ordinal, byte type = 3, bool additive = false) =>
        Relocate(segment, new(type, 1, sites, module, null, 0, ordinal), additive);

    public NeImageBuilder ImportName(int segment, ushort[] sites, string module, string name, byte type = 3, bool additive = false) =>
        Relocate(segment, new(type, 2, sites, module, name, 0, 0), additive);

    public NeImageBuilder Internal(int segment, ushort[] sites, int targetSegment, ushort targetOffset, byte type = 3, bool additive = false) =>
        Relocate(segment, new(type, 0, sites, null, null, (ushort)targetSegment, targetOffset), additive);

    /// <summary>An internal reference to a movable entry, by its ordinal.</summary>
    public NeImageBuilder InternalEntry(int segment, ushort[] sites, ushort ordinal, byte type = 3) =>
        Relocate(segment, new(type, 0, sites, null, null, 0xFF, ordinal), false);

    private NeImageBuilder Relocate(int segment, Fixup fixup, bool additive)
    {
        if (fixup.Module is not null && !_modules.Contains(fixup.Module)) _modules.Add(fixup.Module);
        var fixups = _segments[segment - 1].Fixups;
        if (additive) fixups.AddRange(fixup.Sites.Select(s => fixup with { Flags = (byte)(fixup.Flags | 4), Sites = [s] }));
        else fixups.Add(fixup);
        return this;
    }

    /// <summary>Adds a resource; type and id are each an integer or a name.</summary>
    public NeImageBuilder Resource(object type, object id, byte[] data)
    {
        _resources.Add((type, id, data));
        return this;
    }

    public byte[] Build()
    {
        var file = new MemoryStream();
        var w = new BinaryWriter(file);
        // DOS header (4 paragraphs) and a stub that prints a message and exits.
        var stub = Encoding.ASCII.GetBytes("\x0E\x1F\xBA\x0E\x00\xB4\x09\xCD\x21\xB8\x01\x4C\xCD\x21This program requires Microsoft Windows.\r\n$");
        const int ne = 0x80;
        foreach (var v in new ushort[] { 0x5A4D, ne % 512, 1, 0, 4, 0, 0xFFFF, 0, 0xB8, 0, 0, 0, 0x40, 0 }) w.Write(v);
        file.Position = 60; w.Write(ne); w.Write(stub);
        file.Position = ne + 64;
        var latin1 = Encoding.GetEncoding(28591);
        void Name(string s) { w.Write((byte)s.Length); w.Write(latin1.GetBytes(s)); }
        int Here() => (int)file.Position - ne;

        var segmentTable = Here();
        file.Position += _segments.Count * 8;
        var resourceTable = Here();
        var resourceSlots = new List<long>();
        if (_resources.Count > 0)
        {
            w.Write((ushort)Shift);
            var names = new List<(long Slot, string Name)>();
            void Id(object id) { if (id is string s) { names.Add((file.Position, s)); w.Write((ushort)0); } else w.Write((ushort)(0x8000 | Convert.ToUInt16(id))); }
            foreach (var group in _resources.GroupBy(r => r.Type))
            {
                Id(group.Key); w.Write((ushort)group.Count()); w.Write(0);
                foreach (var r in group)
                {
                    resourceSlots.Add(file.Position);
                    w.Write(0); w.Write((ushort)0x0C30); Id(r.Id); w.Write(0);
                }
            }
            w.Write((ushort)0);
            foreach (var (slot, name) in names)
            {
                var at = file.Position;
                file.Position = slot; w.Write((ushort)(at - ne - resourceTable)); file.Position = at;
                Name(name);
            }
            w.Write((byte)0);
        }
        var residentTable = Here();
        foreach (var (name, ordinal) in _resident.Prepend((ModuleName, (ushort)0))) { Name(name); w.Write(ordinal); }
        w.Write((byte)0);
        var moduleTable = Here();
        file.Position += _modules.Count * 2;
        // The imported-name table opens with an empty name, so offset 0 names nothing.
        var importTable = Here();
        var importOffsets = new Dictionary<string, ushort>();
        ushort Imported(string s)
        {
            if (!importOffsets.TryGetValue(s, out var offset))
            {
                var at = file.Position; file.Seek(0, SeekOrigin.End);
                importOffsets[s] = offset = (ushort)(Here() - importTable);
                Name(s); file.Position = at;
            }
            return offset;
        }
        w.Write((byte)0);
        foreach (var module in _modules) Imported(module);
        foreach (var fixup in _segments.SelectMany(s => s.Fixups).Where(f => f.Name is not null)) Imported(fixup.Name!);
        file.Position = ne + moduleTable;
        foreach (var module in _modules) w.Write(Imported(module));
        file.Seek(0, SeekOrigin.End);
        var entryTable = Here();
        for (var i = 0; i < _entries.Count;)
        {
            var e = _entries[i];
            var count = _entries.Skip(i).TakeWhile(x => x.Movable == e.Movable && (e.Movable || x.Segment == e.Segment)).Take(255).Count();
            w.Write((byte)count); w.Write((byte)(e.Movable ? 0xFF : e.Segment));
            foreach (var x in _entries.Skip(i).Take(count))
            {
                w.Write(x.Flags);
                if (x.Movable) { w.Write((ushort)0x3FCD); w.Write((byte)x.Segment); }
                w.Write(x.Offset);
            }
            i += count;
        }
        w.Write((byte)0);
        var entryLength = Here() - entryTable;
        var nonResidentTable = (int)file.Position;
        foreach (var (name, ordinal) in _nonResident.Prepend((Description, (ushort)0))) { Name(name); w.Write(ordinal); }
        w.Write((byte)0);
        var nonResidentLength = (int)file.Position - nonResidentTable;

        void Align() { while (file.Position % (1 << Shift) != 0) w.Write((byte)0); }
        var sectors = new List<int>();
        foreach (var s in _segments)
        {
            Align();
            sectors.Add(s.Bytes.Length == 0 ? 0 : (int)file.Position >> Shift);
            var bytes = s.Bytes.ToArray();
            var records = new List<byte[]>();
            foreach (var f in s.Fixups)
            {
                // A chain links each site to the next through the word stored there; 0xFFFF ends it.
                if ((f.Flags & 4) == 0)
                    for (var i = 0; i < f.Sites.Length; i++)
                        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(f.Sites[i]), i + 1 < f.Sites.Length ? f.Sites[i + 1] : (ushort)0xFFFF);
                var record = new byte[8];
                record[0] = f.Type; record[1] = f.Flags;
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(2), f.Sites[0]);
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(4), f.Module is null ? f.Target1 : (ushort)(_modules.IndexOf(f.Module) + 1));
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(6), f.Name is null ? f.Target2 : importOffsets[f.Name]);
                records.Add(record);
            }
            w.Write(bytes);
            if (records.Count > 0) { w.Write((ushort)records.Count); foreach (var r in records) w.Write(r); }
        }
        for (var i = 0; i < _resources.Count; i++)
        {
            Align();
            var at = file.Position;
            file.Position = resourceSlots[i];
            w.Write((ushort)(at >> Shift)); w.Write((ushort)((_resources[i].Data.Length + (1 << Shift) - 1) >> Shift));
            file.Position = at;
            w.Write(_resources[i].Data);
        }
        Align();

        file.Position = ne + segmentTable;
        for (var i = 0; i < _segments.Count; i++)
        {
            var s = _segments[i];
            w.Write((ushort)sectors[i]); w.Write((ushort)s.Bytes.Length);
            w.Write((ushort)(s.Flags | (s.Fixups.Count > 0 ? 0x0100 : 0))); w.Write(s.MinimumAllocation);
        }
        file.Position = ne;
        w.Write((ushort)0x454E); w.Write((ushort)0x0105); w.Write((ushort)entryTable); w.Write((ushort)entryLength);
        w.Write(0); w.Write(Flags); w.Write(AutoDataSegment); w.Write(HeapSize); w.Write(StackSize);
        w.Write(StartOffset); w.Write(StartSegment); w.Write((ushort)0); w.Write(AutoDataSegment);
        w.Write((ushort)_segments.Count); w.Write((ushort)_modules.Count); w.Write((ushort)nonResidentLength);
        w.Write((ushort)segmentTable); w.Write((ushort)resourceTable); w.Write((ushort)residentTable);
        w.Write((ushort)moduleTable); w.Write((ushort)importTable); w.Write(nonResidentTable);
        w.Write((ushort)_entries.Count(e => e.Movable)); w.Write((ushort)Shift); w.Write((ushort)_resources.Count);
        w.Write(TargetOs); w.Write((byte)0); w.Write(0); w.Write((ushort)0); w.Write((ushort)0x030A);
        return file.ToArray();
    }

    /// <summary>An RT_STRING block: 16 length-prefixed ANSI strings (missing ones empty).</summary>
    public static byte[] StringTable(params string[] strings)
    {
        var result = new List<byte>();
        for (var i = 0; i < 16; i++)
        {
            var text = Encoding.GetEncoding(28591).GetBytes(i < strings.Length ? strings[i] : "");
            result.Add((byte)text.Length); result.AddRange(text);
        }
        return result.ToArray();
    }

    /// <summary>A menu item; a popup has items and no id.</summary>
    public sealed record MenuItem(string Text, ushort Id = 0, MenuItem[]? Items = null);

    /// <summary>An RT_MENU template (version 0); flag 0x10 marks a popup, 0x80 the last item of a level.</summary>
    public static byte[] Menu(params MenuItem[] items)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write(0);
        void Level(MenuItem[] level)
        {
            foreach (var item in level)
            {
                w.Write((ushort)((item.Items is null ? 0 : 0x10) | (ReferenceEquals(item, level[^1]) ? 0x80 : 0)));
                if (item.Items is null) w.Write(item.Id);
                w.Write(Encoding.ASCII.GetBytes(item.Text + "\0"));
                if (item.Items is not null) Level(item.Items);
            }
        }
        Level(items);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>A dialog control; class is a predefined class byte (0x80 button, 0x81 edit, 0x82 static, 0x83 list box).</summary>
    public sealed record DialogItem(ushort Id, byte Class, string Text, short X, short Y, short Cx, short Cy, uint Style = 0x50000000);

    /// <summary>An RT_DIALOG template without menu or class; style 0x40 (DS_SETFONT) adds an 8-point Helv font.</summary>
    public static byte[] Dialog(string caption, short x, short y, short cx, short cy, uint style, params DialogItem[] items)
    {
        var w = new BinaryWriter(new MemoryStream());
        void Text(string s) => w.Write(Encoding.ASCII.GetBytes(s + "\0"));
        w.Write(style); w.Write((byte)items.Length);
        w.Write(x); w.Write(y); w.Write(cx); w.Write(cy);
        w.Write((byte)0); w.Write((byte)0); Text(caption);
        if ((style & 0x40) != 0) { w.Write((ushort)8); Text("Helv"); }
        foreach (var i in items)
        {
            w.Write(i.X); w.Write(i.Y); w.Write(i.Cx); w.Write(i.Cy); w.Write(i.Id); w.Write(i.Style);
            w.Write(i.Class); Text(i.Text); w.Write((byte)0);
        }
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>
    /// A device-independent bitmap (BITMAPINFOHEADER, palette, bottom-up rows) as stored in an
    /// RT_BITMAP resource, at 1, 4 or 8 bits. Pixels are palette indices, top row first; palette entries are 0xRRGGBB.
    /// </summary>
    public static byte[] Bitmap(int width, int height, int bitCount, uint[] palette, byte[] pixels)
    {
        var stride = (width * bitCount + 31) / 32 * 4;
        var w = new BinaryWriter(new MemoryStream());
        w.Write(40); w.Write(width); w.Write(height); w.Write((ushort)1); w.Write((ushort)bitCount);
        w.Write(0); w.Write(stride * height); w.Write(0); w.Write(0); w.Write(palette.Length); w.Write(0);
        foreach (var c in palette) w.Write(c);
        for (var y = height - 1; y >= 0; y--)
        {
            var row = new byte[stride];
            for (var x = 0; x < width; x++)
                row[x * bitCount / 8] |= (byte)(pixels[y * width + x] << (8 - bitCount - x * bitCount % 8));
            w.Write(row);
        }
        return ((MemoryStream)w.BaseStream).ToArray();
    }
}
