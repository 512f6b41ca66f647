/*
 * Finds the help files that an NE executable and its companion library refer to, and returns each
 * one with its converted form. Names come from zero-terminated printable strings in data segments
 * and resources, and from the length-prefixed entries of string-table resources. They are
 * collected in a case-insensitive set and checked to be relative paths. Each is then located on
 * disk one path component at a time, and both its original and converted bytes become output
 * assets. An import of ordinal 5 from WEP4UTIL adds a primary help name, which is also copied
 * under the output executable's base name.
 */
using System.Text;
using Translator.ChipsChallenge;
using Translator.Binary;
namespace Translator.Delivery;

/// <summary>A help file that must accompany a converted executable.</summary>
public sealed record ConvertedHelpAsset(string RelativePath, byte[] Bytes);

/// <summary>Plans conversion of legacy help assets referenced by an executable.</summary>
public static class HelpFileConversion
{
    /// <summary>
    /// Windows-1252 decoder used for every scanned string; the code-pages provider is registered
    /// before it is requested.
    /// </summary>
    private static readonly Encoding _ansi = CreateAnsi();

    public static IReadOnlyList<ConvertedHelpAsset> Plan(byte[] executable, byte[] utility, string inputPath, string outputPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(inputPath))!;
        var image = new NeExecutableReader().Read(executable);
        var references = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // When ordinal 5 of WEP4UTIL is imported, the help name is derived from the executable
        // itself (see the primary selection below) rather than from a literal string.
        bool usesTitle = image.Relocations.Any(r => r.Import is { Module: var module, Ordinal: 5 } && module.Equals("WEP4UTIL", StringComparison.OrdinalIgnoreCase));
        bool unknown = false, extensionOnly = false;
        void AddString(string text)
        {
            // Text from the first '>' onward is dropped before the extension test, so
            // "GAME.HLP>main" is recorded as GAME.HLP.
            var stop = text.IndexOf('>'); if (stop >= 0) text = text[..stop];
            if (!text.EndsWith(".hlp", StringComparison.OrdinalIgnoreCase)) return;
            // A bare ".hlp" suffix means the name is built at run time; this is accepted only when
            // the ordinal-5 import supplies the name.
            if (text.Equals(".hlp", StringComparison.OrdinalIgnoreCase)) { extensionOnly = true; return; }
            if (text.Contains('%') || text.Contains('*') || text.Contains('?')) { unknown = true; return; }
            references.Add(Normalize(text));
        }
        // Keeps each run of bytes that are 32 or above (excluding 127) and that ends in a zero
        // byte inside the range; a run cut off by another control byte or by the range end is
        // discarded. The loop's own increment steps past the terminator.
        void Scan(byte[] bytes, int start, int length)
        {
            var end = start + length;
            for (var i = start; i < end; i++)
            {
                var s = i;
                while (i < end && bytes[i] is >= 32 and not 127) i++;
                if (i != s && i < end && bytes[i] == 0) AddString(_ansi.GetString(bytes, s, i - s));
            }
        }
        foreach (var file in new[] { executable, utility })
        {
            var parsed = new NeExecutableReader().Read(file);
            foreach (var segment in parsed.Segments.Where(s => s.IsData)) Scan(file, segment.FileOffset, segment.FileLength);
            foreach (var resource in parsed.Resources)
            {
                // Type 6 is the NE string-table resource: 16 strings, each preceded by a one-byte
                // length. The two bounds checks throw before a length byte or its text would be
                // read past the resource.
                if (resource.Type.Id == 6)
                {
                    var offset = resource.FileOffset; var end = offset + resource.Length;
                    for (var i = 0; i < 16; i++)
                    {
                        if (offset >= end) throw new InvalidDataException("Truncated NE string resource while resolving help references.");
                        var length = file[offset++];
                        if (offset > end - length) throw new InvalidDataException("Truncated NE string resource while resolving help references.");
                        AddString(_ansi.GetString(file, offset, length)); offset += length;
                    }
                }
                else Scan(file, resource.FileOffset, resource.Length);
            }
        }
        // Since && binds tighter than ||, this rejects three cases: any wildcard or format
        // character, a bare extension with no ordinal-5 import, or no names found and no ordinal-5
        // import while WinHelp is still imported.
        if (unknown || extensionOnly && !usesTitle || !usesTitle && references.Count == 0 && image.Relocations.Any(r => r.Import?.Name?.Equals("WinHelp", StringComparison.OrdinalIgnoreCase) == true))
            throw new NotSupportedException("A help filename is computed dynamically. Its HLP reference cannot be resolved during translation.");
        string? primary = null;
        if (usesTitle)
        {
            // If a file named after the input plus ".HLP" exists beside the input, or the resident
            // name at ordinal 0 is blank, that file is primary; otherwise the ordinal-0 name plus
            // ".HLP" is. Example: for input GAME.EXE with resident name XYZ, the result is
            // GAME.HLP if it exists, otherwise XYZ.HLP.
            var preferred = Path.GetFileNameWithoutExtension(inputPath) + ".HLP";
            var title = image.ResidentNames.FirstOrDefault(n => n.Ordinal == 0)?.Name;
            primary = Directory.GetFiles(directory).Any(p => Path.GetFileName(p).Equals(preferred, StringComparison.OrdinalIgnoreCase)) || string.IsNullOrWhiteSpace(title) ? preferred : Normalize(title + ".HLP");
            references.Add(primary);
        }
        var output = new Dictionary<string, ConvertedHelpAsset>(StringComparer.OrdinalIgnoreCase);
        // Outputs are keyed case-insensitively by normalized name. Adding the same name again is
        // allowed only with identical bytes, as when the primary's output base name matches its
        // reference.
        void AddOutput(string name, byte[] bytes)
        {
            name = Normalize(name);
            if (output.TryGetValue(name, out var existing) && !existing.Bytes.AsSpan().SequenceEqual(bytes))
                throw new InvalidDataException("Conflicting converted help files: " + name);
            output[name] = new(name, bytes);
        }
        // References are handled in sorted order, so missing files and conversion errors come up
        // in a repeatable sequence.
        foreach (var reference in references.Order(StringComparer.OrdinalIgnoreCase))
        {
            var source = File.ReadAllBytes(Resolve(directory, reference)); byte[] html;
            // Conversion failures are rethrown with the reference name. The original .HLP is kept
            // alongside its converted .CHM.
            try { html = SupportedChipsHelp.Convert(source); } catch (InvalidDataException ex) { throw new InvalidDataException($"Cannot convert referenced help file '{reference}': {ex.Message}", ex); }
            AddOutput(reference, source);
            AddOutput(Path.ChangeExtension(reference, ".CHM"), html);
            if (reference.Equals(primary, StringComparison.OrdinalIgnoreCase))
            {
                // The primary help file is also emitted under the output executable's name, e.g.
                // output NEW.EXE adds NEW.HLP and NEW.CHM.
                var outputBase = Path.GetFileNameWithoutExtension(outputPath);
                AddOutput(outputBase + ".HLP", source); AddOutput(outputBase + ".CHM", html);
            }
        }
        return output.Values.ToArray();
    }

    private static Encoding CreateAnsi()
    {
        Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252);
    }
    /// <summary>
    /// Unifies both slash kinds to the platform separator. It rejects rooted names, colons, ".."
    /// and empty components (from leading or doubled separators), and drops "." components, so
    /// "sub/./A.HLP" becomes "sub" + separator + "A.HLP".
    /// </summary>
    private static string Normalize(string name)
    {
        name = name.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(name) || name.Contains(':') || name.Split(Path.DirectorySeparatorChar).Any(p => p is ".." or ""))
            throw new NotSupportedException("Help reference must resolve inside the companion folder: " + name);
        return string.Join(Path.DirectorySeparatorChar, name.Split(Path.DirectorySeparatorChar).Where(p => p != "."));
    }
    /// <summary>
    /// Matches each component case-insensitively among the current directory's entries. No match
    /// throws FileNotFoundException and several matches throw IOException. A reparse point anywhere
    /// on the path is rejected, and the final entry must be a file.
    /// </summary>
    private static string Resolve(string root, string relative)
    {
        var current = root;
        foreach (var part in relative.Split(Path.DirectorySeparatorChar))
        {
            if (!Directory.Exists(current)) throw new FileNotFoundException("Referenced help file is missing: " + relative);
            var matches = Directory.GetFileSystemEntries(current).Where(p => Path.GetFileName(p).Equals(part, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 0) throw new FileNotFoundException("Referenced help file is missing: " + relative, Path.Combine(root, relative));
            if (matches.Length != 1) throw new IOException("Ambiguous help reference: " + relative);
            current = matches[0];
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new NotSupportedException("Help references through symbolic links are not supported: " + relative);
        }
        if (!File.Exists(current)) throw new FileNotFoundException("Referenced help file is missing: " + relative, current);
        return current;
    }
}
