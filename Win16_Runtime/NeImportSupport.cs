namespace Win16_Runtime;

/// <summary>Supported import semantics for the first translated subset.</summary>
public enum NeImportSupport
{
   /// <summary>Known file, module, memory, resource, or process service.</summary>
   SupportedRuntimeService,
   /// <summary>Known Win16 import outside the supported subset.</summary>
   KnownUnsupportedService,
   /// <summary>Import reference not present in the checked registry.</summary>
   UnknownImport,
   /// <summary>Import name data is malformed.</summary>
   InvalidImportReference,
   /// <summary>Ordinal refers to an exported constant rather than code.</summary>
   ConstantExport
}
