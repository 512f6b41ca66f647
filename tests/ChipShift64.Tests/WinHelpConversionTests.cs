/*
 * Builds a small help file with two topics, a link, a keyword, a phrase and a picture. It converts
 * the file to a compiled HTML help file, then reads that file's directory back to check the pages,
 * the keyword redirects, the index, the system file and the BMP. A second test edits one 32-bit
 * field in a chosen internal file before the build, and expects the conversion to reject it with
 * InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;
using Translator.ChipsChallenge;
using Translator.Core;
using Xunit;

namespace ChipShift64.Tests;

public sealed class WinHelpConversionTests
{
    /// <summary>
    /// The same palette and pixels feed both the help picture and the NeImageBuilder.Bitmap call
    /// that builds the expected bitmap, so the two must match byte for byte.
    /// </summary>
    private static readonly uint[] Palette = [0x000000, 0xFF0000];
    private static readonly byte[] Pixels = [0, 1, 1];

    private static WinHelpBuilder Help()
    {
        var help = new WinHelpBuilder();
        help.Phrases.Add("Collect");
        var picture = help.Picture(3, 1, 4, Palette, Pixels);
        // Topic 1 links to topic 2 with the word "rules" and ends with the picture.
        help.Topic("Overview", new HelpParagraph().Text("Read the ").Link(2, "rules").Text(".").Picture(picture));
        var rules = help.Topic("Rules", new HelpParagraph().Text("Collect every chip."));
        help.Keyword("Game rules", rules);
        return help;
    }

    /// <summary>The compiled help file's directory: each path with its content.</summary>
    private static Dictionary<string, string> ChmFiles(byte[] chm, out byte[] bitmap)
    {
        // The offset where content begins is stored as a 64-bit value at byte 88 and narrowed to
        // int. File data offsets count from there.
        var content = (int)BitConverter.ToInt64(chm, 88);
        var files = new Dictionary<string, string>();
        bitmap = [];
        // The directory header is 84 bytes; 4096-byte listing chunks follow, each with a 20-byte
        // header and its free byte count at offset 4.
        for (var chunk = 120 + 84; chunk < content; chunk += 4096)
        {
            var p = chunk + 20;
            // Reads a variable-length number at seven bits per byte, high bit set while more bytes
            // follow, most significant group first. For example, 0x81 0x00 gives 128.
            int Number() { var n = 0; byte b; do { b = chm[p++]; n = n << 7 | b & 127; } while (b >= 128); return n; }
            // Entries stop where the chunk's trailing free space begins, at 4096 minus the free
            // count.
            while (p < chunk + 4096 - BitConverter.ToInt32(chm, chunk + 4))
            {
                var length = Number(); var name = Encoding.UTF8.GetString(chm, p, length); p += length;
                // The section number is skipped.
                Number();
                // C# evaluates left to right, so the offset is read before the length.
                var data = chm.AsSpan(content + Number(), Number()).ToArray();
                files[name] = Encoding.UTF8.GetString(data);
                // The bitmap keeps its raw bytes, because the UTF-8 text in the dictionary would
                // not round-trip binary data.
                if (name == "/images/bm0.bmp") bitmap = data;
            }
        }
        return files;
    }

    [Fact]
    public void ConvertsTopicsLinksKeywordsAndPictures()
    {
        var files = ChmFiles(SupportedChipsHelp.Convert(Help().Build()), out var bitmap);

        var overview = files["/html/topic1.htm"];
        Assert.Contains("<TITLE>Overview</TITLE>", overview);
        Assert.Contains("<A href=\"topic2.htm\"><SPAN style=\"font-family:&#39;Helv&#39;;font-size:10pt;color:#000000;\">rules</SPAN></A>", overview);
        Assert.Contains("<IMG alt=\"\" src=\"../images/bm0.bmp\">", overview);
        Assert.Contains("<TITLE>Rules</TITLE>", files["/html/topic2.htm"]);
        Assert.Contains(">Collect every chip.</SPAN>", files["/html/topic2.htm"]);
        // A differently cased and spaced "game  RULES" leads to the same page as the keyword "Game
        // rules".
        Assert.Contains("content=\"0;url=../html/topic2.htm\"", files["/keywords/" + HelpKeywordRoute.File("game  RULES")]);
        // A "Contents" keyword page exists even though none was added, and it points to topic 1.
        Assert.Contains("content=\"0;url=../html/topic1.htm\"", files["/keywords/" + HelpKeywordRoute.File("Contents")]);
        Assert.Contains("<param name=\"Name\" value=\"Game rules\"><param name=\"Local\" value=\"html/topic2.htm\">", files["/index.hhk"]);
        // #SYSTEM names topic 1 as the default page.
        Assert.Contains("html/topic1.htm\0", files["/#SYSTEM"]);
        var dib = NeImageBuilder.Bitmap(3, 1, 4, Palette, Pixels);
        // Expected file: "BM", a total size of 14 plus the DIB length, four zero reserved bytes,
        // and a pixel offset of 54 + 8 = 62. That offset is 14 header bytes, a 40-byte info header
        // and two 4-byte palette entries.
        Assert.Equal([(byte)'B', (byte)'M', .. BitConverter.GetBytes(14 + dib.Length), 0, 0, 0, 0, .. BitConverter.GetBytes(54 + 8), .. dib], bitmap);
    }

    [Theory]
    [InlineData("bm0", 28, 1000)]             // picture pixels past the end of |bm0
    [InlineData("bm0", 28, int.MaxValue)]     // picture pixel offset overflowing
    [InlineData("|KWBTREE", 59, 1000)]        // keyword occurrences past the end of |KWDATA
    [InlineData("|TOPIC", 24, int.MaxValue)]  // next topic link overflowing
    public void RecordOutsideItsBoundsIsRefused(string file, int at, int value)
    {
        var help = Help();
        // Writes the value as a little-endian int at byte `at` of the named internal file, leaving
        // the other files untouched.
        help.Tamper = (name, data) => { if (name == file) BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(at), value); };
        Assert.Throws<InvalidDataException>(() => SupportedChipsHelp.Convert(help.Build()));
    }
}
