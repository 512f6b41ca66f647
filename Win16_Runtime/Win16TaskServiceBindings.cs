/*
 * Loads the table of callable service bindings from an embedded JSON resource and answers whether
 * a binding is wired. It can be wired natively, through exports from a native module, or in
 * managed code, through the Implemented sets of the task service classes.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Translator.Binary;

namespace Win16_Runtime;

public sealed record Win16TaskServiceBinding(string Identity,string ServiceClass,string ManagedSource,string NativeSource,string NativeExport,string Invocation,IReadOnlyList<string> ContractTests,string Limitations)
{
    /// <summary>
    /// The module number comes from the text before the first dot: KERNEL maps to 1 up to WEP4UTIL
    /// to 4. Any other prefix throws.
    /// </summary>
    public ushort NativeModule => Identity.Split('.')[0] switch{"KERNEL"=>1,"USER"=>2,"GDI"=>3,"WEP4UTIL"=>4,_=>throw new InvalidDataException("Unknown service module.")};
    public ushort Ordinal => Win16ExportContracts.Get(Identity).Ordinal;
}
public static class Win16TaskServiceBindings
{
    /// <summary>
    /// Loaded once on first use. A load failure surfaces as a TypeInitializationException.
    /// </summary>
    public static IReadOnlyDictionary<string,Win16TaskServiceBinding> All { get; } = Load();
    public const string Dispatcher = "__win16_import_dispatch";
    /// <summary>
    /// Rejects an entry whose contract kind is Constant, a repeated identity (matched ordinally),
    /// an Invocation other than State, Ordinal or ModuleOrdinal, or an empty test list.
    /// </summary>
    private static IReadOnlyDictionary<string,Win16TaskServiceBinding> Load()
    {using var stream=typeof(Win16TaskServiceBindings).Assembly.GetManifestResourceStream("Win16.Runtime.Win16TaskServiceBindings.json")!;var items=JsonSerializer.Deserialize<Win16TaskServiceBinding[]>(stream)??throw new InvalidDataException("Missing service bindings.");var map=new Dictionary<string,Win16TaskServiceBinding>(StringComparer.Ordinal);foreach(var i in items){if(Win16ExportContracts.Get(i.Identity).Kind=="Constant"||!map.TryAdd(i.Identity,i))throw new InvalidDataException("Constant or duplicate callable service binding: "+i.Identity);if(i.Invocation is not("State"or"Ordinal"or"ModuleOrdinal")||i.ContractTests.Count==0)throw new InvalidDataException("Invalid service binding: "+i.Identity);}return new ReadOnlyDictionary<string,Win16TaskServiceBinding>(map);}
    /// <summary>
    /// A binding counts as native only when both the shared dispatcher and its own export are
    /// present.
    /// </summary>
    public static bool IsNativeBound(Win16TaskServiceBinding binding,IReadOnlyDictionary<string,int> exports)=>exports.ContainsKey(Dispatcher)&&exports.ContainsKey(binding.NativeExport);
    /// <summary>
    /// Checks the Implemented sets of all seven task service classes.
    /// </summary>
    public static bool IsManagedOwnerWired(string identity)=>Win16TaskKernelServices.Implemented.Contains(identity)||Win16TaskResources.Implemented.Contains(identity)||Win16TaskFiles.Implemented.Contains(identity)||Win16TaskProfiles.Implemented.Contains(identity)||Win16TaskSystem.Implemented.Contains(identity)||Win16TaskInstances.Implemented.Contains(identity)||Win16TaskGui.Implemented.Contains(identity);
}
