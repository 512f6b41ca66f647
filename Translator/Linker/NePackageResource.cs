/*
 * An immutable positional record that holds metadata for one resource; the generated equality
 * compares all thirteen fields, including both hash strings and all offsets.
 */
using Translator.Binary;

namespace Translator.Linker;

public sealed record NePackageResource(
    string Module,
    int Index,
    NeResourceIdentity Type,
    NeResourceIdentity Name,
    int SourceOffset,
    int Bytes,
    string Sha256,
    string Conversion,
    int DerivedBytes,
    string DerivedSha256,
    int DescriptorPayloadOffset,
    int DerivedOffset,
    string NativeSmokePolicy);
