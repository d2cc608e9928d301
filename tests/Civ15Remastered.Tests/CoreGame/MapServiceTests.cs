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
    }
}
