/*
 * Drives a SoundDriverHost that has a synthesizer, sending its output to a winmm MIDI device.
 * Launch opens the device and points the synthesizer's Emitted callback at Dispatch. It then
 * restores and prepares the driver and starts a worker thread that calls handler.Beat at a fixed
 * rate. PauseDevice and ResumeDevice close and reopen the device while that thread keeps ticking.
 * Shut closes it for good, and Dispose stops the loop, waits up to a second and then shuts; the
 * device handle is guarded by locking on the worker thread object.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Civ_1_5_Remastered.Acoustics.Drivers;

namespace Civ_1_5_Remastered.Acoustics.Output;

// Ticks the driver's synthesizer 300 times a second on its own thread and sends its MIDI messages to a Windows MIDI output device.
public partial class MidiOutPlayer : IDisposable
{
    [LibraryImport("winmm.dll", EntryPoint = "midiOutOpen")]
    private static partial int OpenMidiDevice(out IntPtr handle, uint gadgetIndex, IntPtr hook, IntPtr copy, uint markers);

    [LibraryImport("winmm.dll", EntryPoint = "midiOutShortMsg")]
    private static partial int SendShortMessage(IntPtr handle, uint note);

    [LibraryImport("winmm.dll", EntryPoint = "midiOutReset")]
    private static partial int ResetMidiDevice(IntPtr handle);

    [LibraryImport("winmm.dll", EntryPoint = "midiOutClose")]
    private static partial int CloseMidiDevice(IntPtr handle);

    [LibraryImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static partial uint RequestTimerResolution(uint interval);

    [LibraryImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static partial uint ReleaseTimerResolution(uint interval);

    /// <summary>
    /// winmm's success code, compared against every open result.
    /// </summary>
    private const int MmsysERR_NOERROR = 0;
    /// <summary>
    /// Beat calls per second made by Operate.
    /// </summary>
    private const long FrameFrequency = 300;

    private readonly SoundDriverHost handler;
    private readonly Thread worker;
    /// <summary>
    /// Volatile so the worker loop sees Dispose's write without taking a lock.
    /// </summary>
    private volatile bool busy = true;
    /// <summary>
    /// IntPtr.Zero while paused or after Shut.
    /// </summary>
    private IntPtr pointerGadget;
    /// <summary>
    /// Once true, Dispatch sends nothing and ResumeDevice never reopens the device.
    /// </summary>
    private bool shut = false;

    private MidiOutPlayer(SoundDriverHost handler, IntPtr gadget)
    {
        this.handler = handler;
        pointerGadget = gadget;
        worker = new Thread(Operate) { IsBackground = true, Name = "Music", Priority = ThreadPriority.AboveNormal };
    }

    // Opens the MIDI mapper, falling back to device 0; returns null when neither can be opened.
    public static MidiOutPlayer Launch(SoundDriverHost handler)
    {
        // 0xFFFFFFFF asks for the MIDI mapper; device 0 is tried only if that fails.
        if (OpenMidiDevice(out nint arrow, 0xFFFFFFFF, IntPtr.Zero, IntPtr.Zero, 0) != MmsysERR_NOERROR)
            if (OpenMidiDevice(out arrow, 0, IntPtr.Zero, IntPtr.Zero, 0) != MmsysERR_NOERROR)
                return null;
        MidiOutPlayer conformer = new(handler, arrow);
        // Emitted is set before Restore and Prepare, so any messages they produce already reach
        // the opened device.
        handler.Synthesizer.Emitted = conformer.Dispatch;
        handler.Synthesizer.Restore();
        handler.Prepare();
        // Registered so the device is reset and closed at process exit even if Dispose is never
        // called.
        AppDomain.CurrentDomain.ProcessExit += (sender, eventArguments) => conformer.Dispose();
        conformer.worker.Start();
        return conformer;
    }

    // Closes the MIDI device but keeps the driver running, so the device can be reopened later.
    public void PauseDevice()
    {
        // Locking on the worker object shares one lock with ResumeDevice and Shut, so the handle
        // is never closed and reopened at once.
        lock (worker)
        {
            if (pointerGadget != IntPtr.Zero)
            {
                ResetMidiDevice(pointerGadget);
                CloseMidiDevice(pointerGadget);
                pointerGadget = IntPtr.Zero;
            }
        }
    }

    // Reopens the MIDI device after a pause and restores the synthesizer state on it.
    public void ResumeDevice()
    {
        lock (worker)
        {
            // Reopens only when paused, not shut and still running; after Dispose, busy is false,
            // so the call does nothing.
            if (pointerGadget == IntPtr.Zero && !shut && busy)
                if (OpenMidiDevice(out nint arrow, 0xFFFFFFFF, IntPtr.Zero, IntPtr.Zero, 0) == MmsysERR_NOERROR ||
                    OpenMidiDevice(out arrow, 0, IntPtr.Zero, IntPtr.Zero, 0) == MmsysERR_NOERROR)
                {
                    pointerGadget = arrow;
                    handler.Synthesizer.Restore();
                }
        }
    }

    public void Dispose()
    {
        busy = false;
        // The join is skipped when Dispose runs on the worker itself, since a thread cannot wait
        // for its own end.
        if (worker.IsAlive && Thread.CurrentThread != worker)
        {
            // Waits at most one second; Shut follows either way, and its flag and lock keep it
            // from closing the device twice alongside the worker's own Shut.
            worker.Join(1000);
        }
        Shut();
    }

    private void Dispatch(byte condition, byte firstContent, byte secondContent)
    {
        if (!shut)
        {
            // Packs the status byte into bits 0–7 and the two data bytes into 8–15 and 16–23, as
            // midiOutShortMsg expects; 0x90, 60, 100 become 0x00643C90.
            SendShortMessage(pointerGadget, condition | ((uint)firstContent << 8) | ((uint)secondContent << 16));
        }
    }

    private void Operate()
    {
        // Requests 1 ms timer resolution so Sleep(1) stays close to one millisecond; the finally
        // block releases it.
        RequestTimerResolution(1);
        try
        {
            System.Diagnostics.Stopwatch frame = System.Diagnostics.Stopwatch.StartNew();
            long point = 0;
            while (busy)
            {
                // Stopwatch tick at which frame number point is due; with a 10,000,000 Hz
                // stopwatch, point 3 is due at 100,000 ticks (10 ms).
                long beat = point * System.Diagnostics.Stopwatch.Frequency / FrameFrequency;
                long elapsed = frame.ElapsedTicks;

                if (elapsed < beat)
                {
                    Thread.Sleep(1);
                    continue;
                }
                handler.Beat();
                point++;
                // When more than a quarter second behind, point jumps to the current time instead
                // of firing the missed beats; at 1 s elapsed, point becomes 300.
                if (elapsed - beat > System.Diagnostics.Stopwatch.Frequency / 4)
                {
                    point = elapsed * FrameFrequency / System.Diagnostics.Stopwatch.Frequency;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Music stopped: {ex.Message}");
        }
        finally
        {
            ReleaseTimerResolution(1);
            // Runs whether the loop ended normally or threw, so the device is always closed when
            // the thread exits.
            Shut();
        }
    }

    private void Shut()
    {
        lock (worker)
        {
            // The flag makes Shut run its body once, although both Dispose and the worker call it.
            if (!shut)
            {
                shut = true;
                if (pointerGadget != IntPtr.Zero)
                {
                    ResetMidiDevice(pointerGadget);
                    CloseMidiDevice(pointerGadget);
                    pointerGadget = IntPtr.Zero;
                }
            }
        }
    }
}
