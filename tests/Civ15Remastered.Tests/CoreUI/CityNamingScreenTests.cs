using Civ15Remastered.Tests.Composition;

namespace Civ15Remastered.Tests.CoreUI
{
    [Collection("Game folder")]
    public class CityNamingScreenTests
    {
        private const int Backspace = 0x08, Left = 0x4B00, Right = 0x4D00, Insert = 0x5200, Delete = 0x5300;

        [Fact]
        public void TheNameFieldEditsWithTheExtendedKeysAndAsksAgainForAnEmptiedTownName()
        {
            using var session = GameSession.StartEarthGame("W");
            var world = session.Engine.World;
            // 'b' founds a town with the settlers; its name field opens prefilled.
            session.Press('b', () => session.Words.StartsWith("Warsaw"));
            // Emptied from its end and taken: the name is asked for again.
            session.Type([.. Enumerable.Repeat(Right, 6), .. Enumerable.Repeat(Backspace, 6)]);
            session.Type(GameSession.Enter);
            Assert.StartsWith("Warsaw", session.Words);
            // "Alphas", Delete on the s, Insert and X before "pha", Delete on the p (the h stays),
            // then Backspace on the l.
            session.Type([.. "Alphas".Select(letter => (int)letter), Left, Delete, Left, Left, Left, Insert, 'X', Delete, Left, Backspace]);
            session.Press(GameSession.Enter, () => world.Towns.Any(town => town.ConditionMarker != 255 && town.ParticipantIndex == world.PersonParticipantIndex));
            var town = world.Towns.First(town => town.ConditionMarker != 255 && town.ParticipantIndex == world.PersonParticipantIndex);
            Assert.Equal("AXha", world.TownLabels[town.LabelIndex].TrimEnd('\0'));
        }
    }
}
