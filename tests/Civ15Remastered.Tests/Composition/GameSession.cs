using System.Diagnostics;
using Civ_1_5_Remastered.Core.Composition;
using Civ_1_5_Remastered.Machine.Processing;
using Civ_1_5_Remastered.Stubs.GameFolderStandIn;

namespace Civ15Remastered.Tests.Composition
{
    /// <summary>
    /// The tests that use the game folder beside the test assembly run one after another.
    /// </summary>
    [CollectionDefinition("Game folder", DisableParallelization = true)]
    public class GameFolderCollection
    {
    }

    /// <summary>
    /// A game as the window runs it, without the window: GameEngine built and launched on its
    /// own thread over the stand-in folder, keys queued as the window queues them.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        public const int Enter = 0x0D, Escape = 0x1B, Space = 0x20, Down = 0x5000;

        private readonly Thread thread;

        public GameSession(params int[] keys)
        {
            // A fresh stand-in: no saved games or hall of fame from an earlier game.
            string folder = CentralProcessor.ExpectedStandardFolder();
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            StandInFolder.Write(folder);
            this.thread = new Thread(() =>
            {
                try
                {
                    this.Engine = new GameEngine(null);
                    foreach (int key in keys)
                        this.Engine.VideoCard.Tokens.Enqueue(key);
                    this.Engine.Launch();
                }
                catch (Exception exception)
                {
                    this.Failure = exception;
                }
            }) { IsBackground = true };
            this.thread.Start();
            WaitUntil(() => this.Engine != null);
        }

        public GameEngine Engine { get; private set; }

        public Exception Failure { get; private set; }

        public string Words => this.Engine.Words.ToString();

        /// <summary>
        /// Queues the key whenever the game has taken the last one, until the condition holds
        /// (menus drain keys that arrive before they are drawn, so one key may not be enough).
        /// </summary>
        public void Press(int key, Func<bool> done, int seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            // A menu drains the keys that came before it, just after its text is set.
            Thread.Sleep(key >= 0 ? 500 : 0);
            while (!done())
            {
                Assert.True(this.thread.IsAlive, $"The game ended: {this.Failure}");
                Assert.True(clock.Elapsed.TotalSeconds < seconds, $"Waited in vain; the text buffer holds: {this.Engine?.Words}");
                if (key >= 0)
                {
                    lock (this.Engine.VideoCard.VideoLatch)
                    {
                        if (this.Engine.VideoCard.Tokens.Count == 0)
                            this.Engine.VideoCard.Tokens.Enqueue(key);
                    }
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Presses the key until the text buffer no longer holds the prompt it holds now.
        /// </summary>
        public void Answer(int key)
        {
            string prompt = Words;
            Press(key, () => Words != prompt);
        }

        /// <summary>
        /// Moves a menu's selection to the option with this hot key, then takes it.
        /// </summary>
        public void Choose(char hotKey)
        {
            Thread.Sleep(500);
            lock (this.Engine.VideoCard.VideoLatch)
                this.Engine.VideoCard.Tokens.Enqueue(hotKey);
            WaitUntil(() => this.Engine.VideoCard.Tokens.Count == 0);
            Answer(Enter);
        }

        public void WaitUntil(Func<bool> condition, int seconds = 60) => Press(-1, condition, seconds);

        public void Dispose()
        {
            this.Engine?.Processor.WhenApplicationQuits();
            this.thread.Join(10000);
        }
    }
}
