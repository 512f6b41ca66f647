namespace Win16_Runtime;

/// <summary>Callback stack form.</summary>
public enum Win16CallbackStack
{
   /// <summary>Callback stays in the active PSP stack.</summary>
   Caller,
   /// <summary>Callback uses the data segment.</summary>
   DataSegment,
   /// <summary>Callback uses a dedicated callback data segment.</summary>
   SeparateSegment
}

/// <summary>Single- or dual-word Win16 callback result.</summary>
public enum Win16CallbackReturn
{
   /// <summary>A 16-bit word is returned in AX.</summary>
   Word = 1,
   /// <summary>A 32-bit value is returned in DX:AX with DX as the high word.</summary>
   DxAx = 2,
   /// <summary>A 32-bit value is zero-extended from EAX.</summary>
   Eax = 0,
   /// <summary>A far pointer or LONG in DX:AX, segment or high word in DX.</summary>
   FarPointer = 3,
   /// <summary>A 16-bit word in AX; DX still holds the data segment the procedure loaded and is not part of the result.</summary>
   WordAndDataSegment = 4,
   /// <summary>No result: 0 is returned and the stack is not checked for cleanup.</summary>
   Vacuous = 5
}

/// <summary>Native callback signature.</summary>
public enum Win16CallbackSignature
{
   /// <summary>USER EnumWindows callback: zero-extended HWND, LPARAM low word, and high word.</summary>
   EnumWindows,
   /// <summary>Window procedure callback: HWND, message, WPARAM, and LPARAM pieces.</summary>
   WindowProcedure
}
