using System.Diagnostics;
using Civ_1_5_Remastered.Core.Composition;
using Civ_1_5_Remastered.Machine.Hosting;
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

        /// <summary>
        /// The game's data segment (GameEngine.PrepareMachine). Reads from the test's thread name
        /// it, as the clock's hue cycling moves DS for a moment on the game's thread.
        /// </summary>
        public const ushort DataSegment = 0x3B01;

        private readonly Thread thread;

        public GameSession(params int[] keys) : this(true, keys)
        {
        }

        /// <summary>
        /// Unless fresh, the folder keeps what an earlier session saved in it.
        /// </summary>
        public GameSession(bool fresh, params int[] keys)
        {
            // A fresh stand-in: no saved games or hall of fame from an earlier game.
            string folder = CentralProcessor.ExpectedStandardFolder();
            if (fresh)
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                StandInFolder.Write(folder);
            }
            this.thread = new Thread(() =>
            {
                try
                {
                    this.Engine = new GameEngine(null);
                    foreach (int key in keys)
                        this.Engine.VideoCard.Tokens.Enqueue(key);
                    this.Engine.Launch();
                }
                catch (ApplicationExitException)
                {
                    // The game ended as the window's thread ends it.
                }
                catch (Exception exception)
                {
                    this.Failure = exception;
                }
            }) { IsBackground = true };
            this.thread.Start();
            WaitUntil(() => this.Engine != null);
        }

        /// <summary>
        /// An EARTH game (setup screen: VGA, no sound, mouse; E in the intro): a key ends the story
        /// once the map is built, the wizard's menus take these hot keys in turn (difficulty,
        /// competition, tribe; Enter alone for the rest), and the game is left at its welcome.
        /// </summary>
        public static GameSession StartEarthGame(params string[] answers)
        {
            var session = new GameSession('1', '1', '1', 'e');
            session.Press(Enter, () => session.Words.Contains("Difficulty"));
            foreach (string answer in answers)
                session.Choose(answer);
            while (!session.Words.Contains("Stand-in text"))
                session.Answer(Enter);
            return session;
        }

        public GameEngine Engine { get; private set; }

        public Exception Failure { get; private set; }

        public bool Alive => this.thread.IsAlive;

        public string Words => this.Engine.Words.ToString();

        /// <summary>
        /// The zero-ended text at this address of the data segment.
        /// </summary>
        public string Text(ushort address) => this.Engine.Processor.PullText(CentralProcessor.AsLinearAddress(DataSegment, address));

        /// <summary>
        /// The calls the game noted in its journal since the latest one that starts so.
        /// </summary>
        public string CallsSince(string call)
        {
            this.Engine.Journal.Flush();
            string[] lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Log.txt"));
            return string.Join("\n", lines.Skip(Array.FindLastIndex(lines, line => line.TrimStart().StartsWith(call))));
        }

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
        /// Queues these keys once the latest menu has had time to be drawn, and waits until the
        /// game has taken them.
        /// </summary>
        public void Type(params int[] keys)
        {
            Thread.Sleep(500);
            lock (this.Engine.VideoCard.VideoLatch)
                foreach (int key in keys)
                    this.Engine.VideoCard.Tokens.Enqueue(key);
            WaitUntil(() => this.Engine.VideoCard.Tokens.Count == 0);
        }

        /// <summary>
        /// Moves a menu's selection to the next option with each hot key in turn, then takes it and
        /// waits until the prompt changes or the condition holds.
        /// </summary>
        public void Choose(string hotKeys, Func<bool> done = null)
        {
            Type(hotKeys.Select(hotKey => (int)hotKey).ToArray());
            if (done == null)
                Answer(Enter);
            else
                Press(Enter, done);
        }

        public void WaitUntil(Func<bool> condition, int seconds = 60) => Press(-1, condition, seconds);

        public void Dispose()
        {
            this.Engine?.Processor.WhenApplicationQuits();
            this.thread.Join(10000);
        }
    }
}
