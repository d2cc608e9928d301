namespace Civ15Remastered.Tests.Composition
{
    [Collection("Game folder")]
    public class GameEngineTests
    {
        [Fact]
        public void AnEarthGameStartsFromTheIntroAndPlaysItsFirstRound()
        {
            // Setup screen: VGA, no sound, mouse; then E in the intro chooses the EARTH map.
            using var session = new GameSession('1', '1', '1', 'e');
            session.WaitUntil(() => session.Words.Contains("Difficulty"));
            Assert.Equal(1, session.Engine.Globals.NewWorld.EarthGame);
            // Difficulty, competition, tribe, the leader's name, the welcome.
            while (!session.Words.Contains("Stand-in text") && session.Engine.World.RoundTally == 0)
                session.Answer(GameSession.Enter);
            // No orders for every unit, then end of turn.
            session.Press(GameSession.Space, () => session.Engine.World.RoundTally >= 1, 120);
            Assert.Null(session.Failure);
        }

        [Fact]
        public void ACancelledLoadAndTheHallOfFameLeadBackToTheTitleMenu()
        {
            // L in the intro chooses loading a game; Escape at the drive question cancels it.
            using var session = new GameSession('1', '1', '1', 'l');
            session.WaitUntil(() => session.Words.Contains("drive"));
            session.Press(GameSession.Escape, () => session.Words.Contains("Load a Saved Game"));

            session.Choose('V');
            session.Press(GameSession.Enter, () => session.Words.Contains("Load a Saved Game"));
            Assert.Equal(0, session.Engine.World.RoundTally);
            Assert.Null(session.Failure);
        }
    }
}
