namespace Win16_Runtime;

/// <summary>Native implementation for a DOS or BIOS interrupt vector.</summary>
public delegate void Win16InterruptService(ref MachineState state, SegmentMemory memory,
   byte vector);
