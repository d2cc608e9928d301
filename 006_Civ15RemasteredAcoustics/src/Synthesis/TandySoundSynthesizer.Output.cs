/*
 * Emulates a sound chip with three square-wave tone channels and one noise channel. EmitPort
 * decodes written bytes into per-channel divisors, attenuation levels and the noise mode. Produce
 * turns that state into waves and adds them to a sample buffer. Both lock latch, so a write from
 * one thread never lands halfway through mixing on another. Noise comes from a 15-bit shift
 * register stepped at the rate ObtainNoiseFrequency picks.
 */
using System;

namespace Civ_1_5_Remastered.Acoustics.Synthesis;

public partial class TandySoundSynthesizer
{
    /// <summary>
    /// Fractional progress toward the next noise shift step.
    /// </summary>
    private double noiseStage;
    /// <summary>
    /// State of the one-pole low-pass filter applied to the mixed sum.
    /// </summary>
    private double filterTier;
    private readonly object latch = new();

    public void EmitPort(ushort gate, byte amount)
    {
        lock (latch)
        {
            // A byte with bit 7 set latches a register: bits 5–6 pick the channel, bit 4 picks
            // attenuation over tone, and the low four bits are data; 0x9F silences channel 0.
            if ((amount & 0x80) != 0)
            {
                latchedChannel = (amount >> 5) & 0x03;
                latchedAttenuation = (amount & 0x10) != 0;
                if (latchedAttenuation)
                {
                    attenuations[latchedChannel] = amount & 0x0F;
                }
                else if (latchedChannel < 3)
                {
                    // A latch byte sets only the low four bits of the 10-bit divisor and keeps the
                    // high six.
                    divisors[latchedChannel] = (divisors[latchedChannel] & 0x3F0) | (amount & 0x0F);
                }
                else
                {
                    noiseControl = amount & 0x07;
                    // Any write to the noise control reloads the shift register.
                    noiseShiftRegister = 0x4000;
                }
                return;
            }
            // A byte with bit 7 clear updates whichever register was latched last.
            if (latchedAttenuation)
            {
                attenuations[latchedChannel] = amount & 0x0F;
                return;
            }
            if (latchedChannel < 3)
            {
                // The data byte supplies the upper six bits: latch 0x8E then 0x0F give divisor
                // 0x0FE, which is 254.
                divisors[latchedChannel] = (divisors[latchedChannel] & 0x00F) | ((amount & 0x3F) << 4);
            }
        }
    }
    public void Produce(short[] staging, int displacement, int tally)
    {
        lock (latch)
        {
            for (int aj = 0; aj < tally; aj++)
            {
                double ak = 0;
                for (int an = 0; an < 3; an++)
                {
                    int ao = divisors[an];
                    int ap = attenuations[an];
                    // Silent channels (attenuation 15) and divisors of 0 or 1 are skipped.
                    if (ap >= 15 || ao <= 1)
                    {
                        continue;
                    }
                    // Tone frequency is 111860.78125 divided by the divisor; 254 gives about 440.4
                    // Hz.
                    double aq = 111860.78125 / ao;
                    // Tones at or above half the sample rate are dropped rather than aliased.
                    if (aq >= sliceRatio / 2)
                    {
                        continue;
                    }
                    // The phase wraps in [0, 1); the first half outputs +1 and the second half −1,
                    // which gives a square wave at frequency aq.
                    stages[an] += aq / sliceRatio;
                    stages[an] -= Math.Floor(stages[an]);
                    double ar = stages[an] < 0.5 ? 1.0 : -1.0;
                    ak += ar * AttenuationTable[ap];
                }
                int al = attenuations[3];
                if (al < 15)
                {
                    double @as = ObtainNoiseFrequency();
                    // The noise rate must also stay below half the sample rate.
                    if (@as > 0 && @as < sliceRatio / 2)
                    {
                        noiseStage += @as / sliceRatio;
                        while (noiseStage >= 1)
                        {
                            noiseStage -= 1;
                            StepNoise();
                        }
                        double at = (noiseShiftRegister & 0x01) != 0 ? 1.0 : -1.0;
                        ak += at * AttenuationTable[al];
                    }
                }
                // Moves 40% of the way toward the new sum each sample, which softens the square
                // edges.
                filterTier += (ak - filterTier) * 0.4;
                // Scaled by 2800 and added to what the buffer already holds, then clamped to 16
                // bits; four channels at full level sum to 4.0, which is 11200.
                int am = staging[displacement + aj] + (int)(filterTier * 2800);
                staging[displacement + aj] = (short)Math.Clamp(am, short.MinValue, short.MaxValue);
            }
        }
    }

    private double ObtainNoiseFrequency()
    {
        // Modes 0–2 use fixed divisions, and mode 3 follows channel 2's divisor; mode 0 gives
        // about 6991.3 Hz.
        int ah = noiseControl & 0x03;
        double ai = ah switch
        {
            0 => 111860.78125 / 16,
            1 => 111860.78125 / 32,
            2 => 111860.78125 / 64,
            _ => divisors[2] > 1 ? 111860.78125 / divisors[2] : 0
        };
        return ai;
    }

    private void StepNoise()
    {
        int ah;
        // With bit 2 set, the feedback is the XOR of the two lowest bits; otherwise the lowest bit
        // alone circulates.
        if ((noiseControl & 0x04) != 0)
        {
            ah = (noiseShiftRegister & 1) ^ ((noiseShiftRegister >> 1) & 1);
        }
        else
        {
            ah = noiseShiftRegister & 1;
        }
        // Shifts right and feeds back into bit 14, keeping the register at 15 bits.
        noiseShiftRegister = (noiseShiftRegister >> 1) | (ah << 14);
    }
}
