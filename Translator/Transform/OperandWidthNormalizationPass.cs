/*
 * Gives width-less memory operands a width taken from another operand of the same instruction. A
 * first scan reports AmbiguousOperandWidth for each MOV, ADD, SUB, CMP, AND, OR, XOR, TEST, SHL or
 * SHR that has such an operand and no operand with a width. If anything is reported, the module is
 * returned untouched; otherwise every instruction is rewritten.
 */
using Translator.Core; using Translator.IR;
namespace Translator.Transform;
public sealed class OperandWidthNormalizationPass : IIrPass
{
    public string Name => "operand-width-normalization";
    private static readonly HashSet<string> _needsWidth = new(StringComparer.OrdinalIgnoreCase){"MOV","ADD","SUB","CMP","AND","OR","XOR","TEST","SHL","SHR"};
    public (IrModule Module, IReadOnlyList<TranslationDiagnostic> Diagnostics) Run(IrModule module)
    {
        var d=new List<TranslationDiagnostic>();
        foreach(var fn in module.Functions)foreach(var i in fn.Instructions)
        {
            if(!_needsWidth.Contains(i.Operation))continue;
            // Only instructions holding a memory operand without a width are examined.
            if(i.Operands.Any(o=>o.Kind=="Memory"&&!o.Width.HasValue))
            {
                if(!i.Operands.Any(o=>o.Width.HasValue))d.Add(new TranslationDiagnostic("AmbiguousOperandWidth",Name,"Memory operand width cannot be inferred.",i.Source,i.OriginalText));
            }
        }
        if(d.Count>0)return (module,d);
        // Apply any resolved widths back into the module
        var fixedFunctions=module.Functions.Select(f=>f with
        {
            Instructions=f.Instructions.Select(i=>
            {
                var ops=i.Operands.ToArray();
                // This stage does not filter on _needsWidth. Each width-less memory operand takes
                // the first width found, e.g. MOV [BX],AX with AX at 16 makes the memory operand
                // 16; with no width anywhere, it stays null.
                var w=ops.Select(o=>o.Width).FirstOrDefault(w=>w.HasValue);
                for(int k=0;k<ops.Length;k++)
                    if(ops[k].Kind=="Memory"&&!ops[k].Width.HasValue)
                        ops[k]=ops[k] with { Width=w, Memory=ops[k].Memory is null?null:ops[k].Memory! with { Width=w } };
                return i with { Operands=ops };
            }).ToArray()
        }).ToArray();
        return (module with{Functions=fixedFunctions},d);
    }
}
