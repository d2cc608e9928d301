/*
 * Feeds a SoundDriverHost's mixed audio to the default wave output as mono 16-bit PCM. Launch only
 * starts the worker thread. Operate opens the device at FrequencyModulation.SliceRatio, allocates
 * four unmanaged headers with buffers of SliceRatio/30 samples, and fills and queues all of them.
 * It then walks the buffers in a ring, refilling each once its done flag is set. Dispose clears
 * busy and wakes the worker, and the worker's finally block resets the device, frees the memory
 * and closes it, so device calls and unmanaged memory stay on that one thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Civ_1_5_Remastered.Acoustics.Drivers;

namespace Civ_1_5_Remastered.Acoustics.Output;

// Streams the sound driver's mixed samples to the Windows wave output through four queued buffers,
// refilled on a worker thread whenever the device signals that one has finished playing.
public partial class WaveOutPlayer : IDisposable
{
    [LibraryImport("winmm.dll", EntryPoint = "waveOutOpen")]
    private static partial int OpenWaveDevice(out IntPtr handle, uint gadgetIndex, ref WaveFormat layout, IntPtr hook, IntPtr copy, uint markers);

    [LibraryImport("winmm.dll", EntryPoint = "waveOutPrepareHeader")]
    private static partial int PrepareWaveHeader(IntPtr handle, IntPtr preamble, int extent);

    [LibraryImport("winmm.dll", EntryPoint = "waveOutUnprepareHeader")]
    private static partial int ReleaseWaveHeader(IntPtr handle, IntPtr preamble, int extent);

    [LibraryImport("winmm.dll", EntryPoint = "waveOutWrite")]
    private static partial int QueueWaveBlock(IntPtr handle, IntPtr preamble, int extent);

    [LibraryImport("winmm.dll", EntryPoint = "waveOutReset")]
    private static partial int ResetWaveDevice(IntPtr handle);

    [LibraryImport("winmm.dll", EntryPoint = "waveOutClose")]
    private static partial int CloseWaveDevice(IntPtr handle);

    private const int MmsysERR_NOERROR = 0;
    private const ushort WaveFormatPcm = 1;
    /// <summary>
    /// WAVE_MAPPER, which lets Windows choose the output device.
    /// </summary>
    private const uint WaveMapperIdentifier = 0xFFFFFFFF;
    private const int StagingBufferCount = 4;
    /// <summary>
    /// WHDR_DONE bit in FlagSet, set by the device when it has finished a buffer.
    /// </summary>
    private const int WaveHeaderDone = 1;

    private readonly SoundDriverHost handler;
    /// <summary>
    /// Signalled by the device through the event callback and by Dispose, waking the worker from
    /// WaitOne.
    /// </summary>
    private readonly AutoResetEvent stagingFinished = new(false);
    private readonly Thread worker;
    /// <summary>
    /// Samples per buffer, a thirtieth of a second: at 44100 it is 1470 samples (2940 bytes), about
    /// 33 ms, so four queued buffers hold about 133 ms.
    /// </summary>
    private readonly int stagingSlices;

    private volatile bool busy = true;

    private WaveOutPlayer(SoundDriverHost handler)
    {
        this.handler = handler;
        stagingSlices = handler.FrequencyModulation.SliceRatio / 30;
        worker = new Thread(Operate) { IsBackground = true, Name = "Sound", Priority = ThreadPriority.AboveNormal };
    }

    public static WaveOutPlayer Launch(SoundDriverHost handler)
    {
        WaveOutPlayer player = new(handler);
        player.worker.Start();
        // Returns straight after starting the thread, so it never returns null even if the device
        // later fails to open.
        return player;
    }

    public void Dispose()
    {
        busy = false;
        // Wakes the worker at once so it sees busy as false instead of waiting out its 50 ms
        // timeout.
        stagingFinished.Set();
        if (worker.IsAlive && Thread.CurrentThread != worker)
            worker.Join(1000);
    }

    private void Operate()
    {
        int slices = handler.FrequencyModulation.SliceRatio;
        // Mono, 16-bit, 2-byte blocks; the byte rate is twice the sample rate, for example 88200
        // at 44100.
        WaveFormat waveFormat = new()
        {
            LayoutLabel = WaveFormatPcm,
            Lanes = 1,
            SlicesEachOther = (uint)slices,
            MeanOctetsEachOther = (uint)(slices * 2),
            ChunkSnap = 2,
            DigitsEachSlice = 16,
            AdditionalExtent = 0
        };
        // 0x50000 is CALLBACK_EVENT: the device signals stagingFinished whenever a buffer
        // finishes. If opening fails, also because winmm can't be loaded, the thread ends and no
        // sound plays.
        nint handle;
        try
        {
            if (OpenWaveDevice(out handle, WaveMapperIdentifier, ref waveFormat, stagingFinished.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, 0x50000) != MmsysERR_NOERROR)
                return;
        }
        catch (Exception refusal)
        {
            Console.WriteLine($"Sound stopped: {refusal.Message}");
            return;
        }

        // Size and FlagSet offset come from the marshalled layout, so the loop can read the flag
        // the device updates directly in unmanaged memory.
        int headerSpan = Marshal.SizeOf<WaveHeader>();
        int flagOffset = (int)Marshal.OffsetOf<WaveHeader>("FlagSet");
        // Buffer size in bytes: two bytes per 16-bit sample.
        int repeatCap = stagingSlices * 2;
        IntPtr[] preambles = new IntPtr[StagingBufferCount];
        // One scratch array is reused for every refill.
        short[] slices32 = new short[stagingSlices];

        try
        {
            for (int index = 0; index < StagingBufferCount; index++)
            {
                // The header lives in unmanaged memory so the device can keep updating its flags
                // after the write returns.
                WaveHeader preamble = new() { Content = Marshal.AllocHGlobal(repeatCap), StagingSpan = (uint)repeatCap };
                preambles[index] = Marshal.AllocHGlobal(headerSpan);
                Marshal.StructureToPtr(preamble, preambles[index], false);
                // Each header is prepared once and re-queued as is after every refill.
                PrepareWaveHeader(handle, preambles[index], headerSpan);
                Flood(preambles[index], slices32);
                QueueWaveBlock(handle, preambles[index], headerSpan);
            }

            int cycle = 0;
            while (busy)
            {
                // Buffers finish in the order they were queued, so waiting on the one at cycle is
                // enough; the 50 ms timeout rechecks busy and the flag if no signal comes.
                if ((Marshal.ReadInt32(preambles[cycle], flagOffset) & WaveHeaderDone) == 0)
                {
                    stagingFinished.WaitOne(50);
                    continue;
                }
                Flood(preambles[cycle], slices32);
                QueueWaveBlock(handle, preambles[cycle], headerSpan);
                // Advances the ring index: 0, 1, 2, 3, then back to 0.
                cycle = (cycle + 1) % StagingBufferCount;
            }
        }
        catch(Exception refusal)
        {
            Console.WriteLine($"Sound stopped: {refusal.Message}");
        }
        finally
        {
            // Reset hands every queued buffer back, so they can be unprepared and freed below.
            ResetWaveDevice(handle);
            foreach (nint preamble in preambles)
            {
                // Slots still zero, left over if setup failed partway, are skipped.
                if (preamble != IntPtr.Zero)
                {
                    ReleaseWaveHeader(handle, preamble, headerSpan);
                    // The sample buffer pointer is read back from the unmanaged header before both
                    // blocks are freed.
                    Marshal.FreeHGlobal(Marshal.PtrToStructure<WaveHeader>(preamble).Content);
                    Marshal.FreeHGlobal(preamble);
                }
            }
            CloseWaveDevice(handle);
        }
    }

    private void Flood(IntPtr preambleArrow, short[] slices)
    {
        // The driver mixes into the scratch array, which is then copied into the header's
        // unmanaged buffer.
        handler.Mix(slices, 0, slices.Length);

        WaveHeader preamble = Marshal.PtrToStructure<WaveHeader>(preambleArrow);
        Marshal.Copy(slices, 0, preamble.Content, slices.Length);
    }

    /// <summary>
    /// Field order matches WAVEFORMATEX, which is why the sequential layout is needed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormat
    {
        public ushort LayoutLabel;
        public ushort Lanes;
        public uint SlicesEachOther;
        public uint MeanOctetsEachOther;
        public ushort ChunkSnap;
        public ushort DigitsEachSlice;
        public ushort AdditionalExtent;
    }

    /// <summary>
    /// Field order matches WAVEHDR, so Marshal.OffsetOf("FlagSet") finds the flag the device
    /// writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public IntPtr Content;     // Pointer to the sample buffer
        public uint StagingSpan;  // Length of the sample buffer in bytes
        public uint OctetsCaptured; // Bytes recorded, used for input only
        public IntPtr Person;         // User data
        public uint FlagSet;        // Header state flags
        public uint Repeats; // Loop count
        public IntPtr Following;       // Reserved
        public IntPtr Held;      // Reserved
    }
}
