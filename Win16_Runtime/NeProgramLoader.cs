/*
 * Turns raw NE executable bytes into mapped 16-bit segments, patched relocations and an initial
 * register state. Load parses the image and hands it to LoadParsed. LoadParsed first rejects
 * unsupported or inconsistent headers. It then gives each segment a selector and a size that
 * includes its stack and local heap, copies the initialized bytes into zero-filled buffers, and
 * patches each relocation through Apply. Imports are bound only through the caller's resolvers,
 * each asked at most once per distinct import. Segments are created and mapped into the shared
 * SegmentMemory last, so a failure there unmaps and disposes whatever this call had created.
 */
using System.Buffers.Binary;
using Translator.Binary;

namespace Win16_Runtime;

/// <summary>Applies the supported executable relocation subset to loaded NE memory.</summary>
public sealed class NeProgramLoader
{
    /// <summary>Loads the decoded program into managed memory without fabricating any import target.</summary>
    public NeLoadedProgram Load(ReadOnlySpan<byte> image, NeLoadOptions? options = null,
        Func<NeImportReference, Win16CodeAddress?>? importResolver = null,
        SegmentMemory? memory = null,
        Func<NeImportReference, ushort?>? constantResolver = null)
    {
        // The reader and LoadParsed both work on an array, so the span is copied once and both see
        // the same bytes.
        byte[] bytes = image.ToArray();
        NeExecutable executable = new NeExecutableReader().Read(bytes);
        // Null options and memory fall back to defaults. An allocation failure inside LoadParsed
        // surfaces as InvalidDataException, after LoadParsed's own catch has released any segment
        // it created.
        try { return LoadParsed(bytes, executable, options ?? new NeLoadOptions(), importResolver, memory ?? new SegmentMemory(), constantResolver); }
        catch (OutOfMemoryException ex) { throw new InvalidDataException("NE program storage allocation failed; owned mappings were rolled back.", ex); }
    }

    private static NeLoadedProgram LoadParsed(byte[] image, NeExecutable executable, NeLoadOptions options,
        Func<NeImportReference, Win16CodeAddress?>? importResolver, SegmentMemory memory,
        Func<NeImportReference, ushort?>? constantResolver)
    {
        // Selector 0 stands for "no segment" (see Selector below), so numbering must start above
        // it; a stride below 1 would give two segments the same selector.
        if (options.FirstSelector == 0 || options.SelectorStride < 1 || options.MaximumBytes < 1) throw new ArgumentException("Invalid selector assignment or memory limit.");
        NeMetadata header = executable.NeHeader;
        if ((header.Flags & 0x0800) != 0) throw new NotSupportedException("NE self-loading modules are unsupported.");
        foreach (NeSegment segment in executable.Segments)
        {
            // Every segment is checked before any sizing, so one unsupported segment fails the
            // load without touching memory.
            if ((segment.Flags & 0xE008) != 0) throw new NotSupportedException($"NE segment {segment.Index:X4}: iterated, huge or 32-bit storage is unsupported (flags {segment.Flags:X4}).");
        }
        // Segment numbers in the header are 1-based, hence the -1 when indexing Segments; 0 means
        // the header names no such segment.
        if (header.AutoDataSegment != 0 && !executable.Segments[header.AutoDataSegment - 1].IsData) throw new InvalidDataException("NE automatic data segment must be a data segment.");
        if (header.InitialSs == 0 && header.InitialSp != 0) throw new InvalidDataException("NE initial SP has no corresponding stack segment.");
        if (header.AutoDataSegment != 0 && header.HeapSize != 0 && !executable.Segments[header.AutoDataSegment - 1].IsWritable) throw new InvalidDataException("NE local heap requires a writable data segment.");
        if (header.InitialSs != 0 && !executable.Segments[header.InitialSs - 1].IsWritable) throw new InvalidDataException("NE initial stack requires a writable data segment.");
        // A nonzero heap or stack size must have a segment to grow, since the sizes are only added
        // to the matching segment below.
        if ((header.HeapSize != 0 && header.AutoDataSegment == 0) || (header.StackSize != 0 && header.InitialSs == 0)) throw new InvalidDataException("NE heap or stack requirement has no corresponding segment.");
        List<NeSegmentMapping> mappings = [];
        long allocated = 0;
        int initialSp = 0;
        int? stackBase = null, heapBase = null;
        foreach (NeSegment segment in executable.Segments)
        {
            // Computed in long so a large index or stride cannot wrap before the range check; e.g.
            // first selector 0x10 and stride 8 put segment 3 at 0x20.
            long selector = options.FirstSelector + (long)(segment.Index - 1) * options.SelectorStride;
            if (selector > ushort.MaxValue) throw new InvalidDataException("NE selector space exhausted.");
            // A selector already mapped in the supplied SegmentMemory is refused rather than
            // overwritten.
            if (memory.TryGetSegment((ushort)selector, out _)) throw new InvalidDataException($"NE selector collision at {selector:X4}.");
            int size = segment.MemoryLength;
            if (segment.Index == header.InitialSs)
            {
                // With no explicit SP the stack sits just past the segment's memory length and SP
                // is rounded down to even: length 0x101 plus stack 0x200 gives 0x301 & ~1 = SP
                // 0x300, stack base 0x100.
                initialSp = header.InitialSp == 0 ? (size + header.StackSize) & ~1 : header.InitialSp;
                stackBase = initialSp - header.StackSize;
                // Rejects a stack that would start below offset 0 or, when a stack size is given,
                // over bytes initialized from the file.
                if (stackBase < 0 || (header.StackSize != 0 && stackBase < segment.FileLength)) throw new InvalidDataException("NE initial stack overlaps initialized bytes or exceeds storage.");
                // The allocation covers both length plus stack and SP itself: length 0x100, stack
                // 0x200 and explicit SP 0x400 give max(0x300, 0x400) = 0x400 bytes.
                size = Math.Max(size + header.StackSize, initialSp);
            }
            // The heap is appended after any stack growth, so when stack and automatic data share
            // a segment the heap starts at or above SP; heapBase records that offset.
            if (segment.Index == header.AutoDataSegment) { heapBase = size; size += header.HeapSize; }
            // The 64 KiB check follows both additions because a 16-bit offset cannot address past
            // it.
            if (size > 65536) throw new InvalidDataException($"NE segment {segment.Index:X4}: allocation including heap/stack exceeds 64 KiB.");
            allocated += size;
            // The limit applies to the running total; nothing has been allocated yet when it
            // fails.
            if (allocated > options.MaximumBytes) throw new InvalidDataException($"NE program image exceeds configured memory limit.");
            mappings.Add(new NeSegmentMapping(segment.Index, (ushort)selector, segment.FileOffset, segment.FileLength, size, segment.Flags,
                segment.IsData, segment.IsReadable, segment.IsWritable));
        }
        // Buffers are zero-filled at their full allocated size and only the file-initialized
        // prefix is copied, so the rest of the segment, stack and heap start as zeros.
        Dictionary<int, byte[]> files = mappings.ToDictionary(m => m.SegmentIndex, m => new byte[m.AllocatedLength]);
        foreach (NeSegmentMapping mapping in mappings) image.AsSpan(mapping.FileOffset, mapping.InitializedLength).CopyTo(files[mapping.SegmentIndex]);
        Dictionary<int, NeSegmentMapping> byIndex = mappings.ToDictionary(m => m.SegmentIndex);
        // Header index 0 means no segment, so it maps to selector 0 instead of failing the lookup.
        ushort Selector(int index) => index == 0 ? (ushort)0 : byIndex[index].Selector;
        Dictionary<NeImportReference, Win16CodeAddress?> resolved = new();
        Dictionary<NeImportReference, ushort?> resolvedConstants = new();
        List<NeAppliedRelocation> applied = [];
        foreach (NeRelocation relocation in executable.Relocations)
        {
            Win16CodeAddress? target = null;
            ushort? constant = null;
            string? diagnostic = relocation.Diagnostic;
            if (relocation.Supported)
            {
                if (relocation.Import is not null)
                {
                    // Both resolvers' results are cached per import, null included, so each is
                    // asked about one import at most once even when many fixups share it.
                    if (!resolvedConstants.TryGetValue(relocation.Import, out constant))
                        resolvedConstants.Add(relocation.Import, constant = constantResolver?.Invoke(relocation.Import));
                    if (constant is not null)
                    {
                        // Constant exports are not pointers: only a 16-bit offset fixup may receive the value,
                        // so it never becomes a ptr16:16 binding.
                        if (relocation.RawAddressType != 5) throw new NotSupportedException("Constant export requires an explicit 16-bit offset fixup.");
                        target = new Win16CodeAddress(0, constant.Value);
                    }
                    else if (!resolved.TryGetValue(relocation.Import, out target))
                    {
                        target = importResolver?.Invoke(relocation.Import);
                        // A resolved import must name a nonzero selector that this image does not
                        // own, or patched pointers would land on a null or image segment.
                        if (target is { Segment: 0 }) throw new InvalidDataException($"NE import {relocation.Import.Identity}: a null selector is not a procedure binding.");
                        if (target is not null && byIndex.Values.Any(m => m.Selector == target.Value.Segment)) throw new InvalidDataException($"NE import {relocation.Import.Identity}: import selector collides with an owned NE segment.");
                        resolved.Add(relocation.Import, target);
                    }
                    // An unresolved import leaves target null, so no bytes are patched and the
                    // status becomes Unresolved.
                    if (target is null) diagnostic = $"Unresolved import {relocation.Import.Identity}; supply a 16:16 procedure binding";
                }
                else if (relocation.TargetSegmentIndex is int targetSegment)
                    target = new Win16CodeAddress(byIndex[targetSegment].Selector, relocation.TargetOffset!.Value);
            }
            List<NeRelocationPatch> patches = [];
            // Every site listed for the relocation gets the same target; the hex before and after
            // each patch is kept for the report.
            if (target is not null)
            {
                byte[] segmentBytes = files[relocation.SourceSegmentIndex];
                foreach (ushort source in relocation.SourceOffsets)
                {
                    // Slicing throws if a site plus its patch width runs past the segment's
                    // allocated buffer.
                    Span<byte> site = segmentBytes.AsSpan(source, relocation.PatchWidth);
                    string originalSite = Convert.ToHexString(site);
                    Apply(site, relocation, target.Value);
                    patches.Add(new NeRelocationPatch(source, originalSite, Convert.ToHexString(site)));
                }
            }
            // Unsupported outranks Unresolved, which outranks Applied.
            string status = !relocation.Supported ? "Unsupported" : target is null ? "Unresolved" : "Applied";
            // Constant bindings are reported through ConstantValue with a null target, so a
            // constant never appears as a 16:16 address.
            applied.Add(new NeAppliedRelocation(relocation, status, constant is null ? target : null, diagnostic, patches.AsReadOnly()){ConstantValue=constant});
            // Unless incomplete relocations are allowed, the first non-applied one aborts the
            // load; no segment is mapped yet, so nothing needs undoing.
            if (status != "Applied" && !options.AllowIncompleteRelocations)
                throw new InvalidDataException($"NE relocation {relocation.SourceSegmentIndex:X4}:{relocation.SourceOffset:X4}, file 0x{relocation.SourceFileOffset:X}: {diagnostic}.");
        }
        // BX and CX carry the stack and heap sizes; Flags = 2 sets only the x86 FLAGS bit that is
        // always 1.
        MachineState state = new()
        {
            CS = Selector(header.InitialCs), IP = header.InitialIp, SS = Selector(header.InitialSs), SP = (ushort)initialSp,
            DS = Selector(header.AutoDataSegment), BX = header.StackSize, CX = header.HeapSize, Flags = 2
        };
        NeStartupRegisters registers = new(state.CS, state.IP, state.SS, state.SP, state.DS,
            header.HeapSize, header.StackSize, stackBase, heapBase,
            header.AutoDataSegment == 0
                ? "No automatic DS; DS=0"
                : "Single loaded module instance: DS=automatic data selector; function-entry DS conventions are not inferred");
        // FullyRelocated uses All, so an image with no relocations counts as fully relocated.
        NeLoadedImageReport report = new(executable.Sha256, MachineState.AbiVersion, allocated, registers, mappings.AsReadOnly(), applied.All(a => a.Status == "Applied"), applied.AsReadOnly()){MemoryBackend=memory.Backend};
        List<Win16Segment> owned = [];
        try
        {
            foreach (NeSegmentMapping mapping in mappings)
            {
                // Segments are created only after all patching succeeded, each from its
                // already-patched buffer.
                Win16Segment created = memory.CreateSegment(mapping.Selector, mapping.AllocatedLength,
                    mapping.CanRead, mapping.CanWrite, files[mapping.SegmentIndex], !mapping.IsData);
                try
                {
                    owned.Add(created);
                    memory.Map(created);
                }
                catch
                {
                    // The segment just created is disposed before the error reaches the rollback
                    // below.
                    created.Dispose();
                    throw;
                }
            }
            return new NeLoadedProgram(memory, owned, report, state);
        }
        catch
        {
            // Rollback walks the segments this call created, unmapping a selector only while it
            // still maps to that same object, so a mapping replaced since is left alone.
            foreach (Win16Segment created in owned)
            {
                if (memory.TryGetSegment(created.Selector, out Win16Segment? live) && ReferenceEquals(live, created))
                    memory.Unmap(created.Selector);
                created.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Writes the target into one site according to the NE address type; additive fixups add the
    /// stored value to the target offset, wrapping at the field width.
    /// </summary>
    private static void Apply(Span<byte> site, NeRelocation relocation, Win16CodeAddress target)
    {
        ushort Add(ushort original) => (ushort)(target.Offset + (relocation.Additive ? original : 0));
        switch (relocation.RawAddressType)
        {
            // One-byte low-offset patch: offset 0x1234 added onto a stored 0x10 writes 0x44.
            case 0: site[0] = (byte)(target.Offset + (relocation.Additive ? site[0] : 0)); break;
            // Writes only the selector.
            case 2: BinaryPrimitives.WriteUInt16LittleEndian(site, target.Segment); break;
            // 16-bit offset: additive 0xFFF0 over a stored 0x0020 wraps to 0x0010.
            case 5: BinaryPrimitives.WriteUInt16LittleEndian(site, Add(BinaryPrimitives.ReadUInt16LittleEndian(site))); break;
            // Four-byte far pointer: offset in the first word, selector in the second.
            case 3:
                BinaryPrimitives.WriteUInt16LittleEndian(site, Add(BinaryPrimitives.ReadUInt16LittleEndian(site)));
                BinaryPrimitives.WriteUInt16LittleEndian(site[2..], target.Segment);
                break;
            // Any other address type throws rather than leaving the site unpatched.
            default: throw new NotSupportedException("Unsupported NE relocation reached the application stage.");
        }
    }

}
