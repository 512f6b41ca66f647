using System.Collections.Generic;

namespace Translator.ChipsChallenge;

/// <summary>
/// Represents an extracted HTML help document.
/// </summary>
/// <param name="Topics">The extracted help topics.</param>
/// <param name="Images">The extracted embedded images keyed by best-effort file name.</param>
/// <param name="Keywords">Searchable help keywords with local topic/anchor targets.</param>
/// <param name="Contents">The local HH_CONTENTS topic index.</param>
internal sealed record HelpDocument(IReadOnlyList<HelpTopic> Topics, IReadOnlyDictionary<string, byte[]> Images, IReadOnlyList<HelpKeyword> Keywords, int Contents);
