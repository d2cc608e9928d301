/*
 * Routes game sound requests either to a sound driver chosen on first use or to a separate
 * MIDI-file sequencer. The Handler getter walks the drivers from SoundDriverHost.ConstructAll once
 * and keeps the first that starts. A driver with a synthesizer gets a MidiOutPlayer; otherwise it
 * gets a WaveOutPlayer. Identifiers 100 and 101 go to GeneralMidiPlayer with the MIDI device
 * paused, and other requests stop a playing song and resume the device before reaching the driver.
 * Changing DriverPreference tears all of this down, so the next Handler access searches again.
 */
using System;

using Civ_1_5_Remastered.Acoustics.Drivers;

namespace Civ_1_5_Remastered.Acoustics.Output;

public class AudioOutput : IAudioOutput
{
    private readonly Func<string> gameFolder;
    private string driverPreference = null;

    public string DriverPreference
    {
        get => driverPreference;
        set
        {
            // The comparison ignores case, so re-setting the same preference in other casing does
            // not restart anything; only a real change calls SwitchDriver.
            if (!string.Equals(driverPreference, value, StringComparison.OrdinalIgnoreCase))
            {
                driverPreference = value;
                SwitchDriver();
            }
        }
    }

    /// <summary>
    /// Position reported by ReadSongPosition when no driver started; Prepare and PerformSound reset
    /// it to 0 and PerformNextStep adds one.
    /// </summary>
    private ushort stagingPlace = 0;

    private bool handlerFetched = false;
    private SoundDriverHost handler;
    private IDisposable participant;
    private GeneralMidiPlayer midiSequencer;

    private GeneralMidiPlayer MidiSequencer => midiSequencer ?? (midiSequencer = new GeneralMidiPlayer(gameFolder));

    public AudioOutput(Func<string> gameFolder)
    {
        this.gameFolder = gameFolder;
    }

    private SoundDriverHost Handler
    {
        get
        {
            // The search runs only once, even when every driver fails and handler stays null; only
            // SwitchDriver clears the flag to allow another search.
            if (!handlerFetched)
            {
                handlerFetched = true;
                foreach (SoundDriverHost driver in SoundDriverHost.ConstructAll(gameFolder(), 44100, DriverPreference))
                {
                    // First choice is the host synthesizer mapped to the device MIDI instruments, otherwise digital staging.
                    try
                    {
                        if (driver.HasSynthesizer)
                        {
                            participant = MidiOutPlayer.Launch(driver);
                        }
                        else
                        {
                            driver.Prepare();
                            participant = WaveOutPlayer.Launch(driver);
                        }
                    }
                    catch (Exception refusal)
                    {
                        Console.WriteLine($"Sound driver {driver.Label} could not be started: {refusal.Message}");
                        // A failed start leaves participant null, so the check below skips this
                        // driver and the loop tries the next one.
                        participant = null;
                    }
                    if (participant != null)
                    {
                        handler = driver;
                        break;
                    }
                }
            }
            return handler;
        }
    }

    public ushort Prepare()
    {
        // Reading Handler forces the driver search before playback begins.
        _ = Handler;
        stagingPlace = 0;
        return 0;
    }

    public ushort PerformNextStep()
    {
        stagingPlace++;
        return 0;
    }

    public void RefreshVibratoTremolo()
    { }

    public ushort ReadSongPosition()
    {
        // With no working driver, the local step counter stands in for the driver's offset.
        return Handler?.CurrentOffset() ?? stagingPlace;
    }

    public void PerformSound(ushort audio, ushort argument)
    {
        // 100 and 101 map to songs that only the file sequencer plays, so the driver is halted and
        // the MIDI output device released before the song opens.
        if (audio == 100 || audio == 101)
        {
            Handler?.Halt();
            (participant as MidiOutPlayer)?.PauseDevice();
            MidiSequencer.PerformSound(audio);
        }
        else
        {
            // Any other request ends a song that is open and reopens the MIDI device; identifiers
            // 0 and 1 do the same even when no song is open.
            if (midiSequencer != null && midiSequencer.IsPlaying)
            {
                midiSequencer.Halt();
                (participant as MidiOutPlayer)?.ResumeDevice();
            }
            else if (audio <= 1)
            {
                midiSequencer?.Halt();
                (participant as MidiOutPlayer)?.ResumeDevice();
            }
            Handler?.Perform(audio, argument);
        }
        stagingPlace = 0;
    }

    public void PerformChopping()
    {
        Handler?.PerformChopping();
    }

    public ushort Halt()
    {
        midiSequencer?.Halt();
        (participant as MidiOutPlayer)?.ResumeDevice();
        // Uses the field rather than Handler, so halting never starts a driver search.
        handler?.Halt();
        return 0;
    }

    // Shuts down the running sound or music and drops the open device so the next request builds a fresh driver.
    private void SwitchDriver()
    {
        // Errors while stopping are swallowed so teardown still disposes the player and clears the
        // flags.
        try { Halt(); } catch { }
        if (participant != null)
        {
            try { participant.Dispose(); } catch { }
            participant = null;
        }
        handler = null;
        handlerFetched = false;
        if (midiSequencer != null)
        {
            try { midiSequencer.Dispose(); } catch { }
            midiSequencer = null;
        }
    }
}
