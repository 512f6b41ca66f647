/*
 * Groups a source file's translated functions with optional lists of external names and segments.
 */
using System.Collections.Generic;

namespace Translator.IR;

public sealed record IrModule(
    string SourceFile,
    IReadOnlyList<IrFunction> Functions,
    IReadOnlyList<string>? Externals = null,
    IReadOnlyList<string>? Segments = null);
