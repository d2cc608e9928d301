using System.Diagnostics;
using System.Drawing;
using Civ_1_5_Remastered.Core.Composition;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Machine.Processing;
using Civ_1_5_Remastered.Stubs.GameFolderStandIn;
using Civ15Remastered.Tests.Composition;

namespace Civ15Remastered.Tests.CoreGame
{
    [Collection("Game folder")]
    public class CitiesTests
    {
        [Fact]
        public void ATownGrowsAndBuildsRoundByRoundAsTheRulesSay()
        {
            // The game's dice are seeded from the clock, so a rival may walk into the undefended
            // town now and then; such a game is played again.
            var (states, cost) = PlayRounds();
            for (int attempt = 1; states == null; attempt++)
            {
                Assert.True(attempt < 3, "A rival took the town in every game.");
                (states, cost) = PlayRounds();
            }

            // What a round makes at each size, read off the rounds in which nothing was finished.
            var steps = states.Zip(states.Skip(1));
            var made = steps.Where(step => step.First.Size == step.Second.Size && step.First.Units == step.Second.Units)
                .GroupBy(step => step.Second.Size)
                .ToDictionary(group => group.Key, group => group.Select(step => (step.Second.Food - step.First.Food, step.Second.Shields - step.First.Shields)).Distinct().Single());
            // The human's towns pay 10 food per size step to grow and 10 shields per unit cost
            // point, and keep nothing beyond either.
            foreach (var (before, after) in steps)
            {
                bool grows = before.Food >= (before.Size + 1) * 10;
                var (food, shields) = made[after.Size];
                bool builds = before.Shields + shields >= cost;
                Assert.Equal((before.Size + (grows ? 1 : 0), (grows ? 0 : before.Food) + food, builds ? 0 : before.Shields + shields, before.Units + (builds ? 1 : 0)), after);
            }
        }

        [Fact]
        public void ATradeRouteOnItsHomeContinentPaysHalfOfOneBetweenContinents()
        {
            // An engine on this thread, its machine prepared as Launch prepares it.
            StandInFolder.Write(CentralProcessor.ExpectedStandardFolder());
            var engine = new GameEngine(null);
            engine.PrepareMachine();
            var world = engine.World;
            (world.Towns[0].ParticipantIndex, world.Towns[0].Place, world.Towns[0].RootCommerce) = (2, new Point(16, 37), 20);
            (world.Towns[1].ParticipantIndex, world.Towns[1].Place, world.Towns[1].RootCommerce) = (3, new Point(20, 37), 20);
            // Continents are the second plane of the map's screen: town 1's is 4, tile (16, 16)'s another.
            engine.VideoCard.ReserveScreen(2);
            engine.VideoCard.AssignDot(2, 20, 37 + 50, 4);
            engine.VideoCard.AssignDot(2, 16, 16 + 50, 1);
            int Revenue(byte homeContinent)
            {
                // Participant 2's caravan from town 0 enters town 1.
                engine.VideoCard.AssignDot(2, 16, 37 + 50, homeContinent);
                new UnitMemory(engine.Processor).Assign(2, 0, 11, 0);
                short before = world.Participants[2].Gold;
                engine.Conquest.FoundTradeRoute(2, 0, 1);
                return world.Participants[2].Gold - before;
            }
            int between = Revenue(5);
            Assert.True(between > 1);
            Assert.Equal(between / 2, Revenue(4));
        }

        /// <summary>
        /// The town's states round by round and the shields its first unit costs, or no states
        /// when the town was lost.
        /// </summary>
        private static (List<(int Size, int Food, int Shields, int Units)> States, int Cost) PlayRounds()
        {
            using var session = GameSession.StartEarthGame("W");
            var world = session.Engine.World;
            var human = world.Participants[world.PersonParticipantIndex];
            // 'b' founds a town with the settlers, Enter takes the first Polish name.
            session.Press('b', () => session.Words.StartsWith("Warsaw"));
            session.Press(GameSession.Enter, () => world.Towns.Any(town => town.ConditionMarker != 255 && town.ParticipantIndex == world.PersonParticipantIndex));
            var town = world.Towns.First(town => town.ConditionMarker != 255 && town.ParticipantIndex == world.PersonParticipantIndex);
            int kind = town.PresentMakingIndex;

            // The town's state each time it has settled on a new one, one per round; Space ends a
            // turn only once the state it led to has been noted.
            var states = new List<(int Size, int Food, int Shields, int Units)>();
            var clock = Stopwatch.StartNew();
            (int, int, int, int) last = default;
            for (int steady = 0; states.Count(state => state.Size == 2) < 3 || states[^1].Units < 2; Thread.Sleep(10))
            {
                if (town.ConditionMarker == 255 || town.ParticipantIndex != world.PersonParticipantIndex || town.TrueExtent == 0)
                    return (null, 0);
                Assert.True(clock.Elapsed.TotalSeconds < 60 && session.Alive, $"{session.Failure} {string.Join(" ", states)}");
                var now = (town.TrueExtent, town.GrainTally, town.MaterialsTally, (int)human.LiveTroops[kind]);
                steady = now == last ? steady + 1 : 0;
                last = now;
                if (steady == 5 && (states.Count == 0 || states[^1] != now))
                    states.Add(now);
                lock (session.Engine.VideoCard.VideoLatch)
                    if (states.Count > 0 && states[^1] == now && session.Engine.VideoCard.Tokens.Count == 0)
                        session.Engine.VideoCard.Tokens.Enqueue(GameSession.Space);
            }

            return (states, session.Engine.Tables.UnitKindWord(kind, 24) * 10);
        }
    }
}
