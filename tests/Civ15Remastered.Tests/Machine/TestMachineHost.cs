/*
 * Gives tests a machine host whose pointer position, clicks, queued input tokens and event
 * handlers they set directly; pointer and clock events only invoke the assigned handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Hosting;

namespace Civ15Remastered.Tests.Machine
{
    /// <summary>
    /// A host that queues keys, holds a pointer the test moves, and runs the test's handlers.
    /// </summary>
    internal sealed class TestMachineHost : IMachineHost
    {
        public Point PointerSite { get; set; }

        public ushort PointerClicks { get; set; }

        public Queue<int> InputTokens { get; } = new Queue<int>();

        public object InputLatch { get; } = new object();

        public CallJournal InterruptJournal { get; } = new CallJournal("MachineTestInterruptLog.txt");

        /// <summary>
        /// Defaults to an empty lambda, so clock interrupts raised before a test assigns a handler
        /// do nothing.
        /// </summary>
        public Action ClockHandler { get; set; } = () => { };

        public Action PointerHandler { get; set; } = () => { };

        public void OnPointerEvent() => this.PointerHandler();

        public void OnClockInterrupt() => this.ClockHandler();

        /// <summary>
        /// Always returns false, whatever section is passed.
        /// </summary>
        public bool ReleasePicture(ushort section) => false;
    }
}
