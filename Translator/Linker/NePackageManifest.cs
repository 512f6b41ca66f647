/*
 * Immutable record describing a translated NE package: positional members hold hashes, runtime
 * requirements and collected evidence, while init-only properties supply defaulted policy text and
 * dependency lists.
 */
using System.Collections.Generic;
using System.Runtime;
using System.Text.Json;
using Translator.Analysis;
using Translator.Binary;
using Translator.CodeGen;
using Translator.Core;
using Translator.IR;
using Win16_Runtime;
namespace Translator.Linker;
/// <summary>
/// Record value equality compares the list and dictionary members by reference, not by their
/// contents.
/// </summary>
public sealed record NePackageManifest(string Format,string ExecutableSha256,string DescriptorSha256,string NativePayloadSha256,int MachineStateAbiVersion,string BootstrapPolicy,bool OriginalStartupEntered,bool OriginalExecutableRequiredAtRuntime,bool UtilityRequiredAtRuntime,NeLoadedImageReport Memory,NeControlFlowReport Control,IReadOnlyList<NePackageResource> Resources,IReadOnlyList<PeNativeImport> NativeImports,IReadOnlyList<PeSectionEvidence> Sections,int UnwindRanges,string RelocationPolicy,IReadOnlyDictionary<int,string> ExitCodes,NeUtilityDependencyAudit UtilityDependency)
{
 /// <summary>
 /// Defaults to 1 and is separate from MachineStateAbiVersion, which callers must pass explicitly.
 /// </summary>
 public int PackageAbiVersion{get;init;}=1;
 public string DisplayPolicy{get;init;}="Host GDI capabilities are unchanged; original code selects display resources and mode.";
 /// <summary>
 /// Has no initializer, so it stays false unless set; it is distinct from OriginalStartupEntered.
 /// </summary>
 public bool OriginalStartupConfigured{get;init;}
 public string TracePolicy{get;init;}="Optional WIN16_TRACE_FILE selects a fresh binary lifecycle trace; no sidecar, trace or launch argument is required. Trace I/O failures are explicit status 60.";
 /// <summary>
 /// Setting this in an object initializer replaces the whole default list rather than appending to
 /// it.
 /// </summary>
 public IReadOnlyList<string> DynamicNativeDependencies{get;init;}=["System WINMM.dll through the five approved MMSYSTEM procedure contracts","System HHCTRL.OCX HtmlHelpW for input-derived help conversion","System USER32.dll CharUpperBuffW for keyword case normalization"];
 public IReadOnlyList<string> OriginalExternalAssets{get;init;}=["CHIPS.DAT (149 original levels)","Original WAV and MID assets for sound/music","Referenced HC30 HLP companions, preserved relative names and output-basename HLP/CHM aliases for native system HTML Help"];
}
