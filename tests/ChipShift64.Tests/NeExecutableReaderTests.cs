using Translator.Binary;
using Xunit;

namespace ChipShift64.Tests;

public sealed class NeExecutableReaderTests
{
    [Fact]
    public void TruncatedImageIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => new NeExecutableReader().Read(new byte[] { (byte)'M', (byte)'Z', 0, 0 }));
    }
}
