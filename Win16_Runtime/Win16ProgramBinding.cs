namespace Win16_Runtime;

/// <summary>
/// One approved address of a native program: a Code binding carries the block that runs there,
/// an Import binding carries none.
/// </summary>
public sealed record Win16ProgramBinding(Win16CodeAddress Address, Win16ProgramAddressKind Kind, string Identity,
    Win16NativeBlock? Entry = null);
