namespace Win16_Runtime;

/// <summary>
/// Win16 POINT ABI value: signed X/Y members at a four-byte ABI size.
/// </summary>
public readonly record struct Win16Point(short X, short Y);

/// <summary>
/// Win16 RECT ABI value: Left/Top/Right/Bottom members at an eight-byte ABI size.
/// </summary>
public readonly record struct Win16Rect(short Left, short Top, short Right, short Bottom);
