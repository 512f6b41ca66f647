using System;
using System.Globalization; using System.Text; using System.Linq;
using Translator.Analysis; using Translator.Binary; using Translator.CodeGen; using Translator.IR; using Win16_Runtime;
namespace Translator.Linker;
/// <summary>
/// Defaults: empty command line, show command 1, no wait check.
/// </summary>
public sealed record NeTaskLifecycleOptions(string CommandLine="",ushort ShowCommand=1,Func<bool>? WaitEvent=null);
