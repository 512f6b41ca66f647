namespace Win16_Runtime;

/// <summary>A machine fault raised when a translator writes to an executable code selector.</summary>
public sealed record Win16ExecutableWriteFault(ushort Selector, ushort Offset, int Bytes, bool ThroughAlias);
