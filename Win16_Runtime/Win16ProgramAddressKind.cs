namespace Win16_Runtime;

/// <summary>Classification of an address in the common Win16 address model.</summary>
public enum Win16ProgramAddressKind
{
   /// <summary>Real-mode code address.</summary>
   Code = 1,
   /// <summary>Imported Win16 API far-call target.</summary>
   Import = 2,
   /// <summary>Data address.</summary>
   Data = 3,
   /// <summary>Native-only host target that is not a Win16 code address.</summary>
   NativeHost = 4,
}
