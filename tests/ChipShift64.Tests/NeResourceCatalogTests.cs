using Translator.Binary;
using Xunit;
using static ChipShift64.Tests.NeImageBuilder;

namespace ChipShift64.Tests;

public sealed class NeResourceCatalogTests
{
    private static byte[] Image(byte[] bitmap)
    {
        var builder = new NeImageBuilder();
        builder.Code(NeImageBuilder.Assemble(a => a.retf()));
        builder.Resource(RtString, 2, StringTable("", "Level"))
            .Resource(RtDialog, "ABOUT", Dialog("About", 0, 0, 100, 50, 0x80000000, new DialogItem(1, 0x80, "OK", 10, 30, 40, 12)))
            .Resource(RtMenu, 1, Menu(new MenuItem("&Game", Items: [new MenuItem("E&xit", 100)])))
            .Resource(RtBitmap, 3, bitmap);
        return builder.Build();
    }

    [Fact]
    public void ExtractsByOrdinalAndDecodesStringsAndBitmaps()
    {
        var dialog = Dialog("About", 0, 0, 100, 50, 0x80000000, new DialogItem(1, 0x80, "OK", 10, 30, 40, 12));
        // 2x2 at 1 bit: white, black over black, white.
        var bitmap = Bitmap(2, 2, 1, [0x000000, 0xFFFFFF], [1, 0, 0, 1]);
        using var catalog = new NeResourceCatalog(Image(bitmap));

        Assert.Equal(4, catalog.Resources.Count);
        var extracted = catalog.Extract(2);
        Assert.Equal("ABOUT", extracted.Metadata.Identity.Name);
        Assert.Equal(dialog, extracted.Bytes.Take(dialog.Length));
        Assert.Equal("Unsupported", catalog.Inspect(3).DecodeStatus);
        var menu = Menu(new MenuItem("&Game", Items: [new MenuItem("E&xit", 100)]));
        Assert.Equal(menu, catalog.Extract(3).Bytes.Take(menu.Length));

        var strings = Assert.IsType<NeStringTable>(catalog.Inspect(1).Decoded);
        Assert.Equal(new NeStringEntry(17, "Level"), strings.Strings[1]);

        var decoded = Assert.IsType<NeDecodedBitmap>(catalog.Inspect(4).Decoded);
        Assert.Equal((2, 2), (decoded.Width, decoded.Height));
        Assert.Equal(new byte[] { 255, 255, 255, 255, 0, 0, 0, 255 }, decoded.Rgba32.Take(8));
        Assert.Throws<ArgumentOutOfRangeException>(() => catalog.Extract(5));
    }

    [Fact]
    public void BitmapWithImpossiblePaletteIsReportedInvalidNotThrown()
    {
        var bitmap = Bitmap(2, 2, 1, [0x000000, 0xFFFFFF], [1, 0, 0, 1]);
        bitmap[32] = 3; // three palette entries for a 1-bit image
        using var catalog = new NeResourceCatalog(Image(bitmap));
        var inspection = catalog.Inspect(4);
        Assert.Equal("Invalid", inspection.DecodeStatus);
        Assert.Null(inspection.Decoded);
    }
}
