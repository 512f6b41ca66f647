/*
 * Runs a fixed sequence of IR passes in order, feeding each pass's output module into the next and
 * gathering their diagnostics.
 */
using Translator.Core;
using Translator.IR;
namespace Translator.Transform;
public interface IIrPass{string Name{get;}(IrModule Module,IReadOnlyList<TranslationDiagnostic>Diagnostics)Run(IrModule module);}
public sealed class TranslationPipeline
{
    private readonly IIrPass[] _passes; public TranslationPipeline(params IIrPass[] passes)=>_passes=passes;
    public (IrModule Module,IReadOnlyList<TranslationDiagnostic>Diagnostics) Run(IrModule module)
    {
        // The loop breaks after the first pass that reports anything and returns that pass's
        // module, so later passes never run.
        var d=new List<TranslationDiagnostic>(); foreach(var p in _passes){var r=p.Run(module);module=r.Module;d.AddRange(r.Diagnostics);if(d.Count>0)break;}
        return (module,d);
    }
}
