using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Translator.Binary;

/// <summary>A decoded NE resource.</summary>
public sealed record NeExtractedResource(
    string ExecutableSha256,
    int Index,
    NeResource Metadata,
    string PayloadSha256,
    [property: JsonIgnore] byte[] Bytes);
