// Stand-in: writes a stand-in for the original game folder, which can't be had here, in the
// original formats, so the program and its tests can run.
namespace Civ_1_5_Remastered.Stubs.GameFolderStandIn;

using Civ_1_5_Remastered.Core.Engine.Painting;
using Civ_1_5_Remastered.Core.Engine.Session;
using System.Text.RegularExpressions;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Core.UI.Menus;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Machine.Processing;

/// <summary>
/// The stand-in game folder: CIV.EXE (a packed program around the data block), FONTS.CV,
/// placeholder pictures and palettes, and topic text files. Names and addresses come from the
/// project's classes where they hold them.
/// </summary>
public static class StandInFolder
{
    /// <summary>
    /// Writes every file of the stand-in folder into the directory, creating it when needed.
    /// </summary>
    public static void Write(string folder)
    {
        Directory.CreateDirectory(folder);
        var scan = new CodeScan();
        var block = new DataBlock();
        FillStartValues(block);
        StandInTables.Fill(block);
        StandInTexts.Fill(block, scan);
        File.WriteAllBytes(Path.Combine(folder, StandInTexts.ProgramName), ProgramFile.Pack(block.Content));
        File.WriteAllBytes(Path.Combine(folder, "FONTS.CV"), Typefaces.Compose());
        WritePictures(folder, scan);
        WriteTexts(folder, scan);
        foreach (var name in GameFolderCheck.RequiredFiles)
        {
            if (!File.Exists(Path.Combine(folder, name.ToUpperInvariant())))
                throw new InvalidOperationException($"The stand-in folder lacks the required file {name}");
        }
    }

    /// <summary>
    /// The values the program needs in the block before any of its code runs: those under the
    /// overlays (attaching copies them in) and those read where no overlay lies.
    /// </summary>
    private static void FillStartValues(DataBlock block)
    {
        // Colour cycles (HueCycles at 0x35CF:0): eight record addresses from word 2, the end mark
        // after them, and the records from 20 up to the end of the content.
        const int cycles = 8, firstRecord = 20;
        var recordLength = (new HueCycles(null).Content.Length - firstRecord) / cycles;
        for (var cycle = 0; cycle < cycles; cycle++)
            block.Put(2 + 2 * cycle, BitConverter.GetBytes((ushort)(firstRecord + recordLength * cycle)));
        block.Put(2 + 2 * cycles, BitConverter.GetBytes((ushort)0xFFFF));

        // Screen boxes: box i shows display i over the whole 320 x 200 in typeface 1, and the
        // word after each box points at it. The fields are laid out as CivilizationRectangle's
        // comment gives them (+6 breadth, +8 altitude).
        var processor = new CentralProcessor(null, new CallJournal("StandInLog.txt"));
        var boxes = new ScreenBoxes();
        for (var box = 0; box < ScreenBoxes.Addresses.Length; box++)
        {
            var address = ScreenBoxes.Addresses[box];
            var length = boxes.Content[box].Length;
            var rectangle = new CivilizationRectangle(processor, CentralProcessor.AsLinearAddress(0, address));
            processor.EmitWord(0, (ushort)(address + 6), 320);
            processor.EmitWord(0, (ushort)(address + 8), 200);
            rectangle.DisplayIndex = (ushort)box;
            rectangle.ForegroundHues = 15;
            rectangle.TypefaceIndex = 1;
            for (var place = 0; place < length; place++)
                block.Byte((ushort)(address + place), processor.PullByte(0, (ushort)(address + place)));
            block.Word((ushort)(address + length), address);
        }

        // Globals whose idle value is not 0 (DialogPainter: no dialog style, no mood;
        // RulerAudience: no audience under way; SaveGameStore: no save drive chosen yet).
        var globals = new GameGlobals();
        globals.Screen.DialogStyle = 0xFFFF;
        globals.King.Mood = 0xFFFF;
        globals.King.Answer = 0xFFFF;
        globals.Files.SaveDrive = 0xFFFF;
        foreach (var word in globals.All.Where(word => word.Value != 0))
            block.Word(word.Address, word.Value);

        // Fixed places the code reads without an overlay (literals in the callers):
        // IntroSequence: the colours of entries 0 to 15, the graphics letter;
        for (var hue = 0; hue < 16; hue++)
            block.Byte((ushort)(0x19FE + hue), (byte)hue);
        block.Byte(0x1A22, (byte)'M');
        // NewGameSetup.ClearWorld: the sound letter (none);
        block.Byte(0x1A30, (byte)'N');
        // MapPlanes: terrain by map dot (dots 0 and 1 the sea, 9 the river, the rest land);
        for (var dot = 0; dot < 16; dot++)
            block.Word((ushort)(0x2BA6 + 2 * dot), (ushort)(dot is 0 or 1 ? 10 : dot == 9 ? 11 : 2));
        // SaveGameStore: the drive colon of the save name;
        block.Byte(0x41C7, (byte)':');
        // RulerAudience: each leader's portrait; NewGameSetup: each leader's start on the Earth
        // map (both written for leaders 16 and 17 at run time).
        for (var leader = 0; leader < 16; leader++)
        {
            block.Byte((ushort)(0x3938 + leader), (byte)(leader % 14));
            block.Byte((ushort)(0x35DA + 2 * leader), (byte)(6 + 12 * (leader % 6)));
            block.Byte((ushort)(0x35DA + 2 * leader + 1), (byte)(leader < 6 ? 12 : leader < 12 ? 32 : 40));
        }
        // Encyclopedia: the icon cell lists of segment 0x371E (technologies from 0, units from
        // 68, terrain from 97);
        const ushort iconLists = 0x371E;
        for (var place = 0; place < 109; place++)
            block.Put(DataBlock.SegmentIndex(iconLists, place), [(byte)(place < 68 ? place : place < 96 ? place - 68 : place == 96 ? 0xFF : place - 97)]);
        // SpaceshipBay: the slot layout of segment 0x375A (column, row, part kind), 255 ending it.
        const ushort layout = 0x375A;
        for (var slot = 0; slot < 10; slot++)
            block.Put(DataBlock.SegmentIndex(layout, 3 * slot), [(byte)slot, 4, (byte)slot]);
        block.Put(DataBlock.SegmentIndex(layout, 30), [0xFF]);
    }

    /// <summary>
    /// Every picture and palette the code names: the literals of its GameTexts and strings, the
    /// names the stand-in block holds, and the names the callers build from patterns. Map
    /// pictures show land, the terrain tiles a hue per terrain, the screens text is drawn over
    /// are black, those menus are drawn straight onto grey, the rest are box sheets.
    /// </summary>
    private static void WritePictures(string folder, CodeScan scan)
    {
        var names = scan.Literals.Concat(scan.GameTexts.Select(text => text.Text))
            .Concat(StandInTexts.Files.Select(file => file.Name))
            .Where(name => Regex.IsMatch(name, @"^\w+\.(pic|pal)$", RegexOptions.IgnoreCase)).ToList();
        string[] twoStyles = ["a", "m"];
        // NewGameSetup.LoadGovernmentGraphics, RulerAudience, WorldEvents, SpaceshipBay
        names.AddRange(from family in "0123" from style in twoStyles select $"govt{family}{style}.pic");
        names.AddRange(from family in "0123" from style in twoStyles from kind in (string[])["pic", "pal"] select $"back{family}{style}.{kind}");
        // RulerAudience, ReplayViewer: portraits 0 to 21, two of them also in the 16-colour set
        names.AddRange(from portrait in Enumerable.Range(0, 22) from kind in (string[])["pic", "pal"] select $"king{portrait:D2}.{kind}");
        names.AddRange(["kink00.pic", "kink03.pic"]);
        // WorldBuilder: the story pictures
        names.AddRange(from number in Enumerable.Range(0, 10) from kind in (string[])["pic", "pal"] select $"birth{number}.{kind}");
        // PalaceBuilder: castle levels, garden backgrounds, bushes ('.' + 2 n on the left, '/' + 2 n
        // on the right)
        names.AddRange(Enumerable.Range(0, 5).Select(level => $"castle{level}.pic"));
        names.AddRange(Enumerable.Range(1, 9).Select(garden => $"cbacks{garden}.pic"));
        names.AddRange(Enumerable.Range(0, 10).Where(code => code != 1).Select(code => $"cbrush{(char)('.' + code)}.pic"));
        // Encyclopedia, ResearchOffice: icon pages by technology, unit and terrain
        names.AddRange(Enumerable.Range(1, 8).Select(page => $"iconpg{page}.pic"));
        names.AddRange("abcde".Select(page => $"iconpg{page}.pic"));
        names.AddRange(["iconpgt1.pic", "iconpgt2.pic"]);

        string[] screens =
        [
            GameTexts.FileLogoPicture.ToString(), GameTexts.FileBirthPicture.ToString(), GameTexts.FileBirthFirstPicture.ToString(),
            GameTexts.FileArchPicture.ToString(), GameTexts.FilePlanetFirstPicture.ToString(), GameTexts.FilePlanetSecondPicture.ToString(),
            GameTexts.FileSpaceStructuresPicture.ToString(), GameTexts.FileNukeFirstPicture.ToString(), GameTexts.FileSettlersPicture.ToString(),
            "adscreen.pic", "discovr1.pic", "discovr2.pic",
        ];
        foreach (var name in names.Select(name => name.ToLowerInvariant()).Distinct())
        {
            Pictures.Write(folder, name,
                name == GameTexts.FileMapPicture.ToString() ? Pictures.Look.Land
                : name == "europe.pic" ? Pictures.Look.Europe
                : name == GameTexts.FileTerrainPicture.ToString() ? Pictures.Look.Terrain
                : screens.Contains(name) || name.StartsWith("birth") ? Pictures.Look.Plain
                : name.StartsWith("back") || name == GameTexts.FileDiffsPicture.ToString() ? Pictures.Look.Backdrop
                : Pictures.Look.Sheet);
        }
    }

    /// <summary>
    /// The topic files (every topic the code names, in each), the advice files (also a topic per
    /// unit and building), the help file (also a topic per menu line), the encyclopedia's five
    /// parts (a page and its second text per entry), and the credits and story lines.
    /// </summary>
    private static void WriteTexts(string folder, CodeScan scan)
    {
        var topics = scan.GameTexts.Select(text => text.Text).Where(text => text.StartsWith('*'))
            .Concat(scan.Literals.Where(text => Regex.IsMatch(text, "^\\*[A-Z]+$")))
            .Concat(StandInTexts.AddressTopics)
            // Gazette: a story topic "*NEWS" and a letter drawn from 14
            .Concat(Enumerable.Range(0, 14).Select(letter => $"*NEWS{(char)('A' + letter)}"))
            .ToList();
        var files = scan.GameTexts.Select(text => text.Text).Concat(StandInTexts.Files.Select(file => file.Name))
            .Where(name => name.EndsWith(".txt") && name != StandInTexts.EncyclopediaFile).Distinct();
        var items = StandInTables.UnitNames.Concat(StandInTables.BuildingNames).Select(name => "*" + name.ToUpperInvariant());
        // MenuBar: help on a menu line looks up the line's text, in capitals after a '*'.
        var menuLines = ((ValueTuple<string, ushort>[][])StandInTexts.Private(typeof(MenuBar), "Menus"))
            .SelectMany(menu => menu).Select(line => "*" + line.Item1.ToUpperInvariant());
        foreach (var file in files)
            TopicFiles.Write(folder, file, file.StartsWith("advice") ? topics.Concat(items) : file == "help.txt" ? topics.Concat(menuLines) : topics);

        string[][] parts =
        [
            StandInTables.TechnologyNames,
            [.. StandInTables.BuildingNames[1..], "Wealth", "Research", "Food"],
            StandInTables.UnitNames,
            StandInTables.TerrainNames[..12],
            [.. StandInTexts.ConceptNames],
        ];
        for (var part = 0; part < parts.Length; part++)
        {
            var name = StandInTexts.EncyclopediaFile.Remove(StandInTexts.EncyclopediaDigit, 1).Insert(StandInTexts.EncyclopediaDigit, $"{part}");
            TopicFiles.Write(folder, name, parts[part].SelectMany(entry => (string[])["*" + entry.ToUpperInvariant(), "*" + entry.ToUpperInvariant() + "2"]));
        }

        TopicFiles.WriteLines(folder, "credits.txt", Enumerable.Range(1, 24).Select(line => $"Stand-in credits, line {line}"));
        TopicFiles.WriteLines(folder, "story.txt", Enumerable.Range(1, 6).Select(line => $"Stand-in story, part {line}."));
    }
}
