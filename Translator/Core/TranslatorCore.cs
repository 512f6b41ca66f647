using Translator.IR;

namespace Translator.Core;

/// <summary>A finding of one IR pass that stops the pipeline.</summary>
public sealed record TranslationDiagnostic(string Code, string Pass, string Message, SourceLocation? Source, string? OriginalText);

/// <summary>Names the keyword page of a compiled help file; keys that differ only in case share one page.</summary>
public static class HelpKeywordRoute
{
    public static string Normalize(string keyword) => string.Join(" ", keyword.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    /// <summary>A URL-safe page name: each character outside [A-Z0-9] is written as _ and its hex code, so distinct keys stay distinct.</summary>
    public static string File(string keyword) =>
        string.Concat(Normalize(keyword).Select(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' ? c.ToString() : "_" + ((int)c).ToString("X4"))) + ".htm";
}
