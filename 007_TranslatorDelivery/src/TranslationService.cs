namespace Translator.Delivery;

/// <summary>Options for converting one Windows executable.</summary>
public sealed record TranslationRequest(string Input, string? Output = null);

/// <summary>Progress messages shown while converting an executable.</summary>
public sealed record TranslationProgress(string Stage, string Message);

/// <summary>Result of a successful translation.</summary>
public sealed record TranslationResult(string Output, string Sha256, IReadOnlyList<string> CopiedAssets);
