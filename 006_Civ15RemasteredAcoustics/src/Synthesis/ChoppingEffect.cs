using System;

namespace Civ_1_5_Remastered.Acoustics.Synthesis;

/// <summary>
/// The impacting-and-choppering effect of saws and catapults against Walls: a run of short blows,
/// either rendered once as slices that the host mixes over the card or speaker output, or played
/// beat by beat as percussion notes on the Roland driver's MIDI device. Both take the same
/// rhythm, counted in the host's beats, 300 to the second.
/// </summary>
public static class ChoppingEffect
{
    private const int BeatRate = 300;
    private const int BlowCount = 5;
    /// <summary>Beats from one blow to the next.</summary>
    private const int BlowSpacing = 45;
    /// <summary>Beats a blow sounds.</summary>
    private const int BlowLength = 15;
    /// <summary>General MIDI percussion key of a blow: the low wood block.</summary>
    private const byte BlowKey = 77;

    /// <summary>
    /// The effect as 16-bit slices at <paramref name="sliceRatio"/>: every blow a burst of noise
    /// over a low thump, dying away within its length.
    /// </summary>
    public static short[] Synthesize(int sliceRatio)
    {
        short[] slices = new short[((BlowCount - 1) * BlowSpacing + BlowLength) * sliceRatio / BeatRate];
        // A fixed seed gives the same blows every time.
        Random noise = new(BlowKey);
        for (int item = 0; item < slices.Length; item++)
        {
            double sinceBlow = item * (double)BeatRate / sliceRatio % BlowSpacing;
            if (sinceBlow >= BlowLength)
                continue;
            // Dies away by e every 3 beats (10 ms); the thump is 110 Hz.
            double envelope = Math.Exp(-sinceBlow / 3);
            double thump = Math.Sin(2 * Math.PI * 110 * sinceBlow / BeatRate);
            slices[item] = (short)(envelope * (6000 * (noise.NextDouble() * 2 - 1) + 6000 * thump));
        }
        return slices;
    }

    /// <summary>
    /// Plays beat <paramref name="beat"/> of the effect through <paramref name="emit"/> on MIDI
    /// channel 10: a note-on as each blow starts, its note-off as it ends. Returns false once the
    /// last blow has ended.
    /// </summary>
    public static bool MidiTick(int beat, Action<byte, byte, byte> emit)
    {
        int sinceBlow = beat % BlowSpacing;
        if (sinceBlow == 0)
            emit(0x99, BlowKey, 112);
        else if (sinceBlow == BlowLength)
        {
            emit(0x89, BlowKey, 0);
            return beat / BlowSpacing < BlowCount - 1;
        }
        return true;
    }
}
