using Win16_Runtime;

namespace Translator.CodeGen;

/// <summary>Delegate for the native FIND_MONST helper.</summary>
public delegate short NativeFindMonster(FindMonsterContext context,short x,short y);

/// <summary>Delegate for native helpers that mutate guest memory and initialize local registers.</summary>
public delegate ushort NativeGrowArray(GrowArrayContext context,ref MachineState state,SegmentMemory memory);

/// <summary>Names of helper relocations emitted by Win16 x86 translation.</summary>
public static class Win16HelperSymbols
{
    /// <summary>Stable read helper relocation name.</summary>
    public const string ReadWordHelperSymbol="__win16_read_word";
    /// <summary>Stable write helper relocation name.</summary>
    public const string WriteWordHelperSymbol="__win16_write_word";
    /// <summary>Stable API call service helper relocation name.</summary>
    public const string CallServiceHelperSymbol="__win16_call_service";
}
