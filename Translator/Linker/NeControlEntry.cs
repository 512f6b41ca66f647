/*
 * Record pairing an original NE address with its runtime code address, native symbol, offset and
 * boundary evidence.
 */
using Translator.Analysis;
using Translator.Binary;
using Translator.Core;
using Translator.IR;
using Translator.Transform;
using Win16_Runtime;

namespace Translator.Linker;

public sealed record NeControlEntry(NeBinaryAddress Original, Win16CodeAddress RuntimeAddress,
    string NativeSymbol, int NativeOffset, string BoundaryEvidence);
