/*
 * Immutable record for one function argument: name, register width and offset.
 */
namespace Translator.IR;

public sealed record IrArgument(string Name, RegisterWidth Width, int Offset);
