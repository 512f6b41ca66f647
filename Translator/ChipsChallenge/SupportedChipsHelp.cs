/*
 * Reads a WinHelp file and rebuilds it as compiled HTML Help, turning overflowing or out-of-range
 * reads into InvalidDataException with the original as inner exception.
 */
namespace Translator.ChipsChallenge;

/// <summary>Strict converter for Chip's WinHelp corpus.</summary>
public static class SupportedChipsHelp
{
    public static byte[] Convert(ReadOnlySpan<byte> original)
    {
        try { return HtmlHelpWriter.Build(WinHelpReader.Read(original.ToArray())); }
        catch (Exception ex) when (ex is OverflowException or ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            throw new InvalidDataException("Invalid WinHelp file: a record is outside its declared bounds.", ex);
        }
    }
}
