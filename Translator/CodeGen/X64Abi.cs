namespace Translator.CodeGen;

/// <summary>Describes the host ABI used by generated AMD64 procedure code.</summary>
public enum X64Abi
{
    /// <summary>Windows x64 argument registers RCX, RDX, R8, R9.</summary>
    Windows,
    /// <summary>System V AMD64 argument registers RDI, RSI, RDX, RCX, R8, R9.</summary>
    SystemV
}
