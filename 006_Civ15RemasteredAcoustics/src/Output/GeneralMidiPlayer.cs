/*
 * Plays game songs from .mid files through the Windows MCI sequencer under one fixed alias, so at
 * most one song is open at a time. PerformSound maps an identifier to a file name and resolves it
 * against the game folder and the application directory. It then hands the full path to PlayFile,
 * which closes any open song before opening and playing the new one. Halt and Dispose close the
 * sequencer, and the constructor also registers Dispose to run when the process exits.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Civ_1_5_Remastered.Acoustics.Output;

// Plays the MIDI song files through the Windows MCI sequencer.
public class GeneralMidiPlayer : IDisposable
{
    /// <summary>
    /// mciSendStringW sends a text command to MCI and returns 0 on success; the reply buffer is not
    /// used here, so null and 0 are passed.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode)]
    private static extern int SendMediaControlString(string command, StringBuilder returnString, int returnLength, IntPtr callback);

    /// <summary>
    /// Lock that keeps PlayFile and Halt from interleaving their open, play, stop and close
    /// commands on the shared alias.
    /// </summary>
    private readonly object synchronization = new();
    private readonly Func<string> folderSupplier;
    /// <summary>
    /// True from a successful open until CloseSequencer runs, including after the song has finished
    /// playing.
    /// </summary>
    private bool opened;
    private string currentSong;

    public GeneralMidiPlayer(Func<string> folderSupplier)
    {
        this.folderSupplier = folderSupplier;
        AppDomain.CurrentDomain.ProcessExit += (sender, eventArguments) => Dispose();
    }

    // Whether a song is currently open in the sequencer.
    public bool IsPlaying => opened;

    // Maps a sound identifier to its song file name, or null when it has none.
    public static string SongFileName(ushort soundIdentifier)
    {
        // Identifiers 5–18 and 19–32 share the same songs, so 19 plays americans_raw.mid just like
        // 5; 33 and any unlisted value give null.
        string name = soundIdentifier switch
        {
            3 => "opening_raw.mid",
            4 => "evolution_raw.mid",
            5 or 19 => "americans_raw.mid",
            6 or 20 => "aztecs_raw.mid",
            7 or 21 => "egyptians_raw.mid",
            8 or 22 => "zulus_raw.mid",
            9 or 23 => "french_raw.mid",
            10 or 24 => "romans_raw.mid",
            11 or 25 => "russians_raw.mid",
            12 or 26 => "greeks_raw.mid",
            13 or 27 => "english_raw.mid",
            14 or 28 => "babylonians_raw.mid",
            15 or 29 => "chinese_raw.mid",
            16 or 30 => "mongols_raw.mid",
            17 or 31 => "indian_raw.mid",
            18 or 32 => "german_raw.mid",
            34 => "victory_raw.mid",
            35 => "defeat_raw.mid",
            100 => "poland_raw.mid",
            101 => "japan_raw.mid",
            _ => null
        };
        return name;
    }

    public void PerformSound(ushort soundIdentifier)
    {
        // 0 and 1 mean stop: the open song is closed and nothing new starts.
        if (soundIdentifier <= 1)
        {
            Halt();
            return;
        }
        string chart = SongFileName(soundIdentifier);
        if (chart == null)
        {
            return;
        }
        string ah = ResolveSongPath(chart);
        if (ah == null || !File.Exists(ah))
        {
            return;
        }
        PlayFile(ah);
    }

    public void PlayFile(string fullLocation)
    {
        lock (synchronization)
        {
            CloseSequencer();
            // A nonzero result means the open failed; the previous song is already closed, so
            // nothing plays and opened stays false.
            int literal = SendMediaControlString($"open \"{fullLocation}\" type sequencer alias CivGeneralMidi", null, 0, IntPtr.Zero);
            if (literal != 0)
            {
                return;
            }
            opened = true;
            currentSong = fullLocation;
            // The result of play is not checked, so opened remains true even if playback does not
            // start.
            SendMediaControlString($"play CivGeneralMidi from 0", null, 0, IntPtr.Zero);
        }
    }

    public void Halt()
    {
        lock (synchronization)
        {
            CloseSequencer();
        }
    }

    public void Dispose()
    {
        Halt();
    }

    private void CloseSequencer()
    {
        // Without this guard, stop and close would be sent for an alias that is not open.
        if (!opened)
        {
            return;
        }
        SendMediaControlString("stop CivGeneralMidi", null, 0, IntPtr.Zero);
        SendMediaControlString("close CivGeneralMidi", null, 0, IntPtr.Zero);
        opened = false;
        currentSong = null;
    }

    // Looks for the song in the game folder and the application's assets, first with and then without the _raw suffix.
    private string ResolveSongPath(string documentName)
    {
        // The supplier is called on each lookup, so a changed game folder is picked up for the
        // next song.
        string folderPath = folderSupplier();
        // For example, "aztecs_raw.mid" becomes "aztecs.mid".
        string plainName = documentName.Replace("_raw", string.Empty);
        // Within each name the order is the game folder's MIDI subfolder, the game folder,
        // Assets/Midi under the application directory, then the application directory; the first
        // existing file wins.
        string[] arr = [Path.Combine(folderPath, "MIDI", documentName), Path.Combine(folderPath, documentName), Path.Combine(AppContext.BaseDirectory, "Assets", "Midi", documentName), Path.Combine(AppContext.BaseDirectory, documentName), (Path.Combine(folderPath, "MIDI", plainName)), (Path.Combine(folderPath, plainName)), (Path.Combine(AppContext.BaseDirectory, "Assets", "Midi", plainName)), (Path.Combine(AppContext.BaseDirectory, plainName))];
        foreach (string alt in arr)
        {
            if (File.Exists(alt))
            {
                return Path.GetFullPath(alt);
            }
        }
        return null;
    }
}
