/*
 * Enums for conditional branches, string repeat prefixes and individual CPU flags.
 */
namespace Translator.IR;

public enum BranchCondition
{
    /// <summary>
    /// None is the first member, so it is the enum's default value.
    /// </summary>
    None,
    Equal,
    NotEqual,
    Below,
    AboveOrEqual,
    BelowOrEqual,
    Above,
    Less,
    LessOrEqual,
    GreaterOrEqual,
    Greater,
    Sign,
    NotSign,
    Overflow,
    NotOverflow,
    CounterZero,
    Loop
}

public enum RepeatPrefix
{
    None,
    Rep,
    Repe,
    Repne
}

public enum CpuFlag
{
    Carry,
    Parity,
    AuxiliaryCarry,
    Zero,
    Sign,
    Overflow,
    Direction
}
