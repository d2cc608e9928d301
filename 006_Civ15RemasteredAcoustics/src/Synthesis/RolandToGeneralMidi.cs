using System;

namespace Civ_1_5_Remastered.Acoustics.Synthesis;

/// <summary>
/// Reads the byte stream the Roland driver writes to the MPU-401 data port 0x330 as MIDI and
/// hands every channel message on to <see cref="Emitted"/> for a General MIDI device, with its
/// program changes turned from the MT-32's timbres into the nearest General MIDI programs.
/// System exclusive messages, which only set up the MT-32 itself, are swallowed.
/// </summary>
public class RolandToGeneralMidi
{
    /// <summary>The General MIDI program for each MT-32 preset timbre, in the MT-32's order:
    /// pianos, organs, keyboards, synth brass and bass, synth effects, strings, guitars, basses,
    /// winds, brass, mallets, ethnic, percussion and effects.</summary>
    private static readonly byte[] GeneralMidiPrograms =
    [
        0, 1, 0, 4, 5, 4, 5, 3, 16, 17, 18, 18, 19, 19, 20, 21,
        6, 6, 6, 7, 7, 7, 8, 8, 62, 63, 62, 63, 38, 39, 38, 39,
        88, 90, 52, 98, 97, 99, 89, 85, 102, 96, 68, 102, 86, 103, 91, 80,
        48, 49, 48, 45, 40, 40, 42, 42, 43, 46, 46, 24, 25, 26, 27, 104,
        32, 32, 33, 34, 36, 37, 35, 35, 73, 73, 72, 72, 74, 75, 64, 65,
        66, 67, 71, 71, 68, 69, 70, 22, 56, 56, 57, 57, 60, 60, 58, 61,
        61, 11, 11, 12, 98, 9, 14, 13, 12, 107, 111, 77, 78, 78, 76, 121,
        47, 117, 118, 118, 118, 116, 115, 119, 115, 112, 55, 124, 123, 120, 98, 108
    ];

    /// <summary>The General MIDI program each channel last took, which <see cref="Restore"/> sends again.</summary>
    private readonly byte[] programs = new byte[16];
    private readonly byte[] content = new byte[2];
    /// <summary>The status the next data bytes belong to; 0 while none does (inside a system
    /// message, or before the first status).</summary>
    private byte runningStatus;
    private int contentTally;

    public RolandToGeneralMidi(Action<byte, byte, byte> emitted)
    {
        Emitted = emitted;
    }

    /// <summary>Receives each message as status, first and second data byte (0 when the message
    /// has only one).</summary>
    public Action<byte, byte, byte> Emitted { get; set; }

    /// <summary>
    /// Takes one byte of the stream. A channel status byte stays in force for the data bytes that
    /// follow it (running status); a system status byte cancels it until the next channel status.
    /// </summary>
    public void Emit(byte amount)
    {
        // Real-time bytes may fall anywhere, even inside a message, and change nothing.
        if (amount >= 0xF8)
            return;
        if (amount >= 0x80)
        {
            runningStatus = amount < 0xF0 ? amount : (byte)0;
            contentTally = 0;
            return;
        }
        if (runningStatus == 0)
            return;
        content[contentTally++] = amount;
        // Program change (0xC0) and channel pressure (0xD0) carry one data byte, the others two.
        bool single = (runningStatus & 0xE0) == 0xC0;
        if (contentTally < (single ? 1 : 2))
            return;
        contentTally = 0;
        int channel = runningStatus & 0x0F;
        if ((runningStatus & 0xF0) != 0xC0)
            Emitted(runningStatus, content[0], single ? (byte)0 : content[1]);
        // The rhythm part on channel 10 takes no program changes; on a General MIDI device one
        // would pick another drum kit.
        else if (channel != 9)
        {
            programs[channel] = GeneralMidiPrograms[content[0]];
            Emitted(runningStatus, programs[channel], 0);
        }
    }

    /// <summary>
    /// Drops any half-read message and sets every channel of a freshly opened or reopened device
    /// going again: notes off, controllers reset, and the program the channel last took.
    /// </summary>
    public void Restore()
    {
        runningStatus = 0;
        contentTally = 0;
        for (int channel = 0; channel < 16; channel++)
        {
            Emitted((byte)(0xB0 | channel), 123, 0);
            Emitted((byte)(0xB0 | channel), 121, 0);
            if (channel != 9)
                Emitted((byte)(0xC0 | channel), programs[channel], 0);
        }
    }
}
