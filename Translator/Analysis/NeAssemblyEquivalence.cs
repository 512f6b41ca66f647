/*
 * Checks whether a reconstructed function matches a binary-decoded one, but only when the binary
 * uses one fixed far prologue/epilogue. Compare checks that frame by its exact bytes and strips it
 * from the binary side. It then canonicalises both instruction lists into strings through
 * Canonical and diffs them position by position. Frame-level mismatches such as cleanup size and
 * entry distance are recorded separately with index -1. Expected validation failures become
 * difference entries rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Translator.IR;

namespace Translator.Analysis;

/// <summary>One mismatch; Index is the reachable instruction index, -1 for a frame or whole-function mismatch.</summary>
public sealed record NeAssemblyDifference(int Index, string? Binary, string? Reconstruction);
/// <summary>
/// Equivalent is true exactly when Differences is empty.
/// </summary>
public sealed record NeAssemblyComparison(string Function, bool Equivalent, string Method, IReadOnlyList<NeAssemblyDifference> Differences, IReadOnlyList<string> Notes);

/// <summary>Deterministic structural comparison of verified prologue/epilogue helpers.</summary>
public static class NeAssemblyEquivalence
{
    public static NeAssemblyComparison Compare(IrFunction binary, IrFunction reconstruction, IReadOnlyDictionary<string,int>? bindings = null)
    {
        // Missing bindings become an empty map, so any symbol that is neither an argument nor an
        // immediate makes resolution throw.
        bindings ??= new Dictionary<string,int>(); var notes = new List<string>(); var differences = new List<NeAssemblyDifference>();
        try
        {
            // Only instructions carrying binary source count toward the frame checks; labels and
            // other source-less entries are ignored here.
            var raw = binary.Instructions.Where(i => i.BinarySource is not null).ToArray();
            var first = string.Concat(raw.Take(7).Select(i => i.BinarySource!.BytesHex));
            // Takes the last five raw instructions minus the final one, which must separately be
            // RETF.
            var last = string.Concat(raw.TakeLast(5).Take(4).Select(i => i.BinarySource!.BytesHex));
            // The reconstruction must lack an explicit frame but save the data segment as a near
            // variant, because its frame comes from func/endfunc rather than listed instructions.
            if (!binary.ExplicitFrame || reconstruction.ExplicitFrame || !reconstruction.SavesDataSegment || reconstruction.Variant != FunctionVariant.Near || first != "8CD89045558BEC1E8ED8" || last != "8D66FE1F5D4D" || raw[^1].Operation != "RETF") throw new InvalidDataException("Comparison supports only the verified standard Win16 func/endfunc frame; other frames require an explicit comparator.");
            // The body drops the seven prologue and five epilogue instructions matched above.
            var body = raw.Skip(7).SkipLast(5).ToHashSet();
            // Labels are kept even outside the body so Canonical can still resolve branch targets.
            var code = binary.Instructions.Where(i => i.Operation == "LABEL" || body.Contains(i)).ToArray();
            var left = Canonical(binary with { Instructions = code }, bindings);
            var right = Canonical(reconstruction, bindings);
            // ElementAtOrDefault yields null past the end, so a length mismatch reports each extra
            // line with null on the shorter side.
            for (var i = 0; i < Math.Max(left.Length, right.Length); i++) if (left.ElementAtOrDefault(i) != right.ElementAtOrDefault(i)) differences.Add(new(i, left.ElementAtOrDefault(i), right.ElementAtOrDefault(i)));
            // A reconstruction with no cleanup is treated as cleanup 0.
            var cleanup = reconstruction.CleanupBytes ?? 0;
            if (binary.CleanupBytes != cleanup) differences.Add(new(-1, $"RETF cleanup={binary.CleanupBytes}", $"endfunc cleanup={cleanup}"));
            if (binary.EntryDistance != reconstruction.EntryDistance) differences.Add(new(-1, binary.EntryDistance.ToString(), reconstruction.EntryDistance.ToString()));
            notes.Add("Standard prologue/epilogue verified by exact original bytes; NOPs and unreachable instructions excluded from both paths.");
            notes.Add("Branch targets compared by reachable instruction index; effective memory operands include argument offsets and selector defaults." );
            if (reconstruction.CleanupBytes is null && reconstruction.Arguments?.Count > 0) notes.Add("Original func.mac defaults to caller cleanup (argsize=0). Legacy fixture emission infers argument-size cleanup; explicitly use CleanupBytes=0 when executing this reconstruction as the reference.");
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or KeyNotFoundException) { differences.Add(new(-1, ex.Message, null)); }
        // Exceptions outside the three caught types still propagate to the caller.
        return new(binary.Name, differences.Count == 0, "Reachable typed instruction/operand/control-flow comparison; reconstruction has no independent encoded-byte listing", differences, notes);
    }
    private static string[] Canonical(IrFunction function, IReadOnlyDictionary<string,int> symbols)
    {
        // A duplicate label name makes ToDictionary throw ArgumentException, which Compare turns
        // into a difference.
        var code = function.Instructions; var labels = code.Select((i,n)=>(i,n)).Where(p=>p.i.Operation=="LABEL").ToDictionary(p=>p.i.Operands[0].Text,p=>p.n);
        var reach = new HashSet<int>(); var q = new Queue<int>(); q.Enqueue(0);
        // Breadth-first reachability from instruction 0: JMP follows only its target, conditional
        // branches follow target and fall-through, and RET/RETF/RETN end a path.
        while(q.TryDequeue(out var n)) if(n<code.Count && reach.Add(n)){var ins=code[n]; if((ins.Operation=="JMP"||ins.Condition!=BranchCondition.None)){ if(!labels.TryGetValue(ins.Operands[0].Text,out var t)) throw new InvalidDataException("Unknown comparison branch target: "+ins.Operands[0].Text); q.Enqueue(t); if(ins.Operation=="JMP")continue;} if(ins.Operation is not ("RET"or"RETF"or"RETN")) q.Enqueue(n+1);}    
        // Target maps a label to the position of the first kept instruction at or after it; with
        // label at 3 and indexes [0,2,4,5] it gives 2, and past the end it gives the count.
        var indexes = reach.Where(n=>code[n].Operation is not ("LABEL"or"NOP")).Order().ToArray(); int Target(string label)=>Array.FindIndex(indexes,index=>index>=labels[label]) is var i&&i>=0?i:indexes.Length;
        string Render(int index)
        {
            // Conditional branches render by condition, not mnemonic; width falls back to Word
            // without a register or memory operand.
            var ins = code[index]; var op = ins.Condition!=BranchCondition.None ? "CC:"+ins.Condition : ins.Operation; var width = ins.Operands.FirstOrDefault(o=>o.Kind is "Register"or"Memory")?.Width??RegisterWidth.Word;
            return op+"/"+ins.Prefix+"/"+(ins.Operation=="CALL"?ins.CallDistance+"/":"")+string.Join(";",ins.Operands.Select(operand =>
            {
                if(ins.Operation=="JMP"||ins.Condition!= BranchCondition.None)return "target:"+Target(operand.Text);
                if(operand.Register is{} reg) return "reg:"+reg; 
                if(operand.Memory is{} memory)
                {
                    var displacement=memory.Displacement; var memoryBase=memory.Base; var segment=memory.Segment;
                    if(memory.Symbol is{} symbol)
                    {
                        // Named arguments become SS:BP-relative, skipping the saved return address
                        // and BP: offset 2 on a near entry gives displacement 6.
                        if(function.Arguments?.FirstOrDefault(a=>a.Name==symbol) is{} argument){memoryBase=X86Register.BP;segment="SS";displacement+=argument.Offset+(function.EntryDistance==CallDistance.Far?6:4);}
                        else displacement+= symbols.TryGetValue(symbol,out var value)?value:throw new InvalidDataException("Unresolved comparison memory symbol: "+symbol);
                    }
                    // Without an explicit segment, BP as base or index implies SS, otherwise DS.
                    segment??=memoryBase==X86Register.BP||memory.Index==X86Register.BP?"SS":"DS";
                    var w=ins.Operation is "LDS"or"LES"?RegisterWidth.Dword:memory.Width??operand.Width??width;
                    // Casting to ushort wraps negatives, so -2 renders as 65534.
                    return $"mem:{w}:{segment}:{memoryBase}:{memory.Index}:{(ushort)displacement}";
                }
                if(operand.Kind=="Immediate"||symbols.ContainsKey(operand.Text))
                {
                    var sourceValue=operand.ImmediateValue??symbols[operand.Text];
                    // A byte immediate used at a wider width is sign-extended: 0xFF becomes -1,
                    // then 65535 under a word mask.
                    if(operand.Width==RegisterWidth.Byte&&width!=RegisterWidth.Byte)sourceValue=unchecked((sbyte)sourceValue);
                    var mask=(uint)(width==RegisterWidth.Byte?0xff:width==RegisterWidth.Dword?0xffffffff:0xffff);
                    return"imm:"+((uint)sourceValue&mask);
                }
                // Anything unresolved is compared by its raw text.
                return"symbol:"+operand.Text;
            }));
        }
        return indexes.Select(Render).ToArray();
    }
}
