/*
 * Checks that a game saved in play loads back exactly as it was from the title menu, and that a
 * save into a blocked slot is reported as not saved. Both tests drive a GameSession with keys
 * through the save dialogs. The first test quits, so the game's thread ends, then starts a second
 * session over the same folder, not fresh, that loads the first slot. Snapshot flattens the world,
 * the raw unit table and the map screen into text lines, so the two states compare as one string.
 */
using System.Collections;
using System.Text;
using Civ_1_5_Remastered.Core.Composition;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;
using Civ15Remastered.Tests.Composition;

namespace Civ15Remastered.Tests.CoreEngine
{
    [Collection("Game folder")]
    public class SaveGameStoreTests
    {
        /// <summary>
        /// What a save holds, as lines: every value of the world (the units' mirror aside, which
        /// only a load fills; town names as their 13 saved characters), the units in memory and
        /// the map.
        /// </summary>
        private static string Snapshot(GameEngine engine)
        {
            var lines = new StringBuilder();
            // Walks a value recursively: the string case sits before the IEnumerable case, as a
            // string is enumerable and would otherwise be noted char by char, e.g.
            // "World.Towns[0].Place=…".
            void Note(string path, object value)
            {
                switch (value)
                {
                    case string text:
                        lines.AppendLine($"{path}={text[..Math.Min(13, text.Length)]}");
                        break;
                    case null or ValueType:
                        lines.AppendLine($"{path}={value}");
                        break;
                    // The sight grid is read cell by cell through its indexer over 80 columns and
                    // 50 rows, as the default branch skips indexed properties.
                    case ChartSightGrid sight:
                        for (int column = 0; column < 80; column++)
                            for (int row = 0; row < 50; row++)
                                Note($"{path}[{column},{row}]", sight[column, row]);
                        break;
                    case IEnumerable items:
                        int index = 0;
                        foreach (object item in items)
                            Note($"{path}[{index++}]", item);
                        break;
                    default:
                        // Troops is left out: it is the units' mirror, which only a load fills, so
                        // a saved game and a loaded one would differ there.
                        foreach (var property in value.GetType().GetProperties().Where(property => property.GetIndexParameters().Length == 0 && property.Name != nameof(Player.Troops)))
                            Note($"{path}.{property.Name}", property.GetValue(value));
                        break;
                }
            }
            Note("World", engine.World);
            // Eight blocks of 1536 bytes from offset 33236, one per participant, as the goto test
            // addresses a participant's troop records.
            Note("Units", Enumerable.Range(0, 8 * 1536).Select(offset => engine.Processor.PullByte(GameSession.DataSegment, (ushort)(33236 + offset))));
            // Display 2 is the map's screen, whose second plane holds the continents.
            Note("Map", Convert.ToBase64String(engine.VideoCard.Displays[2].PictureStorage));
            return lines.ToString();
        }

        [Fact]
        public void AGameSavedInPlayLoadsBackFromTheTitleMenuAsItWas()
        {
            string saved;
            using (var session = GameSession.StartEarthGame())
            {
                var world = session.Engine.World;
                // Shift+S saves from round 1 on: drive, slot (the first), then the note.
                session.Press(GameSession.Space, () => world.RoundTally >= 1);
                session.Press('S', () => session.Words.Contains("drive"));
                session.Press(GameSession.Enter, () => session.Words.Contains("Select Save File"));
                session.Answer(GameSession.Enter);
                session.WaitUntil(() => session.Words.Contains("Game has been saved"));
                // Taken while the saved message is up, before any further play changes the state.
                saved = Snapshot(session.Engine);
                session.Answer(GameSession.Enter);
                // Quit in the Game menu, answered yes, ends the rounds and the program.
                session.Press(0x2200, () => session.Words.Contains("Quit"));
                session.Choose("Q");
                session.Choose("Y", () => !session.Alive);
                Assert.Null(session.Failure);
            }

            // Not fresh, so the save written above stays; 'l' in the intro takes the load path
            // instead of a new game.
            using (var session = new GameSession(false, '1', '1', '1', 'l'))
            {
                session.WaitUntil(() => session.Words.Contains("drive"));
                session.Press(GameSession.Enter, () => session.Words.Contains("Load Game"));
                Assert.Contains("/3980 BC", session.Words);
                // The first saved game is the line taken by default; the game goes on at its first prompt.
                session.Answer(GameSession.Enter);
                // Waits for the load to finish and the game to reach its prompt before the second
                // snapshot, so it is not taken halfway through loading.
                session.WaitUntil(() => session.Engine.Globals.Files.MidTurnSave == 1 && session.Words.Contains("Stand-in text"));
                Assert.Equal(saved, Snapshot(session.Engine));
            }
        }

        [Fact]
        public void ASaveThatCannotBeWrittenIsReportedNotSaved()
        {
            using var session = GameSession.StartEarthGame();
            // A folder where the first slot's .SVE goes: the file can't be created.
            Directory.CreateDirectory(Path.Combine(session.Engine.Processor.StandardFolder, "CIVIL0.SVE"));
            session.Press(GameSession.Space, () => session.Engine.World.RoundTally >= 1);
            session.Press('S', () => session.Words.Contains("drive"));
            session.Press(GameSession.Enter, () => session.Words.Contains("Select Save File"));
            session.Answer(GameSession.Enter);
            session.Answer(GameSession.Enter);
            // "saved" matches both outcomes, so the wait ends either way and the asserts tell them
            // apart.
            session.WaitUntil(() => session.Words.Contains("saved"));
            Assert.Contains("Game NOT saved", session.Words);
            Assert.Contains("Write access denied", session.Words);
        }
    }
}
