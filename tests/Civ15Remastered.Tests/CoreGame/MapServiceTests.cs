using Civ_1_5_Remastered.Core.Composition;
using Civ15Remastered.Tests.Composition;

namespace Civ15Remastered.Tests.CoreGame
{
    [Collection("Game folder")]
    public class MapServiceTests
    {
        [Fact]
        public void ASeenTileOfAPolarRowReadsItsOuterNeighbourFromTheNextColumnOfTheSightBlock()
        {
            // The map as an EARTH game left it; its thread has ended, so the map is drawn here.
            GameEngine engine;
            using (var session = GameSession.StartEarthGame())
                engine = session.Engine;
            var world = engine.World;
            var view = engine.Globals.MapView;
            byte[] Drawn(int row)
            {
                engine.MapOperations.DrawMapTile(20, row);
                return engine.VideoCard.Displays.Values.SelectMany(display => display.PictureStorage).ToArray();
            }

            // Tile (20, 0) reads its northern neighbour at byte 20 * 50 - 1, the last row of
            // column 19; tile (20, 49) its southern one at byte 20 * 50 + 50, row 0 of column 21.
            foreach (var (row, top, outerColumn, outerRow) in new[] { (0, 0, 19, 49), (49, 44, 21, 0) })
            {
                (view.Horizontal, view.Vertical, view.Revealed) = (18, (ushort)top, 0);
                for (int column = 19; column <= 21; column++)
                    for (int each = 0; each < 50; each++)
                        world.ChartSight[column, each] = (sbyte)(1 << world.PersonParticipantIndex);
                byte[] seen = Drawn(row);
                world.ChartSight[outerColumn, outerRow] = 0;
                Assert.NotEqual(seen, Drawn(row));
            }
        }

        [Fact]
        public void AGotoWhoseStepsGoNorthWestEndsOnItsGoal()
        {
            using var session = GameSession.StartEarthGame("W");
            var engine = session.Engine;
            var world = engine.World;
            // The human's settlers, troop 0: column and row at bytes 1 and 2 of its record.
            var troop = (ushort)(33236 + world.PersonParticipantIndex * 1536);
            (int, int) Place() => (engine.Processor.PullByte(GameSession.DataSegment, (ushort)(troop + 1)), engine.Processor.PullByte(GameSession.DataSegment, (ushort)(troop + 2)));
            Assert.Equal((35, 14), Place());
            // A goto takes only a seen tile; the settlers see one tile around.
            world.ChartSight[33, 12] |= (sbyte)(1 << world.PersonParticipantIndex);
            session.Answer(GameSession.Enter);
            session.WaitUntil(() => session.CallsSince("DisplayHelpPopup(").Contains("ChoreographUnitMove("));
            // g, Home twice (the marked tile goes north-west), Enter: one step a round, the first
            // by the route, the last next to the goal.
            session.Type('g', 0x4700, 0x4700, GameSession.Enter);
            session.Press(GameSession.Space, () => Place() == (33, 12) || world.RoundTally > 3, 120);
            Assert.Equal((33, 12), Place());
            Assert.Null(session.Failure);
        }
    }
}
