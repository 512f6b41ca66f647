/*
 * Import target whose Identity uppercases the module and falls back to #ordinal.
 */
namespace Translator.Binary;

public sealed record NeImportReference(int ModuleIndex, string Module, string? Name, ushort? Ordinal)
{
    public string Identity => $"{Module.ToUpperInvariant()}.{Name ?? $"#{Ordinal}"}";
}
