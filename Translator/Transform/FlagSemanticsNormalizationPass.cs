/*
 * Returns a new module in which every instruction's Semantics is replaced by what Describe
 * computes for it, with an empty diagnostic list.
 */
using Translator.Core; using Translator.IR;
namespace Translator.Transform;
public sealed partial class FlagSemanticsNormalizationPass : IIrPass
{
    private static readonly CpuFlag[] _arithmeticFlags=[CpuFlag.Carry,CpuFlag.Zero,CpuFlag.Sign,CpuFlag.Overflow,CpuFlag.Parity];
    public string Name=>"flag-semantics-normalization";
    public (IrModule Module, IReadOnlyList<TranslationDiagnostic> Diagnostics) Run(IrModule module)
    {
        // The with-expressions build new function and instruction records, so the caller's module
        // is left as it was.
        var functions=module.Functions.Select(function=>function with
            {
                Instructions=function.Instructions.Select(instruction=>instruction with
                {
                    Semantics=Describe(instruction)
                }).ToArray()
            }).ToArray();
        return (module with{Functions=functions}, Array.Empty<TranslationDiagnostic>());
    }
}
