/*
 * Six coverage categories, numbered implicitly from zero in declaration order.
 */
namespace Translator.Analysis;

public enum Win16ServiceCoverage
{
    /// <summary>
    /// Zero, so an unset field of this type reads as this.
    /// </summary>
    ImplementedAndTested,
    ImplementedButNotExercised,
    RecognizedButUnsupported,
    UnknownIdentity,
    UnusedOrUnreachable,
    ConstantExport,
}
