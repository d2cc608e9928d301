namespace Civ_1_5_Remastered.Acoustics.Output;

/// <summary>
/// The driver-independent face of the game's sound-driver services,
/// naming the calls the Game Loop (SNDLOOP.CVH) makes of whichever
/// driver is loaded.
/// </summary>
public interface IAudioOutput
{
    /// <summary>
    /// The driver preference CUSTOMIZ.CVY records, consulted when a
    /// driver binary is in hand and probed before it: none, speaker
    /// (or ibm), tandy, adlib (or soundblaster), or mt32 (or midi or
    /// roland).
    /// </summary>
    string DriverPreference { set; }

    /// <summary>Load Status: the driver reports whether the push-button
    /// thread is wanted.</summary>
    ushort Prepare();

    /// <summary>Process One Beat: one song instruction for the music
    /// driver.</summary>
    ushort PerformNextStep();

    /// <summary>Process the sonic-variation status block: the vibrato
    /// depth and the tremolo level.</summary>
    void RefreshVibratoTremolo();

    /// <summary>Retrieve Current Byte: the song stream's next-read
    /// position, which the game writes back to its record.</summary>
    ushort ReadSongPosition();

    /// <summary>Play One Effect: one custom sound,
    /// <c>(tbl_id &lt;&lt; 8) | sound_id</c>.</summary>
    void PerformSound(ushort audio, ushort argument);

    /// <summary>Start one impacting-and-choppering effect: for saws and
    /// catapults against Walls.</summary>
    void PerformChopping();

    /// <summary>Leave Program: restore the initial state of the sound
    /// hardware.</summary>
    ushort Halt();
}
