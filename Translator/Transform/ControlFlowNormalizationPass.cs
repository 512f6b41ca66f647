/*
 * Rebuilds the basic blocks of every function from its flat instruction list and returns a new
 * module holding them, with no diagnostics. Build first maps each LABEL name to its index. It then
 * collects block start indices: index 0, the instruction after each terminator, and every label
 * that a terminator names through its first operand or its indirect transfer targets. Blocks are
 * cut between consecutive starts, and their outgoing edges are chosen from each block's last
 * instruction.
 */
using Translator.Core; using Translator.IR;
namespace Translator.Transform;
public sealed class ControlFlowNormalizationPass : IIrPass
{
    public string Name=>"control-flow-normalization";
    private static readonly HashSet<string> _conditional=new(StringComparer.OrdinalIgnoreCase){"JE","JZ","JNE","JNZ","JB","JC","JAE","JNC","JA","JBE","JL","JLE","JG","JGE"};
    public (IrModule Module, IReadOnlyList<TranslationDiagnostic> Diagnostics) Run(IrModule module)
    {
        var functions=module.Functions.Select(f=>f with{BasicBlocks=Build(f)}).ToArray();
        return (module with{Functions=functions},Array.Empty<TranslationDiagnostic>());
    }
    private static IReadOnlyList<BasicBlock> Build(IrFunction f)
    {
        // Label lookup ignores case, and a repeated label name keeps its last index.
        var i=f.Instructions; var labels=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase); var starts=new SortedSet<int>(); if(i.Count>0)starts.Add(0);
        for(int n=0;n<i.Count;n++) if(i[n].Operation=="LABEL") labels[i[n].Operands[0].Text]=n;
        for(int n=0;n<i.Count;n++)
        {
            // A branch is recognised either by a non-None Condition or by a conditional mnemonic,
            // so both spellings end a block.
            bool terminator=i[n].Operation is "JMP" or "DISPATCH" or "TAIL" or "DYNAMICJMP" or "FLOW" || i[n].Condition!=BranchCondition.None || _conditional.Contains(i[n].Operation) || i[n].Operation is "RET" or "RETF" or "RETN" or "FAULT";
            if(!terminator)continue;
            if(n+1<i.Count)starts.Add(n+1);
            var transfer=i[n].IndirectTransfer;
            if(transfer is not null)foreach(var t in transfer.Targets.Where(t=>t.Label is not null))if(labels.TryGetValue(t.Label!,out var x))starts.Add(x);
            // The first operand is matched against labels for every terminator kind, not only for
            // jumps.
            if(i[n].Operands.Count>0 && labels.TryGetValue(i[n].Operands[0].Text,out var y))starts.Add(y);
        }
        // A start is named by its label text, or by its index otherwise, e.g. block_7 for a start
        // at index 7.
        var vals=starts.ToArray(); var blocks=new List<BasicBlock>(); var names=new Dictionary<int,string>(); foreach(var s in vals)names[s]=i[s].Operation=="LABEL"?i[s].Operands[0].Text:$"block_{s}";
        // A start holding only labels takes the name of the block after it, so edges into it land there.
        for(int n=vals.Length-2;n>=0;n--)if(i.Skip(vals[n]).Take(vals[n+1]-vals[n]).All(x=>x.Operation=="LABEL"))names[vals[n]]=names[vals[n+1]];
        // Jumps to a label-only start resolve to the following block's name; a label that is not
        // found passes through as raw text.
        string Target(string label)=>labels.TryGetValue(label,out var x)&&names.TryGetValue(x,out var t)?t:label;
        for(int n=0;n<vals.Length;n++)
        {
            // A block runs to the next start, with LABEL entries dropped. A start holding only
            // labels yields no block; its name is the next block's.
            int s=vals[n], e=n+1<vals.Length?vals[n+1]:i.Count; var body=i.Skip(s).Take(e-s).Where(x=>x.Operation!="LABEL").ToArray(); if(body.Length==0)continue;
            string name=names[s]; var last=body[^1]; var edges=new List<ControlFlowEdge>();
            // A DISPATCH block gets one indirect edge per target of its IndirectTransfer.
            if(last.Operation=="DISPATCH")edges.AddRange(last.IndirectTransfer!.Targets.Select(t=>new ControlFlowEdge(name,Target(t.Label!),"indirect")));
            else if(last.Operation is "TAIL" or "DYNAMICJMP" or "FLOW")
            {
            }
            else if(last.Operation=="JMP"&&last.Operands.Count>0)edges.Add(new ControlFlowEdge(name,Target(last.Operands[0].Text),"unconditional"));
            else if((last.Condition!=BranchCondition.None || _conditional.Contains(last.Operation)) && last.Operands.Count>0)
            {
                // The false edge goes to the next start's name, e.g. a JNE at index 5 with the
                // next start at 6 gives block_6, or the aliased block name when that start holds
                // only labels.
                edges.Add(new ControlFlowEdge(name,Target(last.Operands[0].Text),"true")); if(n+1<vals.Length)edges.Add(new ControlFlowEdge(name,names[vals[n+1]],"false"));
            }
            else if(last.Operation is not ("RET" or "RETF" or "RETN" or "FAULT") && n+1<vals.Length)edges.Add(new ControlFlowEdge(name,names[vals[n+1]],"fallthrough"));
            // Returns, FAULT, TAIL, DYNAMICJMP and FLOW leave a block with no edges, and the last
            // block never falls through because no later start exists.
            blocks.Add(new BasicBlock(name,body,edges));
        }
        return blocks;
    }
}
