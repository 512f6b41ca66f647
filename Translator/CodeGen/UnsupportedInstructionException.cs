using System;
using Translator.IR;

namespace Translator.CodeGen;

/// <summary>
/// A named operation that passed decoding and IR validation but has no installed lowering rule.
/// </summary>
public sealed class UnsupportedInstructionException : NotSupportedException
{
    /// <summary>
    /// Together these identify which operation in which function had no lowering rule.
    /// </summary>
    public string FunctionName { get; }
    public string Operation { get; }
    public SourceLocation Location { get; }
    public string OriginalText { get; }

    public UnsupportedInstructionException(string functionName, IrInstruction instruction, string reason)
        : base($"{functionName}: '{instruction.Operation}' at {instruction.Source.File}:{instruction.Source.Line} cannot be lowered: {reason}. Original: {instruction.OriginalText}")
    {
        FunctionName = functionName;
        Operation = instruction.Operation;
        Location = instruction.Source;
        OriginalText = instruction.OriginalText;
    }
}
