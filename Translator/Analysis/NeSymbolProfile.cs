/*
 * Checks a JSON symbol profile against an NE executable image. The image must match the recorded
 * size and lowercase SHA-256 digest. Each symbol's byte range inside a non-data segment must then
 * hash to its recorded value. Read deserializes the file and passes the result to
 * VerifyPackagedEntries, which also accepts an already parsed profile. A separate builder checks a
 * utility image, collects its distinct imports and wraps them in a fixed audit record.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Translator.Binary;

namespace Translator.Analysis;

public sealed record NeProfileSymbol(string Name, NeBinaryAddress Address, int VerifiedRangeLength, string BytesSha256);
public sealed record NeSymbolProfile(int Version, int ExecutableSize, string ExecutableSha256, IReadOnlyList<NeProfileSymbol> Symbols);
public sealed record NeVerifiedSymbols(string ExecutableSha256, int ExecutableSize, string Verification, IReadOnlyList<NeProfileSymbol> Symbols);

public static class NeSymbolProfileReader
{
    public static NeVerifiedSymbols Read(string path, ReadOnlySpan<byte> image)
    {
        NeSymbolProfile profile;
        // A JSON null becomes an InvalidDataException, and JSON syntax errors are wrapped in the
        // same type.
        try { profile = JsonSerializer.Deserialize<NeSymbolProfile>(File.ReadAllText(path)) ?? throw new InvalidDataException("Empty symbol profile."); }
        catch (JsonException exception) { throw new InvalidDataException("Invalid symbol profile JSON.", exception); }
        return VerifyPackagedEntries(profile, image);
    }

    /// <summary>Verify reviewed packaged entry-point byte ranges against the original executable.</summary>
    public static NeVerifiedSymbols VerifyPackagedEntries(NeSymbolProfile profile, ReadOnlySpan<byte> image)
    {
        string digest = Hash(image);
        // Identity is checked before the image is parsed, so a profile for a different executable
        // fails without reading any segment.
        if (profile.Version != 1 || profile.ExecutableSize != image.Length || profile.ExecutableSha256 != digest || profile.Symbols is null)
            throw new InvalidDataException("Packaged entry evidence does not match the original executable.");
        var exe = new NeExecutableReader().Read(image);
        // Ordinal comparison means names that differ only by case both pass, while an exact repeat
        // is rejected.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (NeProfileSymbol symbol in profile.Symbols)
        {
            if (symbol is null)
                throw new InvalidDataException("Null entry in symbol profile.");

            var segment = exe.Segments.FirstOrDefault(s => s.Index == symbol.Address.SegmentIndex);
            // The conditions short-circuit in order, so the slice runs only after the segment
            // exists and the range fits. For example, with FileLength 0x100 and length 0x10, an
            // offset of 0xF0 ends exactly at the segment end and passes, while 0xF1 fails.
            if (string.IsNullOrWhiteSpace(symbol.Name) ||
                !names.Add(symbol.Name) ||
                segment is null ||
                segment.IsData ||
                symbol.VerifiedRangeLength is < 1 ||
                symbol.Address.Offset > segment.FileLength - symbol.VerifiedRangeLength ||
                Hash(image.Slice(segment.FileOffset + symbol.Address.Offset, symbol.VerifiedRangeLength)) != symbol.BytesSha256)
            {
                throw new InvalidDataException("Invalid packaged original-byte entry evidence: " + symbol.Name);
            }
        }
        return new NeVerifiedSymbols(digest, image.Length, "Original executable identity and entry byte ranges verified; names and entry boundaries are reviewed metadata", profile.Symbols.ToArray());
    }

    /// <summary>
    /// Digests are lowercase hex and compared ordinally, so uppercase hashes in a profile never
    /// match.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
public sealed record NeUtilityDependencyAudit(
    string Module,
    string Sha256,
    int Bytes,
    IReadOnlyList<string> OriginalTransitiveImports,
    string Treatment,
    bool RequiredAtTranslation,
    bool RequiredAtRuntime,
    string ResourcePolicy,
    IReadOnlyList<string> NativeDependencies);

public static class NeUtilityDependencyAuditBuilder
{
    public static NeUtilityDependencyAudit Build(byte[] image)
    {
        Win16_Runtime.Win16ExportContracts.VerifyWepImage(image);
        var exe = new NeExecutableReader().Read(image);
        // Duplicates are removed and the imports sorted ordinally, so the same image always yields
        // the same list order.
        string[] originalImports = Win16_Runtime.NeImportResolver.Discover(exe, true).Select(i => i.Original.Identity).Distinct().Order(StringComparer.Ordinal).ToArray();
        // The record marks the module as needed for translation but not at runtime.
        return new NeUtilityDependencyAudit(
            "WEP4UTIL", exe.Sha256, image.Length, originalImports,
            "Verified compatibility adapters for the five imported exports; original utility instructions and their imports are not loaded or executed.",
            true, false,
            "Translation input supplies pinned original utility dialog/string resources; consult the package manifest for the embedded resource inventory.",
            ["USER32.dll", "GDI32.dll", "KERNEL32.dll", "HHCTRL.OCX (system HTML Help for converted original topics)"]);
    }
}
