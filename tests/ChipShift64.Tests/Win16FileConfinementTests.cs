/*
 * Checks that the file and profile services cannot reach names outside the task's program
 * directory. A temporary root holds the GAME program directory, with OUT.BIN and WIN.INI beside it
 * that are reachable only through a ..\ prefix. Opening the escaping name gives a different
 * OFSTRUCT error from a missing file, and neither attempt leaves a file open. Reading an integer
 * from the outside INI returns the caller's default. The root is deleted in finally whatever the
 * assertions do.
 */
using System.Text;
using Win16_Runtime;
using Xunit;

namespace ChipShift64.Tests;

public sealed class Win16FileConfinementTests
{
    [Fact]
    public void NamesOutsideTheProgramDirectoryAreRefused()
    {
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        try
        {
            var directory = Directory.CreateDirectory(Path.Combine(root, "GAME")).FullName;
            File.WriteAllText(Path.Combine(root, "OUT.BIN"), "x");
            File.WriteAllText(Path.Combine(root, "WIN.INI"), "[S]\r\nK=3\r\n");
            var memory = new SegmentMemory();
            memory.Map(memory.CreateSegment(0x1000));
            using var files = new Win16TaskFiles(memory, directory);
            // OpenFile(name, OFSTRUCT at 1000:0200, mode 0), pushed left to right under a far return address.
            byte Open(string name)
            {
                memory.WriteBytes(0x1000, 0x100, Encoding.ASCII.GetBytes(name + "\0"));
                var state = new MachineState { SS = 0x1000, SP = 0x8000 };
                // Each far pointer goes in as its segment then its offset: the name at 1000:0100,
                // then the OFSTRUCT at 1000:0200. Mode 0 follows, then two zero words as the far
                // return address.
                foreach (ushort word in new ushort[] { 0x1000, 0x100, 0x1000, 0x200, 0, 0, 0 }) Win16Stack.Push(ref state, memory, word);
                files.Invoke("KERNEL.#74", ref state);
                // Both refused and missing names fail with AX set to 0xFFFF.
                Assert.Equal(0xFFFF, state.AX);
                // The byte at offset 2 of the OFSTRUCT holds the error code that the two calls
                // below compare.
                return memory.ReadByte(0x1000, 0x202);
            }
            // The escaping name gets error 5, unlike the 2 reported for a name that is simply
            // absent inside the directory.
            Assert.Equal(5, Open(@"..\OUT.BIN"));
            Assert.Equal(2, Open("NONE.BIN"));
            // Neither failed open leaves a handle counted.
            Assert.Equal(0, files.OpenCount);

            // Three strings packed together: section "S" at 0x300, key "K" at 0x302 and the
            // escaping file name at 0x304.
            memory.WriteBytes(0x1000, 0x300, Encoding.ASCII.GetBytes("S\0K\0..\\WIN.INI\0"));
            var profile = new MachineState { SS = 0x1000, SP = 0x8000 };
            // The arguments are the section pointer, the key pointer, default 9 and the file
            // pointer, then the zero far return address. WIN.INI holds K=3, so an AX of 3 would
            // show the file had been read.
            foreach (ushort word in new ushort[] { 0x1000, 0x300, 0x1000, 0x302, 9, 0x1000, 0x304, 0, 0 }) Win16Stack.Push(ref profile, memory, word);
            using var profiles = new Win16TaskProfiles(memory, directory);
            // The profile outside is never read: the default comes back.
            profiles.Invoke("KERNEL.#127", ref profile);
            Assert.Equal(9, profile.AX);
        }
        finally { Directory.Delete(root, true); }
    }
}
