/*
 * Packages a Win16 NE program and its utility module into one PE32+ image plus a manifest, once
 * the whole program compiles with every static transfer resolved and every imported service bound
 * to the native runtime. Native dispatch stubs are appended to the compiled code, then a flat task
 * image is serialized: a header, the initial machine state, segment contents, a sorted entry map
 * and both modules' resources. A small entry function points at the task image and the code, and
 * the PE writer links it with the runtime payload and unwind ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Iced.Intel;
using Translator.Analysis;
using Translator.Binary;
using Translator.CodeGen;
using Win16_Runtime;

namespace Translator.Linker;

public static class NeWholeProgramPackager
{
    /// <summary>
    /// Lowercase hex SHA-256, used for every hash the manifest records.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Throws InvalidDataException on unresolved static targets, an unrecognized entry prologue or
    /// an unterminated accelerator table, and NotSupportedException for any unbound service import.
    /// </summary>
    public static (byte[] Bytes, NePackageManifest Manifest) Build(byte[] source, byte[] utility, bool enterOriginalStartup = false)
    {
        var utilityAudit = NeUtilityDependencyAuditBuilder.Build(utility);
        var control = NeWholeProgramControlCompiler.Compile(source);
        if (!control.Report.Summary.AllStaticTargetsResolved)
        {
            throw new InvalidDataException("Unproven static transfers prevent packaging.");
        }

        // Keyed by ordinal import identity; a duplicate identity makes ToDictionary throw. The
        // loader callbacks below resolve addresses and constants through this map.
        var imports = control.Report.Imports.ToDictionary(i => i.Import.Identity, StringComparer.Ordinal);
        // Routability is proven by the exact binding identity.
        foreach (var service in imports.Values.Where(i => i.Kind != "Constant"))
        {
            // Every non-constant import needs both a binding entry and a native export that binds
            // it, or packaging stops before anything is written.
            if (!Win16TaskServiceBindings.All.TryGetValue(service.Import.Identity, out var binding)
                || !Win16TaskServiceBindings.IsNativeBound(binding, NativeWholeTaskRuntime.Exports))
            {
                throw new NotSupportedException("Missing native package service: " + service.Import.Identity);
            }
        }

        using var image = new NeProgramLoader().Load(source, null, i => imports[i.Identity].RuntimeAddress, null,
            i => imports[i.Identity].ConstantValue);
        var codeBytes = control.Code.Bytes.ToList();
        var relocations = control.Code.Relocations.ToList();
        // Kind 1 marks compiled entry points; the import stubs added below use kind 2. Offset is
        // the native offset within the code body.
        var entries = control.Report.Entries.Select(e => (Address: e.RuntimeAddress, Kind: (ushort)1, Offset: e.NativeOffset)).ToList();

        // Import call-backs are placed after the original body. Prepare native
        // dispatch stubs before generating the package entry so no patching or
        // address translation is needed at runtime.
        foreach (var service in imports.Values.Where(i => i.Kind != "Constant").OrderBy(i => i.Import.Identity,
            StringComparer.Ordinal))
        {
            var binding = Win16TaskServiceBindings.All[service.Import.Identity];
            // The stub starts here. Each stub is 17 bytes: the module as a 32-bit immediate, the
            // ordinal as a 32-bit immediate, then a 4-byte displacement to the shared dispatch
            // routine.
            int start = codeBytes.Count;
            codeBytes.AddRange([0x41, 0xB8]);
            codeBytes.AddRange(BitConverter.GetBytes((uint)binding.NativeModule));
            codeBytes.AddRange([0x41, 0xB9]);
            codeBytes.AddRange(BitConverter.GetBytes((uint)binding.Ordinal));
            codeBytes.Add(0xE9);
            // codeBytes.Count now points just past the final opcode byte, which is exactly where
            // the zeroed 4-byte displacement begins.
            relocations.Add(new MachineCodeRelocation(codeBytes.Count, "__win16_import_dispatch",
                MachineCodeRelocationKind.Relative32Call));
            codeBytes.AddRange(new byte[4]);
            // Maps the import's Win16 runtime address to its stub, so calls to that address reach
            // native dispatch.
            entries.Add((service.RuntimeAddress, (ushort)2, start));
        }

        var resources = new List<NePackageResource>();
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            using var chips = new NeResourceCatalog(source);
            using var utilityResources = new NeResourceCatalog(utility);
            // Fixed header signature, then the format version: 2 when the original startup is
            // entered, otherwise 1.
            writer.Write(0x374B5457u);
            writer.Write(enterOriginalStartup ? 2u : 1u);
            writer.Write((uint)MachineState.AbiSize);
            writer.Write((uint)image.Report.Segments.Count);
            writer.Write((uint)entries.Count);
            writer.Write((uint)chips.Resources.Count);
            writer.Write((uint)utilityResources.Resources.Count);
            // The heap offset is narrowed to 16 bits and written without a null check.
            writer.Write((ushort)image.Report.InitialRegisters.HeapOffset.Value);
            writer.Write(image.Report.InitialRegisters.HeapSize);
            var initial = image.InitialState;
            // Raw bytes of the initial MachineState struct, whose length matches the AbiSize
            // written above.
            writer.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(
                new[] { initial }.AsSpan()).ToArray());
            // CS:IP packed into one word, e.g. CS 0x0010 and IP 0x0100 give 0x00100100.
            writer.Write(((uint)initial.CS << 16) | initial.IP);
            foreach (var mapping in image.Report.Segments)
            {
                writer.Write(mapping.Selector);
                // Access flags: bit 1 readable, bit 2 writable, bit 4 data segment.
                writer.Write((ushort)((mapping.CanRead ? 1 : 0) | (mapping.CanWrite ? 2 : 0) |
                    (mapping.IsData ? 4 : 0)));
                writer.Write((uint)mapping.AllocatedLength);
                writer.Write((uint)mapping.InitializedLength);
                // Only the initialized part is stored; AllocatedLength tells the reader how much
                // to reserve.
                writer.Write(image.Memory.ReadBytes(mapping.Selector, 0, mapping.InitializedLength));
            }

            // Sorted by segment then offset, so the entry map is ordered by Win16 address. Each
            // record is 12 bytes: segment, offset, kind, a zero pad and the native offset.
            foreach (var entry in entries.OrderBy(e => e.Address.Segment).ThenBy(e => e.Address.Offset))
            {
                writer.Write(entry.Address.Segment);
                writer.Write(entry.Address.Offset);
                writer.Write(entry.Kind);
                writer.Write((ushort)0);
                writer.Write((uint)entry.Offset);
            }

            void WriteResources(string module, NeResourceCatalog catalog)
            {
                // Resource ordinals are one-based and run from 1 to Count, matching the
                // resource-failure exit codes.
                for (int ordinal = 1; ordinal <= catalog.Resources.Count; ordinal++)
                {
                    var resource = catalog.Extract(ordinal);
                    var (transform, converted) = ConvertResource(resource);
                    // Numeric ids are written as 0 when the type or identity is named instead.
                    writer.Write((ushort)(resource.Metadata.Type.Id ?? 0));
                    writer.Write((ushort)(resource.Metadata.Identity.Id ?? 0));
                    void WriteName(string? name)
                    {
                        // A name is stored as Latin-1 bytes with a trailing NUL behind a length
                        // prefix; a null name is written as length 0 with no bytes.
                        var bytes = name is null ? Array.Empty<byte>() : Encoding.Latin1.GetBytes(name + "\0");
                        writer.Write((uint)bytes.Length); writer.Write(bytes);
                    }
                    WriteName(resource.Metadata.Type.Name); WriteName(resource.Metadata.Identity.Name);
                    writer.Write((uint)resource.Bytes.Length);
                    // The position is taken after the length prefix, so the recorded offset points
                    // at the payload bytes inside the task image.
                    int payloadOffset = (int)stream.Position;
                    writer.Write(resource.Bytes);
                    writer.Write((uint)converted.Length);
                    int convertedOffset = (int)stream.Position;
                    writer.Write(converted);
                    // Only converted output that is not empty gets a hash. The note text depends
                    // on the module and on the resource type and id.
                    resources.Add(new NePackageResource(module, ordinal, resource.Metadata.Type,
                        resource.Metadata.Identity, resource.Metadata.FileOffset, resource.Bytes.Length,
                        resource.PayloadSha256, transform, converted.Length,
                        converted.Length == 0 ? null : Hash(converted), payloadOffset, convertedOffset,
                        module == "WEP4UTIL" && resource.Metadata.Type.Id == 5 &&
                            resource.Metadata.Identity.Id is 200 or 300
                        ? "Preserved and converted; unimported Hall-of-Fame utility dialogs require original custom classes. None of the five imported utility contracts uses these templates."
                        : resource.Metadata.Type.Id is 2 or 4 or 5 or 9 or 12 or 14
                            ? "Validated through real Windows APIs by the resource-smoke bootstrap; application loads follow original code; owned objects released at teardown."
                            : "Raw catalog bytes/provenance verified independently; images/strings are consumed through their group/resource contracts."));
                }
            }
            WriteResources("CHIPS", chips);
            WriteResources("WEP4UTIL", utilityResources);
            // Flushes so every write is in the stream before it is copied out.
            writer.Flush();
            var task = stream.ToArray();
            // Entry helper template. The zeroed 4-byte slots are filled below: offsets 3 and 15
            // with RIP-relative addresses of the task image and the code, 8 with the task length,
            // 21 with the code size, and 26 with a branch to the bootstrap.
            var helper = new byte[] { 0x48, 0x8D, 0x0D,0,0,0,0, 0xBA,0,0,0,0, 0x4C,0x8D,0x05,0,0,0,0,
                0x41, 0xB9,0,0,0,0, 0xE9,0,0,0,0 };
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(helper.AsSpan(8), task.Length);
            // This count includes the appended stubs, not just the compiled code.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(helper.AsSpan(21), codeBytes.Count);
            var package = new PeFunctionBody("package_entry", helper,
            [
                new(3, "task_image", PeRelativeReferenceKind.RipRelativeAddress),
                new(15, "original_code", PeRelativeReferenceKind.RipRelativeAddress),
                new(26, "__win16_package_bootstrap", PeRelativeReferenceKind.Branch)
            ]);
            var payload = PeFunctionBody.FromArtifact("whole_task_payload", new MachineCodeArtifact(
                NativeWholeTaskRuntime.Bytes, "AMD64", X64Abi.Windows, "MachineState ABI v2/44",
                NativeWholeTaskRuntime.TargetFixups.Select(f => new MachineCodeRelocation(f.Value,
                    f.Key, MachineCodeRelocationKind.Relative32Call)).ToArray())) with { Exports = NativeWholeTaskRuntime.Exports };
            // The code body carries the stub bytes and their dispatch relocations with it.
            var originalBody = PeFunctionBody.FromArtifact("original_code", control.Code with
            {
                Bytes = codeBytes.ToArray(), Relocations = relocations
            });
            var unwind = NativeWholeTaskRuntime.Unwind.Select(u => new PeUnwindRange(payload.Name, u.Item1, u.Item2, u.Item3)).ToList();
            // Each distinct compiled entry starts an unwind range that ends at the next start or
            // at the end of the compiled code. Stubs lie past that end and get no range.
            var starts = control.Report.Entries.Select(e => e.NativeOffset).Distinct().OrderBy(v => v).ToArray();
            for (int i = 0; i < starts.Length; i++)
            {
                int end = i + 1 < starts.Length ? starts[i + 1] : control.Code.Bytes.Length;
                // The fixed unwind data is only valid for the generator's standard prologue, so
                // each entry is checked against it byte for byte.
                if (!control.Code.Bytes.AsSpan(starts[i], Win16BodyCodeGenerator.EntryPrologue.Length)
                    .SequenceEqual(Win16BodyCodeGenerator.EntryPrologue))
                {
                    throw new InvalidDataException("Unrecognized original-code native prolog.");
                }
                unwind.Add(new PeUnwindRange(originalBody.Name, starts[i], end, [1, 8, 3, 0, 8, 98, 4, 0xD0, 2, 0xC0, 0, 0]));
            }
            var peImage = new Pe32PlusWriter().WriteWholeProgram(package, [payload, originalBody],
                [new PeFunctionBody("task_image", task)],
            NativeWholeTaskRuntime.Imports.Select(i => new PeNativeImport(i.Item1, i.Item2, i.Item3)).ToArray(), unwind);
            // The manifest records hashes of the PE image, the task image and the runtime payload,
            // along with the imports, sections and the exit-code meanings.
            var manifest = new NePackageManifest("NeWholeProgramPackage.v1", Hash(peImage.Bytes), Hash(task),
                Hash(payload.Bytes), MachineState.AbiVersion,
                enterOriginalStartup
                    ? "Development application: initialize NE environment and enter original initial CS:IP; original code owns windows, game state, message loop and shutdown."
                    : "Development package: initialize original NE mappings, local heap, all native services and approved compiled-address map; validate native resource objects; exit. Original startup remains gated.", false, false, false,
                    image.Report, control.Report, resources,
                    new[] { new PeNativeImport("KERNEL32.dll", "ExitProcess", "__launcher_exit") }.Concat(NativeWholeTaskRuntime.Imports.Select(i => new PeNativeImport(i.Item1, i.Item2, i.Item3))).ToArray(),
                    peImage.Sections, unwind.Count + 1,
                    "Entire image uses RIP-relative references and RVA import/unwind directories. ASLR and NX enabled; relocation directory contains only ABSOLUTE padding, with no absolute image addresses to patch.",
                    new Dictionary<int, string>
                    {
                        [0] = enterOriginalStartup ? "Original task terminated normally and native cleanup passed" : "Package bootstrap, native resources and cleanup passed; original startup not entered",
                        [10] = "Invalid package/ABI/map/conversion",
                        [20] = "Native initialization/allocation failure",
                        [30] = "Native compatibility error",
                        [4000] = "CHIPS native resource failure: exit code minus 4000 is the one-based resource index",
                        [8000] = "WEP native resource failure: exit code minus 8000 is the one-based resource index",
                        [50] = "Native cleanup failure",
                        [60] = "Requested lifecycle trace could not be created/written"
                    }, utilityAudit) { OriginalStartupConfigured = enterOriginalStartup, PackageAbiVersion = enterOriginalStartup ? 2 : 1 };
            return (peImage.Bytes, manifest);
        }
    }

    /// <summary>
    /// Only dialogs (type 5) and accelerators (type 9) produce converted bytes. Every other type
    /// returns an empty array and is kept as raw payload.
    /// </summary>
    internal static (string Transform, byte[] Bytes) ConvertResource(NeExtractedResource r) => r.Metadata.Type.Id switch
    {
        5 => ("Win16 dialog to Win32 DLGTEMPLATE; native conversion compared byte-for-byte at bootstrap",
            Win16TaskGuiResources.ConvertDialogTemplate(r.Bytes)),
        9 => ConvertAccelerators(r.Bytes),
        2 => ("Original DIB to owned CreateDIBitmap object", []),
        4 => ("Original ANSI menu tree to owned Win32 Unicode menu objects", []),
        1 or 3 => ("Original cursor/icon image retained; group loader creates native object", []),
        12 or 14 => ("Original group directory resolves embedded cursor/icon images", []),
        6 => ("Original ANSI length-prefixed strings read through resource contracts", []),
        _ => ("Original payload retained in catalog; no native format consumer required by observed contracts", [])
    };

    /// <summary>
    /// Each 5-byte Win16 entry becomes 6 bytes. The flags byte keeps its low seven bits, a zero
    /// byte is inserted, then the four remaining bytes are copied. For example, 10 input bytes
    /// whose second flags byte is 0x81 give 12 bytes, with that flags byte becoming 0x01.
    /// </summary>
    private static (string, byte[]) ConvertAccelerators(byte[] source)
    {
        var output = new List<byte>();
        bool final = false;
        // Trailing bytes that do not fill a full 5-byte entry are ignored.
        for (int o=0; o+5<=source.Length; o+=5)
        {
            byte flags = source[o];
            output.Add((byte)(flags & 0x7F));
            output.Add(0);
            output.AddRange(source.AsSpan(o + 1, 4).ToArray());
            // The high flag bit marks the last entry; anything after it is dropped.
            if ((flags & 0x80) != 0) { final = true; break; }
        }
        // Empty input, or input with no flagged entry, is rejected.
        if (!final) throw new InvalidDataException("Unterminated Win16 accelerator resource.");
        return ("Win16 packed 5-byte entries to Win32 6-byte ACCEL; native owned accelerator table", output.ToArray());
    }
}
