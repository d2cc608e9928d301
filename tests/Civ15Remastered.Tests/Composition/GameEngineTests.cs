namespace Civ15Remastered.Tests.Composition
{
    [Collection("Game folder")]
    public class GameEngineTests
    {
        [Fact]
        public void AnEarthGameStartsFromTheIntroWithTheWizardsChoicesAndPlaysItsFirstRound()
        {
            // Setup screen: VGA, no sound, mouse; then E in the intro chooses the EARTH map, whose
            // story is played to its end.
            using var session = new GameSession('1', '1', '1', 'e');
            session.WaitUntil(() => session.Words.Contains("Difficulty"));
            Assert.Equal(1, session.Engine.Globals.NewWorld.EarthGame);
            // King; 4 civilizations; the tribe list is Poles, Japanese, the leaders of slots 1 to
            // 3, then their alternates: Lagoon is the alternate of slot 3.
            session.Choose("K");
            session.Choose("4");
            Assert.Contains(" Lagoon\n", session.Words);
            session.Choose("L");
            // The leader's name, the welcome.
            while (!session.Words.Contains("Stand-in text") && session.Engine.World.RoundTally == 0)
                session.Answer(GameSession.Enter);
            var world = session.Engine.World;
            Assert.Equal((3, 3, 0b11111, 3, 11), (world.HardnessTier, world.ComputerRivalTally, world.LiveRealms, world.PersonParticipantIndex, world.Participants[3].ChiefVisuals));
            Assert.Equal("Lagoon", session.Text(session.Engine.Tables.CivilizationName(3)));
            // Instant advice is on at the easiest level only.
            Assert.Equal(0, world.SessionPreferenceMarkers & 1);
            // No orders for every unit, then end of turn.
            session.Press(GameSession.Space, () => world.RoundTally >= 1, 120);
            Assert.Null(session.Failure);
        }

        [Fact]
        public void AWeakerNationsEnvoyPaysTheTributeItOffersOutOfItsOwnTreasury()
        {
            using var session = GameSession.StartEarthGame("W");
            var world = session.Engine.World;
            // The Poles are participant 1. Participant 2 sends its envoys in round 8 (4 × its
            // index, of 32) right after the human's turn, before participant 3 plays again.
            var (human, civ, other) = (world.Participants[1], world.Participants[2], world.Participants[3]);
            world.RoundTally = 8;
            // Participant 2 is set against 3 (bit 32), the human is at peace with 3, 2's army is
            // less than half of 3's, and no audience is under way (as FinishAudience leaves it).
            civ.Relations[3] |= 32;
            human.Relations[3] |= 3;
            (civ.MartialMight, other.MartialMight, civ.Gold) = (0, 100, 730);
            (session.Engine.Globals.King.Answer, session.Engine.Globals.King.EmissaryAudience) = (0, 0);
            // Received (the first line), the envoy offers 350 gold (730 / 100 × 50) for an alliance.
            session.Press(GameSession.Space, () => session.Words.Contains("Will you receive him?"), 120);
            session.Answer(GameSession.Enter);
            session.Press(GameSession.Enter, () => session.Words.Contains(" Yes"));
            var (humanGold, envoyGold) = (human.Gold, civ.Gold);
            session.Choose("Y", () => human.Gold == humanGold + 350);
            Assert.Equal(envoyGold - 350, civ.Gold);
            Assert.Null(session.Failure);
        }

        [Fact]
        public void ACancelledLoadAndTheHallOfFameLeadBackToTheTitleMenu()
        {
            // L in the intro chooses loading a game; Escape at the drive question cancels it.
            using var session = new GameSession('1', '1', '1', 'l');
            session.WaitUntil(() => session.Words.Contains("drive"));
            session.Press(GameSession.Escape, () => session.Words.Contains("Load a Saved Game"));

            session.Choose("V");
            session.Press(GameSession.Enter, () => session.Words.Contains("Load a Saved Game"));
            Assert.Equal(0, session.Engine.World.RoundTally);
            Assert.Null(session.Failure);
        }
    }
}
