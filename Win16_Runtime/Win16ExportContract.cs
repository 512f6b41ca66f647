/*
 * Describes how each exported Win16 routine passes arguments and cleans up its stack, and loads
 * every such description from an embedded JSON resource. Loading rejects duplicate identities and
 * malformed stack layouts. Lookups go either by an import reference from an NE module or by the
 * "Module.#Ordinal" identity. For the WEP4UTIL records, the descriptions can also be checked
 * against the actual executable image by its hash, entry points, export names and
 * return-instruction bytes.
 */
using Translator.Binary;

namespace Win16_Runtime;

public sealed record Win16ExportContract(
    string Module,
    ushort Ordinal,
    string Name,
    string Kind,
    string Convention,
    IReadOnlyList<Win16WireArgument> Arguments,
    int? ReturnBytes,
    ushort CleanupBytes,
    bool Variadic,
    ushort? ConstantValue,
    string Source,
    string SourceSha256,
    int? OriginalEntry = null,
    int? ReturnInstruction = null,
    string? ReturnBytesHex = null,
    string? ReturnType = null,
    string? ReturnTypeSource = null)
{
    public string Identity => $"{Module}.#{Ordinal}";

    public uint Argument(int index, SegmentMemory memory, in MachineState state)
    {
        var argument = Arguments[index];
        // Skips the two words just above SP before counting argument words, and the cast keeps the
        // offset inside the 64K stack segment; for example, SP 0x0100 with StackWord 1 reads at
        // 0x0106.
        var offset = (ushort)(state.SP + 4 + argument.StackWord * 2);
        return argument.Bytes switch
        {
            2 => memory.ReadWord(state.SS, offset),
            4 => memory.ReadDword(state.SS, offset),
            _ => throw new NotSupportedException(
                "Unimplemented wire argument width."),
        };
    }
}

public static class Win16ExportContracts
{
    /// <summary>
    /// Loaded once, when the type is first used, so any validation failure below surfaces as a
    /// TypeInitializationException.
    /// </summary>
    public static IReadOnlyList<Win16ExportContract> All { get; } = Load();

    private static IReadOnlyList<Win16ExportContract> Load()
    {
        using var stream = typeof(Win16ExportContracts).Assembly
            .GetManifestResourceStream(
                "Win16.Runtime.Win16ExportContracts.json")!;
        var contracts = System.Text.Json.JsonSerializer
            .Deserialize<Win16ExportContract[]>(stream)
            ?? throw new InvalidDataException(
                "Missing Win16 export contracts.");
        if (contracts.Select(r => r.Identity).Distinct().Count()
            != contracts.Length)
        {
            throw new InvalidDataException("Duplicate export contract.");
        }

        foreach (var contract in contracts)
        {
            // Expands each argument into the stack-word indexes it covers; StackWord 2 with 4
            // bytes yields 2 and 3.
            var argumentWords = contract.Arguments
                .SelectMany(a => Enumerable.Range(a.StackWord, a.Bytes / 2))
                .Order()
                .ToArray();
            // The sorted indexes must be exactly 0..n-1, so a gap or two overlapping arguments,
            // which produce a duplicate index, fails the check.
            var canonical = argumentWords.SequenceEqual(
                Enumerable.Range(0, argumentWords.Length));
            // Pascal exports must pop exactly their argument bytes (three words means CleanupBytes
            // 6), and constant exports must take no arguments and carry a value.
            if (!canonical ||
                contract.Convention == "Pascal" &&
                    contract.CleanupBytes != argumentWords.Length * 2 ||
                contract.Kind == "Constant" &&
                    (contract.Arguments.Count != 0 ||
                     !contract.ConstantValue.HasValue))
            {
                throw new InvalidDataException(
                    $"Invalid export ABI {contract.Identity}.");
            }
        }

        return Array.AsReadOnly(contracts);
    }

    /// <summary>
    /// The module is matched case-insensitively, by name when the import has no ordinal and
    /// otherwise by ordinal only; the first match wins.
    /// </summary>
    public static Win16ExportContract? Find(NeImportReference import) =>
        All.FirstOrDefault(c => c.Module.Equals(import.Module,
                StringComparison.OrdinalIgnoreCase) &&
            (import.Ordinal is null
                ? c.Name.Equals(import.Name, StringComparison.OrdinalIgnoreCase)
                : c.Ordinal == import.Ordinal));

    /// <summary>
    /// Throws unless exactly one contract has this identity.
    /// </summary>
    public static Win16ExportContract Get(string identity) =>
        All.Single(c => c.Identity == identity);

    public static void VerifyWepImage(byte[] bytes)
    {
        var executable = new NeExecutableReader().Read(bytes);
        var records = All.Where(c => c.Module == "WEP4UTIL").ToArray();
        // Every WEP4UTIL record must name the hash of this image; with no such records the method
        // checks nothing.
        if (records.Any(c => c.SourceSha256 != executable.Sha256))
        {
            throw new InvalidDataException("WEP4UTIL image identity mismatch.");
        }

        foreach (var record in records)
        {
            var entry = executable.EntryPoints.SingleOrDefault(
                e => e.Ordinal == record.Ordinal);
            // A null entry fails the first test, so a missing ordinal is rejected as a mismatch.
            if (entry?.SegmentIndex != 1 ||
                entry.Offset != record.OriginalEntry ||
                !executable.ResidentNames
                    .Concat(executable.NonResidentNames)
                    .Any(n => n.Ordinal == record.Ordinal &&
                        n.Name == record.Name))
            {
                throw new InvalidDataException(
                    $"WEP export mismatch: {record.Identity}.");
            }

            // ReturnInstruction is an offset within the first segment, turned into a file
            // position; its three bytes are compared as uppercase hex.
            var file = executable.Segments[0].FileOffset +
                record.ReturnInstruction!.Value;
            var actual = Convert.ToHexString(bytes.AsSpan(file, 3));
            if (actual != record.ReturnBytesHex)
            {
                throw new InvalidDataException(
                    $"WEP cleanup evidence mismatch: {record.Identity}.");
            }
        }
    }
}
