using System.Drawing;
using System.Text;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Imaging.Typefaces;
using Civ_1_5_Remastered.Machine.Processing;
using Civ15Remastered.Tests.Composition;

namespace Civ15Remastered.Tests.CoreUI
{
    [Collection("Game folder")]
    public class MenuBarTests
    {
        private const int AltG = 0x2200, AltO = 0x1800, AltA = 0x1E00, AltC = 0x2E00, AltH = 0x2300, Tab = 0x09, F12 = 0x8600;

        [Fact]
        public void EachMenuHandsItsLineToTheTurnOrOpensItsScreen()
        {
            using var session = GameSession.StartEarthGame("W");
            var world = session.Engine.World;
            var human = world.Participants[world.PersonParticipantIndex];

            // Civilopedia: its first line opens the whole encyclopedia.
            session.Press(AltC, () => session.Words.Contains("Complete"));
            session.Answer(GameSession.Enter);
            Assert.Contains("DisplayCivilopedia(65535)", session.CallsSince("ManageMenuBar("));
            // Tab leaves the Advisors for the World menu, whose demographics MenuBar shows itself.
            session.Press(AltA, () => session.Words.Contains("City Status"));
            session.Press(Tab, () => session.Words.Contains("Demographics"));
            session.Choose("D");
            Assert.Contains($"DisplayCensus({world.PersonParticipantIndex})", session.CallsSince("ManageMenuBar("));
            // Game: Alt+H on a line asks for help on it (its text is the topic); the tax line is
            // the turn's '+': 60% tax leaves 40% for science.
            session.Press(AltG, () => session.Words.Contains("Tax Rate"));
            session.Type(AltH);
            session.WaitUntil(() => session.CallsSince("ManageMenuBar(").Contains("DisplayHelpTopic(0xba06)"));
            session.Press(AltG, () => session.Words.Contains("Tax Rate"));
            session.Answer(GameSession.Enter);
            Assert.StartsWith("Select new Tax rate", session.Words);
            session.Choose("6");
            Assert.Equal((6, 4), (human.LevyRatio, human.ResearchLevyRatio));
            // Options flips the preference of the line taken and asks again until Escape: here
            // the stop at the end of the turn.
            short preferences = world.SessionPreferenceMarkers;
            session.Press(AltG, () => session.Words.Contains("Tax Rate"));
            session.Choose("O");
            session.Choose("E", () => world.SessionPreferenceMarkers == (preferences ^ 0x4));
            Assert.StartsWith("Options:", session.Words);
            session.Answer(GameSession.Escape);
            // Orders: Build City is the settlers' 'b' (Enter takes the offered name), Skip Turn
            // the space bar; at the end of the turn (slot 128) the lines are disabled.
            session.Press(AltO, () => session.Words.Contains("Build City"));
            session.Choose("B", () => world.Towns.Any(town => town.ConditionMarker != 255 && town.ParticipantIndex == world.PersonParticipantIndex));
            while (true)
            {
                session.Press(AltO, () => session.Words.Contains("Skip Turn"));
                if (session.CallsSince("ManageMenuBar(").Contains($"ManageMenuBar({world.PersonParticipantIndex}, 128, 1)"))
                    break;
                session.Answer(GameSession.Enter);
            }
            Assert.Equal(0xFFFF, session.Engine.Globals.Menu.DisabledLines);
            session.Type(GameSession.Escape);
            // Revolution asks its question (king.txt's answer lines, 1 the yes); yes starts
            // anarchy.
            session.Press(AltG, () => session.Words.Contains("Revolution"));
            session.Choose("R", () => session.Words.Contains("REVOLUTION"));
            session.Choose("Y", () => human.RegimeKind == 0);
            Assert.Null(session.Failure);
        }

        [Fact]
        public void TheWarAdvisorNamesARivalAndItsLeader()
        {
            using var session = GameSession.StartEarthGame("W");
            var world = session.Engine.World;
            var tables = session.Engine.Tables;
            short rival = (short)Enumerable.Range(1, 7).First(index => index != world.PersonParticipantIndex && (world.LiveRealms & (1 << index)) != 0);
            // Contact, as a meeting sets it (17 keeps it past round 0's treaty check), puts the
            // rival on the report's first row.
            world.Participants[world.PersonParticipantIndex].Relations[rival] |= 17;
            var faces = CivilizationFonts.Read(File.ReadAllBytes(Path.Combine(CentralProcessor.ExpectedStandardFolder(), "FONTS.CV")));
            // The dots in the rival's hue at (8, 30) on the screen are those of these words there.
            bool Shows(string words)
            {
                byte hue = (byte)tables.PlayerColour(rival);
                var expected = new VideoGraphicsBitmap();
                expected.RenderText(words, faces[1], new Rectangle(8, 30, 312, 8), hue, 0, PixelWriteMode.Normal);
                var screen = session.Engine.VideoCard.Displays[0];
                Point origin = session.Engine.VideoCard.ClassicOrigin;
                return Enumerable.Range(8, session.Engine.VideoCard.ObtainRenderTextSize(1, words).Width).All(x => Enumerable.Range(30, 8).All(y =>
                    (screen.ObtainDot(origin.X + x, origin.Y + y) == hue) == (expected.ObtainDot(x, y) == hue)));
            }

            string plural = session.Text(tables.CivilizationPlural(rival));
            session.Press(F12, () => Shows("1. " + plural));
            session.Type('1');
            session.WaitUntil(() => Shows(plural + ", ruled by " + session.Text(tables.LeaderName(rival))));
            Assert.Null(session.Failure);
        }

        [Fact]
        public void RetireEndsTheGameWithItsResultsAndAHallOfFameRecord()
        {
            using var session = GameSession.StartEarthGame("W");
            var world = session.Engine.World;
            // Retire asks as Quit does; confirmed, the round stops for the results and the Hall
            // of Fame, and the program ends.
            session.Press(AltG, () => session.Words.Contains("Retire"));
            session.Choose("rr");
            Assert.Contains("want to Quit", session.Words);
            session.Choose("Y", () => !session.Alive);
            Assert.Null(session.Failure);
            // The fresh folder had no FAME.DTA: the game is the first of six 46-byte records, its
            // leader's name at 14, and the other five stay vacant (score -1).
            byte[] fame = File.ReadAllBytes(Path.Combine(CentralProcessor.ExpectedStandardFolder(), "FAME.DTA"));
            string leader = session.Text(session.Engine.Tables.LeaderName(world.PersonParticipantIndex));
            Assert.Equal(leader, Encoding.ASCII.GetString(fame, 14, leader.Length));
            Assert.Equal([-1, -1, -1, -1, -1], Enumerable.Range(1, 5).Select(place => BitConverter.ToInt16(fame, 46 * place)));
        }
    }
}
