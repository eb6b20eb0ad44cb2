/*
 * Checks reading and writing target memory through the component, with a fresh sample process for
 * each test. Addresses are relative to the image base. Data lies inside the image, and End is the
 * first address past it, so End minus n leaves exactly n readable bytes. The tests cover round
 * trips, partial reads under the ExecutableOnly flag, refused addresses and sizes, and strings cut
 * at a terminator or a maximum.
 */
using System;
using System.Text;
using Microsoft.VisualStudio.Debugger;
using Xunit;

namespace RtBaseDm.Tests
{
    // Job 2: read and write target memory.
    public class MemoryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts its own process here and
        /// detaches it in Dispose.
        /// </summary>
        private readonly Target t = Target.Start();
        private ulong Data { get { return t.Base + 0x2000; } }     // the sample's .data section
        private ulong End { get { return t.Base + 0x6000; } }      // SizeOfImage

        public void Dispose()
        {
            t.Dispose();
        }

        [Fact]
        public void WrittenBytesAreReadBack()
        {
            t.Bdm.WriteMemory(t.Process, Data, new byte[] { 1, 2, 3, 4 });
            byte[] buffer = new byte[4];
            Assert.Equal(4, t.Bdm.ReadMemory(t.Process, Data, DkmReadMemoryFlags.None, buffer));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffer);

            // The volatile write changes only the second byte, so the read must show the earlier
            // write around it: 1, 9, 3, 4.
            t.Bdm.VolatileWriteMemory(t.Process, Data + 1, new byte[] { 9 });
            t.Bdm.VolatileReadMemory(t.Process, Data, buffer);
            Assert.Equal(new byte[] { 1, 9, 3, 4 }, buffer);
        }

        [Fact]
        public void PartialReadOnlyWithTheFlag()
        {
            byte[] buffer = new byte[8];
            // Eight bytes from End minus 3 cross the image end. Without the flag the read fails.
            // With the flag the 3 mapped bytes come back. At End itself nothing is mapped, so the
            // flag does not help.
            Assert.Throws<DkmException>(() => t.Bdm.ReadMemory(t.Process, End - 3, DkmReadMemoryFlags.None, buffer));
            Assert.Equal(3, t.Bdm.ReadMemory(t.Process, End - 3, DkmReadMemoryFlags.ExecutableOnly, buffer));
            Assert.Throws<DkmException>(() => t.Bdm.ReadMemory(t.Process, End, DkmReadMemoryFlags.ExecutableOnly, buffer));
        }

        [Fact]
        public void AddressZeroEmptyWritesAndUnmappedWritesAreRefused()
        {
            Assert.Throws<DkmException>(() => t.Bdm.ReadMemory(t.Process, 0, DkmReadMemoryFlags.None, new byte[1]));
            Assert.Throws<DkmException>(() => t.Bdm.WriteMemory(t.Process, 0, new byte[1]));
            Assert.Throws<DkmException>(() => t.Bdm.ReadMemoryString(t.Process, 0, DkmReadMemoryFlags.None, 1, 4));
            // An empty buffer is refused even at a mapped address. A two-byte write at End minus 1
            // fails although its first byte is mapped.
            Assert.Throws<DkmException>(() => t.Bdm.WriteMemory(t.Process, Data, new byte[0]));
            Assert.Throws<DkmException>(() => t.Bdm.WriteMemory(t.Process, End - 1, new byte[2]));
        }

        // The string in memory, the maximum characters, what comes back.
        [Theory]
        [InlineData("ab\0cd", 5, "ab\0")]          // cut at the terminator, which is kept
        [InlineData("\0bcd", 4, "\0")]            // terminator first: the empty string
        [InlineData("abcdefgh", 4, "abcd")]        // no terminator: the maximum
        public void StringsAreCutAtTheTerminatorOrTheMaximum(string text, int max, string expected)
        {
            // Each case runs twice, with one-byte ASCII and then two-byte UTF-16 characters; max
            // counts characters, so the byte limit doubles in the second run.
            t.Bdm.WriteMemory(t.Process, Data, Encoding.ASCII.GetBytes(text));
            Assert.Equal(expected, Encoding.ASCII.GetString(t.Bdm.ReadMemoryString(t.Process, Data, DkmReadMemoryFlags.None, 1, max)));

            t.Bdm.WriteMemory(t.Process, Data, Encoding.Unicode.GetBytes(text));
            Assert.Equal(expected, Encoding.Unicode.GetString(t.Bdm.ReadMemoryString(t.Process, Data, DkmReadMemoryFlags.None, 2, max)));
        }

        [Fact]
        public void StringAtTheEndOfMemoryNeedsTheFlag()
        {
            t.Bdm.WriteMemory(t.Process, End - 2, new byte[] { (byte)'x', 0 });
            // Eight characters from End minus 2 would run past the image, so without the flag the
            // read fails even though the terminator lies at End minus 1; with the flag the read
            // stops at the terminator.
            Assert.Throws<DkmException>(() => t.Bdm.ReadMemoryString(t.Process, End - 2, DkmReadMemoryFlags.None, 1, 8));
            Assert.Equal(new byte[] { (byte)'x', 0 }, t.Bdm.ReadMemoryString(t.Process, End - 2, DkmReadMemoryFlags.ExecutableOnly, 1, 8));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(3)]
        public void CharacterSizeOtherThanOneOrTwoIsRefused(ushort size)
        {
            Assert.Throws<ArgumentException>(() => t.Bdm.ReadMemoryString(t.Process, Data, DkmReadMemoryFlags.None, size, 4));
        }
    }
}
