namespace Win16_Runtime;

/// <summary>Backend for effectful GUI libraries and their dynamic exports.</summary>
public interface IWin16GuiBackend
{
   /// <summary>Invokes an export by DLL module and name.</summary>
   /// <param name="module">Canonical GUI library name without path or extension.</param>
   /// <param name="function">Ordinal-decimal or case-sensitive export name.</param>
   /// <param name="arguments">Pascal-ordered native argument values.</param>
   /// <returns>Native return value.</returns>
   nint Call(string module, string function, params ReadOnlySpan<nint> arguments);
}
