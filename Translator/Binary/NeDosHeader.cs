namespace Translator.Binary;

/// <summary>DOS stub header fields of an NE executable.</summary>
/// <param name="FileOffset">Start of the DOS stub/header.</param>
/// <param name="LastPageBytes">bytes used in last page of the file</param>
/// <param name="PageCount">512 byte pages in the file</param>
/// <param name="RelocationCount">number of relocations in the relocation table</param>
/// <param name="HeaderParagraphs">size of the header in 16-byte paragraphs</param>
/// <param name="MinimumAllocation">minimum number of 16-byte paragraphs required</param>
/// <param name="MaximumAllocation">maximum number of 16-byte paragraphs requested</param>
/// <param name="InitialSs">relocated SS in 16-byte paragraphs</param>
/// <param name="InitialSp">initial SP register value</param>
/// <param name="Checksum">checksum of the file</param>
/// <param name="InitialIp">initial IP register value</param>
/// <param name="InitialCs">relocated CS in 16-byte paragraphs</param>
/// <param name="RelocationTableOffset">offset of relocation table in file</param>
/// <param name="Overlay">overlay number</param>
/// <param name="ReservedBytesHex">reserved header bytes kept as a hex string</param>
/// <param name="NewHeaderOffset">Offset of the NE executable header</param>
public sealed record NeDosHeader(
    int FileOffset,
    ushort LastPageBytes,
    ushort PageCount,
    ushort RelocationCount,
    ushort HeaderParagraphs,
    ushort MinimumAllocation,
    ushort MaximumAllocation,
    ushort InitialSs,
    ushort InitialSp,
    ushort Checksum,
    ushort InitialIp,
    ushort InitialCs,
    ushort RelocationTableOffset,
    ushort Overlay,
    string ReservedBytesHex,
    uint NewHeaderOffset);
