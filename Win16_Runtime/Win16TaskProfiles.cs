/*
 * Reads and writes INI-style profile files under one program directory for three guest calls: an
 * integer read, a string read that can also enumerate sections or keys, and a write that adds,
 * replaces or removes keys and sections. Each call rereads the file as Latin-1 lines through
 * Lines, finds the section with Section and the key with Key. Writes compare the edited lines with
 * the original so Save runs only on a real change. FileName resolves every guest file name, null
 * meaning WIN.INI; escapes from the directory and I/O failures become the call's default or
 * failure result.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Win16_Runtime;

// This is the Windows 3.0 profile and WIN.INI subset. File update is
// read-copy-merge-publish, not a whole private-cache file overwrite.
public sealed class Win16TaskProfiles : IDisposable
{
    /// <summary>
    /// KERNEL.#127 reads an integer, #128 a string, and the remaining accepted identity writes.
    /// </summary>
    public static ISet<string> Implemented { get; } = new HashSet<string>
    {
        "KERNEL.#127", "KERNEL.#128", "KERNEL.#129",
    };
    private SegmentMemory _memory; private string _directory; private bool _disposed;
    public Win16TaskProfiles(SegmentMemory memory, string directory) { _memory = memory; _directory = directory; }
    private string FileName(string? name)
    {
        name ??= "WIN.INI";
        if (!OperatingSystem.IsWindows()) name = name.Replace('\\', Path.DirectorySeparatorChar);
        string root = Path.GetFullPath(_directory);
        string path = Path.GetFullPath(Path.Combine(root, name));
        string relative = Path.GetRelativePath(root, path);
        // On a non-Windows host ..\X.INI becomes ../X.INI and is rejected; a rooted name outside
        // the directory gives a relative path starting with .. or, on another drive, a rooted one.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relative.StartsWith("../", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new UnauthorizedAccessException("Profile path is outside the program directory.");
        return path;
    }
    private static bool Header(string line, out string name)
    {
        line = line.Trim();
        // [ Sound ] yields Sound; [] or a line without both brackets gives an empty name and is
        // not a header.
        name = line.Length >= 2 && line[0] == '[' && line[^1] == ']' ? line[1..^1].Trim() : "";
        return name.Length != 0;
    }
    private static bool Key(string line, out string key, out string value)
    {
        line = line.Trim(); int i = line.IndexOf('=');
        key = ""; value = "";
        // Lines starting with ; or # and lines without = are not keys.
        if (line.StartsWith(';') || line.StartsWith('#') || i < 0) return false;
        key = line[..i].Trim(); value = line[(i + 1)..].Trim();
        // Matching outer quotes are stripped: key="a b" gives a b; an unmatched quote stays.
        if (value.Length >= 2 && value[0] == value[^1] && value[0] is '"' or '\'') value = value[1..^1];
        return key.Length != 0;
    }
    private static List<string> Lines(string path)
    {
        if (!File.Exists(path)) return [];
        // A missing file reads as empty; one over 4 MiB throws IOException, which callers turn
        // into their failure result.
        if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new IOException("Profile exceeds compatibility storage limit.");
        return File.ReadAllLines(path, Encoding.Latin1).ToList();
    }
    private static (int Header, int End) Section(List<string> lines, string name)
    {
        // Finds the first case-insensitive match, ending at the next header of any name or the
        // list end; a later duplicate section is never seen, and a missing one gives Header -1.
        int found = -1;
        for (int i = 0; i < lines.Count; i++)
            if (Header(lines[i], out string n))
            {
                if (found >= 0) return (found, i);
                if (n.Equals(name, StringComparison.OrdinalIgnoreCase)) found = i;
            }
        return (found, lines.Count);
    }
    private static string? Value(List<string> lines, string section, string key)
    {
        var s = Section(lines, section);
        if (s.Header < 0) return null;
        // The first matching key wins; later duplicates are ignored.
        for (int i = s.Header + 1; i < s.End; i++) if (Key(lines[i], out string k, out string v) && k.Equals(key, StringComparison.OrdinalIgnoreCase)) return v;
        return null;
    }
    private static void Save(string path, List<string> lines)
    {
        // The temporary file sits beside the target so Move can replace it; if writing or moving
        // fails, finally deletes the leftover.
        string temp = Path.Combine(Path.GetDirectoryName(path)!, ".w16-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllLines(temp, lines, Encoding.Latin1);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public ushort Invoke(string identity, ref MachineState state)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!Implemented.Contains(identity)) throw new NotSupportedException(identity);
        var contract = Win16ExportContracts.Get(identity); var saved = state;
        uint A(int n) => contract.Argument(n, _memory, in saved);
        // A null far pointer becomes a null string, which the branches treat as absent.
        string? S(uint p) => p is 0 ? null : Win16TaskKernelServices.ReadString(_memory, p);
        uint result = 0;
        if (identity == "KERNEL.#127")
        {
            string? section = S(A(0)), key = S(A(1)), file = S(A(3));
            // The default is cut to 16 bits and returned when section, key or value is missing or
            // the file cannot be read.
            ushort fallback = (ushort)A(2); result = fallback;
            try
            {
                string? value = section is null || key is null ? null : Value(Lines(FileName(file)), section, key);
                if (value is not null)
                {
                    // The sign is handled apart from the digits: -5 parses 5, becomes 0u - 5 and
                    // returns 0xFFFB; 0x1F gives 31. Text such as 12abc returns 0, not the
                    // default.
                    value = value.Trim(); bool negative = value.StartsWith('-');
                    string body = value.TrimStart('+', '-');
                    bool hex = body.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
                    result = uint.TryParse(hex ? body[2..] : body, hex
                        ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
                        CultureInfo.InvariantCulture, out uint parsed)
                        ? (ushort)(negative ? 0u - parsed : parsed) : 0u;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException) { result = fallback; }
        }
        else if (identity == "KERNEL.#128")
        {
            // GetPrivateProfileString: NULLs enumerate sections or keys.
            string? section = S(A(0)), key = S(A(1)), fallback = S(A(2)), file = S(A(5));
            // Only the low 16 bits of the size count; size 0 writes nothing and returns 0.
            uint destination = A(3); int size = (ushort)A(4);
            if (size != 0)
            {
                _memory.ValidateBufferWrite((ushort)(destination >> 16), (ushort)destination, size);
                List<string> lines;
                // An unreadable file acts as empty, so a plain read returns the default.
                try { lines = Lines(FileName(file)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException) { lines = []; }
                // Enumeration joins names in file order with zero bytes, dropping case-insensitive
                // duplicates.
                bool enumeration = section is null || key is null;
                string text;
                if (section is null)
                    text = string.Join('\0', lines.Where(l => Header(l, out _)).Select(l => { Header(l, out string n); return n; }).Distinct(StringComparer.OrdinalIgnoreCase));
                else if (key is null)
                {
                    var (header, end) = Section(lines, section);
                    text = header < 0 ? "" : string.Join('\0', lines.Skip(header + 1).Take(end - header - 1).Where(l => Key(l, out _, out _)).Select(l => { Key(l, out string k, out _); return k; }).Distinct(StringComparer.OrdinalIgnoreCase));
                }
                else text = Value(lines, section, key) ?? fallback?.TrimEnd() ?? "";
                // The zeroed buffer leaves room for one terminator, or two when enumerating, and
                // never exceeds size. For sections A and B (A\0B) and size 10, 5 bytes go out and
                // the result is 4; with size 4, copied is 2, A\0\0\0 is written and the result is
                // 2.
                var output = Encoding.Latin1.GetBytes(text); var buffer = new byte[Math.Min(size, output.Length + (enumeration ? 2 : 1))];
                int copied = Math.Min(output.Length, Math.Max(0, size - (enumeration ? 2 : 1)));
                output.AsSpan(0, copied).CopyTo(buffer);
                Win16TaskKernelServices.WriteBuffer(_memory, destination, buffer);
                // Plain reads return the length without terminator: hello with size 3 writes he\0
                // and returns 2.
                result = (uint)(enumeration ? output.Length + 2 > size ? Math.Max(0, size - 2) : output.Length == 0 ? 0 : copied + 1 : copied);
            }
        }
        else // WritePrivateProfileString
        {
            string? section = S(A(0)), key = S(A(1)), value = S(A(2)), file = S(A(3));
            try
            {
                string path = FileName(file);
                // A null section only reports failure; nothing is read or written.
                if (section is null) { result = 0; }
                else
                {
                List<string> lines = Lines(path);
                var original = lines.ToArray();
                var area = Section(lines, section);
                // A null key removes the section from its header up to the next header, including
                // comments and blanks inside it.
                if (key is null)
                {
                    // WritePrivateProfileString(section, NULL, ...) removes the
                    // section; the corresponding value pointer is optional.
                    if (area.Header >= 0) lines.RemoveRange(area.Header, area.End - area.Header);
                }
                else if (area.Header < 0)
                {
                    // Do not create an empty section when deleting a missing key.
                    if (value is not null)
                    { if (lines.Count > 0) lines.Add(""); lines.Add("[" + section + "]"); lines.Add(key + "=" + value); }
                }
                else
                {
                    // The first matching key is replaced, or deleted for a null value; a new key
                    // goes just before the next header, after the section's trailing blank lines.
                    int replace = -1;
                    for (int i = area.Header + 1; i < area.End; i++) if (Key(lines[i], out string k, out _) && k.Equals(key, StringComparison.OrdinalIgnoreCase)) { replace = i; break; }
                    if (replace >= 0)
                    {
                        if (value is null) lines.RemoveAt(replace);
                        else lines[replace] = key + "=" + value;
                    }
                    else if (value is not null) lines.Insert(area.End, key + "=" + value);
                }
                // Success is reported even when nothing changed and no file was written.
                if (!original.SequenceEqual(lines)) Save(path, lines);
                result = 1;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException) { result = 0; }
        }
        state.AX = (ushort)result; return contract.CleanupBytes;
    }
    /// <summary>
    /// Disposal only blocks further calls; there is nothing to release.
    /// </summary>
    public void Dispose() { _disposed = true; }
}
