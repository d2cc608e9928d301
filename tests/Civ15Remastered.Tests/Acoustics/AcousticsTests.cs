using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using Civ_1_5_Remastered.Acoustics.Drivers;
using Civ_1_5_Remastered.Acoustics.Output;

namespace Civ15Remastered.Tests.Acoustics
{
    public class AcousticsTests
    {
        private const int Rate = 44100;

        /// <summary>
        /// A driver executable whose Perform(port, value) runs OUT port, value, or with value 0x100
        /// IN port into a cell that CurrentOffset returns; its other verbs return at once.
        /// </summary>
        private static SoundDriverHost Driver(string label) => new SoundDriverHost(DriverDocument(), Rate, label);

        private static byte[] DriverDocument()
        {
            byte[] document = new byte[160];
            document[0] = (byte)'M'; document[1] = (byte)'Z';
            document[2] = 160; document[4] = 1; document[8] = 2; document[24] = 0x1C;
            for (int verb = 0; verb < 6; verb++)
                document[32 + 50 + verb * 2] = (byte)(verb == 1 ? 65 : verb == 5 ? 85 : 64);
            byte[] code =
            [
                0xCB,                                           // 64: retf
                0x8B, 0xEC, 0x8B, 0x56, 0x04, 0x8B, 0x46, 0x06, // 65: mov bp,sp; mov dx,[bp+4]; mov ax,[bp+6]
                0x84, 0xE4, 0x75, 0x02, 0xEE, 0xCB,             // test ah,ah; jnz +2; out dx,al; retf
                0xEC, 0x2E, 0xA2, 0x70, 0x00, 0xCB,             // in al,dx; mov cs:[70h],al; retf
                0x31, 0xC0, 0x2E, 0xA0, 0x70, 0x00, 0xCB        // 85: xor ax,ax; mov al,cs:[70h]; retf
            ];
            code.CopyTo(document, 32 + 64);
            return document;
        }

        private static void Poke(SoundDriverHost host, int port, params int[] values)
        {
            foreach (int value in values)
                host.Perform((ushort)port, (ushort)value);
        }

        private static int Peek(SoundDriverHost host, int port)
        {
            host.Perform((ushort)port, 0x100);
            return host.CurrentOffset();
        }

        private static void Card(SoundDriverHost host, int register, int value)
        {
            Poke(host, 0x388, register);
            Poke(host, 0x389, value);
        }

        private static short[] Second(SoundDriverHost host)
        {
            short[] slices = new short[Rate];
            host.Mix(slices, 0, slices.Length);
            return slices;
        }

        private static int Crossings(short[] slices) =>
            Enumerable.Range(1, slices.Length - 1).Count(item => (slices[item - 1] < 0) != (slices[item] < 0));

        private static int Peak(short[] slices, int from, int to) =>
            slices[from..to].Max(slice => Math.Abs((int)slice));

        [Fact]
        public void CardKeysANoteAtItsPitchAndReleasesItIntoSilence()
        {
            SoundDriverHost host = Driver("ASOUND.CVL");
            // Channel 0: silent modulator, carrier at full level, instant attack, sustained, release 8.
            Card(host, 0x20, 0x01); Card(host, 0x23, 0x21);
            Card(host, 0x40, 0x3F); Card(host, 0x43, 0x00);
            Card(host, 0x63, 0xF0); Card(host, 0x83, 0x08);
            Assert.True(Second(host).All(slice => slice == 0));
            // F-number 580 at block 4 is 440 Hz.
            Card(host, 0xA0, 0x44); Card(host, 0xB0, 0x32);
            short[] held = Second(host);
            Assert.InRange(Crossings(held), 876, 884);
            Assert.InRange(Peak(held, 0, Rate), 3500, 4200);
            // One block up and multiplier 2 give four times the pitch, without a new key-on.
            Card(host, 0x23, 0x22); Card(host, 0xB0, 0x36);
            Assert.InRange(Crossings(Second(host)), 3516, 3524);
            // Key-off: the note fades over about 0.3 s rather than stopping.
            Card(host, 0xB0, 0x16);
            short[] released = Second(host);
            int start = Peak(released, 0, 441), later = Peak(released, 4410, 4851);
            Assert.InRange(later, 1, start / 4);
            Assert.True(released[(Rate / 2)..].All(slice => slice == 0));
        }

        [Fact]
        public void CardTimersRaiseAndClearTheStatusFlagsAsADetectionRoutineExpects()
        {
            SoundDriverHost host = Driver("ASOUND.CVL");
            Card(host, 4, 0x60); Card(host, 4, 0x80);
            Assert.Equal(0x00, Peek(host, 0x388) & 0xE0);
            Card(host, 2, 0xFF); Card(host, 4, 0x21);
            Assert.Equal(0xC0, Peek(host, 0x388) & 0xE0);
            Card(host, 4, 0x60); Card(host, 4, 0x80);
            Assert.Equal(0x00, Peek(host, 0x388) & 0xE0);
            // A masked timer raises nothing; timer 2 raises bit 5.
            Card(host, 4, 0x41); Card(host, 4, 0x22);
            Assert.Equal(0x00, Peek(host, 0x388) & 0xE0);
            Card(host, 4, 0x42);
            Assert.Equal(0xA0, Peek(host, 0x388) & 0xE0);
        }

        [Fact]
        public void SpeakerSoundsTheTimerDivisorOnlyWhileGated()
        {
            SoundDriverHost host = Driver("ISOUND.CVL");
            // Divisor 2712, low byte then high byte: 1193182 / 2712 = 440 Hz.
            Poke(host, 0x43, 0xB6);
            Poke(host, 0x42, 2712 & 0xFF, 2712 >> 8);
            Assert.True(Second(host).All(slice => slice == 0));
            Poke(host, 0x61, Peek(host, 0x61) | 0x03);
            Assert.InRange(Crossings(Second(host)), 876, 884);
            Poke(host, 0x61, Peek(host, 0x61) & ~0x01);
            Assert.True(Second(host).All(slice => slice == 0));
        }

        [Fact]
        public void RolandStreamComesOutAsGeneralMidiMessages()
        {
            SoundDriverHost host = Driver("RSOUND.CVL");
            List<(int, int, int)> sent = [];
            host.Synthesizer.Emitted = (status, first, second) => sent.Add((status, first, second));
            // Timbre 3 (an electric piano) on channel 2, a note and a running-status note, a
            // swallowed SysEx and the stray data after it, a rhythm-part program, a drum note.
            Poke(host, 0x330, 0xC1, 3, 0x91, 60, 100, 64, 100,
                 0xF0, 0x41, 0x10, 0x16, 0x12, 0x7F, 0xF7, 69, 100, 0xC9, 5, 0x99, 38, 100);
            Assert.Equal([(0xC1, 4, 0), (0x91, 60, 100), (0x91, 64, 100), (0x99, 38, 100)], sent);
            sent.Clear();
            host.Synthesizer.Restore();
            Assert.Contains((0xC1, 4, 0), sent);
            Assert.Contains((0xB1, 123, 0), sent);
            Assert.DoesNotContain(sent, message => message.Item1 == 0xC9);
        }

        [Fact]
        public void ChoppingSoundsOnceThroughTheMixOrAsPercussionNotes()
        {
            SoundDriverHost card = Driver("ASOUND.CVL");
            card.PerformChopping();
            short[] slices = Second(card);
            Assert.True(Peak(slices, 0, 441) > 1000);
            Assert.True(slices[(Rate * 2 / 3)..].All(slice => slice == 0));
            card.PerformChopping();
            Assert.True(Peak(Second(card), 0, 441) > 1000);

            SoundDriverHost roland = Driver("RSOUND.CVL");
            List<(int, int, int)> sent = [];
            roland.Synthesizer.Emitted = (status, first, second) => sent.Add((status, first, second));
            roland.PerformChopping();
            Second(roland);
            Assert.Equal(5, sent.Count(message => message.Item1 == 0x99));
            Assert.Equal(5, sent.Count(message => message.Item1 == 0x89));
            Assert.Equal(0x89, sent[^1].Item1);
        }

        [Fact]
        public void AWaveDeviceThatCannotBeOpenedLeavesTheGameGoingOnSilent()
        {
            // Off Windows winmm can't be loaded; before, the Sound thread's throw ended the process.
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(Path.Combine(folder, "ISOUND.CVL"), DriverDocument());
            AudioOutput output = new(() => folder) { DriverPreference = "ibm" };
            output.Prepare();
            Thread.Sleep(500);
            // The driver still takes the game's calls: the speaker gate written reads back.
            output.PerformSound(0x61, 0x03);
            output.PerformSound(0x61, 0x100);
            Assert.Equal(0x03, output.ReadSongPosition());
        }
    }
}
