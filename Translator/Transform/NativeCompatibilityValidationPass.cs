/*
 * Reports one UnsupportedOperation diagnostic for each instruction in any function whose operation
 * is absent from a fixed allow-list, and returns the module unchanged.
 */
using Translator.Core;
using Translator.IR;
namespace Translator.Transform;
public sealed class NativeCompatibilityValidationPass : IIrPass
{
    public string Name=>"native-compatibility-validation";
    /// <summary>
    /// Matching ignores case, so "mov" passes. The list also admits the pseudo-operations LABEL,
    /// DB, DW, DD, CALCULATE_FLAGS, DYNAMICJMP and FLOW.
    /// </summary>
    private static readonly HashSet<string>_supported=new(StringComparer.OrdinalIgnoreCase){"MOV","ADD","SUB","INC","DEC","AND","OR","XOR","CMP","TEST","FAULT","DISPATCH","TAIL","JMP","JE","JZ","JNE","JNZ","JB","JC","JAE","JNC","JA","JBE","JL","JLE","JG","JGE","CALL","RET","PUSH","POP","NOP","SHL","SHR","LABEL","DB","DW","DD","CALCULATE_FLAGS","IMUL","CWD","JNG","JNLE","JNAE","JNB","JNA","JNBE","JNL","JS","JNS","JO","JNO","JCXZ","LOOP","RETF","RETN","ADC","SBB","NEG","NOT","MUL","SAR","RCL","RCR","CMC","CLC","STC","XCHG","LEA","LDS","LES","DIV","IDIV","CLD","STD","LODSB","LODSW","MOVSB","MOVSW","STOSB","STOSW","SCASB","CMPSB","CMPSW","INT","DYNAMICJMP","FLOW"};
    /// <summary>
    /// Repeated unsupported instructions each get their own diagnostic, carrying that instruction's
    /// source and original text; in TranslationPipeline any of these stops later passes.
    /// </summary>
    public (IrModule Module, IReadOnlyList<TranslationDiagnostic> Diagnostics) Run(IrModule module)=>(module,module.Functions.SelectMany(f=>f.Instructions).Where(i=>!_supported.Contains(i.Operation)).Select(i=>new TranslationDiagnostic("UnsupportedOperation",Name,$"'{i.Operation}' has no native or runtime lowering.",i.Source,i.OriginalText)).ToArray());
}
