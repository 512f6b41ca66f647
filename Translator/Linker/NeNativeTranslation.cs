/*
 * Translates a Win16 NE binary into linked x64 machine code. Compile analyzes the program graph
 * from one or more roots and can cut it down to a chosen set of functions. It builds IR from the
 * bytes, normalizes it through a fixed pass pipeline, and can check each function against a
 * reconstructed module. It then checks that the relocations it depends on were applied and builds
 * a name-to-address lookup. Finally it generates every function into one buffer and records symbol
 * offsets, relocations and the boundaries that fail when reached.
 */
using System.Text.Json;
using Iced.Intel;
using Win16_Runtime;
using Translator.Binary;
using Translator.Analysis;
using Translator.CodeGen;
using Translator.Core;
using Translator.IR;
using Translator.Transform;

namespace Translator.Linker;

public static class NeNativeTranslation
{
    /// <summary>
    /// The passes run in the order given. Any diagnostic at all throws, so only a module that
    /// passes cleanly is returned.
    /// </summary>
    public static IrModule Normalize(IrModule module)
    {
        var result = new TranslationPipeline(new RegisterNormalizationPass(),new OperandWidthNormalizationPass(),new ArithmeticWidthNormalizationPass(),new FlagSemanticsNormalizationPass(),new ControlFlowNormalizationPass(),new NativeCompatibilityValidationPass()).Run(module);
        if(result.Diagnostics.Count!=0)throw new NotSupportedException(string.Join(Environment.NewLine,result.Diagnostics.Select(d=>$"{d.Code} at {d.Source?.File}: {d.Message} [{d.OriginalText}]")));
        return result.Module;
    }
    public static NeNativeArtifact Compile(ReadOnlySpan<byte> bytes,string root,NeLoadedProgram image,NeVerifiedSymbols? symbols=null,IrModule? reconstruction=null,IReadOnlyDictionary<string,int>? comparisonBindings=null,IReadOnlyDictionary<string,Win16ApiMetadata>? nativeContracts=null,IReadOnlyList<string>? additionalRoots=null,ISet<NeBinaryAddress>? includedFunctions=null,IReadOnlyDictionary<string,Win16CodeAddress>? rejectedImports=null,bool resolveIndirectTransfers=false,ISet<NeBinaryAddress>? rejectedIndirectSites=null)
    {
        var graph = new NeProgramAnalyzer().Analyze(bytes,root,symbols,resolveIndirectTransfers:resolveIndirectTransfers);
        if(additionalRoots is {Count:>0})
        {
            // The span is copied to an array because a ReadOnlySpan cannot be captured by the
            // lambda that analyzes each extra root.
            var snapshot=bytes.ToArray();var graphs=new[]{graph}.Concat(additionalRoots.Select(r=>new NeProgramAnalyzer().Analyze(snapshot,r,symbols,resolveIndirectTransfers:resolveIndirectTransfers))).ToArray();
            // When graphs are merged, entries with the same address keep the first one seen, which
            // is the main root's graph. Closure counts as complete only if every graph was
            // complete.
            graph=graph with{Functions=graphs.SelectMany(g=>g.Functions).DistinctBy(f=>f.Address).OrderBy(f=>f.Address).ToArray(),Dependencies=graphs.SelectMany(g=>g.Dependencies).Distinct().OrderBy(d=>d.Site).ToArray(),Diagnostics=graphs.SelectMany(g=>g.Diagnostics).Distinct().OrderBy(d=>d.Address).ToArray(),Entries=graphs.SelectMany(g=>g.Entries).DistinctBy(e=>e.Address).OrderBy(e=>e.Address).ToArray(),ClosureComplete=graphs.All(g=>g.ClosureComplete)};
        }
        var includedRoutines=new HashSet<NeBinaryAddress>();
        if(includedFunctions is not null)
        {
            // The root must be among the included functions, and each included address must be a
            // function that the analysis discovered.
            if(!includedFunctions.Contains(graph.Root)||includedFunctions.Any(a=>!graph.Functions.Any(f=>f.Address==a)))throw new InvalidDataException("Every bounded translation function must have original discovery evidence.");
            var selected=graph.Functions.Where(f=>includedFunctions.Contains(f.Address)).ToArray();
            // Call and jump targets outside the selected set become included routines. Data
            // references and jump table targets are left out. These routines are later bound to
            // their original loaded addresses and listed as fatal boundaries.
            includedRoutines=selected.SelectMany(f=>f.Dependencies).Where(d=>d.Target is {} a&&!includedFunctions.Contains(a)&&d.Kind is not("DataReference" or "JumpTableTarget")).Select(d=>d.Target!.Value).ToHashSet();
            var selectedDependencies=selected.SelectMany(f=>f.Dependencies).ToArray();
            // Cutting the graph makes closure incomplete. A diagnostic survives only if its
            // address matches an instruction in a selected function.
            graph=graph with{Functions=selected,Dependencies=selectedDependencies,ClosureComplete=false,Diagnostics=graph.Diagnostics.Where(d=>selected.Any(f=>f.Instructions.Any(i=>i.Address==d.Address))).ToArray()};
        }
        if(image.Report.Sha256!=graph.ExecutableSha256)throw new InvalidDataException("Loaded image and binary graph identities disagree.");
        // The bounded builder is used whenever a selection exists. Otherwise the builder depends
        // on whether native contracts were supplied.
        var module=includedFunctions is null?nativeContracts is null?new NeBinaryIrBuilder().Build(bytes,graph):new NeBinaryIrBuilder().BuildWithContracts(bytes,graph,nativeContracts):new NeBinaryIrBuilder().BuildBounded(bytes,graph,nativeContracts,rejectedImports?.Keys.ToHashSet()??[],includedRoutines,rejectedIndirectSites);
        module=Normalize(module);var comparisons=new List<NeAssemblyComparison>();
        if(reconstruction is not null)
        {
            // The reconstruction goes through the same normalization so both sides are compared in
            // the same form. Each binary function needs exactly one reconstructed function with
            // its name, and any difference throws.
            var rebuilt=Normalize(reconstruction);
            foreach(var function in module.Functions)
            {
                var rebuiltFunction=rebuilt.Functions.SingleOrDefault(f=>f.Name==function.Name)??throw new InvalidDataException($"No reconstructed function matching binary symbol {function.Name}; supply verified name metadata.");
                var comparison=NeAssemblyEquivalence.Compare(function,rebuiltFunction,comparisonBindings);comparisons.Add(comparison);
                if(!comparison.Equivalent)throw new InvalidDataException($"Reconstruction/binary mismatch for {function.Name}: {JsonSerializer.Serialize(comparison.Differences)}");
            }
        }
        foreach(var relocation in image.Report.Relocations)
        {
            var record=relocation.Relocation;
            // A relocation in a code segment is skipped unless one of its source offsets lies
            // inside a translated instruction or is the target of a data reference. For example,
            // an instruction at offset 0x10 with size 3 covers offsets 0x10 to 0x12. Relocations
            // in data segments are always checked.
            if(!image.Report.Segments.Single(s=>s.SegmentIndex==record.SourceSegmentIndex).IsData&&!graph.Functions.SelectMany(f=>f.Instructions).Any(i=>i.Address.SegmentIndex==record.SourceSegmentIndex&&record.SourceOffsets.Any(o=>o>=i.Address.Offset&&o<i.Address.Offset+i.Size))&&!graph.Dependencies.Any(d=>d.Kind=="DataReference"&&d.Target is {} a&&a.SegmentIndex==record.SourceSegmentIndex&&record.SourceOffsets.Contains(a.Offset)))continue;
            if(relocation.Status!="Applied")throw new InvalidDataException($"Required binary relocation {record.SourceSegmentIndex:X4}:{record.SourceOffset:X4} is {relocation.Status}: {relocation.Diagnostic}.");
        }
        // Maps each segment's selector symbol to the selector assigned at load time.
        var segmentBindings=image.Report.Segments.ToDictionary(s=>NeBinaryIrBuilder.SelectorSymbol(s.SegmentIndex),s=>(int)s.Selector);
        // Function names resolve to the loaded selector of their original segment plus their
        // original offset.
        var lookup=module.Functions.ToDictionary(f=>f.Name,f=>new Win16CodeAddress(image.SelectorFor(f.OriginalSegmentIndex!.Value),f.OriginalOffset!.Value));
        // Contract entries are placed at selector 0xF000 at their entry offset and replace any
        // earlier entry with the same name.
        if(nativeContracts is not null)foreach(var contract in nativeContracts.Values)lookup[contract.Identity.CanonicalName]=new Win16CodeAddress(0xF000,contract.EntryOffset);
        foreach(var routine in includedRoutines)lookup[NeBinaryIrBuilder.NativeSymbol(routine)]=image.Resolve(routine.SegmentIndex,routine.Offset);
        // Rejected imports are bound under a prefixed name to the address supplied by the caller.
        if(rejectedImports is not null)foreach(var routine in rejectedImports)lookup["__rejected_"+routine.Key]=routine.Value;
        var functions=new List<NeCompiledFunction>();var offsets=new Dictionary<string,int>(StringComparer.Ordinal);var bytesOut=new List<byte>();var relocations=new List<MachineCodeRelocation>();
        foreach(var function in module.Functions)
        {
            while(bytesOut.Count%16!=0)bytesOut.Add(0x90); // one-byte x86 no-op padding
            // The offset is taken after padding, so each function starts on a 16-byte boundary.
            // For example, a 37-byte buffer gets 11 no-ops, and the function starts at 48.
            var offset=bytesOut.Count;var original=new NeBinaryAddress(function.OriginalSegmentIndex!.Value,function.OriginalOffset!.Value);var symbol=NeBinaryIrBuilder.NativeSymbol(original);
            var code=new Win16BodyCodeGenerator().Generate(function,X64Abi.Windows,segmentBindings,module,lookup);
            offsets.Add(symbol,offset);functions.Add(new NeCompiledFunction(original,function.Name,symbol,offset,function.EntryDistance,code));
            // Relocation offsets are relative to the function, so they are shifted by its start in
            // the combined buffer.
            bytesOut.AddRange(code.Bytes);relocations.AddRange((code.Relocations??[]).Select(r=>r with{Offset=r.Offset+offset}));
        }
        // Every function left in the graph is marked as compiled, including those from a bounded
        // selection.
        graph=graph with{Functions=[.. graph.Functions.Select(f=>f with{TranslationStatus="NativeCompiled"})]};
        return new NeNativeArtifact(graph.ExecutableSha256,graph,module,functions.AsReadOnly(),new MachineCodeArtifact(bytesOut.ToArray(),"AMD64",X64Abi.Windows,"Linked binary-derived Win16 bodies; MachineState ABI v2/44 bytes",relocations.AsReadOnly()),offsets,image.Report.Segments){ReconstructionComparisons=comparisons.AsReadOnly(),
        FatalBoundaries=[.. includedRoutines.Select(a=>$"Original routine {a.Identity}: unregistered target, fatal if reached").Concat((rejectedImports?.Keys??[]).Select(i=>$"Import {i}: fatal rejection, no signature or successful stub")).Concat((rejectedIndirectSites??new HashSet<NeBinaryAddress>()).Select(a=>$"Indirect call {a.Identity}: fatal if reached, no target guessed")).Order(StringComparer.Ordinal)]};
    }
}
