/*
 * Value types that describe a Win16 far code address and the context of a call into a translated
 * or runtime procedure.
 */
using Translator.IR;

namespace Win16_Runtime
{
    /// <summary>A Win16 far code address.</summary>
    public readonly record struct Win16CodeAddress(ushort Segment,ushort Offset);
    public readonly record struct Win16CallContext(string FunctionName,Win16CodeAddress Target,CallDistance Distance,Win16CodeAddress Caller,ushort EntryStackPointer,bool IsRuntimeService=false);
}
