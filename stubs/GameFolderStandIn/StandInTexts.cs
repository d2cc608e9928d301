// Stand-in: placeholder texts for the stand-in CIV.EXE data block (no texts of the original
// product).
namespace Civ_1_5_Remastered.Stubs.GameFolderStandIn;

using System.Reflection;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Core.UI.Reports;
using Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// The texts the callers read at fixed DS addresses. The literals of <c>new GameText(address,
/// literal)</c> come from the code itself (CodeScan); the addresses below are literals inside
/// method bodies, so they are listed here with their callers. Captions get their own address in
/// hex as a placeholder; texts the callers reach through word tables lie in the block's pool.
/// </summary>
internal static class StandInTexts
{
    // File names at the addresses the callers open them from.
    public const string ProgramName = "CIV.EXE";
    public const string EncyclopediaFile = "topic0.txt";
    public const int EncyclopediaDigit = 5;
    public static readonly (ushort Address, string Name)[] Files =
    [
        (0x324A, ProgramName),            // IntroSequence: PathPresent waits until it exists
        (0x2284, "advice1.txt"),          // ResearchOffice: military advice topics
        (0x22A3, "advice2.txt"),          // ResearchOffice: domestic advice topics
        (0x3FA4, EncyclopediaFile),       // Encyclopedia: byte 0x3FA9 becomes the part digit
        (0x3CE6, "enc1.pal"),             // Encyclopedia: technology icon colours
        (0x3D14, "enc2.pal"),             // Encyclopedia: building colours
        (0x3D4E, "enc3.pal"),             // Encyclopedia: unit icon colours
        (0x4F52, "pace1.pic"),            // CityPanorama: parade pictures
        (0x4F5C, "pace2.pic"),
    ];

    // Topics shown from an address (ShowTextDialog, LoadTextFromFile): ForeignAffairs.AskKing,
    // IntroSequence (king.txt), RulerAudience.
    private static readonly ushort[] TopicAddresses = [0x2988, 0x29A6, 0x32F2, 0x32F9, 0x37A9, 0x37B2, 0x37BB, 0x37C3, 0x37C8];

    // Menus shown from an address, with the number of lines the callers choose from:
    // PalaceBuilder, Gazette, SpaceshipBay (part kinds).
    private static readonly (ushort Address, int Choices)[] Menus = [(0x4AF0, 1), (0x5181, 1), (0x4DF9, 2), (0x4E12, 3)];

    // Word tables of text addresses: dialog style captions (DialogPainter; 3 to 6 are also the
    // cabinet labels of NewGameSetup, which cuts off their last letter), encyclopedia concepts,
    // WorldStatistics' historians, places and chronicle kinds.
    private static readonly (ushort Address, string Name, int Count)[] WordTables =
    [
        (0x2FA6, "Adviser {0} ", 7), (0x3C64, "Concept {0}", 21), (0x4516, "Historian {0}", 4),
        (0x451E, "Place {0}", 7), (0x452C, "Kind {0}", 5),
    ];

    // The five placeholders ReflowText replaces with the code texts (TextBlockPainter), distinct
    // and found in no name.
    private const ushort PlaceholderTexts = 0x30AE;

    // Captions read from a fixed address, by caller.
    private static readonly ushort[] Captions =
    [
        0x1D26, 0x1D3F, 0x1D53, 0x1D6F, 0x1D75, 0x1D7D, 0x1D87, 0x1D8E, 0x1DF0, 0x1DF4, // WorldEvents
        0x2020, 0x2024, 0x20BD, 0x20C8, 0x20CF, 0x20DC, 0x20E5,                         // TurnController
        0x22B2, 0x22B9, 0x22CC, 0x22D8, 0x2388, 0x2393, 0x23D7, 0x23E1,                 // ResearchOffice
        0x2510, 0x2522, 0x262F, 0x2635,                                                 // Cities
        0x2893, 0x28A1, 0x28CA, 0x28DD,                                                 // CityCapture
        0x2990, 0x299B, 0x2A36, 0x2A4D,                                                 // ForeignAffairs
        0x2FCE,                                                                         // DialogPainter ("more")
        0x33F1, 0x33F6, 0x346A, 0x3471, 0x3482,                                         // FameRecords
        0x3653, 0x365C, 0x3695, 0x36A3, 0x36B1, 0x36C2,                                 // NewGameSetup
        0x3780, 0x3787, 0x39B1, 0x39E8,                                                 // RulerAudience
        0x3DEE, 0x3E03,                                                                 // Encyclopedia
        0x417F, 0x4181, 0x4183,                                                         // UnitPicker
        0x43D2, 0x43D5, 0x440E, 0x4413, 0x4557, 0x4565, 0x457A, 0x4590, 0x45B0, 0x45C1, // WorldStatistics
        0x45CE, 0x45E7, 0x4606, 0x4624, 0x463E, 0x465F, 0x466F, 0x4670, 0x4673, 0x4676, 0x4679,
        0x473C, 0x4743, 0x474B,                                                         // AdvisorScreens
        0x4FCB, 0x4FD7, 0x4FE6, 0x500D, 0x5019, 0x5026, 0x5031,                         // SettlementAndScoring
        0x5118, 0x5120, 0x512C, 0x5138, 0x5147, 0x514B, 0x514F, 0x5156,                 // Gazette
        0x5322, 0x533C, 0x5355, 0x536C,                                                 // DiplomatMissions
        0x53CE,                                                                         // CityNamingScreen
    ];

    // Captions whose meaning their callers show: the menu line that WorldEvents.ClearStatusLine
    // draws over MenuBar's menus, and the year suffixes of FormatCurrentYear (before and after
    // year 0) and of FameRecords' years. The other captions get their address in hex.
    private static readonly Dictionary<ushort, string> KnownCaptions = new()
    {
        [0x1D6F] = "GAME", [0x1D75] = "ORDERS", [0x1D7D] = "ADVISORS", [0x1D87] = "WORLD",
        [0x1D8E] = "CIVILOPEDIA", [0x1DF0] = " BC", [0x1DF4] = " AD", [0x33F1] = " BC", [0x33F6] = " AD",
    };

    /// <summary>
    /// The topics the callers show as questions, with the answer lines whose indexes they test
    /// (line 1 is the yes): TurnController (revolution), WorldEvents.EndGame (*FAME: 1 goes on
    /// playing), ForeignAffairs.AskKing (the first two of TopicAddresses) and RulerAudience
    /// (*THREAT: 1 asks for an attack on a third nation, 2 demands gold).
    /// </summary>
    public static Dictionary<string, string[]> Answers { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        ["*FAME"] = ["End the game", "Go on playing"],
        [GameTexts.TopicThreat.ToString()] = ["Leave", "Ask for an attack", "Demand gold"],
    };

    private static readonly GameText[] YesOrNo =
    [
        GameTexts.TopicRevolution, GameTexts.TopicExchange, GameTexts.TopicCancel, GameTexts.TopicTribute,
        GameTexts.TopicTakeCivilization, GameTexts.TopicPeace, GameTexts.TopicGiveCivilization,
        GameTexts.TopicGiveCash, GameTexts.TopicGrovel, GameTexts.TopicMercenary,
    ];

    /// <summary>
    /// The topics of TopicAddresses, as written (king.txt holds them).
    /// </summary>
    public static List<string> AddressTopics { get; } = [];

    /// <summary>
    /// The encyclopedia's concept names (its part 4 topics).
    /// </summary>
    public static List<string> ConceptNames { get; } = [];

    public static void Fill(DataBlock block, CodeScan scan)
    {
        foreach (var (address, text) in scan.GameTexts.Where(text => text.Address != 0 && text.Address < DataBlock.Length - DataBlock.DataIndex))
        {
            DataBlock.CheckOutsidePool(address, text);
            block.Text(address, text);
        }
        foreach (var (address, name) in Files)
            block.Text(address, name);
        for (var topic = 0; topic < TopicAddresses.Length; topic++)
        {
            AddressTopics.Add($"*Q{topic + 1}");
            block.Text(TopicAddresses[topic], AddressTopics[^1]);
        }
        foreach (var question in YesOrNo.Select(topic => topic.ToString()).Concat(AddressTopics.Take(2)))
            Answers[question] = ["No", "Yes"];
        foreach (var (address, choices) in Menus)
            block.Text(address, $"{address:X4}\n" + string.Concat(Enumerable.Range(0, choices).Select(choice => $" {(char)('A' + choice)}\n")));
        for (var placeholder = 0; placeholder < 5; placeholder++)
            block.Word((ushort)(PlaceholderTexts + 2 * placeholder), block.PoolText($"${placeholder}"));
        foreach (var (address, name, count) in WordTables)
        {
            for (var entry = 0; entry < count; entry++)
            {
                var text = string.Format(name, StandInTables.Roman(entry + 1));
                if (address == 0x3C64)
                    ConceptNames.Add(text);
                block.Word((ushort)(address + 2 * entry), block.PoolText(text));
            }
        }

        // Difficulty names: FameRecords' word table and the addresses it points at.
        var difficulties = (ushort[])Private(typeof(FameRecords), "DifficultyNameAddresses");
        for (var level = 0; level < difficulties.Length; level++)
        {
            block.Word((ushort)((ushort)Private(typeof(FameRecords), "DifficultyLevelsBase") + 2 * level), difficulties[level]);
            block.Text(difficulties[level], $"Level {level + 1}");
        }
        // Rank titles, 25 bytes each, and four lines after them, in FameRecords' segment.
        var ranks = (ushort)Private(typeof(FameRecords), "RankTitleSegment");
        for (var line = 0; line < 24; line++)
            block.Put(DataBlock.SegmentIndex(ranks, 25 * line), System.Text.Encoding.ASCII.GetBytes(line < 20 ? $"Rank {20 - line}\0" : $"Line {line - 19}\0"));
        // Spaceship parts: name, mass, then the rectangle cut from the bay picture.
        for (var kind = 0; kind < 10; kind++)
        {
            var address = SpaceshipSlotRules.PartName(kind);
            block.Text(address, $"Part {kind + 1}");
            foreach (var (field, value) in new[] { (16, 1), (18, 16 * kind), (20, 0), (22, 16), (24, 16) })
                block.Word((ushort)(address + field), (ushort)value);
        }

        // The captions last, from the highest address down, each cut to the room before the
        // next written byte.
        foreach (var address in Captions.OrderDescending())
        {
            var text = KnownCaptions.GetValueOrDefault(address, $"{address:X4}");
            var room = block.Room(address, text.Length + 1);
            if (room > 0)
                block.Text(address, text[..(room - 1)]);
        }
    }

    public static object Private(Type type, string name) =>
        type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
}
