/*
 * Copies a byte span into a fresh memory region that is readable, writable and executable, and
 * returns its address. Windows uses VirtualAlloc and VirtualFree, while Linux and macOS use
 * anonymous private mmap and munmap. The two POSIX helpers differ only in their flag values.
 * Callers must keep the returned pointer and the byte length, and pass both back to Free.
 */
using System.Runtime.InteropServices;

namespace Translator.CodeGen;

/// <summary>Allocates a bounded executable memory region for generated AMD64 bodies.</summary>
public static class ExecutableMemory
{
    /// <summary>Copies bytes into a new readable and executable allocation.</summary>
    public static nint Allocate(ReadOnlySpan<byte> bytes)
    {
        // Rejected before any mapping call, so a zero-length region is never requested.
        if(bytes.IsEmpty)throw new ArgumentException("Executable allocation cannot be empty.",nameof(bytes));
        if(!OperatingSystem.IsWindows()&&!OperatingSystem.IsLinux()&&!OperatingSystem.IsMacOS())throw new PlatformNotSupportedException("Executable AMD64 is supported on Windows, Linux, and macOS.");
        nint pointer;
        if(OperatingSystem.IsWindows())
        {
            // Reserve and commit happen in one call, and the region is writable so that the copy
            // below can fill it.
            pointer=VirtualAlloc(0,(nuint)bytes.Length,MemoryCommit|MemoryReserve,ExecuteReadWrite);
            if(pointer==0)throw new InvalidOperationException("VirtualAlloc failed with Win32 error "+Marshal.GetLastWin32Error()+".");
        }else{
            var protection=PosixRead|PosixWrite|PosixExecute;
            // The anonymous-mapping flag has a different value on each platform, and macOS also
            // needs the JIT flag, so each platform has its own helper.
            pointer=OperatingSystem.IsMacOS()?MapAnonymousMacOs(bytes.Length,protection):MapAnonymousLinux(bytes.Length,protection);
        }
        // The span is copied into a temporary array because this Marshal.Copy overload takes an
        // array source.
        Marshal.Copy(bytes.ToArray(),0,pointer,bytes.Length);
        return pointer;
    }
    private const uint MemoryCommit=0x00001000;private const uint MemoryReserve=0x00002000;
    private const uint ExecuteReadWrite=0x40;private const uint MemoryRelease=0x00008000;
    private const int PosixRead=0x1;private const int PosixWrite=0x2;private const int PosixExecute=0x4;
    private const int PosixPrivate=0x2;private const int PosixAnonymousLinux=0x20;
    private const int PosixAnonymousMacOs=0x1000;private const int PosixJit=0x800;
    private static nint MapAnonymousLinux(int length,int protection)
    {
        var mapped=mmap(0,(nuint)length,protection,PosixPrivate|PosixAnonymousLinux,-1,0);
        // mmap reports failure as -1 rather than 0. Because the import sets SetLastError,
        // GetLastWin32Error returns errno here.
        if(mapped==(nint)(-1))throw new InvalidOperationException("mmap failed with errno "+Marshal.GetLastWin32Error()+".");
        return mapped;
    }
    private static nint MapAnonymousMacOs(int length,int protection)
    {
        var mapped=mmap(0,(nuint)length,protection,PosixPrivate|PosixJit|PosixAnonymousMacOs,-1,0);
        if(mapped==(nint)(-1))throw new InvalidOperationException("mmap failed with errno "+Marshal.GetLastWin32Error()+".");
        return mapped;
    }
    /// <summary>Releases a previously allocated executable region.</summary>
    public static void Free(nint pointer,int length)
    {
        if(OperatingSystem.IsWindows())
        {
            // A release must pass size 0 and frees the whole reservation, so on Windows the length
            // argument is ignored.
            if(!VirtualFree(pointer,0,MemoryRelease))throw new InvalidOperationException("VirtualFree failed with Win32 error "+Marshal.GetLastWin32Error()+".");
        }else if(!OperatingSystem.IsLinux()&&!OperatingSystem.IsMacOS())throw new PlatformNotSupportedException("Executable AMD64 is supported on Windows, Linux, and macOS.");
        else if(munmap(pointer,(nuint)length)!=0)throw new InvalidOperationException("munmap failed with errno "+Marshal.GetLastWin32Error()+".");
    }
    [DllImport("kernel32",SetLastError=true)]private static extern nint VirtualAlloc(nint address,nuint size,uint type,uint protect);
    [DllImport("kernel32",SetLastError=true)][return:MarshalAs(UnmanagedType.Bool)]private static extern bool VirtualFree(nint address,nuint size,uint type);
    [DllImport("libc",SetLastError=true)]private static extern nint mmap(nint address,nuint length,int protection,int flags,int descriptor,nint offset);
    [DllImport("libc",SetLastError=true)]private static extern int munmap(nint address,nuint length);
}
