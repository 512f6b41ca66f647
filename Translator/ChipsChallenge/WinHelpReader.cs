/*
 * Parses an in-memory WinHelp 3 file into a HelpDocument of HTML topics, BMP images and keywords.
 * Read checks the header and walks the directory B+ tree through Leaves to collect the internal
 * files by name. It then reads the topic map, the phrase table, the fonts and the bm-named
 * pictures, and ReadTopics walks the topic record chain. Records are reassembled across 2 KiB
 * blocks, Expand restores phrase-compressed text, and Display turns each display record into an
 * HTML paragraph with font spans, links and image tags. Cursor is the shared bounds-checked
 * little-endian reader, and every rejection is an InvalidDataException built by Invalid.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Text;

namespace Translator.ChipsChallenge;

/// <summary>
/// Reads a WinHelp 3 (HC30) file. Native WinHelp strings are Windows‑1252;
/// display records are converted to HTML with topic-number links, and embedded
/// help pictures are extracted as BMP files.
/// </summary>
static class WinHelpReader
{
    /// <summary>
    /// Caps the file size, the summed internal file bytes, the extracted images, each expanded text
    /// and bitmap, and the total topic HTML.
    /// </summary>
    const int _limit = 0x200_0000; // 32 MiB
    /// <summary>
    /// Forward-only reader over one byte array. Every read goes through Require, so truncated input
    /// raises InvalidDataException rather than an index exception.
    /// </summary>
    sealed class Cursor(byte[] data, int position = 0)
    {
        public int Position = position;

        /// <summary>
        /// A Position past the end makes Remaining negative, so any read at that point fails here
        /// as well.
        /// </summary>
        public void Require(int size)
        {
            if (size < 0 || Position < 0 || size > Remaining) throw Invalid("truncated record");
        }

        public byte Byte() { Require(1); return data[Position++]; }
        public ushort Word() { Require(2); var value = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Position)); Position += 2; return value; }
        public int Int() { Require(4); var value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(Position)); Position += 4; return value; }
        public int Remaining => data.Length - Position;
        public byte[] Bytes(int size) { Require(size); var value = data.AsSpan(Position, size).ToArray(); Position += size; return value; }
        public void Skip(int size) { Require(size); Position += size; }
        /// <summary>
        /// The low bit of the first byte selects a one- or two-byte form, and the value is
        /// first&gt;&gt;1 plus second*128. For bytes 0x05 0x02 that gives 2 + 256 = 258.
        /// </summary>
        public int PackedWord() { var value = Byte(); return (value >> 1) + ((value & 1) == 0 ? 0 : Byte() * 128); }
        /// <summary>
        /// Same scheme with words: 0x0003 then 0x0001 gives 1 + 32768 = 32769. Arithmetic is
        /// checked.
        /// </summary>
        public int PackedInt() { var value = Word(); return checked((value >> 1) + ((value & 1) == 0 ? 0 : checked(Word() * 32768))); }
        /// <summary>
        /// Subtracts a bias chosen by the width actually read: 16384 for the two-byte form and
        /// 1073741824 for the four-byte form. A short word 0x8000 decodes to 0.
        /// </summary>
        public int SignedPackedInt() { var start = Position; return PackedInt() - ((Position - start == 2) ? 16384 : 1073741824); }
        /// <summary>
        /// A one-byte value is biased by 64 and a two-byte value by 16384. The single byte 0x80
        /// decodes to 0.
        /// </summary>
        public int SignedPackedWord() { var start = Position; return PackedWord() - ((Position - start == 1) ? 64 : 16384); }
        /// <summary>
        /// Consumes the zero terminator but leaves it out of the string. If no zero byte remains,
        /// Byte throws.
        /// </summary>
        public string Text() { var start = Position; while (Byte() != 0) { } return Ansi(data.AsSpan(start, Position - start - 1)); }
    }

    /// <summary>
    /// Pairs a cursor over one leaf page's entry bytes with that page's entry count. Callers read
    /// the entries in sequence.
    /// </summary>
    sealed record Leaf(Cursor Data, int Count);

    static InvalidDataException Invalid(string reason) => new("Invalid or unsupported WinHelp file: " + reason);

    /// <summary>
    /// Topic number 7 gives "topic7.htm". Display uses this form for link hrefs.
    /// </summary>
    internal static string TopicFile(int n) => "topic" + n.ToString(CultureInfo.InvariantCulture) + ".htm";
    static string Escape(string text) => WebUtility.HtmlEncode(text);

    /// <summary>
    /// Bytes 128–159 are looked up in the table. Every other byte becomes the char with the same
    /// code.
    /// </summary>
    static string Ansi(ReadOnlySpan<byte> bytes)
    {
        var value = new StringBuilder(bytes.Length);
        foreach (var b in bytes)
        {
            value.Append(b is >= 128 and < 160
                ? "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008dŽ\u008f\u0090‘’“”•–—˜™š›œ\u009džŸ"[b - 128]
                : (char)b);
        }
        return value.ToString();
    }

    public static HelpDocument Read(byte[] source)
    {
        // Sixteen bytes is the smallest size that holds the four header ints read below.
        if (source.Length is < 16 or > _limit) throw Invalid("invalid file size");
        var cursor = new Cursor(source);
        if (cursor.Int() != 0x35f3f) throw Invalid("not a WinHelp file");
        var directory = cursor.Int();
        cursor.Int(); // blank block size
        // The fourth header int must equal the whole source length.
        if (cursor.Int() != source.Length) throw Invalid("file length does not match header");

        Dictionary<string, byte[]> files = new(StringComparer.Ordinal);
        // Each internal file starts with a 9-byte header: space int, used int and a flag byte. The
        // checks keep the used bytes inside space and the space inside the source. A negative
        // offset fails in Cursor.Require.
        byte[] InternalFile(int offset)
        {
            var cursor = new Cursor(source, offset);
            var space = cursor.Int();
            var used = cursor.Int();
            cursor.Byte(); // flags
            if (space < 9 || used < 0 || used > space - 9 || offset > source.Length - space) throw Invalid("invalid internal file extent");
            return cursor.Bytes(used);
        }

        byte[] Required(string name) => files.TryGetValue(name, out var value) ? value : throw Invalid("missing " + name);

        long totalFileSize = 0;
        // Each directory leaf entry is a zero-terminated name followed by the int offset of that
        // file's header.
        foreach (var leaf in Leaves(InternalFile(directory)))
        {
            for (var i = 0; i < leaf.Count; i++)
            {
                var name = leaf.Data.Text();
                var file = InternalFile(leaf.Data.Int());
                totalFileSize += file.Length;

                // Checked after every file, so the sum stays bounded before any duplicate name is
                // seen.
                if (totalFileSize > _limit) throw Invalid("internal files exceed conversion limits");
                if (!files.TryAdd(name, file)) throw Invalid("duplicate filename");
            }
        }

        var system = new Cursor(Required("|SYSTEM"));
        // Only this exact sequence of three header words is accepted.
        if (system.Word() != 0x36c || system.Word() != 15 || system.Word() != 1) throw Invalid("only HC30 / WinHelp 3.0 is currently supported");
        var tomap = new Cursor(Required("|TOMAP"));
        Dictionary<int, int> topicNumbers = new();
        // The first int is a topic position. It is resolved to the help topic number after
        // ReadTopics returns.
        var firstTopic = tomap.Int();
        // Each following int is a topic position, and its ordinal from 1 becomes the topic number.
        // A zero position still uses up an ordinal, so 0x1000, 0, 0x2000 map to 1 and 3.
        for (var ordinal = 1; tomap.Remaining != 0; ordinal++)
        {
            var position = tomap.Int();
            if (position != 0 && !topicNumbers.TryAdd(position, ordinal)) throw Invalid("duplicate topic position");
        }
        var phrases = ReadPhrases(Required("|Phrases"));
        var fonts = ReadFonts(Required("|FONT"));
        Dictionary<string, byte[]> images = new(StringComparer.Ordinal);
        long imageSize = 0;
        // Only names made of "bm" followed by plain digits qualify, because NumberStyles.None
        // rejects signs and spaces. For example, "bm12" is stored as "bm12.bmp".
        foreach (var file in files)
        {
            if (!file.Key.StartsWith("bm", StringComparison.Ordinal) ||
                !int.TryParse(file.Key.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out _)) continue;
            var bitmap = ReadBitmap(file.Value);
            imageSize += bitmap.Length;
            if (imageSize > _limit) throw Invalid("images exceed conversion limits");
            images.Add(file.Key + ".bmp", bitmap);
        }
        // ReadTopics removes the terminal header's position from topicNumbers. The count
        // comparison below therefore requires one emitted topic for every remaining mapped
        // position.
        var topics = ReadTopics(Required("|TOPIC"), topicNumbers, phrases, fonts, images);
        if (topics.Count != topicNumbers.Count || !topicNumbers.TryGetValue(firstTopic, out var helpTopicNumber)) throw Invalid("incomplete topic map");
        List<HelpKeyword> keywords = [];
        // Keywords are optional, but once |KWBTREE exists |KWDATA must exist too. Each entry gives
        // a name, an occurrence count and the offset of that many topic-position ints in |KWDATA.
        if (files.TryGetValue("|KWBTREE", out var tree))
        {
            var data = Required("|KWDATA");
            foreach (var leaf in Leaves(tree))
            {
                for (var i = 0; i < leaf.Count; i++)
                {
                    var keyword = leaf.Data.Text();
                    var occurrences = leaf.Data.Word();
                    var keywordCursor = new Cursor(data, leaf.Data.Int());
                    var targets = new List<int>();
                    for (var j = 0; j < occurrences; j++)
                        targets.Add(topicNumbers.TryGetValue(keywordCursor.Int(), out var target) ? target : throw Invalid("unknown keyword target"));
                    keywords.Add(new(keyword, targets));
                }
            }
        }
        return new(topics, images, keywords, helpTopicNumber);
    }

    /// <summary>
    /// Returns the leaf pages of a B+ tree in chain order. The 38-byte header is followed by
    /// fixed-size pages. The code descends through the index levels along each page's first child,
    /// then follows the leaf chain.
    /// </summary>
    static List<Leaf> Leaves(byte[] tree)
    {
        var cursor = new Cursor(tree);
        if (cursor.Word() != 0x293b) throw Invalid("invalid B+ tree signature");
        cursor.Word(); // flags
        var pageSize = cursor.Word();
        cursor.Skip(20);
        var page = (short)cursor.Word();
        cursor.Word(); // root pointer
        var pages = cursor.Word();
        var levels = cursor.Word();
        var totalEntries = cursor.Int();
        // The length must equal 38 + pages × pageSize exactly. With pageSize 1024 and 2 pages,
        // that is 2086 bytes.
        if (pageSize < 8 || pages == 0 || levels is < 1 or > 16 || totalEntries < 0 || totalEntries > tree.Length || tree.Length != checked(38 + pages * pageSize)) throw Invalid("invalid B+ tree header");
        Cursor Page(int page)
        {
            if (page < 0 || page >= pages) throw Invalid("invalid B+ tree page");
            return new(tree.AsSpan(38 + page * pageSize, pageSize).ToArray());
        }
        var visited = new HashSet<int>();
        // Walks levels − 1 index pages. In each one, the word after 4 skipped bytes names the next
        // page down, and the visited set stops loops.
        for (var level = 1; level < levels; level++)
        {
            if (!visited.Add(page)) throw Invalid("cyclic B+ tree");
            var entry = Page(page);
            entry.Skip(4); // parent
            page = (short)entry.Word();
        }
        visited.Clear();
        List<Leaf> leaves = [];
        int actualEntries = 0, previousPage = -1;
        int next;
        // The chain ends when the next pointer reads as −1 (0xFFFF as a short).
        for (; page != -1; page = (short)next)
        {
            if (!visited.Add(page)) throw Invalid("cyclic B+ tree leaf chain");
            var block = Page(page);
            var unused = block.Word();
            var entries = block.Word();
            // The 8-byte leaf header holds unused, entries, previous and next. The previous page
            // must equal the page visited before, and −1 for the first leaf.
            if ((short)block.Word() != previousPage || unused > pageSize - 8) throw Invalid("invalid B+ tree leaf");
            next = block.Word();
            leaves.Add(new(new(block.Bytes(pageSize - unused - 8)), entries));
            actualEntries = checked(actualEntries + entries);
            previousPage = page;
        }
        // The entries summed across the leaf chain must match the header's total.
        if (actualEntries != totalEntries) throw Invalid("B+ tree entry count differs");
        return leaves;
    }

    /// <summary>
    /// Layout: a count word, a 0x100 word, then count+1 offsets measured from byte 4. The first
    /// offset must be the size of the offset table, so with count 2 the phrase bytes start at 4 + 6
    /// = 10.
    /// </summary>
    static byte[][] ReadPhrases(byte[] bytes)
    {
        var cursor = new Cursor(bytes);
        var count = cursor.Word();
        if (cursor.Word() != 0x100) throw Invalid("unsupported phrase table");
        var offsets = new int[count + 1];
        for (var i = 0; i <= count; i++) offsets[i] = cursor.Word();
        if (offsets[0] != 2 * (count + 1) || offsets[^1] != bytes.Length - 4) throw Invalid("invalid phrase table size");
        var phrases = new byte[count][];
        for (var i = 0; i < count; i++)
        {
            if (offsets[i + 1] < offsets[i]) throw Invalid("invalid phrase extent");
            phrases[i] = new Cursor(bytes, 4 + offsets[i]).Bytes(offsets[i + 1] - offsets[i]);
        }
        return phrases;
    }

    /// <summary>
    /// If the stored bytes already reach length, they are taken as uncompressed and truncated.
    /// Otherwise bytes 1–15 with the next byte form a code whose half selects a phrase, and an odd
    /// code adds a space.
    /// </summary>
    static byte[] Expand(byte[] bytes, int length, byte[][] phrases)
    {
        if (length < 0 || length > _limit) throw Invalid("invalid expanded topic size");
        if (bytes.Length >= length) return bytes.AsSpan(0, length).ToArray();

        using MemoryStream expanded = new();
        var cursor = new Cursor(bytes);
        while (cursor.Remaining > 0)
        {
            var code = cursor.Byte();
            if (code is > 0 and < 16)
            {
                // Example: 0x01 0x05 gives code 5, which emits phrase 2 followed by a space. Bytes
                // 0 and 16 and above are copied as they are.
                var phrase = (code - 1) * 256 + cursor.Byte();
                if (phrase / 2 >= phrases.Length) throw Invalid("invalid phrase reference");
                expanded.Write(phrases[phrase / 2]);
                if ((phrase & 1) != 0) expanded.WriteByte(0x20);
            }
            else expanded.WriteByte(code);
            // Checking after every step bounds memory even when the input is hostile to the
            // declared length.
            if (expanded.Length > length) throw Invalid("phrase expansion exceeds topic length");
        }
        if (expanded.Length != length) throw Invalid("phrase expansion differs from topic length");
        return expanded.ToArray();
    }

    /// <summary>
    /// Builds one CSS declaration string per descriptor, indexed by the font number that Display
    /// receives. Each 11-byte descriptor holds attributes, half-point size, one skipped byte, a
    /// face index word, RGB and 3 skipped bytes.
    /// </summary>
    static string[] ReadFonts(byte[] bytes)
    {
        var cursor = new Cursor(bytes);
        var faceNameCount = cursor.Word();
        var fonts = cursor.Word();
        var faceNameOffset = cursor.Word();
        var descriptorOffset = cursor.Word();
        // Bytes from 8 up to descriptorOffset hold faceNameCount fixed-width name slots, and 11-byte
        // descriptors follow. Offsets 8 and 104 with faceNameCount 3 give 32-byte slots.
        if (faceNameCount == 0 || faceNameOffset != 8 || descriptorOffset <= faceNameOffset || (descriptorOffset - faceNameOffset) % faceNameCount != 0) throw Invalid("unsupported font table");
        var maxNameLength = (descriptorOffset - faceNameOffset) / faceNameCount;
        var result = new string[fonts];
        for (var i = 0; i < fonts; i++)
        {
            var descriptor = new Cursor(bytes, descriptorOffset + i * 11);
            var attributes = descriptor.Byte();
            var pointSize = descriptor.Byte();
            descriptor.Byte();
            var faceNameIndex = descriptor.Word();
            if (faceNameIndex >= faceNameCount || pointSize == 0) throw Invalid("invalid font descriptor");
            var nameBytes = new Cursor(bytes, faceNameOffset + maxNameLength * faceNameIndex).Bytes(maxNameLength);
            var terminator = Array.IndexOf(nameBytes, (byte)0);
            // Backslash and single quote are escaped because the name sits inside a single-quoted
            // CSS string. HTML escaping happens later in Display.
            var name = Ansi(nameBytes.AsSpan(0, terminator < 0 ? maxNameLength : terminator)).Replace(@"\", @"\\").Replace("'", @"\'");
            var red = descriptor.Byte();
            var green = descriptor.Byte();
            var blue = descriptor.Byte();
            descriptor.Skip(3);
            // Example: pointSize 20 gives 10pt. Attribute bit 1 means bold, 2 italic, 4 or 16
            // underline, 8 line-through and 32 small caps.
            result[i] = $"font-family:'{name}';font-size:{(pointSize / 2.0).ToString(CultureInfo.InvariantCulture)}pt;color:#{red:x2}{green:x2}{blue:x2};" +
                ((attributes & 1) == 0 ? "" : "font-weight:bold;") +
                ((attributes & 2) == 0 ? "" : "font-style:italic;") +
                ((attributes & 28) == 0 ? "" : "text-decoration:" + ((attributes & 20) == 0 ? "" : "underline ") + ((attributes & 8) == 0 ? "" : "line-through") + ";") +
                ((attributes & 32) == 0 ? "" : "font-variant:small-caps;");
        }
        return result;
    }

    /// <summary>
    /// Follows the chain of records by relative nextOffset. A type 2 header starts a topic and
    /// flushes the previous one, and type 1 display records add HTML to the current topic. A header
    /// with empty text ends the walk.
    /// </summary>
    static List<HelpTopic> ReadTopics(
        byte[] bytes,
        Dictionary<int, int> numbers,
        byte[][] phrases,
        string[] fonts,
        Dictionary<string, byte[]> images)
    {
        // Positions count raw bytes including block headers, so a copy that crosses a boundary
        // resumes 12 bytes later. Example: position 2040 with length 21 copies 8 bytes, then 13
        // bytes from 2060.
        byte[] Record(int position, int length)
        {
            if (length < 0 || length > _limit) throw Invalid("invalid topic record length");
            using MemoryStream result = new();
            while (length > 0)
            {
                // WinHelp reserves a 12-byte header at the start of each 2 KiB block.
                if (position % 2048 < 12) throw Invalid("topic points into a block header");
                var chunk = Math.Min(length, 2048 - position % 2048);
                result.Write(new Cursor(bytes, position).Bytes(chunk));
                position += chunk;
                length -= chunk;
                if (position % 2048 == 0) position += 12;
            }
            return result.ToArray();
        }

        List<HelpTopic> topics = new();
        HashSet<int> seen = new();
        // Built before the terminal position is removed. Display uses it to validate link targets
        // as topic numbers.
        var allTopics = numbers.Values.ToHashSet();
        HashSet<int> linkedTargets = new();
        // The first record's position is the int at byte 4.
        var next = new Cursor(bytes, 4).Int();
        int topicNumber = 0, topicPosition = 0, font = 0;
        long outputSize = 0;
        string title = "";
        StringBuilder html = new();
        while (next < bytes.Length)
        {
            if (!seen.Add(next)) throw Invalid("cyclic topic chain");
            // The 21-byte header is read first to learn recordLength, and then the whole record is
            // reassembled.
            var header = new Cursor(Record(next, 21));
            var recordLength = header.Int();
            var textLength = header.Int();
            header.Int();
            var nextOffset = header.Int();
            var dataOffset = header.Int();
            var type = header.Byte();
            // nextOffset must be at least recordLength, so records cannot overlap and the chain
            // always moves forward.
            if (recordLength < 21 || dataOffset < 21 || dataOffset > recordLength ||
                nextOffset <= 0 || nextOffset < recordLength)
                throw Invalid("invalid topic link");
            var body = new Cursor(Record(next, recordLength), 21);
            var properties = body.Bytes(dataOffset - 21);
            // The property bytes run up to dataOffset, and the text bytes follow. textLength is
            // the length after expansion.
            var text = Expand(body.Bytes(recordLength - dataOffset), textLength, phrases);

            if (type == 2)
            {
                if (topicNumber != 0) topics.Add(new(topicNumber, topicPosition, title, html.ToString()));
                if (textLength == 0)
                {
                    // The terminal header must end exactly at the end of the data. Every linked
                    // topic number must belong to an emitted topic.
                    if (next + nextOffset != bytes.Length) throw Invalid("invalid terminal topic");
                    numbers.Remove(next);
                    if (linkedTargets.Except(topics.Select(t => t.Number)).Any()) throw Invalid("link targets the terminal topic");
                    return topics;
                }
                if (!numbers.TryGetValue(next, out topicNumber)) throw Invalid("topic header is absent from map");
                topicPosition = next;
                // The title is the text up to the first zero. Anything after that zero other than
                // a final terminator is rejected.
                var separator = Array.IndexOf(text, (byte)0);
                title = Ansi(separator < 0 ? text : text.AsSpan(0, separator));
                if (separator >= 0 && separator != text.Length - 1) throw Invalid("topic macros are not supported");
                html.Clear();
            }
            else if (type == 1 && topicNumber != 0)
            {
                // font is passed by reference, so the current font carries from one display record
                // to the next.
                var display = Display(properties, text, fonts, images, allTopics, linkedTargets, ref font);
                outputSize += display.Length;
                if (outputSize > _limit) throw Invalid("topic HTML exceeds conversion limits");
                html.Append(display);
            }
            else throw Invalid("unsupported topic record type");
            next = checked(next + nextOffset);
        }
        // Reached when the chain runs past the data without finding an empty-text header.
        throw Invalid("missing terminal topic");
    }

    /// <summary>
    /// Parses the paragraph header in format, then alternates. Each zero-terminated text chunk is
    /// emitted in the current font, followed by one command byte from format, until 0xff ends the
    /// paragraph.
    /// </summary>
    static string Display(
        byte[] format,
        byte[] text,
        string[] fonts,
        Dictionary<string, byte[]> images,
        HashSet<int> topics,
        HashSet<int> linkedTargets,
        ref int font)
    {
        var properties = new Cursor(format);
        properties.SignedPackedInt(); // offset of next paragraph
        properties.Skip(4);
        var options = properties.Word();
        if ((options & ~0x3f7f) != 0) throw Invalid("unsupported paragraph flags");
        // Flag bit 1 adds a packed int that is read and discarded.
        if ((options & 1) != 0) properties.SignedPackedInt();
        var metrics = new int[6];
        for (var i = 0; i < 6; i++)
            if ((options & 2 << i) != 0) metrics[i] = properties.SignedPackedWord();
        if ((options & 0x100) != 0) properties.Skip(3);

        // Values are in half points, so 30 becomes "15pt".
        string Metric(int value) => (value / 2.0).ToString(CultureInfo.InvariantCulture) + "pt";

        if ((options & 0x200) != 0)
        {
            var tabs = properties.SignedPackedWord();
            if (tabs is < 0 or > 128) throw Invalid("invalid tab count");
            // Each tab stop is a packed word. When bit 0x4000 is set, a second packed word
            // follows. Both are discarded.
            for (var i = 0; i < tabs; i++) if ((properties.PackedWord() & 0x4000) != 0) properties.PackedWord();
        }

        StringBuilder result = new();
        var characters = new Cursor(text);
        var inLink = false;
        // The same opening tag is appended again after each 0x82 paragraph break. Right alignment
        // wins over center if both flags are set.
        var paragraph = "<P style=\"margin-top:" + Metric(metrics[0]) + ";margin-bottom:" + Metric(metrics[1]) +
            ";margin-left:" + Metric(metrics[3]) + ";margin-right:" + Metric(metrics[4]) + ";text-indent:" + Metric(metrics[5]) + ";" +
            ((options & 0x400) != 0 ? "text-align:right;" : (options & 0x800) != 0 ? "text-align:center;" : "") +
            "\">";
        result.Append(paragraph);
        while (properties.Remaining != 0)
        {
            var chunk = characters.Text();
            if (chunk.Length != 0)
            {
                if (font >= fonts.Length) throw Invalid("invalid font reference");
                result.Append("<SPAN style=\"").Append(Escape(fonts[font])).Append("\">").Append(Escape(chunk)).Append("</SPAN>");
            }

            var command = properties.Byte();
            switch (command)
            {
                case 0x80: font = properties.Word(); if (font >= fonts.Length) throw Invalid("invalid font reference"); break;
                case 0x81: result.Append("<BR>\n"); break;
                case 0x82: result.Append("</P>\n").Append(paragraph); break;
                case 0x83: result.Append("&#160;&#160;&#160;&#160;"); break;
                case 0x86 or 0x87 or 0x88:
                    // Only this one embedded-picture form is accepted. The next word names
                    // bm<n>.bmp, which Read must already have extracted; 3 gives bm3.bmp.
                    if (properties.Byte() != 3 || properties.SignedPackedInt() != 4 || properties.Word() != 0) throw Invalid("unsupported embedded picture");
                    var imageAddress = properties.Word();
                    var image = "bm" + imageAddress.ToString(CultureInfo.InvariantCulture) + ".bmp";
                    if (!images.ContainsKey(image)) throw Invalid("missing bitmap " + image);
                    // The image path points into a sibling images directory relative to the topic
                    // page.
                    result.Append("<IMG alt=\"\" src=\"../images/").Append(image).Append("\">");
                    break;
                // Links cannot nest. Every end must close an open link, and 0xff rejects a link
                // left open.
                case 0x89: if (!inLink) throw Invalid("hotspot end without link"); result.Append("</A>"); inLink = false; break;
                case 0x8b: result.Append("&#160;"); break; // non-breaking blank
                case 0x8c: result.Append("&#8209;"); break; // non-breaking hyphen
                case 0xe0 or 0xe1:
                    var target = properties.Int();
                    // The target is compared with topic numbers, not positions. It is recorded so
                    // ReadTopics can check it against the emitted topics.
                    if (inLink || !topics.Contains(target)) throw Invalid("invalid topic link target");
                    linkedTargets.Add(target);
                    result.Append("<A href=\"").Append(TopicFile(target)).Append("\">");
                    inLink = true;
                    break;
                // The terminator must use up the command stream and the text exactly.
                case 0xff: if (inLink || properties.Remaining != 0 || characters.Remaining != 0) throw Invalid("invalid display terminator"); return result.Append("</P>\n").ToString();
                default: throw Invalid($"unsupported display command 0x{command:X2}");
            }
        }
        throw Invalid("missing display terminator");
    }

    /// <summary>
    /// Converts a picture group into a standalone BMP file. The group header gives a type word, a
    /// count of 1 and the picture offset. In the picture, a type byte and a compression byte are
    /// followed by packed fields, a palette and pixels at pixelOffset from the picture start.
    /// </summary>
    static byte[] ReadBitmap(byte[] bytes)
    {
        var cursor = new Cursor(bytes);
        var type = cursor.Word();
        if ((type != 0x506c && type != 0x706c) || cursor.Word() != 1) throw Invalid("unsupported picture group");
        var offset = cursor.Int();
        if (offset < 8) throw Invalid("invalid picture offset");
        cursor = new(bytes, offset);
        if (cursor.Byte() != 6) throw Invalid("only DIB help pictures are supported");
        var compression = cursor.Byte();
        var xPerMeter = cursor.PackedInt();
        var yPerMeter = cursor.PackedInt();
        var planes = cursor.PackedWord();
        var bits = cursor.PackedWord();
        var width = cursor.PackedInt();
        var height = cursor.PackedInt();
        var colors = cursor.PackedInt();
        var importantColors = cursor.PackedInt();
        var compressedSize = cursor.PackedInt();
        var hotspotSize = cursor.PackedInt();
        var pixelOffset = cursor.Int();
        var hotspotOffset = cursor.Int();
        if (planes != 1 || bits is not (1 or 4 or 8 or 24) || width <= 0 || height <= 0 || width > 16384 || height > 16384 || hotspotSize != 0 || hotspotOffset != 0) throw Invalid("unsupported bitmap dimensions/format/hotspots");
        // With colors zero and bits ≤ 8 the palette is full size, so 4 bits gives 16 entries × 4
        // bytes = 64 bytes.
        var paletteCount = colors == 0 && bits <= 8 ? 1 << bits : colors;
        if (paletteCount is < 0 or > 256 || bits == 24 && paletteCount != 0) throw Invalid("invalid bitmap palette");
        var palette = cursor.Bytes(checked(paletteCount * 4));
        if (pixelOffset < cursor.Position - offset) throw Invalid("bitmap pixels overlap the picture header");
        // Rows are padded to 4 bytes. Width 10 at 4 bits gives (40+31)/32×4 = 8 bytes.
        var rawRowSize = checked((width * bits + 31) / 32 * 4);
        var rawSize = checked(rawRowSize * height);
        if (rawSize > _limit || xPerMeter > 100_000 || yPerMeter > 100_000) throw Invalid("bitmap exceeds conversion limits");
        var pixels = new Cursor(bytes, checked(offset + pixelOffset)).Bytes(compressedSize);
        // In run-length data, a clear high bit repeats the next byte count times, so 0x03 0xAA
        // gives three 0xAA. A set high bit copies count&0x7f literal bytes.
        if (compression == 1)
        {
            using MemoryStream unpacked = new();
            var rle = new Cursor(pixels);
            while (rle.Remaining != 0)
            {
                var count = rle.Byte();
                if ((count & 0x80) == 0)
                {
                    var value = rle.Byte();
                    for (var i = 0; i < count; i++) unpacked.WriteByte(value);
                }
                else unpacked.Write(rle.Bytes(count & 0x7f));
                if (unpacked.Length > rawSize) throw Invalid("bitmap expansion exceeds dimensions");
            }
            pixels = unpacked.ToArray();
        }
        else if (compression != 0) throw Invalid("unsupported bitmap compression");
        if (pixels.Length != rawSize) throw Invalid("bitmap size differs from dimensions");

        using MemoryStream output = new();
        using BinaryWriter dib = new(output);
        // The 14-byte file header starts here: "BM" as a little-endian word, the total size, a
        // reserved zero and the pixel offset after 54 header bytes plus the palette.
        dib.Write((ushort)0x4d42);
        dib.Write(checked(54 + palette.Length + pixels.Length));
        dib.Write(0);
        dib.Write(54 + palette.Length);
        // The 40-byte info header follows with width, height, planes and bit count.
        dib.Write(40);
        dib.Write(width);
        dib.Write(height);
        dib.Write((ushort)planes);
        dib.Write((ushort)bits);
        // Compression is written as zero because the pixels are already unpacked. The two
        // resolution fields after the image size are also zero.
        dib.Write(0);
        dib.Write(rawSize);
        dib.Write(0);
        dib.Write(0);
        dib.Write(colors);
        dib.Write(importantColors);
        dib.Write(palette);
        dib.Write(pixels);
        return output.ToArray();
    }
}
