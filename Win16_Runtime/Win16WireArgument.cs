namespace Win16_Runtime;

/// <summary>
/// Description of one leaf argument as it appears on the 16-bit stack.
/// </summary>
public sealed record Win16WireArgument(string Name, string WireType, int Bytes,
    int StackWord, string Marshalling, string? OriginalType = null);
