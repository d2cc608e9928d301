using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Hosting;
using Civ_1_5_Remastered.Machine.Library;

namespace Civ_1_5_Remastered.Machine.Processing
{
    /// <summary>
    /// The emulated 16-bit processor the game logic runs on: registers, segments, memory access
    /// relative to them, the arithmetic the game does the processor's way, and the interrupts.
    /// Clock and pointer interrupts reach the host on the game thread (the thread that built the
    /// processor) at safe points: every memory accessor here, Idle, PumpMessages and
    /// EnableInterrupts. After Quit or WhenApplicationQuits the next safe point on the game
    /// thread throws ApplicationExitException.
    /// </summary>
    public class CentralProcessor : IJournalProbe
    {
        /// <summary>
        /// The name of the game-data folder that ExpectedStandardFolder looks for.
        /// </summary>
        public const string GameFolderLabel = "GameFolder";

        /// <summary>
        /// The clock input of the interval timer, in Hz; the game's fixed rate word divides it.
        /// </summary>
        private const long TimerInput = 1193182;
        /// <summary>
        /// Offset, in the data segment that was current when the clock was allowed, of the game's
        /// fixed rate, the timer count between two interrupts: 19886 gives 60 a second.
        /// </summary>
        private const ushort TimerRateDisplacement = 0x48;
        /// <summary>
        /// At most this many late clock interrupts are delivered at one safe point; older ones
        /// are dropped, so a stall does not end in a burst.
        /// </summary>
        private const int CatchUpLimit = 6;
        /// <summary>
        /// Accessors look at the clock and pointer on every this many calls; Idle,
        /// PumpMessages and EnableInterrupts look each time.
        /// </summary>
        private const int PollInterval = 256;

        private readonly IMachineHost host;
        private readonly CentralProcessorMemory storage = new CentralProcessorMemory();
        private readonly int gameThread = Environment.CurrentManagedThreadId;
        private readonly ManualResetEventSlim quitSignal = new ManualResetEventSlim(false);
        /// <summary>
        /// For each address, the warning and no-access flags of the zones that hold it, as the
        /// zones were when watchedZones was noted.
        /// </summary>
        private readonly byte[] watchedAddresses = new byte[0x100000];
        /// <summary>
        /// Zones already reported, with the access (ReadWarning or WriteWarning) that hit them.
        /// </summary>
        private readonly HashSet<(CentralProcessorMemoryRegion, CentralProcessorMemoryFlags)> reportedZones =
            new HashSet<(CentralProcessorMemoryRegion, CentralProcessorMemoryFlags)>();

        private (CentralProcessorMemoryRegion Zone, uint Origin, uint Extent, CentralProcessorMemoryFlags Flags)[] watchedZones =
            Array.Empty<(CentralProcessorMemoryRegion, uint, uint, CentralProcessorMemoryFlags)>();
        private volatile bool quitting;
        private bool allowClock;
        private bool interruptsEnabled = true;
        private bool delivering;
        private int pollCountdown = PollInterval;
        private ushort clockSection;
        private long nextClockTick;
        private Point lastPointerSite;
        private ushort lastPointerClicks;

        /// <summary>
        /// Touches nothing of the host: the host is not complete while the engine builds the
        /// processor.
        /// </summary>
        public CentralProcessor(IMachineHost host, CallJournal journal)
        {
            this.host = host;
            this.Journal = journal;
            this.StandardFolder = ExpectedStandardFolder();
        }

        /// <summary>
        /// The nearest folder named GameFolderLabel beside the program or above it, or, when
        /// there is none, that name beside the program. Ends in a directory separator.
        /// </summary>
        public static string ExpectedStandardFolder()
        {
            return OperatingSystemPaths.LocateGameDirectory(GameFolderLabel)
                ?? Path.Combine(AppContext.BaseDirectory, GameFolderLabel) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// section * 16 + displacement, without wrapping.
        /// </summary>
        public static uint AsLinearAddress(ushort section, ushort displacement)
        {
            return ((uint)section << 4) + displacement;
        }

        /// <summary>
        /// Signed division truncated toward zero, as the game's C code divides: (8 - 10) / 100 is
        /// 0 and -7 / 2 is -3. -32768 / -1 wraps to -32768. A zero divisor throws
        /// DivideByZeroException; the callers keep their divisors nonzero.
        /// </summary>
        public static short SignedQuotient(short dividend, short divisor)
        {
            return (short)(dividend / divisor);
        }

        /// <summary>
        /// The journal calls are written to; the video driver swaps in its own for a while, and
        /// an interrupt swaps in the host's InterruptJournal while it runs.
        /// </summary>
        public CallJournal Journal { get; set; }

        /// <summary>
        /// The game-data folder, ending in a directory separator (ExpectedStandardFolder).
        /// </summary>
        public string StandardFolder { get; }

        public CentralProcessorMemory Storage
        {
            get { return this.storage; }
        }

        /// <summary>
        /// Clock interrupts arrive only while this is set. Setting it starts the time base, and
        /// the data segment current then is where the timer's rate word is read from.
        /// </summary>
        public bool AllowClock
        {
            get { return this.allowClock; }
            set
            {
                if(value && !this.allowClock)
                {
                    this.clockSection = this.SegmentData.Word;
                    this.nextClockTick = Stopwatch.GetTimestamp() + this.ClockPeriod();
                }
                this.allowClock = value;
            }
        }

        public CentralProcessorRegister RegisterAccumulator { get; } = new CentralProcessorRegister();

        public CentralProcessorRegister RegisterBase { get; } = new CentralProcessorRegister();

        public CentralProcessorRegister RegisterCount { get; } = new CentralProcessorRegister();

        public CentralProcessorRegister RegisterData { get; } = new CentralProcessorRegister();

        public CentralProcessorRegister RegisterFrame { get; } = new CentralProcessorRegister();

        public CentralProcessorRegister RegisterStack { get; } = new CentralProcessorRegister();

        /// <summary>
        /// A spare register the game parks bytes in.
        /// </summary>
        public CentralProcessorRegister Scratch { get; } = new CentralProcessorRegister();

        public CentralProcessorRegister SegmentData { get; } = new CentralProcessorRegister();

        public CentralProcessorRegister SegmentExtra { get; } = new CentralProcessorRegister();

        public CentralProcessorRegister SegmentStack { get; } = new CentralProcessorRegister();

        /// <summary>
        /// The segments, the stack and the accumulator, for the journals' lines.
        /// </summary>
        public string DescribeState()
        {
            return $"DS={this.SegmentData.Word:x4} ES={this.SegmentExtra.Word:x4} SS:SP={this.SegmentStack.Word:x4}:{this.RegisterStack.Word:x4} BP={this.RegisterFrame.Word:x4} AX={this.RegisterAccumulator.Word:x4}";
        }

        public byte PullByte(ushort section, ushort displacement)
        {
            this.SafePoint();
            uint linearAddress = AsLinearAddress(section, displacement);
            this.Inspect(linearAddress, 1, CentralProcessorMemoryFlags.ReadWarning);
            return this.storage.PullByte(linearAddress);
        }

        public sbyte PullSignedByte(ushort section, ushort displacement)
        {
            return (sbyte)this.PullByte(section, displacement);
        }

        /// <summary>
        /// Little-endian; the high byte's offset wraps inside the segment.
        /// </summary>
        public ushort PullWord(ushort section, ushort displacement)
        {
            this.SafePoint();
            this.Inspect(AsLinearAddress(section, displacement), 2, CentralProcessorMemoryFlags.ReadWarning);
            return (ushort)(this.storage.PullByte(section, displacement) |
                            (this.storage.PullByte(section, (ushort)(displacement + 1)) << 8));
        }

        public short PullSignedWord(ushort section, ushort displacement)
        {
            return (short)this.PullWord(section, displacement);
        }

        public uint PullDoubleWord(ushort section, ushort displacement)
        {
            return this.PullWord(section, displacement) | ((uint)this.PullWord(section, (ushort)(displacement + 2)) << 16);
        }

        public void EmitByte(ushort section, ushort displacement, byte amount)
        {
            this.SafePoint();
            uint linearAddress = AsLinearAddress(section, displacement);
            this.Inspect(linearAddress, 1, CentralProcessorMemoryFlags.WriteWarning);
            this.storage.EmitByte(linearAddress, amount);
        }

        public void EmitWord(ushort section, ushort displacement, ushort value)
        {
            this.SafePoint();
            this.Inspect(AsLinearAddress(section, displacement), 2, CentralProcessorMemoryFlags.WriteWarning);
            this.storage.EmitByte(section, displacement, (byte)value);
            this.storage.EmitByte(section, (ushort)(displacement + 1), (byte)(value >> 8));
        }

        public void EmitSignedWord(ushort section, ushort displacement, short value)
        {
            this.EmitWord(section, displacement, (ushort)value);
        }

        public void EmitDoubleWord(ushort section, ushort displacement, uint value)
        {
            this.EmitWord(section, displacement, (ushort)value);
            this.EmitWord(section, (ushort)(displacement + 2), (ushort)(value >> 16));
        }

        /// <summary>
        /// Reads at the displacement in the current data segment (DS).
        /// </summary>
        public byte PullGlobalByte(ushort displacement)
        {
            return this.PullByte(this.SegmentData.Word, displacement);
        }

        public ushort PullGlobalWord(ushort displacement)
        {
            return this.PullWord(this.SegmentData.Word, displacement);
        }

        /// <summary>
        /// Writes at the displacement in the current data segment (DS).
        /// </summary>
        public void EmitGlobalByte(ushort displacement, byte amount)
        {
            this.EmitByte(this.SegmentData.Word, displacement, amount);
        }

        public void EmitGlobalWord(ushort displacement, ushort value)
        {
            this.EmitWord(this.SegmentData.Word, displacement, value);
        }

        /// <summary>
        /// The bytes up to the first zero, one character each, read byte by byte so a text may
        /// run from an overlay on into plain memory. Stops after 64 KiB without a zero.
        /// </summary>
        public string PullText(uint linearAddress)
        {
            this.SafePoint();
            var characters = new System.Text.StringBuilder();
            for(uint place = 0; place < 0x10000; place++)
            {
                byte letter = this.storage.PullByte(linearAddress + place);
                if(letter == 0)
                    break;
                characters.Append((char)letter);
            }
            this.Inspect(linearAddress, (uint)characters.Length + 1, CentralProcessorMemoryFlags.ReadWarning);
            return characters.ToString();
        }

        /// <summary>
        /// Writes the low byte of each of the first length characters, with no terminator.
        /// </summary>
        public void EmitText(uint linearAddress, string text, int length)
        {
            this.SafePoint();
            length = Math.Min(length, text.Length);
            this.Inspect(linearAddress, (uint)length, CentralProcessorMemoryFlags.WriteWarning);
            for(int place = 0; place < length; place++)
                this.storage.EmitByte(linearAddress + (uint)place, (byte)text[place]);
        }

        /// <summary>
        /// PUSH: SP goes down by 2, then the word is written at SS:SP.
        /// </summary>
        public void StackWord(ushort value)
        {
            this.RegisterStack.Word -= 2;
            this.EmitWord(this.SegmentStack.Word, this.RegisterStack.Word, value);
        }

        /// <summary>
        /// POP: the word at SS:SP is read, then SP goes up by 2.
        /// </summary>
        public ushort UnstackWord()
        {
            ushort value = this.PullWord(this.SegmentStack.Word, this.RegisterStack.Word);
            this.RegisterStack.Word += 2;
            return value;
        }

        /// <summary>
        /// INC: wraps at 16 bits, 0xFFFF gives 0.
        /// </summary>
        public ushort IncrementWord(ushort value)
        {
            return (ushort)(value + 1);
        }

        /// <summary>
        /// DEC: wraps at 16 bits, 0 gives 0xFFFF.
        /// </summary>
        public ushort DecrementWord(ushort value)
        {
            return (ushort)(value - 1);
        }

        /// <summary>
        /// OR of two bytes; the game ORs a byte with itself to test it.
        /// </summary>
        public byte BitOrByte(byte first, byte second)
        {
            return (byte)(first | second);
        }

        /// <summary>
        /// SHL by CL: the count is taken modulo 32, and bits shifted past bit 7 are lost, so a
        /// count of 8 or more gives 0.
        /// </summary>
        public byte ShiftLeftByte(byte value, byte count)
        {
            return (byte)(value << (count & 0x1F));
        }

        /// <summary>
        /// IMUL: the signed product of the accumulator and the multiplier, the low word in the
        /// accumulator and the high word in the extension.
        /// </summary>
        public void MultiplySignedWord(CentralProcessorRegister accumulator, CentralProcessorRegister extension, ushort multiplier)
        {
            int product = (short)accumulator.Word * (short)multiplier;
            accumulator.Word = (ushort)product;
            extension.Word = (ushort)(product >> 16);
        }

        /// <summary>
        /// IDIV: divides extension:accumulator by the signed divisor, the quotient (toward zero)
        /// into the accumulator and the remainder, with the dividend's sign, into the extension.
        /// A zero divisor or a quotient beyond a signed word is a divide fault: it is written to
        /// the journal and both registers keep their values, so the game goes on.
        /// </summary>
        public void DivideSignedWord(CentralProcessorRegister accumulator, CentralProcessorRegister extension, ushort divisor)
        {
            long dividend = (int)(((uint)extension.Word << 16) | accumulator.Word);
            long quotient = divisor == 0 ? long.MaxValue : dividend / (short)divisor;
            if(quotient < short.MinValue || quotient > short.MaxValue)
            {
                this.Journal.EmitLine($"Divide fault: 0x{extension.Word:x4}{accumulator.Word:x4} / 0x{divisor:x4}");
                return;
            }
            accumulator.Word = (ushort)quotient;
            extension.Word = (ushort)(dividend % (short)divisor);
        }

        /// <summary>
        /// CWD: the extension becomes 0xFFFF when the accumulator is negative, otherwise 0.
        /// </summary>
        public void SignExtendWord(CentralProcessorRegister accumulator, CentralProcessorRegister extension)
        {
            extension.Word = (accumulator.Word & 0x8000) != 0 ? (ushort)0xFFFF : (ushort)0;
        }

        /// <summary>
        /// CLI: no interrupt is delivered until EnableInterrupts; due ones wait.
        /// </summary>
        public void DisableInterrupts()
        {
            this.interruptsEnabled = false;
        }

        /// <summary>
        /// STI: delivers what has come due meanwhile, unless an interrupt is being handled.
        /// </summary>
        public void EnableInterrupts()
        {
            this.interruptsEnabled = true;
            this.Deliver();
        }

        /// <summary>
        /// For timed waits: delivers what is due, then gives up the processor for about a
        /// millisecond, less when the application quits meanwhile.
        /// </summary>
        public void Idle()
        {
            this.LeaveWhenQuitting();
            this.Deliver();
            this.quitSignal.Wait(1);
            this.LeaveWhenQuitting();
        }

        /// <summary>
        /// For polling loops: delivers a pointer change and due clock interrupts, and never
        /// blocks.
        /// </summary>
        public void PumpMessages()
        {
            this.LeaveWhenQuitting();
            this.Deliver();
            Thread.Yield();
        }

        /// <summary>
        /// Ends the program: it returns, no interrupt is delivered any more, and the game thread
        /// unwinds with ApplicationExitException at its next safe point.
        /// </summary>
        public void Quit(int exitCode)
        {
            this.Journal.EmitLine($"Quit({exitCode})");
            this.quitting = true;
            this.quitSignal.Set();
        }

        /// <summary>
        /// Called on the UI thread when the window closes: asks the game thread to unwind at its
        /// next safe point and writes out the journals. Returns at once and does not wait for
        /// the game thread.
        /// </summary>
        public void WhenApplicationQuits()
        {
            this.quitting = true;
            this.quitSignal.Set();
            this.Journal?.Flush();
            this.host.InterruptJournal?.Flush();
        }

        private void SafePoint()
        {
            this.LeaveWhenQuitting();
            if(--this.pollCountdown > 0)
                return;
            this.pollCountdown = PollInterval;
            if(!this.WatchIsCurrent())
                this.Watch();
            this.Deliver();
        }

        private void LeaveWhenQuitting()
        {
            if(this.quitting && Environment.CurrentManagedThreadId == this.gameThread)
                throw new ApplicationExitException();
        }

        /// <summary>
        /// Delivers the clock interrupts that have come due, then a pointer event when the
        /// pointer moved or its buttons changed, on the game thread only, while the clock is
        /// allowed, interrupts are enabled and none is being handled.
        /// </summary>
        private void Deliver()
        {
            if(!this.allowClock || !this.interruptsEnabled || this.delivering || this.quitting ||
               Environment.CurrentManagedThreadId != this.gameThread)
                return;

            long now = Stopwatch.GetTimestamp();
            int due = 0;
            while(now >= this.nextClockTick && due < CatchUpLimit)
            {
                this.nextClockTick += this.ClockPeriod();
                due++;
            }
            if(now >= this.nextClockTick)
                this.nextClockTick = now + this.ClockPeriod();
            for(int tick = 0; tick < due; tick++)
                this.Interrupt(this.host.OnClockInterrupt);

            Point site = this.host.PointerSite;
            ushort clicks = this.host.PointerClicks;
            if(site != this.lastPointerSite || clicks != this.lastPointerClicks)
            {
                this.DeliverPointerEvent(site, clicks);
            }
        }

        /// <summary>
        /// Calls the host's pointer handler the way the pointer driver calls the game: CX = X,
        /// DX = Y, BX = buttons and AX = the event mask (bit 0 moved, bits 1 and 2 left pressed
        /// and released, bits 3 and 4 right pressed and released). Every register is restored
        /// afterwards, since the handler changes them.
        /// </summary>
        private void DeliverPointerEvent(Point site, ushort clicks)
        {
            int pressed = clicks & ~this.lastPointerClicks;
            int released = this.lastPointerClicks & ~clicks;
            ushort mask = (ushort)((site != this.lastPointerSite ? 1 : 0) |
                                   ((pressed & 1) << 1) | ((released & 1) << 2) |
                                   ((pressed & 2) << 2) | ((released & 2) << 3));
            this.lastPointerSite = site;
            this.lastPointerClicks = clicks;

            CentralProcessorRegister[] registers =
            {
                this.RegisterAccumulator, this.RegisterBase, this.RegisterCount, this.RegisterData,
                this.RegisterFrame, this.RegisterStack, this.Scratch, this.SegmentData, this.SegmentExtra,
                this.SegmentStack
            };
            ushort[] saved = Array.ConvertAll(registers, register => register.Word);
            this.RegisterCount.Word = (ushort)site.X;
            this.RegisterData.Word = (ushort)site.Y;
            this.RegisterBase.Word = clicks;
            this.RegisterAccumulator.Word = mask;
            try
            {
                this.Interrupt(this.host.OnPointerEvent);
            }
            finally
            {
                for(int index = 0; index < registers.Length; index++)
                    registers[index].Word = saved[index];
            }
        }

        /// <summary>
        /// Runs a handler as an interrupt: with interrupts disabled, never re-entered, and with
        /// the host's InterruptJournal in place of the journal.
        /// </summary>
        private void Interrupt(Action handler)
        {
            CallJournal interrupted = this.Journal;
            this.delivering = true;
            this.interruptsEnabled = false;
            this.Journal = this.host.InterruptJournal ?? interrupted;
            try
            {
                handler();
            }
            finally
            {
                this.Journal = interrupted;
                this.interruptsEnabled = true;
                this.delivering = false;
            }
        }

        /// <summary>
        /// Stopwatch ticks between two clock interrupts: the timer input divided by the rate
        /// word, where 0 counts as 65536.
        /// </summary>
        private long ClockPeriod()
        {
            uint rateAddress = AsLinearAddress(this.clockSection, TimerRateDisplacement);
            long rate = this.storage.PullByte(rateAddress) | (this.storage.PullByte(rateAddress + 1) << 8);
            if(rate == 0)
                rate = 0x10000;
            return Math.Max(1, Stopwatch.Frequency * rate / TimerInput);
        }

        /// <summary>
        /// Writes an access to a zone that asks for a warning, or allows no access, to the
        /// journal, once per zone and direction; the access itself goes ahead.
        /// </summary>
        private void Inspect(uint linearAddress, uint extent, CentralProcessorMemoryFlags warning)
        {
            if(this.watchedZones.Length != this.storage.StorageZones.Count)
                this.Watch();
            byte markers = (byte)(warning | CentralProcessorMemoryFlags.AccessNotAllowed);
            for(uint place = 0; place < extent; place++)
            {
                if((this.watchedAddresses[(linearAddress + place) & 0xFFFFF] & markers) != 0)
                {
                    this.Report(linearAddress, extent, warning);
                    return;
                }
            }
        }

        private void Report(uint linearAddress, uint extent, CentralProcessorMemoryFlags warning)
        {
            foreach(CentralProcessorMemoryRegion zone in this.storage.StorageZones)
            {
                if((zone.PermissionMarkers & (warning | CentralProcessorMemoryFlags.AccessNotAllowed)) != 0 &&
                   zone.VerifyOverlap(linearAddress, extent) && this.reportedZones.Add((zone, warning)))
                {
                    string access = warning == CentralProcessorMemoryFlags.ReadWarning ? "Read" : "Write";
                    this.Journal.EmitLine($"{access} of zone {zone} at 0x{linearAddress:x5} ({zone.PermissionMarkers})");
                }
            }
        }

        /// <summary>
        /// Marks every address of a zone with warning or no-access flags, and notes the zones as
        /// they are now, so a change to them is seen (a zone added at the next access, any other
        /// change at the next poll).
        /// </summary>
        private void Watch()
        {
            List<CentralProcessorMemoryRegion> zones = this.storage.StorageZones;
            Array.Clear(this.watchedAddresses);
            this.watchedZones = new (CentralProcessorMemoryRegion, uint, uint, CentralProcessorMemoryFlags)[zones.Count];
            for(int index = 0; index < zones.Count; index++)
            {
                CentralProcessorMemoryRegion zone = zones[index];
                this.watchedZones[index] = (zone, zone.Origin, zone.Extent, zone.PermissionMarkers);
                byte markers = (byte)(zone.PermissionMarkers & (CentralProcessorMemoryFlags.ReadWarning |
                    CentralProcessorMemoryFlags.WriteWarning | CentralProcessorMemoryFlags.AccessNotAllowed));
                for(uint place = 0; markers != 0 && place < zone.Extent; place++)
                    this.watchedAddresses[(zone.Origin + place) & 0xFFFFF] |= markers;
            }
        }

        private bool WatchIsCurrent()
        {
            List<CentralProcessorMemoryRegion> zones = this.storage.StorageZones;
            if(this.watchedZones.Length != zones.Count)
                return false;
            for(int index = 0; index < zones.Count; index++)
            {
                CentralProcessorMemoryRegion zone = zones[index];
                if(this.watchedZones[index] != (zone, zone.Origin, zone.Extent, zone.PermissionMarkers))
                    return false;
            }
            return true;
        }
    }
}
