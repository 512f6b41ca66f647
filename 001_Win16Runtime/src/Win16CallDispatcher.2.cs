using System.Buffers.Binary;
using System.Runtime.CompilerServices;
namespace Win16_Runtime;

/// <summary>Actual Win16 convention for an API function.</summary>
public enum Win16ApiConvention
{
   /// <summary>Pascal: caller supplies arguments and callee cleans the stack.</summary>
   Pascal,
   /// <summary>Cdecl: caller supplies and cleans the variable argument stack.</summary>
   Cdecl
}

/// <summary>Order in which arguments are pushed onto the guest stack.</summary>
public enum Win16ArgumentOrder
{
   /// <summary>First argument is pushed first.</summary>
   LeftToRight,
   /// <summary>Last argument is pushed first.</summary>
   RightToLeft
}

/// <summary>Resolution of a call target.</summary>
public enum Win16CallTargetKind
{
   /// <summary>Target inside the translated program.</summary>
   Internal,
   /// <summary>Target in an imported module.</summary>
   Imported,
   /// <summary>Target computed at run time.</summary>
   Dynamic,
   /// <summary>Target that could not be resolved.</summary>
   Unresolved
}

/// <summary>Destination interpretation for a far or near control transfer.</summary>
public delegate void Win16ControlTransfer(ref MachineState state, SegmentMemory memory,
   uint value, ushort form);
