using System;
using System.IO;
using System.Text;

namespace Civ_1_5_Remastered.Foundation.Support
{
    /// <summary>
    /// A journal file beside the program (Log.txt, InterruptLog.txt, VGADriverLog.txt,
    /// IntroLog.txt). Every Scope notes its call text one level deeper than the scope that is
    /// still open; EmitLine notes a line as it is. The game notes every call it makes, so the
    /// journal keeps only the latest lines in memory and writes them to its file when flushed,
    /// which it does when the process ends.
    /// </summary>
    public class CallJournal
    {
        /// <summary>
        /// How many of the latest lines the journal keeps.
        /// </summary>
        private const int LineCapacity = 1 << 16;

        private readonly string documentName;
        private readonly object latch = new object();
        private readonly string[] lines = new string[LineCapacity];
        private readonly int[] lineDepths = new int[LineCapacity];
        private long lineCount;
        private int depth;

        public CallJournal(string documentName)
        {
            this.documentName = documentName;
            AppDomain.CurrentDomain.ProcessExit += (sender, arguments) => Flush();
        }

        /// <summary>
        /// What the journal asks for the machine state when a line is emitted directly.
        /// </summary>
        public IJournalProbe Probe { get; set; }

        /// <summary>
        /// Notes the call text and opens a level; disposing the scope closes it again.
        /// </summary>
        public JournalScope Scope(string call)
        {
            lock(this.latch)
            {
                Note(call);
                this.depth++;
            }
            return new JournalScope(this);
        }

        /// <summary>
        /// Notes one line at the current level, with the probe's state when there is a probe.
        /// </summary>
        public void EmitLine(string line)
        {
            string state = null;
            try
            {
                state = this.Probe?.DescribeState();
            }
            catch(Exception)
            {
                state = null;
            }
            lock(this.latch)
            {
                Note(state == null ? line : line + "    [" + state + "]");
            }
        }

        internal void CloseScope()
        {
            lock(this.latch)
            {
                if(this.depth > 0)
                    this.depth--;
            }
        }

        /// <summary>
        /// Writes the lines kept, oldest first, over the journal file; never throws.
        /// </summary>
        public void Flush()
        {
            lock(this.latch)
            {
                try
                {
                    using var writer = new StreamWriter(Path.Combine(AppContext.BaseDirectory, this.documentName), false, new UTF8Encoding(false));
                    for(long index = Math.Max(0, this.lineCount - LineCapacity); index < this.lineCount; index++)
                    {
                        int slot = (int)(index % LineCapacity);
                        writer.Write(new string(' ', Math.Min(this.lineDepths[slot], 64) * 2));
                        writer.WriteLine(this.lines[slot]);
                    }
                }
                catch(Exception)
                {
                    // A journal that can't be written is not a reason to stop the game.
                }
            }
        }

        private void Note(string line)
        {
            int slot = (int)(this.lineCount % LineCapacity);
            this.lines[slot] = line;
            this.lineDepths[slot] = this.depth;
            this.lineCount++;
        }
    }
}
