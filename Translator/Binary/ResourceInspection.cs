/*
 * Immutable records that hold the result of inspecting an executable's resources: a report with
 * per-resource hashes, decode status and decoded content such as string tables and icon groups.
 */
using System.Collections.Generic;

namespace Translator.Binary;

/// <summary>
/// Decoded is typed object and may be null, so callers must test its runtime type before using it.
/// </summary>
public sealed record NeResourceInspection(int Index, string TypeName, NeResource Metadata, string PayloadSha256, string DecodeStatus, object? Decoded, string Diagnostic);
public sealed record NeResourceReport(string ExecutableSha256, IReadOnlyList<NeResourceInspection> Resources);
public sealed record NeStringEntry(int Id, string Value);
public sealed record NeStringTable(int BlockId, string Encoding, IReadOnlyList<NeStringEntry> Strings);
public sealed record NeIconGroupEntry(int Width, int Height, byte ColorCount, ushort Planes, ushort BitCount, uint ImageBytes, ushort ImageResourceId);
public sealed record NeIconGroup(IReadOnlyList<NeIconGroupEntry> Images);
