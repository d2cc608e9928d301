using System;
using System.Collections.Generic;
using System.IO;
using Civ_1_5_Remastered.Acoustics.Synthesis;

namespace Civ_1_5_Remastered.Acoustics.Drivers;

/// <summary>
/// Hosts the original Builder's sound-driver binaries inside
/// <see cref="MachineCodeInterpreter"/>. A driver is a real DOS
/// executable: its header is decoded, its fix-up table relocated, and
/// every one of its six service verbs is reached by calling the
/// offset recorded in its resident block.
/// <para>The driver performs all of its own reads and writes — the
/// synthesizer registers, the card status port, the records in its
/// resident block — through port instructions and memory instructions
/// the interpreter executes itself. The surrounding game code calls in
/// through <see cref="Prepare"/>, <see cref="Perform"/>,
/// <see cref="Halt"/>, <see cref="Advance"/> and <see cref="Vary"/>,
/// which are nothing more than calling a driver's verb and reading its
/// accumulator back, exactly as the game's own call sites do.</para>
/// </summary>
public class SoundDriverHost
{
    private readonly MachineCodeInterpreter processor = new();
    private readonly ushort[] recordMarks = new ushort[6];
    private readonly object latch = new();
    private int frequencyModulationCardLatch;
    private bool synthesizerConfirm;
    private int slicesTowardVary;
    private int sliceLeftover;
    /// <summary>
    /// −1 means no effect in progress, for both the beat and the slice position.
    /// </summary>
    private int impactBeat = -1;
    private int impactPlace = -1;
    private int varyTally;
    private short[]? impactSlices;

    /// <summary>
    /// Imports the DOS executable at <paramref name="handlerDocument"/>:
    /// relocates its declared fix-up addresses by the load segment, and
    /// stands up the emulated hardware its middle verbs reach through.
    /// </summary>
    public SoundDriverHost(byte[] handlerDocument, int sliceRatio, string label)
    {
        Label = label;
        FrequencyModulation = new FrequencyModulationSynthesizer(sliceRatio);
        Buzzer = new BuiltInSpeaker(sliceRatio);
        // Messages passed to this callback are discarded. Beat reads the stream through Emitted
        // instead.
        Synthesizer = new RolandToGeneralMidi((_, _, _) => { });
        TandySound = new TandySoundSynthesizer(sliceRatio);

        ImportExecutable(handlerDocument);
        // The resident block holds six near offsets, one per verb, at 50, 52, ... 60 in the load
        // segment. It can only be read after the image is loaded and relocated.
        for (int item = 0; item < 6; item++)
            recordMarks[item] = processor.PullWord(
                0x1000,
                (ushort)(50 + item * 2));

        processor.GatePull = PullPort;
        processor.GateEmit = EmitPort;
        processor.Signal = ManageInterrupt;
        processor.SegmentStack = 0x9000;
        processor.RegisterStack = 0xFFF0;
    }

    /// <summary>The driver's file name, as the binaries carry it.</summary>
    public string Label { get; }

    /// <summary>The imitated FM card. Notes sound only from the card
    /// driver (<c>ASOUND.CVL</c>); the others stay silent.</summary>
    public FrequencyModulationSynthesizer FrequencyModulation { get; }

    /// <summary>The imitated IBM buzzer. Notes sound only from the
    /// speaker driver (<c>ISOUND.CVL</c>).</summary>
    public BuiltInSpeaker Buzzer { get; }

    /// <summary>The driver's own MIDI instruction stream, whose tempo
    /// paces one song instruction per five beats.</summary>
    public RolandToGeneralMidi Synthesizer { get; }

    /// <summary>The imitated Tandy 3-voice card. Notes sound only from
    /// the Tandy driver (<c>TSOUND.CVL</c>).</summary>
    public TandySoundSynthesizer TandySound { get; }

    /// <summary>True when this host is the Roland driver — the only one
    /// whose notes arrive as bytes out of its own instruction stream,
    /// and therefore the only one with songs to play.</summary>
    public bool HasSynthesizer
        => string.Equals(Label, "RSOUND.CVL", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a host for every driver of <paramref name="preference"/>
    /// that <paramref name="sessionFolder"/> contains, in the order the
    /// game itself probes them. The preference names follow the game's
    /// own CUSTOMIZ.CVY menu.
    /// </summary>
    public static IEnumerable<SoundDriverHost> ConstructAll(string sessionFolder,
                                                            int sliceRatio,
                                                            string? preference = null)
    {
        // An explicit preference wins over the environment variable. With neither present, the
        // default order applies.
        string? chosen = preference ?? Environment.GetEnvironmentVariable("CIVILIZATION1REMASTER_SOUND");
        foreach (string fileName in DriverFileNames(chosen))
        {
            // Drivers not found are skipped, so the result can be empty.
            string? located = LocateFile(sessionFolder, fileName);
            if (located != null)
                yield return new SoundDriverHost(File.ReadAllBytes(located), sliceRatio, fileName);
        }
    }

    /// <summary>
    /// The biddable set of drivers, highest preference first, using the
    /// game's own Set Sound Driver menu wording as aliases. An empty
    /// set is the game's silence choice. An unrecognized name gets the
    /// default order.
    /// </summary>
    public static string[] DriverFileNames(string? option)
    {
        // Names match case-insensitively and with spaces trimmed. Null or unknown names fall
        // through to the default order.
        switch (option?.Trim().ToLowerInvariant())
        {
            case "none": return Array.Empty<string>();
            case "speaker" or "ibm": return new[] { "ISOUND.CVL" };
            case "tandy": return new[] { "TSOUND.CVL", "ISOUND.CVL" };
            case "adlib" or "soundblaster": return new[] { "ASOUND.CVL" };
            case "asound2" or "fast486" or "asound3" or "ym262" or "adlib2" or "adlib3":
                return new[] { "ASOUND2.CVL", "ASOUND3.CVL", "ASOUND.CVL" };
            case "mt32" or "midi" or "roland": return new[] { "RSOUND.CVL" };
            default: return new[] { "RSOUND.CVL", "ASOUND.CVL", "ISOUND.CVL" };
        }
    }

    /// <summary>
    /// Performs a sound-driver verb: calls the offset the executable's
    /// resident block records under that number, then reads the
    /// accumulator back — the pair the game's Load Data services compile
    /// to. Serialized, as the original drivers are not reentrant.
    /// </summary>
    private ushort Invoke(int item, params ushort[] arguments)
    {
        // Beats and rendering can arrive from different callers. Monitor locks are reentrant, so
        // Mix taking this lock again through Beat and Produce is fine.
        lock (latch)
        {
            // The stack is reset before every call, so a verb that returns with an unbalanced
            // stack cannot carry that into the next call.
            processor.SegmentStack = 0x9000;
            processor.RegisterStack = 0xFFF0;
            processor.InvokeFar(0x1000, recordMarks[item], arguments);
            return processor.RegisterAccumulator;
        }
    }

    /// <summary>The Load Status service: whether the driver wants the
    /// push-button thread up.</summary>
    public ushort Prepare() => Invoke(0, 0);

    /// <summary>The Play One Effect service, passed in
    /// <c>(tbl_id &lt;&lt; 8) | sound_id</c>.</summary>
    public void Perform(ushort audio, ushort argument) => Invoke(1, audio, argument);

    /// <summary>The Leave Program service.</summary>
    public ushort Halt() => Invoke(2);

    /// <summary>The Process One Beat service: advances one song
    /// instruction, which is what paces the tune.</summary>
    public ushort Advance() => Invoke(3);

    /// <summary>Transmits one block of purely sonic state to the card,
    /// as the Game Loop does every beat.</summary>
    public void Vary() => Invoke(4);

    /// <summary>The Retrieve Current Byte service: the song position
    /// the game writes back to its record.</summary>
    public ushort CurrentOffset() => Invoke(5);

    /// <summary>
    /// Starts one impacting-and-choppering effect: for saws and catapults
    /// against Walls. On the Roland driver the effect's MIDI instructions
    /// are handed to the driver's synthesizer one beat at a time; on the
    /// other drivers the effect's slices are synthesized once and mixed
    /// into the output.
    /// </summary>
    public void PerformChopping()
    {
        lock (latch)
        {
            if (HasSynthesizer)
                impactBeat = 0;
            else
            {
                // Synthesized once and reused. Triggering again restarts from slice 0 and cuts off
                // a playing effect.
                impactSlices ??=
                    ChoppingEffect.Synthesize(FrequencyModulation.SliceRatio);
                impactPlace = 0;
            }
        }
    }

    /// <summary>
    /// Renders <paramref name="tally"/> slices of whatever the driver
    /// is currently sounding into <paramref name="staging"/>.
    /// </summary>
    public void Produce(short[] staging, int displacement, int tally)
    {
        lock (latch)
        {
            FrequencyModulation.Produce(staging, displacement, tally);
            Buzzer.Produce(staging, displacement, tally);
            TandySound.Produce(staging, displacement, tally);
            if (impactSlices != null && impactPlace >= 0)
            {
                int item = 0;
                while (item < tally && impactPlace < impactSlices.Length)
                {
                    staging[displacement + item] =
                        (short)Math.Clamp(staging[displacement + item] + impactSlices[impactPlace], short.MinValue, short.MaxValue);
                    item++;
                    impactPlace++;
                }
                // −1 marks no effect playing. The slices stay cached for the next trigger.
                if (impactPlace >= impactSlices.Length)
                    impactPlace = -1;
            }
        }
    }

    /// <summary>
    /// One beat of the driver's servicing, at the original's rate: the
    /// FM card is transmitted to every beat, but the driver advances
    /// its song — and, through it, the driver's own instruction stream
    /// — only every fifth beat, where the Game Loop calls its
    /// Sonic-Variation and Advance-Song services.
    /// </summary>
    public void Beat()
    {
        Vary();
        // Vary runs every beat, while Advance runs only every fifth beat.
        if (++varyTally >= 5)
        {
            varyTally = 0;
            Advance();
        }

        lock (latch)
        {
            // MidiTick returning false ends the effect; −1 stops further ticks.
            if (impactBeat >= 0)
                impactBeat = ChoppingEffect.MidiTick(impactBeat, Synthesizer.Emitted)
                    ? impactBeat + 1 : -1;
        }
    }

    /// <summary>
    /// Renders <paramref name="tally"/> slices, servicing the driver
    /// whenever a beat comes due against the slice clock the audio
    /// device owns.
    /// </summary>
    public void Mix(short[] staging, int displacement, int tally)
    {
        int scale = FrequencyModulation.SliceRatio;
        while (tally > 0)
        {
            if (slicesTowardVary <= 0)
            {
                Beat();
                sliceLeftover += scale;
                // Beats fall every SliceRatio/300 slices, and the remainder carries over so none
                // drift away. Example: 44100 gives exactly 147; 22050 gives 73 with 150 left over,
                // so beats alternate 73 and 74 slices apart.
                slicesTowardVary += sliceLeftover / 300;
                sliceLeftover %= 300;
            }
            // When a beat grants zero slices (a ratio under 300), at least one slice is still
            // rendered so the loop always ends. The count then goes negative and the next pass
            // beats again.
            int chunk = Math.Min(tally, Math.Max(1, slicesTowardVary));
            Produce(staging, displacement, chunk);
            displacement += chunk;
            tally -= chunk;
            slicesTowardVary -= chunk;
        }
    }

    /// <summary>Locates a driver file the way the game's loader does:
    /// the given folder first, then the application's asset folders.</summary>
    private static string? LocateFile(string folder, string label)
    {
        // A missing or empty folder falls back to the current directory.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            folder = ".";
        string[] candidates =
        [
            folder,
            Path.Combine(folder, "Assets", "Drivers"),
            Path.Combine(folder, "Drivers"),
            Path.Combine(AppContext.BaseDirectory, "Assets", "Drivers"),
            AppContext.BaseDirectory
        ];
        foreach (string candidate in candidates)
        {
            if (!Directory.Exists(candidate)) continue;
            string path = Path.Combine(candidate, label);
            if (File.Exists(path)) return path;
            // A scan that ignores case finds the file where the file system matches names by case.
            foreach (string entry in Directory.GetFiles(candidate))
                if (string.Equals(Path.GetFileName(entry), label, StringComparison.OrdinalIgnoreCase))
                    return entry;
        }
        return null;
    }

    /// <summary>
    /// Relocates a DOS executable the way any DOS loader does: copies
    /// its load module to the image origin, then rebases every declared
    /// segment fix-up by the load segment.
    /// </summary>
    private void ImportExecutable(byte[] document)
    {
        // The header fields read below reach offset 25, and "MZ" is the DOS executable signature.
        if (document.Length < 32 || document[0] != (byte)'M' || document[1] != (byte)'Z')
            throw new InvalidDataException("Sound driver is not a DOS executable");

        int tailLength = BitConverter.ToUInt16(document, 2);
        ushort pageCount = BitConverter.ToUInt16(document, 4);
        int fixupCount = BitConverter.ToUInt16(document, 6);
        // The header size is stored in 16-byte paragraphs.
        int headerScale = BitConverter.ToUInt16(document, 8) * 16;
        int fixupTable = BitConverter.ToUInt16(document, 24);

        // The module length comes from the page count, less the unused end of the last page and
        // the header. A tail of zero means the last page is full. Example: 3 pages, tail 100,
        // header 512 bytes gives 1536 − 412 − 512 = 612 bytes.
        int modulusLength = pageCount * 512
            - (tailLength != 0 ? 512 - tailLength : 0) - headerScale;
        // A file shorter than its header claims is copied only as far as it goes, so the copy
        // never reads past the array.
        modulusLength = Math.Min(modulusLength, document.Length - headerScale);
        // Linear 0x10000 is segment 0x1000, offset 0. The fix-ups below, the resident-block reads
        // and every verb call all assume this segment.
        Array.Copy(document, headerScale,
            processor.Storage, 0x10000, modulusLength);

        for (int item = 0; item < fixupCount; item++)
        {
            // Each fix-up entry is four bytes: offset, then segment.
            ushort targetOffset = BitConverter.ToUInt16(document, fixupTable + item * 4);
            ushort targetSegment = BitConverter.ToUInt16(document, fixupTable + item * 4 + 2);
            // Fix-up segments are relative to the load module, so each is rebased by the same
            // 0x1000 before its word is patched.
            ushort loadSegment = (ushort)(0x1000 + targetSegment);
            // The patched word is a segment value inside the image, so it also gets the load
            // segment added.
            processor.EmitWord(loadSegment, targetOffset,
                (ushort)(processor.PullWord(loadSegment, targetOffset) + 0x1000));
        }
    }

    private byte PullPort(ushort gate)
    {
        switch (gate)
        {
            case 0x388:
                return FrequencyModulation.PullStatus();
            case 0x331:
                // MPU-401 status: bit 7 clear means a reply byte is waiting. A command write sets
                // one, and reading 0x330 takes it and returns the acknowledge byte. Bit 6 always
                // reads clear, so the port always reports ready to receive.
                return (byte)(synthesizerConfirm ? 0x00 : 0x80);
            case 0x330:
                synthesizerConfirm = false;
                return 0xFE;
            case 0x61:
                return Buzzer.SpeakerGate;
            default:
                // Unhandled ports read as an absent device would, all bits set.
                return 0xFF;
        }
    }

    private void EmitPort(ushort gate, byte amount)
    {
        switch (gate)
        {
            case 0x388:
                // Writes to 0x388 only latch the register index. The following write to 0x389
                // stores data into that register.
                frequencyModulationCardLatch = amount;
                break;
            case 0x389:
                FrequencyModulation.EmitRegister(frequencyModulationCardLatch, amount);
                break;
            case 0x331:
                synthesizerConfirm = true;
                break;
            case 0x330:
                Synthesizer.Emit(amount);
                break;
            case 0x42:
            case 0x43:
            case 0x61:
                Buzzer.EmitPort(gate, amount);
                break;
            // Tandy tone ports; any other port write is dropped.
            case >= 0x00C0 and <= 0x00C7 or 0x01E0 or 0x01E1:
                TandySound.EmitPort(gate, amount);
                break;
        }
    }

    private void ManageInterrupt(MachineCodeInterpreter processor, byte numeral)
    {
        switch (numeral)
        {
            // Clock services: report a tick count of zero.
            case 0x1A:
                // CX:DX zero is a tick count of zero, and a clear carry means the call succeeded.
                processor.RegisterCount = 0;
                processor.RegisterData = 0;
                processor.CarryMarker = false;
                break;
            // DOS services: report success with the low accumulator
            // byte cleared.
            case 0x21:
                // Only AL is cleared; AH keeps the function number the driver passed in.
                processor.RegisterAccumulator &= 0xFF00;
                processor.CarryMarker = false;
                break;
        }
    }
}
