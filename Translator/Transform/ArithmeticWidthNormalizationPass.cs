/*
 * Reports a WidthMismatch diagnostic for each ADD, SUB or CMP whose register operands carry more
 * than one distinct width, and returns the module itself unchanged.
 */
using Translator.Core; using Translator.IR;
namespace Translator.Transform;
public sealed class ArithmeticWidthNormalizationPass : IIrPass
{
    public string Name => "arithmetic-width-normalization";
    public (IrModule Module, IReadOnlyList<TranslationDiagnostic> Diagnostics) Run(IrModule module)
    {
        var d=new List<TranslationDiagnostic>();
        foreach(var f in module.Functions)foreach(var i in f.Instructions.Where(i=>i.Operation is "ADD" or "SUB" or "CMP"))
        {
            // A missing width counts as its own value in Distinct, so a width-less register beside
            // a 16-bit one also gives two widths.
            var widths=i.Operands.Where(o=>o.Kind=="Register").Select(o=>o.Width).Distinct().ToArray();
            if(widths.Length>1)d.Add(new TranslationDiagnostic("WidthMismatch",Name,"Arithmetic operands have conflicting widths.",i.Source,i.OriginalText));
        }
        return (module,d);
    }
}
