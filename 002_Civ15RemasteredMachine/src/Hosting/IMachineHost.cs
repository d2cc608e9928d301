/*
 * Declares what a host exposes to the machine: pointer position and click count, a queue of
 * integer input tokens, an input latch object, an interrupt call journal, and callbacks for
 * pointer and clock events.
 */
using System.Collections.Generic;
using System.Drawing;
using Civ_1_5_Remastered.Foundation.Support;

namespace Civ_1_5_Remastered.Machine.Hosting
{
    public interface IMachineHost
    {
        Point PointerSite { get; }

        ushort PointerClicks { get; }

        Queue<int> InputTokens { get; }

        object InputLatch { get; }

        CallJournal InterruptJournal { get; }

        void OnPointerEvent();

        void OnClockInterrupt();

        bool ReleasePicture(ushort section);
    }
}
