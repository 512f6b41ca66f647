/*
 * Immutable records that hold linker results for an NE binary: imports paired with runtime
 * addresses, control sites with original and import targets, rejected byte sequences with a
 * reason, and dispatch tables of indexed slots; they hold data only.
 */
using Translator.Binary;
using Win16_Runtime;

namespace Translator.Linker;

public sealed record NeControlImport(
    NeImportReference Import,
    Win16CodeAddress RuntimeAddress,
    string Status)
{
    /// <summary>
    /// Defaults to "Procedure" unless an object initializer sets another kind.
    /// </summary>
    public string Kind { get; init; } = "Procedure";

    /// <summary>
    /// Null unless an initializer sets it.
    /// </summary>
    public ushort? ConstantValue { get; init; }
}

public sealed record NeControlSite(
    NeBinaryAddress Site,
    string Form,
    string Kind,
    IReadOnlyList<NeBinaryAddress> OriginalTargets,
    IReadOnlyList<string> ImportTargets,
    string Resolution,
    bool Resolved,
    bool DynamicResolver,
    bool VerifiedTargetSet);

public sealed record NeControlRejection(
    NeBinaryAddress Address,
    string BytesHex,
    string Reason);

public sealed record NeNativeDispatchSlot(
    int Index,
    NeBinaryAddress Slot,
    NeBinaryAddress Target,
    int NativeOffset);

/// <summary>
/// Slots keep the order they are given in.
/// </summary>
public sealed record NeNativeDispatchTable(
    NeBinaryAddress Site,
    NeBinaryAddress TableBase,
    IReadOnlyList<NeNativeDispatchSlot> Slots);
