namespace Win16_Runtime;

/// <summary>Whether a generated image exposes executable code or an imported constant.</summary>
public enum Win16ImportKind
{
   /// <summary>Procedure entry point.</summary>
   Procedure
}
