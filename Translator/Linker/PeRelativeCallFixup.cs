/*
 * Record naming a displacement offset, target function and reference kind.
 */
using System.Buffers.Binary; using System.Text; using Translator.CodeGen;

namespace Translator.Linker;
public sealed record PeRelativeCallFixup(int DisplacementOffset,string TargetFunction,PeRelativeReferenceKind Kind=PeRelativeReferenceKind.Branch);
