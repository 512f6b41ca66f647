/*
 * Lists three kinds of relative reference: Branch, RipRelativeAddress and DataRelative32.
 */
namespace Translator.Linker;

using System.Buffers.Binary;
using System.Security.Cryptography;
using Translator.Binary;
using Translator.CodeGen;
using Translator.IR;
using Iced.Intel;

public enum PeRelativeReferenceKind { Branch, RipRelativeAddress, DataRelative32 }
