namespace Win16_Runtime;

/// <summary>How arguments cross the runtime boundary.</summary>
public enum Win16Marshalling
{
   /// <summary>Arguments are passed as plain stack values.</summary>
   StackValues
}
