/*
 * Records carrying parsed topics and keywords into the HTML Help writer.
 */
namespace Translator.ChipsChallenge;

internal sealed record HelpTopic(int Number, int Position, string Title, string Html);
internal sealed record HelpKeyword(string Text, IReadOnlyList<int> Topics);
