namespace Win16_Runtime;

/// <summary>Known Win16 return-value representation.</summary>
public enum Win16ValueType
{
   /// <summary>16-bit unsigned integer.</summary>
   Word,
   /// <summary>32-bit type named DWORD.</summary>
   Dword,
   /// <summary>Opaque 16-bit Win16 handle.</summary>
   Handle,
   /// <summary>BOOL stored as an explicitly zero-extended 16-bit AX value.</summary>
   Bool,
   /// <summary>16:16 far pointer.</summary>
   FarPointer,
   /// <summary>Signed 16-bit integer.</summary>
   SignedWord,
   /// <summary>Signed 32-bit integer.</summary>
   SignedDword,
   /// <summary>BYTE stored in AX; high AH is immaterial.</summary>
   Byte,
   /// <summary>Signed 8-bit integer stored in AX; high AH is immaterial.</summary>
   SignedByte
}

/// <summary>Native implementation of one imported API signature.</summary>
/// <param name="state">Mutable guest machine state.</param>
/// <param name="memory">Segment memory.</param>
/// <param name="dispatcher">Dispatcher for nested callbacks.</param>
/// <param name="context">Current imported call context.</param>
/// <returns>Stack bytes to release before RETF.</returns>
public delegate ushort Win16TranslatedFunction(ref MachineState state,
   SegmentMemory memory, Win16CallDispatcher dispatcher, Win16CallContext context);
