using System;

namespace Civ_1_5_Remastered.Acoustics.Synthesis;

/// <summary>
/// The two-operator FM card the card driver programs through ports 0x388/0x389: nine channels of a
/// modulator and a carrier, each operator with its own multiplier, level, envelope and waveform,
/// and the two timers whose flags the driver's detection routine reads back as the card status.
/// </summary>
public class FrequencyModulationSynthesizer
{
    /// <summary>
    /// The chip's own sample rate, its 3.579545 MHz clock divided by 72, on which pitches and the
    /// tremolo and vibrato rates rest.
    /// </summary>
    private const double ChipRate = 3579545.0 / 72;

    /// <summary>The register file as last written through port 0x389.</summary>
    private readonly byte[] registers = new byte[256];

    /// <summary>Two per channel: index 2c is channel c's modulator, 2c + 1 its carrier.</summary>
    private readonly Operator[] operators = new Operator[18];

    /// <summary>Status bits 7 (an unmasked timer ran out), 6 (timer 1) and 5 (timer 2).</summary>
    private byte timerFlags;

    private double tremoloStage;
    private double vibratoStage;

    /// <summary>Frequency multipliers by register 0x20 bits 0-3; 0 means one half.</summary>
    private static readonly double[] Multipliers = [0.5, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 10, 12, 12, 15, 15];

    /// <summary>Key scale attenuation in dB at block 7 by the top four F-number bits; each lower
    /// block takes 6 dB off.</summary>
    private static readonly double[] KeyScaleTable =
        [0, 9, 12, 13.875, 15, 16.125, 16.875, 17.625, 18, 18.75, 19.125, 19.5, 19.875, 20.25, 20.625, 21];

    /// <summary>The share of that attenuation register 0x40 bits 6-7 select: none, 3, 1.5 and 6 dB
    /// per octave.</summary>
    private static readonly double[] KeyScaleShares = [0, 0.5, 0.25, 1];

    public FrequencyModulationSynthesizer(int sliceRatio)
    {
        SliceRatio = sliceRatio;
        for (int index = 0; index < operators.Length; index++)
            operators[index] = new Operator();
    }

    /// <summary>Output samples per second; the host paces its beats and sizes its buffers by it.</summary>
    public int SliceRatio { get; }

    /// <summary>
    /// Port 0x388 read: the timer flags, with bits 1 and 2 set as this generation of the chip
    /// reads them.
    /// </summary>
    public byte PullStatus() => (byte)(timerFlags | 0x06);

    /// <summary>
    /// Port 0x389 write into the register the last 0x388 write latched. Register 4 drives the
    /// timers, and bit 5 of 0xB0-0xB8 keys a channel's two operators on or off.
    /// </summary>
    public void EmitRegister(int register, byte amount)
    {
        register &= 0xFF;
        if (register == 0x04)
        {
            // Bit 7 clears the flags and ignores the other bits. A timer started (bit 0 or 1) and
            // not masked (bit 6 or 5) runs out at once, so the flags a detection routine waits for
            // after its delay are up however the driver delays.
            if ((amount & 0x80) != 0)
                timerFlags = 0;
            else
            {
                if ((amount & 0x41) == 0x01)
                    timerFlags |= 0xC0;
                if ((amount & 0x22) == 0x02)
                    timerFlags |= 0xA0;
            }
        }
        else if (register is >= 0xB0 and <= 0xB8 && ((registers[register] ^ amount) & 0x20) != 0)
        {
            operators[(register - 0xB0) * 2].Key((amount & 0x20) != 0);
            operators[(register - 0xB0) * 2 + 1].Key((amount & 0x20) != 0);
        }
        registers[register] = amount;
    }

    /// <summary>
    /// Adds <paramref name="tally"/> slices of the nine channels to <paramref name="staging"/> from
    /// <paramref name="displacement"/>, clamped to 16 bits.
    /// </summary>
    public void Produce(short[] staging, int displacement, int tally)
    {
        // Registers change only between calls, so each operator's settings are read once per call.
        // Waveform selects count only while register 1 bit 5 enables them.
        bool waveformsEnabled = (registers[0x01] & 0x20) != 0;
        double tremoloDepth = (registers[0xBD] & 0x80) != 0 ? 4.8 : 1.0;
        double vibratoDepth = (registers[0xBD] & 0x40) != 0 ? 1 / 128.0 : 1 / 256.0;
        for (int channel = 0; channel < 9; channel++)
        {
            int frequencyNumber = registers[0xA0 + channel] | (registers[0xB0 + channel] & 0x03) << 8;
            int block = (registers[0xB0 + channel] >> 2) & 0x07;
            // Operator register offsets: channels 0-2 at 0-2, 3-5 at 8-10, 6-8 at 16-18, carriers 3 further.
            for (int role = 0; role < 2; role++)
                operators[channel * 2 + role].Prepare(registers, channel / 3 * 8 + channel % 3 + role * 3,
                    frequencyNumber, block, waveformsEnabled, SliceRatio, tremoloDepth, vibratoDepth);
        }

        for (int item = 0; item < tally; item++)
        {
            // Tremolo is a 3.7 Hz triangle from 0 to 1, vibrato a 6.1 Hz swing between -1 and 1.
            tremoloStage = (tremoloStage + ChipRate / 13432 / SliceRatio) % 1;
            vibratoStage = (vibratoStage + ChipRate / 8192 / SliceRatio) % 1;
            double tremolo = 1 - Math.Abs(1 - 2 * tremoloStage);
            double vibrato = Math.Sin(2 * Math.PI * vibratoStage);
            double sum = 0;
            for (int channel = 0; channel < 9; channel++)
            {
                Operator modulator = operators[channel * 2];
                // Feedback 1-7 shifts the modulator's phase by its last two outputs, up to 4 pi at 7.
                int feedback = (registers[0xC0 + channel] >> 1) & 0x07;
                double modulation = feedback == 0 ? 0 : (modulator.Earlier + modulator.Latest) * Math.Pow(2, feedback - 7);
                double modulatorOutput = modulator.Sound(modulation, tremolo, vibrato);
                // Connection bit 0 clear: the modulator's full output swings the carrier's phase by
                // four cycles. Set: both operators are heard side by side.
                bool additive = (registers[0xC0 + channel] & 0x01) != 0;
                double carrierOutput = operators[channel * 2 + 1].Sound(additive ? 0 : modulatorOutput * 4, tremolo, vibrato);
                sum += additive ? modulatorOutput + carrierOutput : carrierOutput;
            }
            // One operator at full level reaches ±4096, as the chip's own output does.
            int mixed = staging[displacement + item] + (int)(sum * 4096);
            staging[displacement + item] = (short)Math.Clamp(mixed, short.MinValue, short.MaxValue);
        }
    }

    /// <summary>One operator: its phase, its envelope, and the settings its registers give it.</summary>
    private sealed class Operator
    {
        private enum Segment { Attack, Decay, Sustain, Release }

        private Segment segment = Segment.Release;
        /// <summary>Envelope attenuation in dB; 96 is silence.</summary>
        private double attenuation = 96;
        /// <summary>Position inside the waveform's cycle, 0 to 1.</summary>
        private double stage;
        private double increment;
        private double attackFactor;
        private double decayStep;
        private double releaseStep;
        private double sustainLevel;
        private bool holds;
        /// <summary>Total level plus key scaling, in dB.</summary>
        private double level;
        private int waveform;
        private double tremoloDepth;
        private double vibratoDepth;

        /// <summary>The output before the latest, for feedback.</summary>
        public double Earlier { get; private set; }

        /// <summary>The latest output, for feedback.</summary>
        public double Latest { get; private set; }

        /// <summary>Key-on restarts the phase and attacks from the present level; key-off releases.</summary>
        public void Key(bool on)
        {
            segment = on ? Segment.Attack : Segment.Release;
            if (on)
                stage = 0;
        }

        /// <summary>Reads the operator's registers at <paramref name="slot"/> into per-slice settings.</summary>
        public void Prepare(byte[] registers, int slot, int frequencyNumber, int block, bool waveformsEnabled,
                            int sliceRatio, double tremoloDepth, double vibratoDepth)
        {
            byte character = registers[0x20 + slot];
            byte levels = registers[0x40 + slot];
            byte rates = registers[0x60 + slot];
            byte sustainRelease = registers[0x80 + slot];
            // Pitch: F-number × 49716 / 2^(20 − block) Hz, times the multiplier.
            increment = frequencyNumber * ChipRate / (1 << (20 - block)) * Multipliers[character & 0x0F] / sliceRatio;
            this.tremoloDepth = (character & 0x80) != 0 ? tremoloDepth : 0;
            this.vibratoDepth = (character & 0x40) != 0 ? vibratoDepth : 0;
            holds = (character & 0x20) != 0;
            // Rates quicken with the pitch: block and one F-number bit (bit 8 with register 8 bit 6
            // set, else bit 9), a quarter as much without key scaling of rate (bit 4).
            int rateOffset = block << 1 | (frequencyNumber >> ((registers[0x08] & 0x40) != 0 ? 8 : 9)) & 1;
            if ((character & 0x10) == 0)
                rateOffset >>= 2;
            level = (levels & 0x3F) * 0.75
                + Math.Max(0, KeyScaleTable[frequencyNumber >> 6] - 6 * (7 - block)) * KeyScaleShares[levels >> 6];
            sustainLevel = (sustainRelease >> 4) == 15 ? 93 : (sustainRelease >> 4) * 3;
            // Attack approaches 0 dB geometrically, from 96 dB to one envelope step (1/512) in its
            // time; rates 60 and over are immediate.
            attackFactor = (rates >> 4) * 4 + rateOffset >= 60 ? 1
                : 1 - Math.Pow(1 / 512.0, 1 / (Duration(2.82624, rates >> 4, rateOffset) * sliceRatio));
            decayStep = 96 / (Duration(39.28064, rates & 0x0F, rateOffset) * sliceRatio);
            releaseStep = 96 / (Duration(39.28064, sustainRelease & 0x0F, rateOffset) * sliceRatio);
            waveform = waveformsEnabled ? registers[0xE0 + slot] & 0x03 : 0;
        }

        /// <summary>
        /// Seconds a rate nibble takes over the whole range, from the slowest rate's
        /// <paramref name="slowest"/>: each rate step halves it, the offset adds quarter steps.
        /// Rate 0 never moves.
        /// </summary>
        private static double Duration(double slowest, int rate, int rateOffset)
        {
            if (rate == 0)
                return double.PositiveInfinity;
            int effective = Math.Min(rate * 4 + rateOffset, 60);
            return slowest * Math.Pow(2, 1 - (effective >> 2)) * 4 / (4 + (effective & 3));
        }

        /// <summary>
        /// Advances the envelope and phase by one slice and returns the output, −1 to 1, with the
        /// phase shifted by <paramref name="modulation"/> cycles.
        /// </summary>
        public double Sound(double modulation, double tremolo, double vibrato)
        {
            switch (segment)
            {
                case Segment.Attack:
                    attenuation -= attenuation * attackFactor;
                    if (attenuation < 0.1875)
                    {
                        attenuation = 0;
                        segment = Segment.Decay;
                    }
                    break;
                case Segment.Decay:
                    attenuation += decayStep;
                    if (attenuation >= sustainLevel)
                    {
                        attenuation = sustainLevel;
                        segment = Segment.Sustain;
                    }
                    break;
                case Segment.Sustain:
                    // Without the sustain bit the note goes on fading at the release rate while held.
                    if (!holds)
                        attenuation += releaseStep;
                    break;
                default:
                    attenuation += releaseStep;
                    break;
            }
            attenuation = Math.Min(attenuation, 96);

            double output = 0;
            double total = attenuation + level + tremoloDepth * tremolo;
            if (total < 96)
            {
                double place = stage + modulation;
                place -= Math.Floor(place);
                double sine = Math.Sin(2 * Math.PI * place);
                // 1: positive half only; 2: both halves positive; 3: the rising quarter of each half.
                double wave = waveform switch
                {
                    1 => Math.Max(sine, 0),
                    2 => Math.Abs(sine),
                    3 => place % 0.5 < 0.25 ? Math.Abs(sine) : 0,
                    _ => sine
                };
                output = wave * Math.Pow(10, -total / 20);
            }
            stage += increment * (1 + vibratoDepth * vibrato);
            stage -= Math.Floor(stage);
            Earlier = Latest;
            Latest = output;
            return output;
        }
    }
}
