/*
 * Tests the runtime library that the emulated program calls for text and binary streams, file
 * handles, keys, text helpers, memory copies, number formatting and random numbers. The
 * constructor creates the game folder beside the test assembly. It also builds a processor with
 * data segment 0x3B01 and a RuntimeLibrary over the same host. Offsets such as 0x200 passed to the
 * library are therefore read in that segment. File tests write their own files and delete them in
 * a finally block. Key tests feed the host's input queue under its lock.
 */
using System;
using System.IO;
using System.Threading;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Library;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ15Remastered.Tests.Machine
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel, so they never use the game folder
    /// at the same time.
    /// </summary>
    [Collection("Game folder")]
    public class RuntimeLibraryTests
    {
        private readonly TestMachineHost host = new TestMachineHost();
        private readonly CentralProcessor processor;
        private readonly IRuntimeLibrary library;
        private readonly string folder;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh host, processor
        /// and library.
        /// </summary>
        public RuntimeLibraryTests()
        {
            // The game folder is the one named GameFolder beside the test assembly.
            this.folder = Path.Combine(AppContext.BaseDirectory, CentralProcessor.GameFolderLabel) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(this.folder);
            this.processor = new CentralProcessor(this.host, new CallJournal("MachineTestRuntimeLog.txt"));
            // Library calls take plain offsets, which resolve in this data segment.
            this.processor.SegmentData.Word = 0x3B01;
            this.library = new RuntimeLibrary(this.processor, this.host);
        }

        [Fact]
        public void TextStreamsScanLinesAndReturnToToldPositions()
        {
            Assert.Equal(this.folder, this.processor.StandardFolder);
            string route = Path.Combine(this.folder, "MACHLINE.TXT");
            // The text mixes CRLF and bare LF endings, holds an empty line and a line of only
            // spaces, and ends without a newline.
            File.WriteAllText(route, "First\r\n\r\nThird line\r\n  \r\nFifth\nLast");
            try
            {
                // The drive prefix and the lower-case name still reach the upper-case file in the
                // game folder. A result of 0 means the open failed.
                short stream = this.library.OpenStream("c:machline.txt", "rt");
                Assert.NotEqual(0, stream);
                // The length returned is 5, and the CR LF is not part of the line.
                Assert.Equal(5, this.library.ScanStreamLine(stream, out string line));
                Assert.Equal("First", line);
                int second = this.library.TellStream(stream);
                // 7 = five characters + CR + LF.
                Assert.Equal(7, second);
                // The empty line returns length 0.
                Assert.Equal(0, this.library.ScanStreamLine(stream, out line));
                Assert.Equal(10, this.library.ScanStreamLine(stream, out line));
                Assert.Equal("Third line", line);
                // Origin 0 seeks from the start; 0 means success, and the next scan sees the empty
                // line again.
                Assert.Equal(0, this.library.SeekStream(stream, second, 0));
                Assert.Equal(0, this.library.ScanStreamLine(stream, out line));

                // The layout "%[^\n]\n" stores the line with a zero and skips the blank space after it.
                uint buffer = CentralProcessor.AsLinearAddress(0x3B01, 0xBA06);
                // One field is stored. The trailing \n in the layout skips all blank space after
                // the line, including the space-only line, so the next scan starts at "Fifth".
                Assert.Equal(1, this.library.ScanStream(stream, "%[^\n]\n", 0xBA06));
                Assert.Equal("Third line", this.processor.PullText(buffer));
                Assert.Equal(1, this.library.ScanStream(stream, "%[^\n]\n", 0xBA06));
                Assert.Equal("Fifth", this.processor.PullText(buffer));
                // The last line has no newline and still returns its 4 characters.
                Assert.Equal(4, this.library.ScanStreamLine(stream, out line));
                Assert.Equal(-1, this.library.ScanStreamLine(stream, out line));
                Assert.Equal(-1, this.library.ScanStream(stream, "%[^\n]\n", 0xBA06));
                Assert.Equal(0, this.library.CloseStream(stream));
                // Closing a stream that is already closed returns -1.
                Assert.Equal(-1, this.library.CloseStream(stream));
                Assert.Equal(0, this.library.OpenStream("c:absent.txt", "rt"));

                // A binary update stream reads and writes words in place.
                stream = this.library.OpenStream("machline.txt", "r+b");
                this.library.SeekStream(stream, 0, 0);
                // Little-endian: 'F' is the low byte and 'i' the high byte.
                Assert.Equal(('i' << 8) | 'F', this.library.ReadStreamWord(stream, 0));
                this.library.SeekStream(stream, 0, 0);
                // WriteStreamWord takes the value first and the stream second, the reverse of
                // ReadStreamWord.
                this.library.WriteStreamWord(0x4241, stream);
                this.library.SeekStream(stream, -1, 2);
                // Seeking -1 from the end (origin 2) leaves only one byte, so the second argument
                // 0x1234 comes back instead of a word.
                Assert.Equal(0x1234, this.library.ReadStreamWord(stream, 0x1234));
                this.library.CloseStream(stream);
                // The word 0x4241 replaced "Fi" with "AB" in place.
                Assert.StartsWith("ABrst", File.ReadAllText(route));
            }
            finally
            {
                File.Delete(route);
            }
        }

        [Fact]
        public void HandlesWriteAndReadUpperCaseFilesThroughTheDataSegment()
        {
            string route = Path.Combine(this.folder, "MACHFILE.DTA");
            string mixed = Path.Combine(this.folder, "MachMix.Dta");
            File.WriteAllBytes(mixed, new byte[] { 1, 2, 3 });
            try
            {
                this.library.CopyText(0x200, "Ruler");
                // CopyText puts "Ruler" and its zero at 0x200 to 0x205; 0x7F then goes to 0x206.
                this.processor.EmitGlobalByte(0x206, 0x7F);
                short handle = this.library.OpenHandle("c:machfile.dta", 0x8302, 0x80);
                Assert.True(handle >= 0);
                // Eight bytes from 0x200 include the terminator, 0x7F and one more zero byte.
                Assert.Equal(8, this.library.WriteHandle(handle, 0x200, 8));
                Assert.Equal(0, this.library.CloseHandle(handle));
                // The file on disk has the upper-case name, even though a lower-case name was
                // given.
                Assert.Equal(new byte[] { (byte)'R', (byte)'u', (byte)'l', (byte)'e', (byte)'r', 0, 0x7F, 0 }, File.ReadAllBytes(route));

                this.library.CopyText(0x300, "c:MACHFILE.DTA");
                // This overload reads the file name from the data segment at 0x300.
                handle = this.library.OpenHandle(0x300, 0x8000);
                // SeekHandle returns the new position, 3.
                Assert.Equal(3, this.library.SeekHandle(handle, 3, 0));
                // The 8-byte file less 3 leaves 5 bytes; a second read at the end returns 0.
                Assert.Equal(5, this.library.ReadHandle(handle, 0x400, 16));
                Assert.Equal(0, this.library.ReadHandle(handle, 0x400, 16));
                // Bytes 3 on are 'e', 'r' and zero, so the text read back is "er".
                Assert.Equal("er", this.processor.PullText(CentralProcessor.AsLinearAddress(0x3B01, 0x400)));
                this.library.SeekHandle(handle, 0, 0);
                Assert.Equal("Ruler", this.library.ReadText(handle, 7));
                this.library.CloseHandle(handle);

                // A lower-case name still finds a mixed-case file on disk.
                handle = this.library.OpenHandle("machmix.dta", 0x8000, 0);
                Assert.Equal(3, this.library.ReadHandle(handle, 0x400, 16));
                this.library.CloseHandle(handle);
                Assert.Equal(-1, this.library.OpenHandle("c:absent.dta", 0x8000, 0));
                Assert.Equal(-1, this.library.CloseHandle(-1));
            }
            finally
            {
                File.Delete(route);
                File.Delete(mixed);
            }
        }

        [Fact]
        public void KeysComeFromTheHostQueueOneAtATime()
        {
            Assert.Equal(0, this.library.KeyAvailable());
            // The host queue is shared with the library's reads, so it is only changed under
            // InputLatch.
            lock(this.host.InputLatch)
            {
                this.host.InputTokens.Enqueue(0x4800);
                this.host.InputTokens.Enqueue(27);
            }
            Assert.NotEqual(0, this.library.KeyAvailable());
            // Asking twice does not use up a key; both keys are still read in order below.
            Assert.NotEqual(0, this.library.KeyAvailable());
            // The two-byte key value 0x4800 comes back whole.
            Assert.Equal(0x4800, this.library.ReadKey());
            Assert.Equal(27, this.library.ReadKey());
            Assert.Equal(0, this.library.KeyAvailable());

            var typist = new Thread(() =>
            {
                Thread.Sleep(30);
                lock(this.host.InputLatch)
                    this.host.InputTokens.Enqueue('y');
            });
            typist.Start();
            // ReadKey blocks until the other thread queues 'y' about 30 ms later.
            Assert.Equal((short)'y', this.library.ReadKey());
            typist.Join();
        }

        [Fact]
        public void TextHelpersWorkInTheDataSegment()
        {
            this.library.CopyText(0x500, "Hall");
            // AppendText returns the destination offset, 0x500.
            Assert.Equal(0x500, this.library.AppendText(0x500, " of fame"));
            Assert.Equal(12, this.library.TextLength(0x500));
            this.library.CopyText(0x600, "fame");
            // "fame" starts at index 8 of "Hall of fame".
            Assert.Equal(8, this.library.FindSubtext(0x500, 0x600));
            Assert.Equal(-1, this.library.FindSubtext(0x600, 0x500));
            // The overlapping copy one byte down still leaves the text intact.
            this.library.CopyText(0x4FF, 0x500);                  // overlapping, one byte down
            Assert.Equal("Hall of fame", this.processor.PullText(CentralProcessor.AsLinearAddress(0x3B01, 0x4FF)));
            this.library.UppercaseText(0x4FF);
            Assert.Equal("HALL OF FAME", this.processor.PullText(CentralProcessor.AsLinearAddress(0x3B01, 0x4FF)));
            Assert.Equal(0, this.library.CompareTextNoCase("Fame", "fAME"));
            Assert.True(this.library.CompareTextNoCase("Ab", "abc") < 0);
            // '_' is 0x5F and 'a' is 0x61. Letters that fold to upper case would put 'A' (0x41)
            // below '_' instead.
            Assert.True(this.library.CompareTextNoCase("_", "a") < 0);  // letters fold to lower case

            this.library.FillBytes(0x700, 0xAA, 3);
            // The destination comes first: bytes 0x700 to 0x702 are copied to 0x701 to 0x703, so
            // 0x700 to 0x703 all hold 0xAA.
            this.library.CopyBytes(0x701, 0x700, 3);
            this.library.MoveFarData(0x3B01, 0x700, 0x1000, 0x10, 4);
            // The four bytes moved land at 0x10 to 0x13. 0x13 holds 0xAA and 0x14 is still zero,
            // giving 0x00AA.
            Assert.Equal(0x00AA, this.processor.PullWord(0x1000, 0x13));

            Assert.Equal("-12", this.library.IntegerToText(-12));
            // Base 16 uses lower-case digits.
            Assert.Equal("ff", this.library.IntegerToText(255, 16));
            // The absolute value of short.MinValue wraps back to short.MinValue.
            Assert.Equal(short.MinValue, this.library.AbsoluteValue(short.MinValue));
            this.library.SeedRandom(77);
            int first = this.library.Dice.DrawInteger(1000);
            this.library.SeedRandom(77);
            // The same seed gives the same first draw.
            Assert.Equal(first, this.library.Dice.DrawInteger(1000));
        }
    }
}
