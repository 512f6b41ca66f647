/*
 * Decodes every relocation record of each NE segment that has them into NeRelocation values,
 * without changing the image. Lookups for module references, imported names and entry points are
 * built once and resolve each record's target to an internal segment, an internal entry, an
 * imported ordinal or name, or an OS fixup. Each record's source chain is walked in a copy of the
 * segment's memory. Malformed records throw InvalidDataException, which ends the whole read.
 * Records with unknown address types or flags are still returned, marked unsupported with a
 * diagnostic.
 */
using System.Buffers.Binary;

namespace Translator.Binary;

/// <summary>Safe parse-all-before-commit reader for NE relocation chains.</summary>
public sealed record NeRelocation(
    int SourceFileOffset,
    int SourceSegmentIndex,
    byte RawAddressType,
    byte RawFlags,
    ushort SourceOffset,
    ushort RawTarget1,
    ushort RawTarget2,
    NeRelocationTargetKind TargetKind,
    int? TargetSegmentIndex,
    ushort? TargetOffset,
    ushort? EntryOrdinal,
    NeImportReference? Import,
    IReadOnlyList<ushort> SourceOffsets,
    int PatchWidth,
    bool Supported,
    string? Diagnostic)
{
    /// <summary>
    /// Bit 0x04 marks an additive fixup: the source chain is not followed and the site keeps its
    /// existing value.
    /// </summary>
    public bool Additive => (RawFlags & 0x04) != 0;
}

internal static class NeRelocationReader
{
    public static IReadOnlyList<NeRelocation> Read(byte[] image, NeExecutable executable)
    {
        var relocations = new List<NeRelocation>();
        // ToDictionary throws on a duplicate key, so a repeated module index, name offset or
        // ordinal fails the whole read.
        var moduleByIndex = executable.ModuleReferences.ToDictionary(m => m.Index);
        var importByOffset = executable.ImportedNames.ToDictionary(n => n.TableOffset);
        var entryByOrdinal = executable.EntryPoints.ToDictionary(e => e.Ordinal);

        foreach (NeSegment segment in executable.Segments.Where(s => s.HasRelocations))
        {
            // The fixup table follows the segment's file data: a word count, then 8-byte records.
            // With FileOffset 0x400 and FileLength 0x100, the count sits at 0x500 and record 1 at
            // 0x50A.
            var fixupsTable = segment.FileOffset + segment.FileLength;
            int count = Word(image, fixupsTable);
            // Bytes past FileLength stay zero. CopyTo throws if FileLength exceeds MemoryLength.
            var memory = new byte[segment.MemoryLength];
            image.AsSpan(segment.FileOffset, segment.FileLength).CopyTo(memory);
            // Shared by every record of this segment, so overlaps between different records are
            // detected.
            var patchedBytes = new HashSet<int>();

            for (int i = 0; i < count; i++)
            {
                int file = fixupsTable + 2 + i * 8;
                byte type = image[file];
                byte flags = image[file + 1];
                ushort source = Word(image, file + 2);
                InvalidDataException Error(string message)
                    => new($"NE relocation at file 0x{file:X}, {segment.Index:X4}:{source:X4}: {message}.");

                ushort raw1 = Word(image, file + 4);
                ushort raw2 = Word(image, file + 6);
                // Type 0 patches one byte, types 2 and 5 two, type 3 four. Any other type gets
                // width 0 and is unsupported.
                int patchWidth = type switch
                {
                    0 => 1,
                    2 or 5 => 2,
                    3 => 4,
                    _ => 0
                };

                // Supported only with a known width, no flag bits above the low three, and a
                // target kind other than 3.
                bool addressSupported = patchWidth != 0 && (flags & 0xF8) == 0 && (flags & 0x03) != 3;
                string? unsupported = addressSupported
                    ? null
                    : $"Unsupported relocation address type 0x{type:X2} or flags 0x{flags:X2}";

                NeRelocationTargetKind targetKind;
                int? targetSegment = null;
                ushort? targetOffset = null;
                ushort? entryOrdinal = null;
                NeImportReference? import = null;

                switch (flags & 3)
                {
                    case 0:
                        // A low byte of 0xFF in the first target word means raw2 is an entry
                        // ordinal. The ordinal resolves through the entry table to a segment and
                        // offset.
                        if ((raw1 & 0xFF) == 0xFF)
                        {
                            targetKind = NeRelocationTargetKind.InternalEntry;
                            entryOrdinal = raw2;
                            if (!entryByOrdinal.TryGetValue(raw2, out NeEntry? entry)
                                || entry.SegmentIndex is null || entry.Offset is null)
                            {
                                throw Error($"Invalid internal entry ordinal {raw2}");
                            }
                            targetSegment = entry.SegmentIndex;
                            targetOffset = entry.Offset;
                        }
                        else
                        {
                            targetKind = NeRelocationTargetKind.InternalSegment;
                            targetSegment = raw1 & 0xFF;
                            targetOffset = raw2;
                        }

                        // Segment numbers are 1-based, hence the index targetSegment - 1 below.
                        if (targetSegment is < 1
                            || targetSegment > executable.Segments.Count)
                        {
                            throw Error($"Invalid target segment {targetSegment}");
                        }
                        // Type 2 patches only a selector, so its offset is not range-checked.
                        if (type != 2 && targetOffset is not null
                            && targetOffset.Value >= executable.Segments[targetSegment.Value - 1].MemoryLength)
                        {
                            throw Error($"Target offset {targetOffset:X4} exceeds segment {targetSegment}");
                        }
                        break;

                    case 1:
                    case 2:
                        if (!moduleByIndex.TryGetValue(raw1, out NeModuleReference? module))
                        {
                            throw Error($"Invalid module reference {raw1}");
                        }
                        if ((flags & 3) == 1)
                        {
                            if (raw2 == 0)
                            {
                                throw Error("Invalid import ordinal 0");
                            }
                            targetKind = NeRelocationTargetKind.ImportOrdinal;
                            import = new NeImportReference(raw1, module.Name, null, raw2);
                        }
                        else
                        {
                            // raw2 is an offset into the imported-name table. An unknown offset or
                            // an empty name is rejected.
                            if (!importByOffset.TryGetValue(raw2, out NeImportedName? name) || name.Name.Length == 0)
                            {
                                throw Error($"Invalid imported name offset {raw2:X4}");
                            }
                            targetKind = NeRelocationTargetKind.ImportName;
                            import = new NeImportReference(raw1, module.Name, name.Name, null);
                        }
                        break;

                    default:
                        targetKind = NeRelocationTargetKind.OsFixup;
                        break;
                }

                var sourceOffsets = new List<ushort>();
                var visited = new HashSet<ushort>();
                ushort cursor = source;
                while (true)
                {
                    // A non-additive site needs at least two bytes, because the next link word is
                    // read from it. With 0x100 bytes and width 2, the cursor may be at most 0xFE.
                    int siteWidth = (flags & 0x04) != 0 ? Math.Max(patchWidth, 1) : Math.Max(patchWidth, 2);
                    if (cursor > memory.Length - siteWidth)
                    {
                        throw Error($"Out-of-range source site {cursor:X4}");
                    }
                    // Revisiting an offset would loop forever, so it is reported as a cycle.
                    if (!visited.Add(cursor))
                    {
                        throw Error($"Cyclic source chain at {cursor:X4}");
                    }
                    sourceOffsets.Add(cursor);

                    // Width 0 still claims one byte, so an unsupported record can collide too.
                    for (int b = 0; b < Math.Max(patchWidth, 1); b++)
                    {
                        if (!patchedBytes.Add(cursor + b))
                        {
                            throw Error($"Overlapping relocation at {cursor:X4}");
                        }
                    }
                    if ((flags & 0x04) != 0)
                    {
                        break;
                    }

                    // Links are read from the unpatched segment copy. If 0x10 holds 0x20 and 0x20
                    // holds 0xFFFF, the offsets are 0x10 and 0x20.
                    ushort next = Word(memory, cursor);
                    if (next == 0xFFFF)
                    {
                        break;
                    }
                    cursor = next;
                }

                // An additive selector whose site already holds a nonzero word is marked
                // unsupported rather than thrown.
                if (type == 2 && (flags & 0x04) != 0
                    && Word(memory, source) != 0)
                {
                    addressSupported = false;
                    unsupported = "Additive selector with nonzero addend is unsupported";
                }

                // Unsupported records are kept with their diagnostic, so callers can decide how to
                // handle them.
                relocations.Add(new NeRelocation(
                    file, segment.Index, type, flags, source, raw1, raw2,
                    targetKind, targetSegment, targetOffset, entryOrdinal, import,
                    sourceOffsets.AsReadOnly(), patchWidth, addressSupported, unsupported));
            }
        }

        return relocations.AsReadOnly();
    }

    /// <summary>
    /// Reads a little-endian word. It throws if fewer than two bytes remain at the offset.
    /// </summary>
    private static ushort Word(byte[] bytes, int offset)
        => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset));
}
