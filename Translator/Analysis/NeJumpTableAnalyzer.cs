/*
 * Audits an indirect near CALL or JMP through CS:[BX+disp16] in a 16-bit NE segment. It returns
 * either the bounded set of jump table targets or an unresolved audit that carries a reason.
 * Analyze sorts the instruction inventory by address and walks backwards from the dispatch to
 * match a fixed CMP AX / unsigned branch / SHL AX,1 / XCHG AX,BX sequence. It then checks that no
 * other branch enters that sequence and that no relocation touches it. Only after those checks
 * does it read the table words from the image and validate each target; Decode re-decodes the
 * stored instruction bytes whenever they are needed.
 */
using System.Buffers.Binary;
using Iced.Intel;
using Translator.Binary;

namespace Translator.Analysis;

/// <summary>
/// One table slot: Slot is where the word lives, Target is the raw word read there, and Evidence
/// states why Valid was or was not granted.
/// </summary>
public sealed record NeJumpTableEntry(int Index, NeBinaryAddress Slot, NeBinaryAddress Target, bool Valid, string Evidence);

/// <summary>
/// Resolved is true only when every entry is valid. On a rejection, TableBase, MaximumIndex and
/// DefaultTarget are null, Entries is empty and Diagnostic holds the reason.
/// </summary>
public sealed record NeJumpTableAudit(NeBinaryAddress Site, string Form, NeBinaryAddress? TableBase, string IndexComputation,
    int? MaximumIndex, NeBinaryAddress? DefaultTarget, IReadOnlyList<NeJumpTableEntry> Entries, bool Resolved, string Diagnostic);

public static class NeJumpTableAnalyzer
{
    /// <summary>
    /// Throws ArgumentException only when site is missing from instructions; every other failure
    /// comes back as an unresolved audit. If any address in independentEntries lands inside the
    /// guarded sequence, the audit fails.
    /// </summary>
    public static NeJumpTableAudit Analyze(byte[] image, NeExecutable executable,
        IReadOnlyList<NeInstructionInventory> instructions, NeBinaryAddress site,
        ISet<NeBinaryAddress>? independentEntries = null)
    {
        Instruction transfer; HashSet<ushort> protectedOffsets = [];
        // After sorting, neighbouring indices are the preceding instructions, so idx - 1 is the
        // instruction just before the dispatch.
        var ordered = instructions.OrderBy(static i => i.Address).ToArray();
        int idx = Array.FindIndex(ordered, i => i.Address == site);
        if (idx < 0) throw new ArgumentException("Indirect site is absent from instruction inventory.", nameof(site));
        transfer = Decode(ordered[idx]);
        if ((transfer.Code is Code.Call_rm16 or Code.Jmp_rm16) && transfer.Op0Kind == OpKind.Memory &&
            transfer.MemorySegment == Register.CS && transfer.MemoryBase == Register.BX && transfer.MemoryIndex == Register.None)
        {
            // At least four predecessors are needed: CMP, branch, SHL and XCHG.
            if (idx < 4) return Unproven("Insufficient bound/index evidence.");
            var exchange = Decode(ordered[idx - 1]);
            var shift = Decode(ordered[idx - 2]);
            if (exchange.Mnemonic != Mnemonic.Xchg || (exchange.Op0Register != Register.AX || exchange.Op1Register != Register.BX) &&
                (exchange.Op0Register != Register.BX || exchange.Op1Register != Register.AX) || shift.Mnemonic != Mnemonic.Shl ||
                shift.Op0Register != Register.AX || shift.Immediate8 != 1)
                return Unproven("Index is not the verified AX*2 -> BX sequence.");
            // Two shapes are accepted. One is CMP; JA default; SHL; XCHG, with the CMP at idx-4.
            // The other is CMP; JBE to the SHL; JMP default; SHL; XCHG, with the CMP at idx-5. In
            // both shapes the guard's branch target becomes DefaultTarget.
            int cmpPos = idx - 4; var guard = Decode(ordered[idx - 3]);
            if (guard.Mnemonic == Mnemonic.Ja) { /* ordered unsigned guard below CMP */ }
            else
            {
                var below = Decode(ordered[idx - 4]);
                bool nondefault = idx >= 5 && below.Mnemonic == Mnemonic.Jbe && below.NearBranch16 == ordered[idx - 2].Address.Offset
                    && guard.Mnemonic == Mnemonic.Jmp && guard.Op0Kind == OpKind.NearBranch16;
                if (!nondefault) return Unproven("No verified unsigned upper-bound/default branch.");
                cmpPos--;
            }
            var cmp = Decode(ordered[cmpPos]);
            if (cmp.Mnemonic != Mnemonic.Cmp || cmp.Op0Register != Register.AX ||
                cmp.Op1Kind is not OpKind.Immediate16 and not OpKind.Immediate8to16) return Unproven("Guard does not bound AX.");
            // An 8-bit immediate is sign-extended, so CMP AX,-1 yields 65535 and is rejected
            // below; CMP AX,3 gives indices 0 to 3.
            int maximum = cmp.Op1Kind == OpKind.Immediate16 ? cmp.Immediate16 : unchecked((ushort)cmp.Immediate8to16);
            // Capping at 1023 limits the table to 1024 words (2048 bytes) and keeps the SHL result
            // at or below 2046, so it cannot overflow 16 bits.
            if (maximum > 1023) return Unproven("Table exceeds the bounded audit budget or 16-bit scaling proof.");
            // Each instruction must end exactly where the next begins, so no unlisted bytes sit
            // between the guard and the dispatch.
            for (int i = cmpPos; i < idx; i++) if (ordered[i].Address.Offset + ordered[i].Size != ordered[i + 1].Address.Offset) return Unproven("Guard/index instructions are not contiguous.");
            // The set covers everything after the CMP up to and including the dispatch. The CMP is
            // excluded, so a branch into the CMP still passes through the bound check.
            protectedOffsets = ordered.Skip(cmpPos + 1).Take(idx - cmpPos).Select(static i => i.Address.Offset).ToHashSet();
            if (independentEntries is not null && independentEntries.Any(e => e.SegmentIndex == site.SegmentIndex && protectedOffsets.Contains(e.Offset)))
                return Unproven("An independent entry bypasses the verified index guard.");
            foreach (var ins in ordered)
            {
                var d = Decode(ins);
                // The only branch allowed into the protected run is the JBE aimed at the SHL. A near
                // branch in another segment cannot reach it.
                if (ins.Address.SegmentIndex == site.SegmentIndex && d.Op0Kind == OpKind.NearBranch16 && protectedOffsets.Contains(d.NearBranch16) &&
                    (ins.Address != ordered[idx - 4].Address || d.Mnemonic != Mnemonic.Jbe)) return Unproven("Alternate incoming edge bypasses the verified index guard.");
            }
            // Any relocation source from the CMP to the end of the dispatch is rejected, because a
            // fixup would change the bytes that were matched.
            if (executable.Relocations.Any(r => r.SourceSegmentIndex == site.SegmentIndex && r.SourceOffsets.Any(o => o >= ordered[cmpPos].Address.Offset && o < site.Offset + transfer.Length)))
                return Unproven("Relocation overlaps guard/index/dispatch evidence.");
            // The displacement is taken as an offset within the site's own segment; segment
            // indices are 1-based.
            int start = checked((int)transfer.MemoryDisplacement64);
            var segment = executable.Segments[site.SegmentIndex - 1];
            // With start 0x100 and maximum 3, the slots span 0x100 to 0x107, so FileLength must be
            // at least 0x108.
            if (start + (maximum + 1) * 2 > segment.FileLength) return Unproven("Table exceeds file-backed segment bytes.");
            if (instructions.Any(i => i.Address.SegmentIndex == site.SegmentIndex && i.Address.Offset < start + (maximum + 1) * 2 && i.Address.Offset + i.Size > start))
                return Unproven("Table overlaps reachable instructions; code/data ownership is ambiguous.");
            var entries = new List<NeJumpTableEntry>();
            for (int i = 0; i <= maximum; i++)
            {
                int offset = start + i * 2;
                ushort target = BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan(segment.FileOffset + offset, 2));
                // A relocation whose source overlaps the slot marks it as relocated. A relocation
                // with address type 3 is counted as 4 bytes wide; all others count as 2.
                bool relocated = executable.Relocations.Any(r => r.SourceSegmentIndex == site.SegmentIndex && r.SourceOffsets.Any(s => s < offset + 2 && s + (r.RawAddressType == 3 ? 4 : 2) > offset));
                // A target passes when it lies within the file-backed bytes, outside the table,
                // and not strictly inside a known instruction; landing on an instruction's first
                // byte is allowed.
                bool valid = !relocated && target < segment.FileLength && (target < start || target >= start + (maximum + 1) * 2) &&
                    !instructions.Any(ins => ins.Address.SegmentIndex == site.SegmentIndex && target > ins.Address.Offset && target < ins.Address.Offset + ins.Size);
                if (valid)
                {
                    // The target must also begin a decodable instruction; only that one
                    // instruction is decoded.
                    var reader = new ByteArrayCodeReader(image, segment.FileOffset + target, segment.FileLength - target);
                    var decoder = Decoder.Create(16, reader); valid = !decoder.Decode().IsInvalid;
                }
                entries.Add(new NeJumpTableEntry(i, new(site.SegmentIndex, (ushort)offset), new(site.SegmentIndex, target), valid,
                    relocated ? "Relocation overlaps slot; raw bytes are not an address" : "Guard-bounded absolute near word in CS; shared targets retained"));
            }
            // A single bad entry leaves the whole dispatch unresolved, but every entry is still
            // reported.
            bool resolved = entries.All(static e => e.Valid);
            return new(site, "AbsoluteNear", new NeBinaryAddress(site.SegmentIndex, (ushort)start), "AX is unsigned <= maximum; SHL AX,1; XCHG AX,BX; CS:[BX+base]",
                maximum, new(site.SegmentIndex, guard.NearBranch16), entries, resolved,
                resolved ? "Statically bounded target set; instruction ownership checked by CFG discovery; no native translation authorized." : "Invalid table target; entire dispatch remains unresolved.");
        }
        return Unproven("Observed indirect form is not the verified bounded absolute-near CS:[BX+disp16] idiom; relative/far/data-segment/register targets remain unresolved.");

        // Form records the decoded opcode name of the dispatch.
        NeJumpTableAudit Unproven(string reason) => new(site, transfer.Code.ToString(), null, "Unproven", null, null, [], false, reason);
    }
    internal static Instruction Decode(NeInstructionInventory i)
    {
        // Setting IP to the segment offset makes NearBranch16 an absolute offset within the
        // segment, which the offset comparisons in Analyze rely on.
        var decoder = Decoder.Create(16, new ByteArrayCodeReader(Convert.FromHexString(i.BytesHex))); decoder.IP = i.Address.Offset; return decoder.Decode();
    }
}
