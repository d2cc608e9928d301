using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Hosting;
using Civ_1_5_Remastered.Machine.Library;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ15Remastered.Tests.Machine
{
    public class ProcessorTests
    {
        /// <summary>
        /// The processor's journal as written to its file (it is written when flushed).
        /// </summary>
        private static string JournalText(CentralProcessor processor, string documentName)
        {
            processor.Journal.Flush();
            using var flow = new FileStream(Path.Combine(AppContext.BaseDirectory, documentName), FileMode.Open,
                                            FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(flow).ReadToEnd();
        }

        [Fact]
        public void UnpackRunsTheCommandsBackwardAndRelocates()
        {
            // Body: two kept bytes, a fill of eight 0x10 (last command), a copy of "abc", padding.
            byte[] body = { 0x55, 0x66, 0x10, 8, 0, 0xB1, (byte)'a', (byte)'b', (byte)'c', 3, 0, 0xB2, 0xFF, 0xFF, 0xFF, 0xFF };
            byte[] corrupt = Encoding.ASCII.GetBytes("Packed file is corrupt");
            byte[] executable = new byte[64 + corrupt.Length + 34];
            executable[8] = 2;                       // header paragraphs
            executable[0x16] = 1;                    // packed body paragraphs
            body.CopyTo(executable, 32);
            executable[48 + 12] = 2;                 // unpacked paragraphs
            executable[48 + 14] = 0x52;              // "RB"
            executable[48 + 15] = 0x42;
            corrupt.CopyTo(executable, 64);
            executable[64 + corrupt.Length] = 1;     // block 0: one relocation, at 22
            executable[64 + corrupt.Length + 2] = 22;

            byte[] expected = new byte[32];
            body.CopyTo(expected, 0);
            for(int place = 21; place <= 28; place++)
                expected[place] = 0x10;
            expected[23] = 0x20;                     // 0x1010 + segment 0x1000
            "abc"u8.ToArray().CopyTo(expected, 29);
            Assert.Equal(expected, PackedProgram.Unpack(executable, 0x1000));

            executable[48 + 14] = 0;
            Assert.Throws<InvalidDataException>(() => PackedProgram.Unpack(executable, 0x1000));
        }

        [Fact]
        public void ArithmeticFollowsTheProcessor()
        {
            var processor = new CentralProcessor(new TestMachineHost(), new CallJournal("MachineTestArithmeticLog.txt"));
            CentralProcessorRegister accumulator = processor.RegisterAccumulator, extension = processor.RegisterData;

            Assert.Equal(0, CentralProcessor.SignedQuotient(8 - 10, 100));
            Assert.Equal(-3, CentralProcessor.SignedQuotient(-7, 2));
            Assert.Equal(short.MinValue, CentralProcessor.SignedQuotient(short.MinValue, -1));
            Assert.Throws<DivideByZeroException>(() => CentralProcessor.SignedQuotient(1, 0));

            // CWD then IDIV: 0xFFFE / 2 is -1; -7 / 2 is -3 remainder -1 (the dividend's sign).
            accumulator.Word = 0xFFFE;
            processor.SignExtendWord(accumulator, extension);
            processor.DivideSignedWord(accumulator, extension, 2);
            Assert.Equal((0xFFFF, 0), (accumulator.Word, extension.Word));
            accumulator.Word = unchecked((ushort)-7);
            processor.SignExtendWord(accumulator, extension);
            processor.DivideSignedWord(accumulator, extension, 2);
            Assert.Equal((unchecked((ushort)-3), 0xFFFF), (accumulator.Word, extension.Word));
            // Divide faults (zero, and a quotient past a signed word) leave both registers alone.
            accumulator.Word = 100;
            extension.Word = 0;
            processor.DivideSignedWord(accumulator, extension, 0);
            Assert.Equal((100, 0), (accumulator.Word, extension.Word));
            accumulator.Word = 0;
            extension.Word = 0x8000;
            processor.DivideSignedWord(accumulator, extension, 0xFFFF);
            Assert.Equal((0, 0x8000), (accumulator.Word, extension.Word));
            Assert.Contains("Divide fault", JournalText(processor, "MachineTestArithmeticLog.txt"));

            accumulator.Word = 300;
            processor.MultiplySignedWord(accumulator, extension, 300);
            Assert.Equal((0x5F90, 1), (accumulator.Word, extension.Word));
            accumulator.Word = unchecked((ushort)-2);
            processor.MultiplySignedWord(accumulator, extension, 3);
            Assert.Equal((0xFFFA, 0xFFFF), (accumulator.Word, extension.Word));

            Assert.Equal(0, processor.IncrementWord(0xFFFF));
            Assert.Equal(0xFFFF, processor.DecrementWord(0));
            Assert.Equal(new byte[] { 0x80, 0, 2 }, new[] { processor.ShiftLeftByte(1, 7), processor.ShiftLeftByte(1, 8), processor.ShiftLeftByte(1, 33) });
            Assert.Equal(0x5A, processor.BitOrByte(0x50, 0x0A));
        }

        [Fact]
        public void MemoryKeepsZonesAndOverlaysForEveryAccessPath()
        {
            var processor = new CentralProcessor(new TestMachineHost(), new CallJournal("MachineTestMemoryLog.txt"));
            CentralProcessorMemory storage = processor.Storage;
            Assert.Single(storage.StorageZones);
            uint finish = storage.UnusedStorage.Finish;
            storage.ReserveStorageChunk(0xFF00, 256, CentralProcessorMemoryFlags.ReadWrite);
            storage.ReserveStorageChunk(0x10000, 0x3A0E0, CentralProcessorMemoryFlags.ReadWrite);
            Assert.Equal(3, storage.StorageZones.Count);
            Assert.Equal((0x4A0E0u, finish), (storage.UnusedStorage.Origin, storage.UnusedStorage.Finish));
            storage.RescaleStorageChunk(0x0FF0, 0x100);
            Assert.Equal((0x10F00u, finish), (storage.UnusedStorage.Origin, storage.UnusedStorage.Finish));

            processor.SegmentData.Word = 0x3B01;
            uint origin = CentralProcessor.AsLinearAddress(0x3B01, 0x100);
            processor.EmitGlobalWord(0x100, 0x2211);
            processor.EmitGlobalByte(0x104, 0x44);
            processor.EmitGlobalByte(0x105, 0);

            // The array takes the bytes memory held, then holds them for every path.
            byte[] overlay = new byte[4];
            storage.AttachOverlay(origin, overlay);
            Assert.Equal(new byte[] { 0x11, 0x22, 0, 0 }, overlay);
            Assert.Same(overlay, storage.OverlayAt(origin));
            Assert.Null(storage.OverlayAt(origin + 1));
            overlay[3] = 0x33;
            storage.EmitByte(origin + 2, 0x5A);
            Assert.Equal(0x33, processor.PullGlobalByte(0x103));
            Assert.Equal(0x5A, overlay[2]);
            Assert.Equal(0x4433, processor.PullGlobalWord(0x103));   // half overlay, half memory
            processor.EmitGlobalWord(0x103, 0x6655);
            Assert.Equal((0x55, 0x66), (overlay[3], storage.PullByte(origin + 4)));
            Assert.Equal("\u0011\u0022\u005A\u0055\u0066", processor.PullText(origin));
            byte[] chunk = new byte[6];
            storage.EmitChunk(origin, new byte[] { 1, 2, 3, 4, 5 }, 0, 5);
            storage.ReadChunk(origin, chunk, 1, 5);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5 }, chunk);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, overlay);

            // An IMemoryOverlay is seeded through Write and read through Read.
            var word = new WordOverlay();
            storage.AttachOverlay(origin + 4, word);
            Assert.Equal(0x0005, word.Value);
            word.Value = 0xBEEF;
            Assert.Equal(0xBEEF, processor.PullWord(0x3B01, 0x104));

            // A Check zone is journaled once per direction and never refused.
            storage.StorageZones.Add(new CentralProcessorMemoryRegion(0x3772, 0x4B0, 0x90, CentralProcessorMemoryFlags.Check));
            processor.EmitByte(0x3772, 0x520, 7);
            Assert.Equal(7, processor.PullByte(0x3772, 0x520));
            Assert.Equal(7, processor.PullByte(0x3772, 0x521 - 1));
            string journal = JournalText(processor, "MachineTestMemoryLog.txt");
            Assert.Single(journal.Split('\n'), line => line.StartsWith("Read of zone"));
            Assert.Single(journal.Split('\n'), line => line.StartsWith("Write of zone"));
        }

        [Fact]
        public void InterruptsReachTheHostOnTheGameThreadAndQuitUnwindsIt()
        {
            var host = new TestMachineHost();
            var journal = new CallJournal("MachineTestInterruptsLog.txt");
            var processor = new CentralProcessor(host, journal);
            processor.SegmentData.Word = 0x3B01;
            processor.EmitGlobalWord(0x48, 19886);   // 60 interrupts a second
            int depth = 0, deepest = 0, beats = 0;
            CallJournal handlerJournal = null;
            host.ClockHandler = () =>
            {
                deepest = Math.Max(deepest, ++depth);
                handlerJournal = processor.Journal;
                processor.EmitWord(0x3B01, 0x5C, (ushort)(processor.PullWord(0x3B01, 0x5C) + 1));
                processor.EnableInterrupts();
                processor.Idle();
                Interlocked.Increment(ref beats);
                depth--;
            };

            // Nothing arrives before the clock is allowed or while interrupts are disabled.
            Thread.Sleep(40);
            processor.PumpMessages();
            Assert.Equal(0, beats);
            processor.AllowClock = true;
            processor.DisableInterrupts();
            Thread.Sleep(40);
            processor.PumpMessages();
            Assert.Equal(0, beats);
            processor.EnableInterrupts();
            Assert.InRange(beats, 1, 6);

            // A busy loop that only reads memory keeps receiving beats.
            processor.SegmentData.Word = 0x2000;
            var watch = Stopwatch.StartNew();
            while(processor.PullWord(0x3B01, 0x5C) < 10 && watch.ElapsedMilliseconds < 5000)
            {
            }
            Assert.InRange(watch.ElapsedMilliseconds, 30, 4999);
            Assert.Equal(1, deepest);
            Assert.Same(host.InterruptJournal, handlerJournal);
            Assert.Same(journal, processor.Journal);

            // A pointer change arrives with X, Y, buttons and mask, and the registers come back.
            ushort[] seen = null;
            host.PointerHandler = () =>
            {
                seen = new[] { processor.RegisterCount.Word, processor.RegisterData.Word, processor.RegisterBase.Word, processor.RegisterAccumulator.Word };
                processor.SegmentData.Word = 0x3B01;
                processor.RegisterFrame.Word = 1;
            };
            processor.RegisterFrame.Word = 0x1234;
            host.PointerSite = new Point(400, 150);
            host.PointerClicks = 1;
            processor.PumpMessages();
            Assert.Equal(new ushort[] { 400, 150, 1, 0b011 }, seen);
            Assert.Equal((0x2000, 0x1234), (processor.SegmentData.Word, processor.RegisterFrame.Word));
            host.PointerClicks = 0;
            processor.PumpMessages();
            Assert.Equal(new ushort[] { 400, 150, 0, 0b100 }, seen);

            // Quit returns; the next safe point unwinds. Another thread's accessor does not throw.
            processor.Quit(-1);
            Exception elsewhere = null;
            var other = new Thread(() => elsewhere = Record.Exception(() => processor.PullGlobalByte(0)));
            other.Start();
            other.Join();
            Assert.Null(elsewhere);
            Assert.Throws<ApplicationExitException>(() => processor.EmitGlobalByte(0x61EE, 0x43));
            Assert.Throws<ApplicationExitException>(() => processor.Idle());
        }

        [Fact]
        public void ClosingTheWindowEndsAWaitingGameThread()
        {
            var host = new TestMachineHost();
            CentralProcessor processor = null;
            var started = new ManualResetEventSlim();
            Exception ending = null;
            var game = new Thread(() => ending = Record.Exception(() =>
            {
                processor = new CentralProcessor(host, new CallJournal("MachineTestClosingLog.txt"));
                started.Set();
                new RuntimeLibrary(processor, host).ReadKey();
            }));
            game.Start();
            started.Wait();
            Thread.Sleep(50);
            processor.WhenApplicationQuits();
            Assert.True(game.Join(2000));
            Assert.IsType<ApplicationExitException>(ending);
        }

        private sealed class WordOverlay : IMemoryOverlay
        {
            public ushort Value { get; set; }

            public int Length => 2;

            public byte Read(int place) => place == 0 ? (byte)this.Value : (byte)(this.Value >> 8);

            public void Write(int place, byte value) =>
                this.Value = place == 0 ? (ushort)((this.Value & 0xFF00) | value) : (ushort)((this.Value & 0x00FF) | (value << 8));
        }
    }
}
