/*
 * Answers three KERNEL exports from values fixed at construction. One returns two packed version
 * words. The other two copy either the module path or the Windows directory into a caller buffer
 * as Latin-1 bytes ending in a zero byte.
 */
using System.Text;
namespace Win16_Runtime;
public sealed class Win16TaskSystem : IDisposable
{
    private SegmentMemory
        _memory;
    private ushort
        _instance;
    private string
        _modulePath, _windowsDirectory;
    private ushort
        _windowsVersion, _dosVersion;
    private bool _disposed;
    /// <summary>
    /// The DOS version goes in the high word of the result (DX) and the Windows version in the low
    /// word (AX).
    /// </summary>
    public Win16TaskSystem(SegmentMemory memory,ushort instance,string modulePath,string windowsDirectory,ushort windowsVersion=0x0a03,ushort dosVersion=0x0500)
    {_memory=memory;_instance=instance;_modulePath=modulePath;_windowsDirectory=windowsDirectory;_windowsVersion=windowsVersion;_dosVersion=dosVersion;}
    public ushort Invoke(string identity,ref MachineState state)
    { ObjectDisposedException.ThrowIf(_disposed,this);if(!Implemented.Contains(identity))throw new NotSupportedException(identity);var contract=Win16ExportContracts.Get(identity);var saved=state;
        uint Arg(int p)=>contract.Argument(p,_memory,saved);uint result=0;
        // KERNEL.#49 takes an instance, a buffer and a signed length, while KERNEL.#134 takes a
        // buffer and an unsigned length. A negative length for #49 writes nothing and returns 0.
        if(identity=="KERNEL.#3")result=(uint)_dosVersion<<16|_windowsVersion;else{bool moduleFile=identity=="KERNEL.#49";uint buffer=Arg(moduleFile?1:0);int length=moduleFile?unchecked((short)Arg(2)):unchecked((ushort)Arg(1));
        // For KERNEL.#134, a buffer too small for the text returns the size it needs: "C:\WIN"
        // with length 6 returns 7. Otherwise min(text, length-1) bytes are written, followed by a
        // zero byte, and the copied count is returned. A 20-byte path with length 10 writes 9
        // bytes plus the zero and returns 9.
        if(!moduleFile||Arg(0)==0||Arg(0)==_instance){byte[] text=Encoding.Latin1.GetBytes(moduleFile?_modulePath:_windowsDirectory);if(text.Length>=0xffff)throw new NotSupportedException("Environment path exceeds original-width API length.");if(!moduleFile&&length<=text.Length)result=(uint)text.Length+1;else if(length>0){_memory.ValidateBufferWrite((ushort)(buffer>>16),(ushort)buffer,length);int copy=Math.Min(text.Length,length-1);var output=new byte[copy+1];text.AsSpan(0,copy).CopyTo(output);Win16TaskKernelServices.WriteBuffer(_memory,buffer,output);result=(uint)copy;}}}
        state.AX=(ushort)result;if(contract.ReturnBytes==4)state.DX=(ushort)(result>>16);return contract.CleanupBytes;
    }
    /// <summary>
    /// Nothing is released here, and later Invoke calls throw.
    /// </summary>
    public void Dispose()=>_disposed=true;
    public static ISet<string> Implemented { get; } = new HashSet<string>
    { "KERNEL.#3","KERNEL.#49","KERNEL.#134" };
}
