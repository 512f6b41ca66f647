namespace Win16_Runtime;

/// <summary>Effectful operation attached to the generated NE import table.</summary>
/// <param name="state">Mutable machine state.</param>
/// <param name="memory">Segment memory for guest strings and buffers.</param>
/// <returns>Stack bytes to remove before RETF, commonly zero for cdecl.</returns>
public delegate ushort Win16ProgramImport(ref MachineState state, SegmentMemory memory);

/// <summary>Native block operating on the machine state only.</summary>
/// <param name="state">Mutable machine state.</param>
/// <returns>Stack bytes to remove before returning.</returns>
public delegate ushort Win16NativeBlock(ref MachineState state);
