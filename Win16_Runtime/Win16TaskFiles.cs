/*
 * Handles four kernel file exports by identity: open for reading, close, read and seek. Arguments
 * are read through each export's contract, and results go back in AX, plus DX for 4-byte returns.
 * Open resolves names against the launch directory, fills a 136-byte DOS-style record and stores
 * the stream under a new handle. Later calls look up that handle, and Dispose closes every stream
 * still open.
 */
namespace Win16_Runtime;

// The task file exports open existing files read-only, resolving names against the launch
// directory, and keep a bounded process-local handle table.
public sealed class Win16TaskFiles:IDisposable
{
    /// <summary>
    /// Only these identities are accepted; Invoke throws NotSupportedException for any other.
    /// </summary>
    public static ISet<string> Implemented { get; } = new HashSet<string>
    {
        "KERNEL.#74","KERNEL.#81","KERNEL.#82","KERNEL.#84"
    };
    private readonly SegmentMemory _memory;
    private readonly string _directory;
    private readonly Dictionary<ushort,FileStream> _streams=new();
    /// <summary>
    /// Handles start at 3 and only increase, so closed handles are never reused.
    /// </summary>
    private int _nextHandle=3;
    private bool _disposed;
    // Number of handles currently open.
    public int OpenCount => _streams.Count;

    public Win16TaskFiles(SegmentMemory memory,string directory)
    {
        _memory=memory; _directory=Path.GetFullPath(directory);
    }

    /// <summary>
    /// On non-Windows hosts DOS backslashes become the native separator before the name is combined
    /// with the launch directory.
    /// </summary>
    private string Resolve(string path)
    {
        if(!OperatingSystem.IsWindows()) path=path.Replace('\\',Path.DirectorySeparatorChar);
        string full=Path.GetFullPath(Path.Combine(_directory,path));
        string root=Path.EndsInDirectorySeparator(_directory)
            ?_directory:_directory+Path.DirectorySeparatorChar;
        var comparison=OperatingSystem.IsWindows()
            ?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal;
        // A name that resolves outside the directory, such as "..\x", is rejected, and so is the
        // directory itself, since it lacks the trailing separator. The exception later maps to DOS
        // error 5.
        if(!full.StartsWith(root,comparison)) throw new UnauthorizedAccessException();
        return full;
    }

    // A null buffer is valid only for a zero-length transfer.
    private void ValidateBuffer(uint pointer,int bytes)
    {
        if(bytes!=0) _memory.ValidateBufferWrite(
            unchecked((ushort)(pointer>>16)),unchecked((ushort)pointer),bytes);
    }

    /// <summary>
    /// Maps .NET failures to DOS codes: 2 for file not found, 3 for a missing directory or an
    /// overlong path, and 5 for everything else.
    /// </summary>
    private static ushort DosError(Exception error) => error switch
    {
        FileNotFoundException=>2, DirectoryNotFoundException=>3,
        UnauthorizedAccessException=>5, PathTooLongException=>3,
        _=>5
    };

    public ushort Invoke(string identity,ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);
        if(!Implemented.Contains(identity)) throw new NotSupportedException(identity);
        var contract=Win16ExportContracts.Get(identity);
        // Arguments are read from this copy, so nothing written to state afterwards changes them.
        var saved=state;
        uint Arg(int index)=>contract.Argument(index,_memory,in saved);
        // 0xffff is the failure result unless a branch below replaces it.
        uint result=0xffff;
        if(identity=="KERNEL.#74")
        {
            uint openRecord=Arg(1); ValidateBuffer(openRecord,136);
            string path=Win16TaskKernelServices.ReadString(_memory,Arg(0));
            uint access=Arg(2);
            // Byte 0 holds the record length, byte 1 is set to 1, byte 2 receives a DOS error
            // code, and the path goes from byte 8.
            var info=new byte[136]; info[0]=136; info[1]=1;
            const uint ExclusiveOpen=0x10;
            const uint ShareMask=0x70;
            // Only the share bits 0x70 may be set, with a value of at most 0x40. A handle above
            // 0x7fff or 4096 open streams also fails with error 5.
            if(_nextHandle>0x7fff||_streams.Count>=4096
                ||(access&~ShareMask)!=0||(access&ShareMask)>0x40)
            {
                info[2]=5; Win16TaskKernelServices.WriteBuffer(_memory,openRecord,info);
            }
            else
            {
                FileStream? stream=null;
                try
                {
                    string full=Resolve(path);
                    var name=System.Text.Encoding.Latin1.GetBytes(full);
                    // 8 + 127 = 135 bytes keeps the name inside the 136-byte record and leaves at
                    // least the final byte zero.
                    if(name.Length>127) throw new PathTooLongException();
                    // 0x10 denies all sharing, 0x20 allows other readers and 0x30 allows other
                    // writers, while 0x00 and 0x40 allow both.
                    var sharing=(access&ShareMask)switch
                    {
                        ExclusiveOpen=>FileShare.None,
                        0x20=>FileShare.Read,
                        0x30=>FileShare.Write,
                        _=>FileShare.ReadWrite
                    };
                    // Reserve descriptor capacity before copying the path.
                    _streams.EnsureCapacity(_streams.Count+1);
                    stream=new(full,FileMode.Open,FileAccess.Read,sharing);
                    // The DOS record receives a bounded copy of the full path.
                    name.CopyTo(info.AsSpan(8));
                    Win16TaskKernelServices.WriteBuffer(_memory,openRecord,info);
                    ushort handle=unchecked((ushort)_nextHandle++);
                    // Setting stream to null hands ownership to the table, so finally disposes
                    // only a stream that was not stored.
                    _streams.Add(handle,stream); stream=null; result=handle;
                }
                catch(Exception error) when(error is IOException or UnauthorizedAccessException
                    or ArgumentException or NotSupportedException)
                {
                    info[2]=(byte)DosError(error);
                    Win16TaskKernelServices.WriteBuffer(_memory,openRecord,info);
                }
                finally { stream?.Dispose(); }
            }
        }
        else
        {
            ushort handle=unchecked((ushort)Arg(0));
            // An unknown handle returns 0xffff for close and read, and all ones for seek, which
            // also fills DX when the contract returns 4 bytes.
            if(identity=="KERNEL.#84") result=uint.MaxValue;
            if(_streams.TryGetValue(handle,out var stream))
            {
                if(identity=="KERNEL.#81")
                {
                    // The handle is removed before disposal, so it is gone even when disposal
                    // throws and 0xffff is returned.
                    _streams.Remove(handle);
                    try { stream.Dispose(); result=0; }
                    catch(IOException) { result=0xffff; }
                }
                else if(identity=="KERNEL.#82")
                {
                    // The count is taken as 16 bits, so at most 65535 bytes are read in one call.
                    uint buffer=Arg(1); int count=unchecked((ushort)Arg(2));
                    ValidateBuffer(buffer,count);
                    var data=new byte[count]; long old=stream.Position;
                    try
                    {
                        // A single Read may return fewer bytes than asked; the number actually
                        // read is returned.
                        int read=stream.Read(data);
                        if(read!=0) Win16TaskKernelServices.WriteBuffer(
                            _memory,buffer,data.AsSpan(0,read));
                        result=unchecked((uint)read);
                    }
                    catch(IOException)
                    {
                        // Restore the position after a failed read.
                        stream.Position=old; result=0xffff;
                    }
                }
                else if(identity=="KERNEL.#84")
                {
                    int offset=(int)Arg(1); uint origin=Arg(2);
                    long old=stream.Position;
                    // Origins 0, 1 and 2 map to Begin, Current and End. Other values leave the
                    // position alone and the result stays all ones.
                    if(origin<=2) try
                    {
                        long after=stream.Seek(offset,(SeekOrigin)(int)origin);
                        // A position above int.MaxValue is undone, and the result stays all ones.
                        if(after<=int.MaxValue) result=unchecked((uint)after);
                        else stream.Position=old;
                    } catch(IOException) { stream.Position=old; }
                }
                else throw new NotSupportedException(identity);
            }
        }
        state.AX=unchecked((ushort)result);
        if(contract.ReturnBytes==4) state.DX=unchecked((ushort)(result>>16));
        // The caller passes this count on as the number of argument bytes to remove from the
        // stack.
        return contract.CleanupBytes;
    }

    public void Dispose()
    {
        if(_disposed) return;
        // Every stream still open is closed; later calls to Invoke throw ObjectDisposedException.
        foreach(var stream in _streams.Values) stream.Dispose();
        _streams.Clear(); _disposed=true;
    }
}
