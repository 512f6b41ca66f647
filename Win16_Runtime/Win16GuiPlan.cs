namespace Win16_Runtime;

/// <summary>
/// A Win16 import, identified by module and ordinal, and the native function that serves it.
/// </summary>
public sealed record Win16GuiPlan(string Module, ushort Ordinal, string NativeName, IReadOnlyList<string> Arguments, string Result, uint Failure, int ReleaseArgument)
{
    /// <summary>
    /// Builds the key used by the implemented set, such as "GDI.#57".
    /// </summary>
    public string Identity => $"{Module}.#{Ordinal}";
}
