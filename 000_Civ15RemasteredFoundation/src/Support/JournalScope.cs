using System;

namespace Civ_1_5_Remastered.Foundation.Support
{
    /// <summary>
    /// One open level of a CallJournal. Disposing it closes the level on the journal that opened
    /// it, once, whatever journal the processor holds by then.
    /// </summary>
    public sealed class JournalScope : IDisposable
    {
        private CallJournal journal;

        internal JournalScope(CallJournal journal)
        {
            this.journal = journal;
        }

        public void Dispose()
        {
            this.journal?.CloseScope();
            this.journal = null;
        }
    }
}
