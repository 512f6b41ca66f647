using System.Text;

namespace ChipShift64.Tests;

/// <summary>
/// Builds a small WinHelp 3.0 (HC30) file in memory: the internal file system with its B+ tree
/// directory, |SYSTEM, |TOMAP, |Phrases, |FONT (one font), |TOPIC in 2 KiB blocks, the keyword
/// index |KWBTREE/|KWDATA and pictures |bm0, |bm1, ... Topic numbers are 1-based in the order
/// added; topic 1 is the contents topic unless Contents says otherwise.
/// </summary>
internal sealed class WinHelpBuilder
{
    private readonly List<(string Title, HelpParagraph[] Body)> _topics = [];
    private readonly List<(string Text, int[] Topics)> _keywords = [];
    private readonly List<byte[]> _pictures = [];

    public int Contents { get; set; } = 1;

    /// <summary>Phrases for compressing topic text; each should be longer than two characters.</summary>
    public List<string> Phrases { get; } = [];

    /// <summary>Called with each internal file's name and bytes before packing, to corrupt a test input.</summary>
    public Action<string, byte[]>? Tamper { get; set; }

    public int Topic(string title, params HelpParagraph[] body)
    {
        _topics.Add((title, body));
        return _topics.Count;
    }

    public WinHelpBuilder Keyword(string text, params int[] topics)
    {
        _keywords.Add((text, topics));
        return this;
    }

    /// <summary>Adds an uncompressed DIB picture (as NeImageBuilder.Bitmap takes it); returns N of its file |bmN.</summary>
    public int Picture(int width, int height, int bitCount, uint[] palette, byte[] pixels)
    {
        var dib = NeImageBuilder.Bitmap(width, height, bitCount, palette, pixels);
        var w = new BinaryWriter(new MemoryStream());
        w.Write((ushort)0x506C); w.Write((ushort)1); w.Write(8);
        w.Write((byte)6); w.Write((byte)0); PackedInt(w, 0); PackedInt(w, 0); w.Write((byte)2); w.Write((byte)(bitCount * 2));
        foreach (var n in new[] { width, height, palette.Length, 0, dib.Length - 40 - palette.Length * 4, 0 }) PackedInt(w, n);
        w.Write(28 + palette.Length * 4); w.Write(0);
        w.Write(dib, 40, dib.Length - 40);
        _pictures.Add(((MemoryStream)w.BaseStream).ToArray());
        return _pictures.Count - 1;
    }

    private static void PackedInt(BinaryWriter w, int n)
    {
        if (n < 0x8000) w.Write((ushort)(n << 1));
        else { w.Write((ushort)((n & 0x7FFF) << 1 | 1)); w.Write((ushort)(n >> 15)); }
    }

    public byte[] Build()
    {
        var latin1 = Encoding.GetEncoding(28591);
        var files = new List<(string Name, byte[] Data)>();
        byte[] Bytes(Action<BinaryWriter> write)
        {
            var w = new BinaryWriter(new MemoryStream(), latin1);
            write(w);
            return ((MemoryStream)w.BaseStream).ToArray();
        }
        void Text(BinaryWriter w, string s) => w.Write(latin1.GetBytes(s + "\0"));

        files.Add(("|SYSTEM", Bytes(w => { w.Write((ushort)0x36C); w.Write((ushort)15); w.Write((ushort)1); w.Write(0); w.Write((ushort)0); Text(w, _topics[Contents - 1].Title); })));
        files.Add(("|Phrases", Bytes(w =>
        {
            w.Write((ushort)Phrases.Count); w.Write((ushort)0x100);
            var offset = 2 * (Phrases.Count + 1);
            w.Write((ushort)offset);
            foreach (var p in Phrases) w.Write((ushort)(offset += p.Length));
            foreach (var p in Phrases) w.Write(latin1.GetBytes(p));
        })));
        files.Add(("|FONT", Bytes(w =>
        {
            w.Write((ushort)1); w.Write((ushort)1); w.Write((ushort)8); w.Write((ushort)40);
            w.Write(latin1.GetBytes("Helv".PadRight(32, '\0')));
            w.Write((byte)0); w.Write((byte)20); w.Write((byte)0); w.Write((ushort)0); w.Write(new byte[6]);
        })));

        // |TOPIC: records laid out one after another, with a 12-byte header opening every
        // 2048-byte block; positions are raw offsets into the file.
        var records = new List<(byte Type, byte[] Properties, byte[] Text)>();
        var headers = new List<int>();
        foreach (var (title, body) in _topics)
        {
            headers.Add(records.Count);
            records.Add((2, new byte[12], latin1.GetBytes(title + "\0")));
            foreach (var paragraph in body) { var (format, text) = paragraph.Finish(); records.Add((1, format, text)); }
        }
        records.Add((2, [], []));
        static int Raw(int logical) => logical + 12 * (logical / 2036 + 1);
        var starts = new List<int> { 0 };
        var stored = records.Select(r => Compress(r.Text, latin1)).ToList();
        for (var i = 0; i < records.Count; i++) starts.Add(starts[i] + 21 + records[i].Properties.Length + stored[i].Length);
        var logicalEnd = starts[^1];
        var rawEnd = logicalEnd + 12 * ((logicalEnd + 2035) / 2036);
        var stream = Bytes(w =>
        {
            for (var i = 0; i < records.Count; i++)
            {
                var r = records[i];
                w.Write(21 + r.Properties.Length + stored[i].Length); w.Write(r.Text.Length); w.Write(-1);
                w.Write((i + 1 < records.Count ? Raw(starts[i + 1]) : rawEnd) - Raw(starts[i]));
                w.Write(21 + r.Properties.Length); w.Write(r.Type); w.Write(r.Properties); w.Write(stored[i]);
            }
        });
        var topic = new MemoryStream();
        for (var p = 0; p < stream.Length; p += 2036)
        {
            topic.Write(BitConverter.GetBytes(-1), 0, 4); topic.Write(BitConverter.GetBytes(12), 0, 4); topic.Write(BitConverter.GetBytes(-1), 0, 4);
            topic.Write(stream, p, Math.Min(2036, stream.Length - p));
        }
        files.Add(("|TOPIC", topic.ToArray()));
        int Position(int number) => Raw(starts[headers[number - 1]]);
        files.Add(("|TOMAP", Bytes(w => { w.Write(Position(Contents)); for (var i = 1; i <= _topics.Count; i++) w.Write(Position(i)); })));
        if (_keywords.Count > 0)
        {
            var offsets = new List<int> { 0 };
            foreach (var k in _keywords) offsets.Add(offsets[^1] + 4 * k.Topics.Length);
            files.Add(("|KWBTREE", Tree(_keywords.Select((k, i) => Bytes(w => { Text(w, k.Text); w.Write((ushort)k.Topics.Length); w.Write(offsets[i]); })))));
            files.Add(("|KWDATA", Bytes(w => { foreach (var k in _keywords) foreach (var t in k.Topics) w.Write(Position(t)); })));
        }
        for (var i = 0; i < _pictures.Count; i++) files.Add(("bm" + i, _pictures[i].ToArray()));

        // The file header (16 bytes), each internal file behind its 9-byte header, and the
        // directory last.
        var output = new MemoryStream();
        var o = new BinaryWriter(output);
        void Internal(byte[] data) { o.Write(9 + data.Length); o.Write(data.Length); o.Write((byte)0); o.Write(data); }
        output.Position = 16;
        var directory = new List<byte[]>();
        foreach (var (name, data) in files.OrderBy(f => f.Name, StringComparer.Ordinal))
        {
            Tamper?.Invoke(name, data);
            directory.Add(Bytes(w => { Text(w, name); w.Write((int)output.Position); }));
            Internal(data);
        }
        var directoryOffset = (int)output.Position;
        Internal(Tree(directory));
        output.Position = 0;
        o.Write(0x35F3F); o.Write(directoryOffset); o.Write(-1); o.Write((int)output.Length);
        return output.ToArray();
    }

    /// <summary>A one-level B+ tree whose single leaf page holds the entries.</summary>
    private static byte[] Tree(IEnumerable<byte[]> entries)
    {
        var data = entries.ToList();
        var leaf = data.SelectMany(e => e).ToArray();
        var w = new BinaryWriter(new MemoryStream());
        w.Write((ushort)0x293B); w.Write((ushort)0x0402); w.Write((ushort)(8 + leaf.Length)); w.Write(new byte[20]);
        w.Write((ushort)0); w.Write((ushort)0xFFFF); w.Write((ushort)1); w.Write((ushort)1); w.Write(data.Count);
        w.Write((ushort)0); w.Write((ushort)data.Count); w.Write((ushort)0xFFFF); w.Write((ushort)0xFFFF); w.Write(leaf);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>
    /// Replaces each phrase by its two-byte code: index = 2 * phrase (+1 when a blank follows and
    /// is taken too), written as index / 256 + 1 and index % 256.
    /// </summary>
    private byte[] Compress(byte[] text, Encoding latin1)
    {
        var source = latin1.GetString(text);
        var result = new List<byte>();
        for (var p = 0; p < source.Length;)
        {
            var i = Phrases.FindIndex(f => string.CompareOrdinal(source, p, f, 0, f.Length) == 0);
            if (i < 0) { result.Add(text[p++]); continue; }
            p += Phrases[i].Length;
            var blank = p < source.Length && source[p] == ' ';
            if (blank) p++;
            var index = 2 * i + (blank ? 1 : 0);
            result.Add((byte)(index / 256 + 1)); result.Add((byte)(index % 256));
        }
        return result.ToArray();
    }
}

/// <summary>One display paragraph of a help topic: text runs and the commands between them.</summary>
internal sealed class HelpParagraph
{
    private readonly List<(string Text, byte[] Command)> _parts = [];
    private readonly StringBuilder _pending = new();

    public HelpParagraph Text(string text) { _pending.Append(text); return this; }

    /// <summary>A hot spot jumping to a topic number.</summary>
    public HelpParagraph Link(int topic, string text) => Command([0xE0, .. BitConverter.GetBytes(topic)]).Text(text).Command([0x89]);

    /// <summary>An inline picture from |bmN.</summary>
    public HelpParagraph Picture(int number) => Command([0x86, 3, 0x08, 0x80, 0, 0, (byte)number, (byte)(number >> 8)]);

    public HelpParagraph LineBreak() => Command([0x81]);

    private HelpParagraph Command(byte[] command)
    {
        _parts.Add((_pending.ToString(), command));
        _pending.Clear();
        return this;
    }

    /// <summary>The paragraph's format bytes (zero metrics, no options) and its NUL-separated text.</summary>
    internal (byte[] Format, byte[] Text) Finish()
    {
        var parts = _parts.Append((Text: _pending.ToString(), Command: new byte[] { 0xFF })).ToList();
        var format = new byte[] { 0x00, 0x80, 0, 0, 0, 0, 0, 0 }.Concat(parts.SelectMany(p => p.Command)).ToArray();
        return (format, Encoding.GetEncoding(28591).GetBytes(string.Concat(parts.Select(p => p.Text + "\0"))));
    }
}
