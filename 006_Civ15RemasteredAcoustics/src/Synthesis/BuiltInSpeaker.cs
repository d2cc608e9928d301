using System;

namespace Civ_1_5_Remastered.Acoustics.Synthesis;

/// <summary>
/// The PC speaker the speaker driver sounds through ports 0x42/0x43/0x61: timer channel 2 divides
/// its 1193182 Hz clock into a square wave, which port 0x61 lets through to the cone.
/// </summary>
public class BuiltInSpeaker
{
    private const double TimerClock = 1193182;

    /// <summary>Output samples per second.</summary>
    private readonly int sliceRatio;

    /// <summary>Timer channel 2 divisor; 0 counts as 65536.</summary>
    private int divisor;
    /// <summary>Mode byte bits 4-5: 1 low byte only, 2 high byte only, 3 low then high byte.</summary>
    private int accessMode = 3;
    private bool highByteNext;
    private double stage;

    public BuiltInSpeaker(int sliceRatio)
    {
        this.sliceRatio = sliceRatio;
    }

    /// <summary>
    /// Port 0x61 as last written: bit 0 gates timer 2, bit 1 joins its output to the speaker. The
    /// driver reads it back to change those two bits alone.
    /// </summary>
    public byte SpeakerGate { get; private set; }

    /// <summary>
    /// A mode byte on 0x43 for channel 2 (bits 6-7 = 10) sets how the divisor bytes that follow on
    /// 0x42 are taken; a count latch (bits 4-5 = 0) or another channel leaves it alone. 0x61 sets
    /// the gate.
    /// </summary>
    public void EmitPort(ushort gate, byte amount)
    {
        switch (gate)
        {
            case 0x43:
                if ((amount & 0xC0) == 0x80 && (amount & 0x30) != 0)
                {
                    accessMode = (amount >> 4) & 0x03;
                    highByteNext = false;
                }
                break;
            case 0x42:
                // A single-byte mode clears the other byte of the divisor.
                if (accessMode == 1)
                    divisor = amount;
                else if (accessMode == 2)
                    divisor = amount << 8;
                else
                {
                    divisor = highByteNext ? (divisor & 0xFF) | amount << 8 : amount;
                    highByteNext = !highByteNext;
                }
                break;
            case 0x61:
                SpeakerGate = amount;
                break;
        }
    }

    /// <summary>
    /// Adds <paramref name="tally"/> slices of the tone, 1193182 / divisor Hz, to
    /// <paramref name="staging"/> while both gate bits are set.
    /// </summary>
    public void Produce(short[] staging, int displacement, int tally)
    {
        double tone = TimerClock / (divisor == 0 ? 65536 : divisor);
        // Tones at or above half the sample rate would only alias.
        if ((SpeakerGate & 0x03) != 0x03 || tone >= sliceRatio / 2)
            return;
        for (int item = 0; item < tally; item++)
        {
            stage += tone / sliceRatio;
            stage -= Math.Floor(stage);
            // Square wave: high for the first half of each period.
            int mixed = staging[displacement + item] + (stage < 0.5 ? 3000 : -3000);
            staging[displacement + item] = (short)Math.Clamp(mixed, short.MinValue, short.MaxValue);
        }
    }
}
