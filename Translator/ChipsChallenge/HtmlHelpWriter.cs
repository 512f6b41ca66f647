/*
 * Packs a parsed help document into one compiled HTML Help (ITSF) file held in memory. Build first
 * gathers every output file in a case-insensitive name map: a page per topic, the images, a
 * contents sitemap, a keyword index, a page per keyword route, and the #SYSTEM and NameList
 * records. It then places each file, in sorted name order, at an offset in one uncompressed
 * content stream. Directory entries are encoded with Integer and packed into 4096-byte PMGL
 * chunks. Last it writes the ITSF header, the ITSP directory and the content in that order, while
 * Entry builds the sitemap items used by the contents and index files.
 */
namespace Translator.ChipsChallenge;

internal static class HtmlHelpWriter
{
    public static byte[] Build(HelpDocument document)
    {
        // Single throws unless exactly one topic has the contents number; that topic's title is
        // the default page title and the #SYSTEM title.
        var title = document.Topics.Single(t => t.Number == document.Contents).Title;
        var defaultTopic = "html/" + WinHelpReader.TopicFile(document.Contents);
        // Empty entries stand for directories; Add throws on any later name equal to an existing
        // one ignoring case, such as two images named alike.
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["/"] = [], ["/html/"] = [], ["/images/"] = [], ["/keywords/"] = [], ["/#ITBITS"] = [],
        };
        // Only the title is HTML-encoded; body and head are inserted as given.
        byte[] Page(string body, string? pageTitle = null, string head = "") =>
            System.Text.Encoding.UTF8.GetBytes(
                "<!DOCTYPE HTML><HTML><HEAD><META http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"><TITLE>"
                + System.Net.WebUtility.HtmlEncode(pageTitle ?? title) + "</TITLE>" + head + "</HEAD><BODY>\n" + body + "</BODY></HTML>");
        foreach (var topic in document.Topics)
            files.Add("/html/" + WinHelpReader.TopicFile(topic.Number), Page(topic.Html, topic.Title));
        foreach (var (name, data) in document.Images)
            files.Add("/images/" + name, data);
        // Each contents item has one target, so Entry writes a single Local param for it.
        files.Add("/contents.hhc", Page("<UL>\n" + string.Concat(document.Topics.Select(t => Entry(t.Title,
            new (string Name, string Target)[] { (t.Title, "html/" + WinHelpReader.TopicFile(t.Number)) }))) + "</UL>"));
        // ToDictionary throws on duplicate topic numbers; Link and the index look titles up here.
        var titles = document.Topics.ToDictionary(t => t.Number, t => t.Title);
        string Link(int target) => "<LI><A href=\"../html/" + WinHelpReader.TopicFile(target) + "\">"
            + System.Net.WebUtility.HtmlEncode(titles[target]) + "</A></LI>";
        var keywords = document.Keywords.ToList();
        // Every topic can be found by its own title unless a keyword with that text, ignoring
        // case, already exists.
        foreach (var topic in document.Topics)
            if (!keywords.Any(k => k.Text.Equals(topic.Title, StringComparison.OrdinalIgnoreCase)))
                keywords.Add(new HelpKeyword(topic.Title, [topic.Number]));
        if (!keywords.Any(k => k.Text.Equals("Contents", StringComparison.OrdinalIgnoreCase)))
            keywords.Add(new HelpKeyword("Contents", [document.Contents]));
        var keywordRoutes = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keywords whose normalized text matches share one page that lists the union of their
        // topics.
        foreach (var group in keywords.GroupBy(k => Translator.Core.HelpKeywordRoute.Normalize(k.Text), StringComparer.Ordinal))
        {
            var route = Translator.Core.HelpKeywordRoute.File(group.Key);
            // Distinct normalized keys that map to the same route file are rejected here.
            if (!keywordRoutes.TryAdd(route, group.Key))
                throw new InvalidDataException("Help keyword routing collision.");
            var targets = group.SelectMany(k => k.Topics).Distinct().ToArray();
            var body = string.Concat(targets.Select(Link));
            // A keyword with exactly one topic redirects to it at once; with several, the page
            // only lists them.
            var refresh = targets.Length == 1
                ? "<META http-equiv=\"refresh\" content=\"0;url=../html/" + WinHelpReader.TopicFile(targets[0]) + "\">" : "";
            files.Add("/keywords/" + route, Page("<UL>" + body + "</UL>", group.First().Text, refresh));
        }
        // Unlike the keyword pages, the index keeps one item per keyword, naming each of its
        // topics once.
        files.Add("/index.hhk", Page("<UL>\n" + string.Concat(keywords.Select(k =>
            Entry(k.Text, k.Topics.Distinct().Select(n => (titles[n], "html/" + WinHelpReader.TopicFile(n)))))) + "</UL>"));
        using (var system = new MemoryStream())
        {
            var w = new BinaryWriter(system, System.Text.Encoding.UTF8, true);
            // Each record is a 16-bit tag, a 16-bit length and the data; checked makes data over
            // 65535 bytes throw OverflowException.
            void Record(ushort tag, byte[] data) { w.Write(tag); w.Write(checked((ushort)data.Length)); w.Write(data); }
            try
            {
                w.Write(3);
                // Strings are stored null-terminated.
                Record(0, System.Text.Encoding.UTF8.GetBytes("contents.hhc\0"));
                Record(1, System.Text.Encoding.UTF8.GetBytes("index.hhk\0"));
                Record(2, System.Text.Encoding.UTF8.GetBytes(defaultTopic + "\0"));
                Record(3, System.Text.Encoding.UTF8.GetBytes(title + "\0"));
                var option = new byte[36]; System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(option, 1033); // U.S. English.
                Record(4, option);
                files.Add("/#SYSTEM", system.ToArray());
            }
            finally { w.Dispose(); }
        }
        using (var buffer = new MemoryStream())
        using (var control = new BinaryWriter(buffer))
        {
            // 12 matches the letters in "Uncompressed" without its terminator; six header bytes
            // plus 26 UTF-16 bytes make 32 bytes, or 16 ushorts.
            control.Write((ushort)16); control.Write((ushort)1); control.Write((ushort)12);
            control.Write(System.Text.Encoding.Unicode.GetBytes("Uncompressed\0"));
            files.Add("::DataSpace/NameList", buffer.ToArray());
        }
        var content = new MemoryStream();
        try
        {
            var entries = new List<byte[]>();
            // Sorting fixes both directory order and content layout, and each file's offset is the
            // content length before it is appended.
            foreach (var file in files.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                using (var e = new MemoryStream())
                {
                    var name = System.Text.Encoding.UTF8.GetBytes(file.Key);
                    // An entry is name length, name, section 0, offset and length, each in the
                    // Integer encoding.
                    Integer(e, name.Length); e.Write(name); Integer(e, 0); Integer(e, checked((int)content.Length)); Integer(e, file.Value.Length);
                    content.Write(file.Value);
                    entries.Add(e.ToArray());
                }
            // used starts at 20 to cover each chunk's header.
            var chunks = new List<List<byte[]>>(); var current = new List<byte[]>(); int used = 20;
            foreach (var entry in entries)
            {
                // A lone entry must fit beside the 20-byte header and 4 bytes of trailer.
                if (entry.Length + 24 > 4096)
                    throw new InvalidDataException("CHM filename exceeds directory page size.");
                // Reserves 2 bytes per five entries plus 2 for the count at the chunk's end;
                // adding a fifth entry (Count 4) reserves 2*(5/5+1)=4 bytes, so it fits only if
                // used plus its length stays within 4092.
                if (used + entry.Length + 2 * ((current.Count + 1) / 5 + 1)
                    > 4096) { chunks.Add(current); current = new(); used = 20; }
                current.Add(entry); used += entry.Length;
            }
            if (current.Count > 0) chunks.Add(current);
            using var directory = new MemoryStream();
            using (var directoryWriter = new BinaryWriter(directory, System.Text.Encoding.UTF8, true))
            {
                directoryWriter.Write(System.Text.Encoding.ASCII.GetBytes("ITSP"));
                // 84 is this header's length: 4 magic bytes, twelve ints, 16 bytes and four more
                // ints; chunks.Count - 1 and chunks.Count give the last index and the count.
                foreach (var value in (int[])[1, 84, 10, 4096, 2, 1, -1, 0, chunks.Count - 1, -1, chunks.Count, 1033]) directoryWriter.Write(value);
                directoryWriter.Write(Convert.FromHexString("6a92025d2e21d0119df900a0c922e6ec"));
                foreach (var value in (int[])[84, -1, -1, -1]) directoryWriter.Write(value);
                for (var i = 0; i < chunks.Count; i++)
                {
                    var chunk = new byte[4096]; System.Text.Encoding.ASCII.GetBytes("PMGL").CopyTo(chunk, 0);
                    int offset = 20; var offsets = new List<int>();
                    // Offsets are measured from the end of the 20-byte header.
                    foreach (var entry in chunks[i]) { offsets.Add(offset - 20); entry.CopyTo(chunk, offset); offset += entry.Length; }
                    // Records the free space left after the entries.
                    System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(chunk.AsSpan(4), 4096 - offset);
                    // Previous and next chunk indexes, -1 at either end.
                    System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(chunk.AsSpan(12), i - 1); System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(chunk.AsSpan(16), i + 1 < chunks.Count ? i + 1 : -1);
                    // The offsets of entries 5, 10 and so on (zero-based) are written backwards
                    // from the chunk's end, just before the count.
                    for (int q = 1; q * 5 < offsets.Count; q++)
                        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(chunk.AsSpan(4096 - 2 * (q + 1)), checked((ushort)offsets[q * 5]));
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(chunk.AsSpan(4096 - 2), checked((ushort)offsets.Count));
                    directoryWriter.Write(chunk);
                }
            }
            using var output = new MemoryStream();
            using (var bw = new BinaryWriter(output, System.Text.Encoding.UTF8, true))
            {
                bw.Write(System.Text.Encoding.ASCII.GetBytes("ITSF"));
                // 96 is this header's length: 4 magic bytes, five ints, two 16-byte values and
                // five longs; the 24-byte section after it puts the directory at 120.
                foreach (var value in (int[])[3, 96, 1, 0, 1033]) bw.Write(value);
                bw.Write(Convert.FromHexString("10fd017caa7bd0119e0c00a0c922e6ec"));
                bw.Write(Convert.FromHexString("11fd017caa7bd0119e0c00a0c922e6ec"));
                bw.Write(96L); bw.Write(24L);
                bw.Write(120L); bw.Write(directory.Length); bw.Write(120 + directory.Length);
                // Content follows the directory, so 120 plus both lengths is the total file size.
                bw.Write(510); bw.Write(0); bw.Write(120 + directory.Length + content.Length); bw.Write(0); bw.Write(0);
                bw.Write(directory.ToArray()); bw.Write(content.ToArray());
            }
            return output.ToArray();
        }
        finally
        {
            content.Dispose();
        }
    }
    private static void Integer(Stream output, int n)
    {
        if (n < 0) throw new InvalidDataException("Negative CHM directory value.");
        // Big-endian base 128: 7 bits per byte, high bit set on all but the last; 300 gives 130
        // then 44.
        Span<byte> b = stackalloc byte[5]; int i = 4;
        b[i] = (byte)(n & 127);
        while ((n >>= 7) != 0) b[--i] = (byte)((n & 127) | 128);
        output.Write(b[i..]);
    }
    /// <summary>
    /// With one target an item has only its name and Local; with several, each Local is preceded by
    /// that target's own Name.
    /// </summary>
    internal static string Entry(string name, IEnumerable<(string Name, string Target)> targets)
    {
        var values = targets.ToArray();
        var text = new System.Text.StringBuilder("<LI><OBJECT type=\"text/sitemap\"><param name=\"Name\" value=\"")
            .Append(System.Net.WebUtility.HtmlEncode(name)).Append("\">");
        foreach (var target in values)
        {
            if (values.Length > 1) text.Append("<param name=\"Name\" value=\"").Append(System.Net.WebUtility.HtmlEncode(target.Name)).Append("\">");
            text.Append("<param name=\"Local\" value=\"").Append(System.Net.WebUtility.HtmlEncode(target.Target)).Append("\">");
        }
        return text.Append("</OBJECT>\n").ToString();
    }
}
