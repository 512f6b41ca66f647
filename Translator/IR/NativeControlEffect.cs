/*
 * Kinds of near or far jump, call and return, stored as ushort.
 */
namespace Translator.IR;

public enum NativeControlEffect : ushort
{
    NearJump,
    FarJump,
    NearCall,
    FarCall,
    NearReturn,
    FarReturn
}
