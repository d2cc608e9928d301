// Stand-in: neutral game tables for the stand-in CIV.EXE data block (no names or values of the
// original product).
namespace Civ_1_5_Remastered.Stubs.GameFolderStandIn;

using System.Reflection;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.UI.Opening;

/// <summary>
/// The tables GameTables takes over from DS 642, laid out by its accessors and constants, and
/// the eight participants' names in the NameTexts area. Terrain 2 is every land cell of a random
/// world, 10 the sea and 11 the river; units, buildings and technologies are numbered.
/// </summary>
internal static class StandInTables
{
    private static readonly GameTables Tables = new(null);

    // Names are numbered in Roman figures: an encyclopedia page's second text is its topic with
    // "2" added, which must not be another name's topic.
    public static readonly string[] TerrainNames = [.. Numbered("Land", 10), "Sea", "River", .. Numbered("Extra", 12)];
    public static readonly string[] TechnologyNames = Numbered("Advance", 72);
    public static readonly string[] BuildingNames = ["None", .. Numbered("Building", 24), .. Numbered("Wonder", 21)];
    public static readonly string[] UnitNames = Numbered("Unit", 28);
    public static readonly string[] LeaderNames =
        ["Arlo", "Bryn", "Cato", "Dara", "Eli", "Faye", "Gus", "Hana", "Ivo", "Juno", "Kai", "Lia", "Milo", "Nia", "Otto", "Pia"];
    public static readonly string[] CivilizationNames =
        ["Amber", "Basalt", "Cobalt", "Dune", "Ember", "Fjord", "Garnet", "Heath", "Indigo", "Jasper", "Kelp", "Lagoon", "Marble", "Nectar", "Opal", "Pine"];

    // Fields of the records, as the GameTables class comment gives them.
    private const int TerrainMoves = 12, TerrainDefence = 13, TerrainFood = 14, TerrainShields = 15, TerrainTrade = 16;
    private const int Irrigation = 0, Mining = 4, SettlersColumn = 8, SettlersColumnLater = 10;
    private const int FirstPrerequisite = 20, SecondPrerequisite = 21;
    private const int BuildingCost = 24, BuildingUpkeep = 26, BuildingTechnology = 28;
    private const int UnitObsoleteBy = 12, UnitDomain = 14, UnitMoves = 16, UnitAttack = 20, UnitDefence = 22,
        UnitCost = 24, UnitCapacity = 28, UnitRole = 30, UnitTechnology = 32;
    private const int LeaderPlural = 16, LeaderCivilization = 32;
    // The research weights (two signed bytes per technology) ResearchOffice reads from DS 2826,
    // and the text pointers CityCapture (caravan origin) and RulerAudience (leader name) read per
    // participant from DS 6514 and DS 6562.
    private const ushort TechnologyWeights = 2826, CaravanOriginTexts = 6514, LeaderNameTexts = 6562;
    // A technology nobody learns (PlayerKnowsTechnology answers no from 71 up): never obsolete.
    private const ushort NeverKnown = 127;
    private const byte None = 0xFF;

    public static void Fill(DataBlock block)
    {
        for (var terrain = 0; terrain < 24; terrain++)
        {
            var basic = terrain % 12;
            var address = GameTables.TerrainText(terrain);
            block.Text(address, TerrainNames[terrain]);
            var sea = basic == 10;
            block.Byte((ushort)(address + TerrainMoves), 1);
            block.Byte((ushort)(address + TerrainDefence), (byte)(basic == 11 ? 3 : 2));
            block.Byte((ushort)(address + TerrainFood), (byte)((sea ? 1 : 2) + (terrain < 12 ? 0 : 2)));
            block.Byte((ushort)(address + TerrainShields), (byte)((sea ? 0 : 1) + (terrain < 12 ? 0 : 1)));
            block.Byte((ushort)(address + TerrainTrade), (byte)(sea ? 2 : basic is 2 or 11 ? 1 : 0));
        }
        for (var terrain = 0; terrain < 12; terrain++)
        {
            // Irrigation and mining add one (the ones' complement of 1); nothing on the sea.
            var address = (ushort)(Constant("TerrainImprovementAddress") + 12 * terrain);
            var land = terrain != 10;
            block.Word((ushort)(address + Irrigation), (ushort)(land ? 0xFFFE : 0xFFFF));
            block.Word((ushort)(address + Mining), (ushort)(land ? 0xFFFE : 0xFFFF));
            block.Word((ushort)(address + SettlersColumn), (ushort)(land ? 1 : 0));
            block.Word((ushort)(address + SettlersColumnLater), (ushort)(land ? 1 : 0));
        }
        for (var technology = 0; technology < 72; technology++)
        {
            // Eight roots; each later advance needs the one eight before it and the one after that.
            var address = GameTables.TechnologyText(technology);
            block.Text(address, TechnologyNames[technology]);
            block.Byte((ushort)(address + FirstPrerequisite), technology < 8 ? None : (byte)(technology - 8));
            block.Byte((ushort)(address + SecondPrerequisite), technology < 8 || technology % 8 == 0 ? None : (byte)(technology - 7));
            block.Byte((ushort)(TechnologyWeights + 2 * technology), (byte)(1 + technology % 3));
        }
        for (var record = 0; record < BuildingNames.Length; record++)
        {
            var address = GameTables.BuildingRecordText(record);
            block.Text(address, BuildingNames[record]);
            block.Word((ushort)(address + BuildingCost), (ushort)(record == 0 ? 0 : record <= 24 ? 4 + record : record - 4));
            block.Word((ushort)(address + BuildingUpkeep), 1);
            block.Word((ushort)(address + BuildingTechnology), (ushort)(record <= 1 ? -1 : (3 * record) % 70));
        }
        for (var kind = 0; kind < 28; kind++)
        {
            // 0 founds cities; 1 to 13 and 26, 27 go by land (8 to 13 two moves), 14, 15 and 25
            // fly, 16 to 24 sail; 16, 17, 18 and 24 carry land units, and 23 air units by its
            // own rule, with no capacity.
            var domain = kind is 14 or 15 or 25 ? 1 : kind is >= 16 and <= 24 ? 2 : 0;
            var attack = kind is 0 or >= 26 ? 1 : 1 + kind % 6;
            var defence = kind is 0 or >= 26 ? 1 : 1 + (kind + 3) % 5;
            var address = GameTables.UnitText(kind);
            block.Text(address, UnitNames[kind]);
            block.Word((ushort)(address + UnitObsoleteBy), NeverKnown);
            block.Word((ushort)(address + UnitDomain), (ushort)domain);
            block.Word((ushort)(address + UnitMoves), (ushort)(domain == 1 ? 8 : domain == 2 ? 3 : kind is >= 8 and <= 13 ? 2 : 1));
            block.Word((ushort)(address + UnitAttack), (ushort)attack);
            block.Word((ushort)(address + UnitDefence), (ushort)defence);
            block.Word((ushort)(address + UnitCost), (ushort)(kind == 0 ? 3 : 1 + kind / 2));
            var capacity = kind switch { 16 or 17 or 24 => 2, 18 => 3, _ => 0 };
            block.Word((ushort)(address + UnitCapacity), (ushort)capacity);
            // Roles as the computer players read them: 0 founds towns, 1 attacks, 2 defends, 3
            // fights at sea, 5 carries land units by sea; 4, which no slot asks for, is left to
            // air units and the diplomat and caravan, whose targets are set when they are built.
            block.Word((ushort)(address + UnitRole), (ushort)(kind == 0 ? 0 : capacity > 0 ? 5 : domain == 2 ? 3 :
                domain == 1 || kind >= 26 ? 4 : kind is >= 8 and <= 13 ? 1 : defence > attack ? 2 : 1));
            block.Word((ushort)(address + UnitTechnology), (ushort)(kind <= 2 ? -1 : (5 * kind) % 70));
        }
        for (var leader = 0; leader < 16; leader++)
        {
            block.Text(GameTables.LeaderText(leader, 0), LeaderNames[leader]);
            block.Text(GameTables.LeaderText(leader, LeaderPlural), CivilizationNames[leader] + "s");
            block.Text(GameTables.LeaderText(leader, LeaderCivilization), CivilizationNames[leader]);
        }
        WriteDirections(block);
        var colours = (ValueTuple<byte, byte>[])typeof(NewGameSetup)
            .GetField("OriginalColours", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        for (var participant = 0; participant < 8; participant++)
        {
            block.Word((ushort)(Constant("PlayerColourAddress") + 2 * participant), colours[participant].Item1);
            block.Word((ushort)(Constant("PlayerSecondaryColourAddress") + 2 * participant), colours[participant].Item2);
            block.Text(Tables.LeaderName(participant), LeaderNames[participant]);
            block.Text(Tables.CivilizationPlural(participant), CivilizationNames[participant] + "s");
            block.Text(Tables.CivilizationName(participant), CivilizationNames[participant]);
            block.Word((ushort)(CaravanOriginTexts + 2 * participant), Tables.CivilizationName(participant));
            block.Word((ushort)(LeaderNameTexts + 2 * participant), Tables.LeaderName(participant));
        }
    }

    /// <summary>
    /// Entry 0 the centre, 1 to 8 the neighbours from north clockwise, then the rest of the
    /// 21-cell city area, the rest of the 7 x 7 square without its corners, and those corners.
    /// </summary>
    private static void WriteDirections(DataBlock block)
    {
        (int X, int Y)[] steps = [(0, 0), (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1)];
        var square = from y in Enumerable.Range(-3, 7) from x in Enumerable.Range(-3, 7) select (X: x, Y: y);
        var rings = square.Except(steps)
            .OrderBy(cell => Math.Abs(cell.X) == 3 && Math.Abs(cell.Y) == 3 ? 2
                : Math.Max(Math.Abs(cell.X), Math.Abs(cell.Y)) == 2 && Math.Abs(cell.X) + Math.Abs(cell.Y) < 4 ? 0 : 1)
            .ThenBy(cell => Math.Atan2(cell.X, -cell.Y) < 0 ? Math.Atan2(cell.X, -cell.Y) + 2 * Math.PI : Math.Atan2(cell.X, -cell.Y));
        var index = 0;
        foreach (var (x, y) in steps.Concat(rings))
        {
            block.Word((ushort)(Constant("DirectionHorizontalAddress") + 2 * index), (ushort)x);
            block.Word((ushort)(Constant("DirectionVerticalAddress") + 2 * index), (ushort)y);
            index++;
        }
    }

    private static string[] Numbered(string name, int count) =>
        [.. Enumerable.Range(1, count).Select(number => $"{name} {Roman(number)}")];

    public static string Roman(int number) =>
        number >= 50 ? "L" + Roman(number - 50) : number >= 40 ? "XL" + Roman(number - 40)
        : number >= 10 ? "X" + Roman(number - 10) : number == 9 ? "IX" : number >= 5 ? "V" + Roman(number - 5)
        : number == 4 ? "IV" : new string('I', number);

    /// <summary>
    /// A private address constant of GameTables.
    /// </summary>
    private static ushort Constant(string name) =>
        (ushort)typeof(GameTables).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
}
