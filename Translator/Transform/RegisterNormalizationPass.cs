/*
 * Uppercases the text of every register operand with invariant casing, e.g. "ax" becomes "AX", and
 * copies all other operands and fields as they are; it returns a new module with no diagnostics.
 */
using Translator.Core;
using Translator.IR;

namespace Translator.Transform;

public sealed class RegisterNormalizationPass : IIrPass
{
    public string Name => "register-normalization";
    public (IrModule Module, IReadOnlyList<TranslationDiagnostic> Diagnostics) Run(IrModule module)
    {
        // Each function, instruction and operand list is rebuilt, so the input module is not
        // modified.
        var functions = module.Functions.Select(function => function with
        {
            Instructions = function.Instructions.Select(instruction => instruction with
            {
                Operands = instruction.Operands.Select(operand => operand.Kind == "Register"
                    ? operand with { Text = operand.Text.ToUpperInvariant() }
                    : operand).ToArray()
            }).ToArray()
        }).ToArray();
        return (module with { Functions = functions }, Array.Empty<TranslationDiagnostic>());
    }
}
