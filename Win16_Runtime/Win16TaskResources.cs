/*
 * Serves four KERNEL resource exports for a single task by looking resources up in a private copy
 * of an NE image. The constructor parses the image and gives each resource a reference of 0x8000
 * plus its index. Invoke reads the arguments through the export contract and dispatches on the
 * identity. Resource bytes are copied into a global block on first load, and that block is shared
 * by later loads of the same resource through a use count. Dispose frees every block that is still
 * held.
 */
using Translator.Binary;
namespace Win16_Runtime;

public sealed class Win16TaskResources : IDisposable
{
    /// <summary>
    /// Per-resource state: DataHandle is 0 until the bytes are loaded, and Uses counts the loads
    /// that have not yet been freed.
    /// </summary>
    private sealed class Entry
    {
        public NeResource Resource;
        public ushort Reference;
        public ushort DataHandle;
        public int Uses;
        public Entry(NeResource resource, ushort reference) { Resource=resource; Reference=reference; }
    }
    private readonly byte[] _image;
    private readonly SegmentMemory _memory;
    private readonly Win16GlobalMemoryServices _globals;
    private readonly ushort _instance;
    private readonly Entry[] _entries;
    private bool _disposed;
    public Win16TaskResources(byte[] image,SegmentMemory memory,Win16GlobalMemoryServices globals,ushort instance)
    { _image=image.ToArray();_memory=memory;_globals=globals;_instance=instance;
        var parsed=new NeExecutableReader().Read(_image);
        // The cap keeps every reference inside 0x8000–0xBFFE, so 0x8000+i never overflows a
        // ushort.
        if(parsed.Resources.Count>0x3fff)throw new NotSupportedException("NE resource reference namespace exhausted.");
        _entries=parsed.Resources.Select((r,i)=>new Entry(r,checked((ushort)(0x8000+i)))).ToArray();
    }
    private bool Matches(uint requested,NeResourceIdentity identity)
    {
        // A value of 0xFFFF or less is an integer ID with bit 15 masked, so 0x8005 matches ID 5. A
        // larger value is a segment:offset pointer to a string, which is either "#12" for ID 12 or
        // a name compared without regard to case.
        if(requested<=ushort.MaxValue)return identity.Id==((ushort)requested&0x7fff);
        var text=Win16TaskKernelServices.ReadString(_memory,requested);
        if(text.StartsWith('#')&&ushort.TryParse(text.AsSpan(1),out var id))return identity.Id==(id&0x7fff);
        return identity.Name?.Equals(text,StringComparison.OrdinalIgnoreCase)==true;
    }
    public ushort Invoke(string identity,ref MachineState state)
    { ObjectDisposedException.ThrowIf(_disposed,this);var contract=Win16ExportContracts.Get(identity);var copy=state;uint Arg(int n)=>contract.Argument(n,_memory,copy);uint result=0;
        switch(identity)
        {
            case "KERNEL.#60":{var instance=Arg(0);var name=Arg(1);var type=Arg(2);
                if(instance==0||instance==_instance)
                {var found=_entries.FirstOrDefault(e=>Matches(type,e.Resource.Type)&&Matches(name,e.Resource.Identity));result=(uint)(found?.Reference??0);} break;}
            // The first load allocates a block of the resource's size, copies the image bytes to
            // offset 0 and caches the handle. If the copy fails, the block is freed before the
            // exception is rethrown. A zero-length resource or a failed allocation returns 0. Each
            // load increments Uses and returns the same handle.
            case "KERNEL.#61":{var instance=Arg(0);var reference=(ushort)Arg(1);var entry=_entries.FirstOrDefault(e=>e.Reference==reference);
                if((instance==0||instance==_instance)&&entry is not null&&entry.Uses!=ushort.MaxValue)
                {if(entry.DataHandle==0){if(entry.Resource.Length==0)break;if(entry.Resource.Length>0x10000)throw new NotSupportedException("Huge NE resource needs a multi-selector resource view.");var allocated=_globals.Allocate((uint)entry.Resource.Length,2);if(allocated==0)break;var pointer=_globals.Lock(allocated);try{_memory.WriteBytes(pointer.Segment,0,_image.AsSpan(entry.Resource.FileOffset,entry.Resource.Length));}catch{_globals.FreeForWin16Api(allocated);throw;}_globals.Unlock(allocated);entry.DataHandle=allocated;}entry.Uses++;result=entry.DataHandle;} break;}
            // Only handles owned by a resource are locked. The result packs segment<<16|offset, so
            // DX receives the segment when the contract returns 4 bytes.
            case "KERNEL.#62":{var data=(ushort)Arg(0);var entry=_entries.FirstOrDefault(e=>e.DataHandle!=0&&e.DataHandle==data);
                if(entry is not null){var pointer=_globals.Lock(data);result=(uint)pointer.Segment<<16|pointer.Offset;}break;}
            // A resource handle is freed only when Uses falls to 0. Any other handle is passed to
            // the global free, which returns 0 on success or the handle itself on failure.
            case "KERNEL.#63":{var data=(ushort)Arg(0);var entry=_entries.FirstOrDefault(e=>e.DataHandle!=0&&e.DataHandle==data);
                if(entry is not null){if(entry.Uses>0)entry.Uses--;if(entry.Uses==0){_globals.FreeForWin16Api(entry.DataHandle);entry.DataHandle=0;}result=0;break;}result=_globals.FreeForWin16Api(data)?0:(uint)data;break;}
            default:throw new NotSupportedException(identity);
        }
        state.AX=(ushort)result;if(contract.ReturnBytes==4)state.DX=(ushort)(result>>16);return contract.CleanupBytes;
    }
    /// <summary>
    /// Repeated calls do nothing. Blocks still loaded are freed and their entries reset.
    /// </summary>
    public void Dispose()
    {if(_disposed)return;foreach(var entry in _entries){if(entry.DataHandle!=0)_globals.FreeForWin16Api(entry.DataHandle);entry.DataHandle=0;entry.Uses=0;}_disposed=true;}
    /// <summary>
    /// Read by Win16TaskServiceBindings.IsManagedOwnerWired.
    /// </summary>
    public static ISet<string> Implemented { get; } = new HashSet<string>
    { "KERNEL.#60","KERNEL.#61","KERNEL.#62","KERNEL.#63" };
}
