/*
 * Holds the chip state that EmitPort writes and Produce reads, with every channel starting silent.
 */
namespace Civ_1_5_Remastered.Acoustics.Synthesis;

public partial class TandySoundSynthesizer
{
    private readonly int sliceRatio;

    /// <summary>
    /// Divisors start at 0, so Produce skips each tone channel until a divisor above 1 is written.
    /// </summary>
    private readonly int[] divisors = new int[3];
    /// <summary>
    /// All four channels start at attenuation 15, which is silent.
    /// </summary>
    private readonly int[] attenuations = [15, 15, 15, 15];
    private readonly double[] stages = new double[3];
    /// <summary>
    /// Mode 3 makes the noise rate follow channel 2's divisor.
    /// </summary>
    private int noiseControl = 0x03;
    private int noiseShiftRegister = 0x4000;

    // Attenuation table in 2 dB steps, index 15 = silent.
    private static readonly double[] AttenuationTable =
        [1.0, 0.794328, 0.630957, 0.501187, 0.398107, 0.316228, 0.251189, 0.199526, 0.158489, 0.125893, 0.100000, 0.079433, 0.063096, 0.050119, 0.039811, 0.000000];

    private int latchedChannel;
    private bool latchedAttenuation;

    /// <summary>
    /// Output sample rate, used to turn frequencies into per-sample phase steps.
    /// </summary>
    public TandySoundSynthesizer(int sliceRatio)
    {
        this.sliceRatio = sliceRatio;
    }
}
