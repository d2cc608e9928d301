using System;
using System.IO;
using System.Text;

namespace Civ_1_5_Remastered.Foundation.Support
{
    /// <summary>
    /// A journal file beside the program (Log.txt, InterruptLog.txt, VGADriverLog.txt,
    /// IntroLog.txt). Every Scope writes its call text one level deeper than the scope that is
    /// still open; EmitLine writes a line as it is. The file is opened at the first line and
    /// flushed when a line is emitted directly and when the process ends.
    /// </summary>
    public class CallJournal
    {
        private readonly string documentName;
        private readonly object latch = new object();
        private StreamWriter writer;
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
        /// Writes the call text and opens a level; disposing the scope closes it again.
        /// </summary>
        public JournalScope Scope(string call)
        {
            lock(this.latch)
            {
                Write(call);
                this.depth++;
            }
            return new JournalScope(this);
        }

        /// <summary>
        /// Writes one line at the current level, with the probe's state when there is a probe,
        /// and flushes the file.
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
                Write(state == null ? line : line + "    [" + state + "]");
                Flush();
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
        /// Writes what is buffered to the file; never throws.
        /// </summary>
        public void Flush()
        {
            lock(this.latch)
            {
                try
                {
                    this.writer?.Flush();
                }
                catch(Exception)
                {
                    this.writer = null;
                }
            }
        }

        private void Write(string line)
        {
            try
            {
                if(this.writer == null)
                {
                    var stream = new FileStream(Path.Combine(AppContext.BaseDirectory, this.documentName),
                                                FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    this.writer = new StreamWriter(stream, new UTF8Encoding(false), 1 << 16);
                }
                this.writer.Write(new string(' ', Math.Min(this.depth, 64) * 2));
                this.writer.WriteLine(line);
            }
            catch(Exception)
            {
                // A journal that can't be written is not a reason to stop the game.
            }
        }
    }
}
