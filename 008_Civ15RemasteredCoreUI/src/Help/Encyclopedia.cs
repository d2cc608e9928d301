/*
 * Runs the in-game encyclopedia: an alphabetical, paged index of technologies, buildings, units,
 * terrain types and game concepts, and a detail screen for each entry. ShowCivilopedia keeps
 * calling ShowCivilopediaIndex, which clears the screen, merges the names of the selected
 * categories in sorted order (ListCivilopediaEntries) and lets the player pick with the mouse or
 * the keyboard. For each visible entry, the listing step writes the entry's index and kind into
 * two word tables in emulated memory; ShowCivilopediaChoice reads them back and opens
 * ShowCivilopediaRecord, which draws a header and then kind-specific details. The codes 0xFFFF
 * (page change) and 0xFFFE (leave) pass back up to the outer loop. Most drawing steps first fill
 * the shared Owner.Words buffer and then paint it, and the Turn flags CivilopediaNextPage and
 * CivilopediaWithoutPictures carry state between calls.
 */
using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.UI.Help;

public class Encyclopedia : GameComponent, IEncyclopedia

{
    /// <summary>
    /// Category captions, and the names of the picture and palette files, that the record header
    /// uses; each pairs a numeric key with its default text.
    /// </summary>
    private static readonly GameText CivilopediaScienceCategoryHeaderAddress = new(15602, "Civilization Advance");
    private static readonly GameText CivilopediaBuildingsPictureAddress = new(15623, "citypix2.pic");
    private static readonly GameText CivilopediaBuildingCategoryHeaderAddress = new(15645, "City Improvement");
    private static readonly GameText CivilopediaWonderCategoryHeaderAddress = new(15662, "Wonder of the World");
    private static readonly GameText CivilopediaUnitsCategoryHeaderAddress = new(15706, "Military Unit");
    private static readonly GameText CivilopediaTerrainPaletteAddress = new(15733, "sp256.pal");
    private static readonly GameText CivilopediaTerrainCategoryHeaderAddress = new(15743, "Terrain Type");
    private static readonly GameText CivilopediaConceptsCategoryHeaderAddress = new(15756, "Game Concept");

    public Encyclopedia(IGameEngine owner) : base(owner) { }

    /// <summary>
    /// Entry point; part picks one category (0 technologies, 1 buildings, 2 units, 3 terrain, 4
    /// concepts), and 0xFFFF lists every category together.
    /// </summary>
    public void ShowCivilopedia(ushort part)
    {
        using var _ = Processor.Journal.Scope(
            $"DisplayCivilopedia({part})");

        // Hue cycling stays stopped and the cursor hidden for the whole session; both are restored
        // only after the loop ends.
        Owner.Helpers.HaltHueCycling();
        Owner.Startup.HideMouseCursor();
        ushort firstEntry = 0;

        // The loop exits only on 0xFFFE (Escape, 'x', right click or a click on the Exit area);
        // any other result redraws the index.
        ushort chosen;
        do
        {
            chosen = ShowCivilopediaIndex(firstEntry, part);
            if (chosen == 0xFFFF)
            {
                // 0xFFFF pages forward: with 100-pixel columns a page holds 3 columns of 26 rows,
                // i.e. 78 entries, so the next page starts 78 later. When the last listing did not
                // run out of space, paging wraps back to entry 0.
                firstEntry = Turn.CivilopediaNextPage != 0 ? (ushort)(firstEntry + 78) : (ushort)0;
            }
        }
        while (chosen != 0xFFFE);

        // Puts the main disk back and repaints the map screen, which the full-screen index painted
        // over.
        Owner.Startup.AskForDisk(0, 1);
        Owner.TurnHooks.RepaintMainScreen();
        Owner.Helpers.LaunchHueCycling();
        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>
    /// Draws one index page starting at sorted position firstEntry and returns what the player
    /// chose: 0xFFFF, 0xFFFE, 0 for an empty slot, or the slot number after a record was shown.
    /// </summary>
    public ushort ShowCivilopediaIndex(ushort firstEntry, ushort part)
    {
        using var _ = Processor.Journal.Scope(
            $"DisplayCivilopediaIndex({firstEntry}, {part})");

        // Clears the whole 320x200 screen, then draws the title bar with the Exit caption; the
        // More caption appears only in the all-categories index.
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 14);
        Owner.Services.FloodBox(Screen.Box, 60, 2, 200, 9, 15);
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(GameTexts.TextEncyclopaediaOfCivilization, 161, 4, 0);
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(GameTexts.TextEncyclopaediaOfCivilizationSecond, 160, 3, 10);
        Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextExitSecond, 286, 4, 12);
        if (part == 0xFFFF)
        {
            Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextMoreSecond, 8, 4, 12);
        }

        Owner.Services.FloodBox(Screen.Box, 2, 14, 316, 184, 15);

        // A single category gets 150-pixel columns (two per page); part 0 and 0xFFFF, which is -1
        // as short, get 100-pixel columns (three per page).
        short width = (short)part > 0 ? (short)150 : (short)100;
        ushort entryTally = ListCivilopediaEntries(firstEntry, part, width);

        // The mouse path is used whenever a mouse is present, otherwise the keyboard path is used.
        return Mouse.Present != 0
            ? ChooseCivilopediaEntryWithMouse(firstEntry, width, entryTally)
            : ChooseCivilopediaEntryWithKeys(firstEntry, width, entryTally);
    }

    /// <summary>
    /// Shows the full record for entry scienceIndex of category part, then waits for a key or click
    /// before returning.
    /// </summary>
    public void ShowCivilopediaRecord(ushort scienceIndex, ushort part)
    {
        using var _ = Processor.Journal.Scope(
            $"DisplayCivilopediaRecord({scienceIndex}, {part})");

        var dataSegment = Processor.SegmentData.Word;
        // Stores the category as an ASCII digit, e.g. part 2 becomes '2'.
        Processor.EmitGlobalByte(16297, (byte)(part + '0'));

        Owner.Helpers.HaltHueCycling();
        Owner.Startup.HideMouseCursor();
        // 0xFFFF means disk 3 was already in use and no request was made. A request answered with
        // 0 switches to text-only mode and also stops the description blocks from loading further
        // down. An answer of 1 makes the end of this method ask for disk 0 again.
        ushort diskAnswer = 0xFFFF;
        if (Files.DiskInUse != 3)
        {
            diskAnswer = Owner.Startup.AskForDisk(3, 0);
            if (diskAnswer == 0)
            {
                Turn.CivilopediaWithoutPictures = 1;
            }
        }

        // Colour 15 in the default mode. In the graphics mode, hue 253 is set to grey (61,61,61)
        // when pictures are shown, and colour 255 is used without pictures. Later clears reuse
        // this colour so they match.
        ushort backgroundColor = 15;
        if (Screen.VideoGraphicsMode != 0)
        {
            if (Turn.CivilopediaWithoutPictures == 0)
            {
                backgroundColor = 253;
                Owner.VideoCard.AssignHue(253, VideoGraphicsBitmap.HueFromDigitalLevels(61, 61, 61));
            }
            else
            {
                backgroundColor = 255;
            }
        }

        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, backgroundColor);
        Owner.UnitOperations.DrawBusyIndicator();
        // Typeface 7 for body text, 6 for the title, and 1 is restored on exit. Words is cleared
        // here so the header, including the concept case that only appends, starts from an empty
        // buffer.
        DrawingBox.TypefaceIndex = 7;
        Owner.Words.Clear();
        // Title centre x: 224 for units and 204 otherwise, so the title sits beside the picture.
        // It is centred at 160 for concepts, wonders (building index above 24) and whenever
        // pictures are off.
        short titleHorizontal = part == 2 ? (short)224 : (short)204;
        if (part == 4 || (part == 1
            && (short)scienceIndex > 24))
        {
            titleHorizontal = 160;
        }

        if (Turn.CivilopediaWithoutPictures != 0)
        {
            titleHorizontal = 160;
        }

        // The header leaves the entry's name in Words; the name is then uppercased and drawn as
        // the title.
        DrawCivilopediaRecordHeader(dataSegment, scienceIndex, part, titleHorizontal);
        DrawingBox.TypefaceIndex = 6;
        Owner.Words.Uppercase();
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), titleHorizontal, 20, 0);
        DrawingBox.TypefaceIndex = 7;
        // The uppercased name prefixed with '*' names the description block to load; the second
        // block uses the same name with "2" appended.
        string textBlockFile = "*" + Owner.Words.ToString();
        Owner.Words.Clear();

        short cursorVertical = 76;
        // Special concept pages replace the text-block description entirely; otherwise blocks are
        // read only when the disk request did not fail.
        if (part == 4
            && CivilopediaConcepts.IsSpecial(scienceIndex))
        {
            DrawSpecialConceptPages(scienceIndex, backgroundColor);
        }
        else if (diskAnswer != 0)
        {
            // When bit 64 of the session preferences is set and the first block loads (the result
            // plus one is nonzero, i.e. the result is not 0xFFFF), that block is shown alone. The
            // player must press a key, and the text area is then cleared before the second block
            // is drawn.
            if ((Owner.World.SessionPreferenceMarkers & 64) != 0
                && (ushort)(Owner.BlockText.LoadTextFromFile((GameText)16292, textBlockFile) + 1) != 0)
            {
                Owner.BlockText.DrawTextChunk(37, 12, 76, 1);
                Owner.Conquest.WaitForKeyPressOrMouseClick();
                Owner.Services.FloodBox(Screen.Box, 8, 76, 304, 116, backgroundColor);
            }

            textBlockFile += "2";
            Owner.Words.Clear();
            // Technologies (part 0) never draw the second block, so their details start at y 76.
            if (part != 0)
            {
                // Wealth, Research and Food (indexes 100–102) have no text block, so fixed text is
                // drawn instead. DrawTextChunk returns the last line's y, and 8 is added to leave
                // a gap before the details.
                if (part == 1 && scienceIndex == 100)
                {
                    Owner.Words.Set("Wealth allows a city to convert its industrial production into direct revenue for the treasury. Half (50%) of all net shields produced by the city each turn are converted directly into gold.\n\nThis continuous project is unlocked upon discovering Banking, providing financial stability when no new constructions are needed.");
                    cursorVertical = (short)(Owner.BlockText.DrawTextChunk(36, 12, cursorVertical, 1) + 8);
                }
                else if (part == 1 && scienceIndex == 101)
                {
                    Owner.Words.Set("Research allows a city to dedicate its industrial capacity to scientific advancement. Half (50%) of all net shields produced by the city each turn are converted directly into scientific inquiry headway.\n\nThis continuous project becomes available with University, accelerating technological discovery.");
                    cursorVertical = (short)(Owner.BlockText.DrawTextChunk(36, 12, cursorVertical, 1) + 8);
                }
                else if (part == 1 && scienceIndex == 102)
                {
                    Owner.Words.Set("Food allows a city to convert its industrial capacity into food production for its citizens. Half (50%) of all net shields produced by the city each turn are converted directly into food supplies.\n\nThis continuous project becomes available upon discovering Engineering, sustaining population growth and preventing famine.");
                    cursorVertical = (short)(Owner.BlockText.DrawTextChunk(36, 12, cursorVertical, 1) + 8);
                }
                else
                {
                Owner.BlockText.LoadTextFromFile((GameText)16292, textBlockFile);
                // For wonders the loaded text is passed through WonderRules.CivilopediaEffect, and
                // its result replaces the buffer before drawing.
                if (part == 1 && WonderRules.IsWonder(scienceIndex))
                {
                    Owner.Words.Set(WonderRules.CivilopediaEffect(scienceIndex, Owner.Words.ToString()));
                }
                cursorVertical = (short)(Owner.BlockText.DrawTextChunk(36, 12, cursorVertical, 1) + 8);
                }
            }
        }

        // Concepts (part 4) have no detail section.
        switch (part)
        {
            case 0:
                DrawTechnologyCivilopediaDetails(dataSegment, scienceIndex, titleHorizontal,
                    backgroundColor, cursorVertical);
                break;
            case 1:
                DrawImprovementCivilopediaDetails(scienceIndex, cursorVertical);
                break;
            case 2:
                DrawUnitCivilopediaDetails(scienceIndex, cursorVertical);
                break;
            case 3:
                DrawTerrainCivilopediaDetails(dataSegment, scienceIndex, cursorVertical);
                break;
        }

        DrawingBox.TypefaceIndex = 1;
        Owner.Startup.ShowMouseCursor();
        Owner.Conquest.WaitForKeyPressOrMouseClick();
        Owner.Startup.HideMouseCursor();
        // Only an answer of 1 to the earlier disk request triggers the request for disk 0 here.
        if ((short)diskAnswer == 1)
        {
            Owner.Startup.AskForDisk(0, 1);
        }

        // Text-only mode lasts for one record; the next record asks for the disk again.
        Turn.CivilopediaWithoutPictures = 0;
        // Only when King.Answer is 0xFFFF is the record area cleared and hue cycling restarted
        // here.
        if (King.Answer == 0xFFFF)
        {
            Owner.Services.FloodBox(Screen.Box, 8, 8, 304, 184, backgroundColor);
            Owner.Helpers.LaunchHueCycling();
        }

        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>
    /// Returns the position of scienceIndex within the 72-byte list at offset 0 of the table
    /// segment, or 0xFFFF if it is absent. The header uses that position to pick an icon file and
    /// cell.
    /// </summary>
    public ushort ObtainFirstPrerequisite(ushort scienceIndex)
    {
        using var _ = Processor.Journal.Scope(
            $"ObtainFirstPrerequisite({scienceIndex})");

        return FindInScienceList(0, 72, scienceIndex);
    }

    /// <summary>
    /// Copies a breadth x height block at (left, top) of the back screen to the visible screen,
    /// centred on (centreHorizontal, centreVertical).
    /// </summary>
    public void DrawIcon(ushort left, ushort top, ushort breadth, ushort height,
        ushort centreHorizontal, ushort centreVertical)
    {
        using var _ = Processor.Journal.Scope(
            $"RenderIcon({left}, {top}, {breadth}, {height}, {centreHorizontal}, {centreVertical})");

        // Clips to the 320x200 screen. For example, left 223 with breadth 110 reaches 333, so
        // breadth becomes 96.
        if ((short)(left + breadth) > 319)
        {
            breadth = (ushort)(319 - left);
        }

        if ((short)(top + height) > 199)
        {
            height = (ushort)(199 - top);
        }

        // If the centre is closer to the left edge than half the width, the source is shifted
        // right and narrowed to twice the centre so the copy starts at x 0. For example, centre 40
        // with breadth 110 (half 55) gives left += 15 and breadth 80.
        var spanHalf = (short)((short)breadth / 2);
        if ((short)centreHorizontal < spanHalf)
        {
            left += (ushort)(spanHalf - centreHorizontal);
            breadth = (ushort)(centreHorizontal << 1);
        }

        Owner.VideoCard.RenderImage(Screen.BackScreenBox, left, top, breadth, height, Screen.Box,
            (ushort)(centreHorizontal - (breadth >> 1)),
            (ushort)(centreVertical - (height >> 1)));
    }

    /// <summary>
    /// Same lookup as ObtainFirstPrerequisite, over the 28 bytes starting at offset 68; used to
    /// pick unit icons.
    /// </summary>
    public ushort ObtainSecondPrerequisite(ushort scienceIndex)
    {
        using var _ = Processor.Journal.Scope(
            $"ObtainSecondPrerequisite({scienceIndex})");

        return FindInScienceList(68, 28, scienceIndex);
    }

    /// <summary>
    /// Same lookup over the 12 bytes starting at offset 97; used to pick terrain icons.
    /// </summary>
    public ushort ObtainTechnologyCategory(ushort scienceIndex)
    {
        using var _ = Processor.Journal.Scope(
            $"ObtainTechnologyCategory({scienceIndex})");

        return FindInScienceList(97, 12, scienceIndex);
    }

    /// <summary>
    /// Shows the pages of a special concept one at a time, with a page counter such as "Page 2/3"
    /// at the top right.
    /// </summary>
    private void DrawSpecialConceptPages(ushort scienceIndex, ushort backgroundColor)
    {
        string[] pages = CivilopediaConcepts.Pages(scienceIndex);
        for (int page = 0; page < pages.Length; page++)
        {
            // From the second page on, the reader must press a key or click before the text area
            // is cleared for the next page.
            if (page > 0)
            {
                Owner.Startup.ShowMouseCursor();
                Owner.Conquest.WaitForKeyPressOrMouseClick();
                Owner.Startup.HideMouseCursor();
                Owner.Services.FloodBox(Screen.Box, 4, 52, 312, 148, backgroundColor);
            }
            Owner.Words.Set($"Page {page + 1}/{pages.Length}");
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 268, 52, 8);
            Owner.Words.Set(pages[page]);
            Owner.BlockText.DrawTextChunk(36, 12, 60, 1);
        }
    }

    /// <summary>
    /// Selection-merges entry names across every enabled source into ascending case-insensitive
    /// order. Entries before firstEntry are counted but not drawn, and the return value is the
    /// total counted, so entryTally - firstEntry entries are visible.
    /// </summary>
    private ushort ListCivilopediaEntries(ushort firstEntry, ushort part, short width)
    {
        const short leftMargin = 10;
        short horizontalOrigin = leftMargin;
        const short topMargin = 16;
        short verticalOrigin = topMargin;
        ushort entryTally = 0;
        // Each pass looks for the smallest name strictly after lastName. Starting at "a" with the
        // sentinel "zzz" means names sorting at or below "a", or at or above "zzz", are never
        // listed. Because the comparison is strict, a later entry with the same name as one
        // already listed is skipped.
        string lastName = "a";

        do
        {
            string nextName = "zzz";
            ushort nextIndex = 0xFFFF;
            ushort nextKind = 0xFFFF;
            // Sources and index ranges: technologies 0–66, buildings 1–45 plus Wealth, Research
            // and Food, units 0–27, terrain 0–11, concepts 0–20 (names reached through the word
            // table at 15460), plus special concepts 100–103.
            FindNextCivilopediaEntry(part, 0, 0, 67, index => GameTables.TechnologyText(index),
                lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextCivilopediaEntry(part, 1, 1, 46, index => GameTables.BuildingRecordText(index),
                lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextSpecialCivilopediaEntry(part, 1, "Food", 102, lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextSpecialCivilopediaEntry(part, 1, "Research", 101, lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextSpecialCivilopediaEntry(part, 1, "Wealth", 100, lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextCivilopediaEntry(part, 2, 0, 28, index => GameTables.UnitText(index),
                lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextCivilopediaEntry(part, 3, 0, 12, index => GameTables.TerrainText(index),
                lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextCivilopediaEntry(part, 4, 0, 21,
                index => Processor.PullGlobalWord((ushort)((index << 1) + 15460)),
                lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextSpecialCivilopediaEntry(part, 4, CivilopediaConcepts.Title(100), 100, lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextSpecialCivilopediaEntry(part, 4, CivilopediaConcepts.Title(101), 101, lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextSpecialCivilopediaEntry(part, 4, CivilopediaConcepts.Title(102), 102, lastName, ref nextName, ref nextIndex, ref nextKind);
            FindNextSpecialCivilopediaEntry(part, 4, CivilopediaConcepts.Title(103), 103, lastName, ref nextName, ref nextIndex, ref nextKind);

            // No source produced a name greater than lastName, so the list is exhausted.
            if (nextKind == 0xFFFF)
            {
                break;
            }

            if ((short)entryTally >= (short)firstEntry)
            {
                string shrunk = Owner.BlockText.ShrinkTextToWidth(nextName, (ushort)width);
                Owner.TextPainter.DrawTextToPrimaryScreen(shrunk, horizontalOrigin, verticalOrigin, 0);
                // Slot numbers are relative to firstEntry. For example, with firstEntry 78, entry
                // 80 goes into slot 2 and its index and kind are stored at word offsets 4 in the
                // two tables. ShowCivilopediaChoice reads the same offsets back.
                ushort indexWordOffset = (ushort)((entryTally - firstEntry) << 1);
                Processor.EmitWord(14194, (ushort)(indexWordOffset + 7296), nextIndex);
                Processor.EmitWord(14194, (ushort)(indexWordOffset + 14076), nextKind);
                // Rows are 7 pixels apart starting at y 16; past y 192 the list moves to the next
                // column, which gives 26 rows per column.
                verticalOrigin += 7;
                if (verticalOrigin > 192)
                {
                    horizontalOrigin += width;
                    verticalOrigin = topMargin;
                }
            }

            entryTally++;
            lastName = nextName;
        }
        while (horizontalOrigin < 300);

        // Flags that the page was filled and more entries may follow; ShowCivilopedia uses this
        // flag to decide whether More advances or wraps.
        Turn.CivilopediaNextPage = (ushort)(horizontalOrigin >= 300 ? 1 : 0);
        return entryTally;
    }

    /// <summary>
    /// Offers one fixed-name entry to the running minimum search; it takes the entry's place only
    /// if the name lies strictly between lastName and the current best.
    /// </summary>
    private void FindNextSpecialCivilopediaEntry(ushort part, ushort kind, string entryName, ushort entryIndex,
        string lastName, ref string nextName, ref ushort nextIndex, ref ushort nextKind)
    {
        // The entry is considered only if its kind matches the requested part or every part
        // (0xFFFF) was requested.
        if (part != kind
            && part != 0xFFFF)
        {
            return;
        }

        if (string.Compare(lastName, entryName, StringComparison.OrdinalIgnoreCase) < 0
            && string.Compare(entryName, nextName, StringComparison.OrdinalIgnoreCase) < 0)
        {
            nextName = entryName;
            nextIndex = entryIndex;
            nextKind = kind;
        }
    }

    /// <summary>
    /// Scans indexes first to end-1 of one source. nameOf gives the data-segment offset of each
    /// name, and the candidate must sort strictly after lastName and strictly before the current
    /// best.
    /// </summary>
    private void FindNextCivilopediaEntry(ushort part, ushort kind, short first, short end, Func<short, ushort> nameOf,
        string lastName, ref string nextName, ref ushort nextIndex, ref ushort nextKind)
    {
        if (part != kind
            && part != 0xFFFF)
        {
            return;
        }

        for (short index = first; index < end; index++)
        {
            string candidate = Processor.PullText(
                CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, nameOf(index)));
            if (Owner.Runtime.CompareTextNoCase(candidate, lastName) <= 0)
            {
                continue;
            }
            // Concept names that CivilopediaConcepts.Replaces reports are left out, so they are
            // not listed alongside their special replacements.
            if (kind == 4 && CivilopediaConcepts.Replaces(candidate))
            {
                continue;
            }
            // On a tie with the current best, the earlier entry is kept.
            if (Owner.Runtime.CompareTextNoCase(candidate, nextName) >= 0)
            {
                continue;
            }
            nextIndex = (ushort)index;
            nextKind = kind;
            nextName = candidate;
        }
    }

    /// <summary>
    /// Waits for a click or key, then maps the pointer position to a slot. The slot number is
    /// 26*column + row.
    /// </summary>
    private ushort ChooseCivilopediaEntryWithMouse(ushort firstEntry, short width, ushort entryTally)
    {
        Owner.Startup.ShowMouseCursor();
        do
        {
            Owner.Startup.ReadMouseState();
        }
        while (Owner.MenuPointerState == 0
               && Owner.Runtime.KeyAvailable() == 0);

        // With width 100, a click at (286, 5) gives column 2 and row -1 (above the list), which
        // ShowCivilopediaChoice turns into 0xFFFE. A click at (30, 5) gives column 0, which turns
        // into 0xFFFF.
        short column = (short)CentralProcessor.SignedQuotient((short)(Owner.MenuPointerHorizontal - 10), width);
        short row = (short)Owner.MenuPointerVertical < 16
            ? (short)(-1)
            : (short)CentralProcessor.SignedQuotient((short)(Owner.MenuPointerVertical - 16), 7);
        ushort chosen = (ushort)(26 * column + row);

        Owner.Startup.HideMouseCursor();
        // A pointer state of 2 or a pending key forces row -1 and column 2, i.e. leave. The key is
        // read so it does not stay in the buffer.
        if (Owner.MenuPointerState == 2)
        {
            row = -1;
            column = 2;
        }
        if (Owner.Runtime.KeyAvailable() != 0)
        {
            Owner.Dialogs.ReadNavigationKey();
            row = -1;
            column = 2;
        }

        return ShowCivilopediaChoice(chosen, row, column, firstEntry, entryTally);
    }

    /// <summary>
    /// Keyboard selection over the visible grid; the highlighted slot always stays below
    /// indexTally.
    /// </summary>
    private ushort ChooseCivilopediaEntryWithKeys(ushort firstEntry, short width, ushort entryTally)
    {
        short selectedColumn = 0;
        short selectedRow = 0;
        short indexTally = (short)(entryTally - firstEntry);
        ushort openSelect;
        short entryLeft, entryTop;
        do
        {
            // The highlight is drawn by swapping colour 15 to 10 in the slot's box before the key
            // is read, and swapping back after, so only the current slot stays marked.
            entryLeft = (short)(selectedColumn * width + 8);
            entryTop = (short)(7 * selectedRow + 15);
            Owner.VideoCard.SubstituteHue(Screen.Box, entryLeft, entryTop, (ushort)(width - 2), 8, 15, 10);
            openSelect = Owner.Dialogs.ReadNavigationKey();
            Owner.VideoCard.SubstituteHue(Screen.Box, entryLeft, entryTop, (ushort)(width - 2), 8, 10, 15);
            switch (openSelect)
            {
                // The four case values are the key words of the arrow keys. Up wraps from row 0 to
                // row 25 of the previous column. Left keeps the row. Right moves only if the entry
                // 26 slots further exists. Down wraps from row 25 to row 0 of the next column,
                // provided the next entry exists.
                case 18432:
                    if (selectedRow != 0)
                    {
                        selectedRow--;
                    }
                    else if (selectedColumn != 0)
                    {
                        selectedColumn--;
                        selectedRow = 25;
                    }
                    break;
                case 19200:
                    if (selectedColumn != 0)
                    {
                        selectedColumn--;
                    }
                    break;
                case 19712:
                    if ((short)(26 * selectedColumn + selectedRow + 26) < indexTally)
                    {
                        selectedColumn++;
                    }
                    break;
                case 20480:
                    if ((short)(26 * selectedColumn + selectedRow + 1) < indexTally)
                    {
                        if (selectedRow >= 25)
                        {
                            selectedRow = 0;
                            selectedColumn++;
                        }
                        else
                        {
                            selectedRow++;
                        }
                    }
                    break;
            }

            // 'm' requests a page change, and Escape or 'x' leaves; Enter or space confirms the
            // highlighted slot.
            if (openSelect == 'm')
            {
                return 0xFFFF;
            }
            if (openSelect == 27 || openSelect == 'x')
            {
                return 0xFFFE;
            }
        }
        while (openSelect != 13 && openSelect != ' ');

        ushort chosen = (ushort)(26 * selectedColumn + selectedRow);
        return ShowCivilopediaChoice(chosen, selectedRow, selectedColumn, firstEntry, entryTally);
    }

    /// <summary>
    /// Turns a grid choice into a result. row -1 means the top bar: column 0 gives 0xFFFF and any
    /// other column gives 0xFFFE. A row past the last visible entry returns 0, which simply redraws
    /// the index.
    /// </summary>
    private ushort ShowCivilopediaChoice(ushort chosen, short row, short column, ushort firstEntry, ushort entryTally)
    {
        if (row >= 0
            && (short)(entryTally - firstEntry) <= (short)chosen)
        {
            return 0;
        }

        if (row >= 0)
        {
            // Records need disk 3, which is requested here before the record itself is shown.
            if (Files.DiskInUse != 3)
            {
                Owner.Startup.AskForDisk(3, 1);
            }
            // Reads back the index and kind that ListCivilopediaEntries stored for this slot.
            ushort selectedWordOffset = (ushort)(chosen << 1);
            ShowCivilopediaRecord(
                Processor.PullWord(14194, (ushort)(selectedWordOffset + 7296)),
                Processor.PullWord(14194, (ushort)(selectedWordOffset + 14076)));
        }
        else
        {
            chosen = column != 0 ? (ushort)0xFFFE : (ushort)0xFFFF;
        }

        Owner.TurnLogic.WaitForKey();
        return chosen;
    }

    /// <summary>
    /// Draws the picture (unless text-only mode is on) and the category caption, and leaves the
    /// entry's name in Words for the title.
    /// </summary>
    private void DrawCivilopediaRecordHeader(ushort dataSegment, ushort scienceIndex, ushort part, short titleHorizontal)
    {
        switch (part)
        {
            case 0:
                if (Turn.CivilopediaWithoutPictures == 0)
                {
                    ushort prerequisite = ObtainFirstPrerequisite(scienceIndex);
                    Owner.Words.Set("iconpg1.pic");
                    // Nine icons per file. Position 13 gives frame 1, so character 6 of
                    // "iconpg1.pic" becomes '2'; the cell is column 13%3=1 and row 13%9/3=1, so
                    // the source rectangle starts at (112, 70).
                    byte frame = (byte)CentralProcessor.SignedQuotient((short)prerequisite, 9);
                    Owner.Words[6] = (byte)(Owner.Words[6] + frame);
                    Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, (GameText)47622, 0);
                    Owner.Helpers.PullAndAssignColors(15590);
                    DrawIcon((ushort)((prerequisite % 3) * 111 + 1),
                        (ushort)((prerequisite % 9 / 3) * 69 + 1), 110, 68, 62, 42);
                }
                Owner.Words.Set(GameTables.TechnologyText((short)scienceIndex));
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                    CivilopediaScienceCategoryHeaderAddress, titleHorizontal, 36, 7);
                break;

            case 1:
                // Building pictures need disk 1; an answer of 0 turns on text-only mode.
                if (Owner.Startup.AskForDisk(1, 0) == 0)
                {
                    Turn.CivilopediaWithoutPictures = 1;
                }
                if (scienceIndex == 100)
                {
                    Owner.Words.Set("Wealth");
                    Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                        CivilopediaBuildingCategoryHeaderAddress, titleHorizontal, 36, 7);
                }
                else if (scienceIndex == 101)
                {
                    Owner.Words.Set("Research");
                    Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                        CivilopediaBuildingCategoryHeaderAddress, titleHorizontal, 36, 7);
                }
                else if (scienceIndex == 102)
                {
                    Owner.Words.Set("Food");
                    Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                        CivilopediaBuildingCategoryHeaderAddress, titleHorizontal, 36, 7);
                }
                else
                {
                    // Only building indexes 2 to 21 have a picture. They are 49x49 cells in
                    // citypix2.pic, four per column. Index 7 gives record 5, so the cell is at
                    // (51, 51); the cell is drawn at (37, 17) and then released.
                    if (scienceIndex > 1 && scienceIndex <= 21 && Turn.CivilopediaWithoutPictures == 0)
                    {
                        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, CivilopediaBuildingsPictureAddress, 0);
                        Owner.Helpers.PullAndAssignColors(15636);
                        ushort iconRecord = (ushort)(scienceIndex - 2u);
                        ushort iconPicture = Owner.VideoCard.ScreenToPicture(1,
                            (ushort)((iconRecord >> 2) * 50 + 1), (ushort)((iconRecord & 3) * 50 + 1), 49, 49);
                        Owner.Services.DrawPictureToScreen(Screen.Box, 37, 17, iconPicture);
                        Owner.Helpers.ReleaseResource(iconPicture, 0);
                    }
                    Owner.Words.Set(GameTables.BuildingRecordText((short)scienceIndex));
                    // Buildings above index 24 are captioned as wonders, the rest as city
                    // improvements.
                    Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                        (short)scienceIndex > 24 ? CivilopediaWonderCategoryHeaderAddress : CivilopediaBuildingCategoryHeaderAddress,
                        titleHorizontal, 36, 7);
                }
                break;

            case 2:
                if (Turn.CivilopediaWithoutPictures == 0)
                {
                    ushort prerequisite = ObtainSecondPrerequisite(scienceIndex);
                    Owner.Words.Set("iconpga.pic");
                    // Six unit icons per file, two columns by three rows. Position 9 gives frame
                    // 1, so 'a' becomes 'b', and the cell is at (161, 61).
                    byte frame = (byte)CentralProcessor.SignedQuotient((short)prerequisite, 6);
                    Owner.Words[6] = (byte)(Owner.Words[6] + frame);
                    Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, (GameText)47622, 0);
                    Owner.Helpers.PullAndAssignColors(15694);
                    DrawIcon((ushort)((prerequisite & 1) * 160 + 1),
                        (ushort)((prerequisite % 6 >> 1) * 61), 158, 61, 88, 42);
                }
                Owner.Words.Set(GameTables.UnitText((short)scienceIndex));
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                    CivilopediaUnitsCategoryHeaderAddress, titleHorizontal, 36, 7);
                // The unit's own sprite comes from the word table at 54670, indexed by unit, and
                // is drawn at (216, 48).
                Owner.Services.DrawPictureToScreen(Screen.Box, 216, 48,
                    Processor.PullWord(dataSegment, (ushort)((scienceIndex << 1) + 54670)));
                break;

            case 3:
                if (Turn.CivilopediaWithoutPictures == 0)
                {
                    ushort prerequisite = ObtainTechnologyCategory(scienceIndex);
                    Owner.Words.Set("iconpgt1.pic");
                    // Terrain icons: six per file, three columns by three rows of 107x87 cells.
                    // Character 7 of "iconpgt1.pic" holds the frame digit.
                    byte frame = (byte)CentralProcessor.SignedQuotient((short)prerequisite, 6);
                    Owner.Words[7] = (byte)(Owner.Words[7] + frame);
                    Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, (GameText)47622, 0);
                    if (Screen.VideoGraphicsMode != 0)
                    {
                        // In graphics mode the terrain palette is loaded and applied, and only
                        // then is hue 253 set to grey again. That keeps the background colour
                        // chosen in ShowCivilopediaRecord after the palette change.
                        Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, CivilopediaTerrainPaletteAddress, 50622);
                        Owner.VideoCard.AssignHuesFromHueStructure(50622);
                        Owner.VideoCard.AssignHue(253, VideoGraphicsBitmap.HueFromDigitalLevels(61, 61, 61));
                    }
                    DrawIcon((ushort)(((short)prerequisite % 3) * 107 + 1),
                        (ushort)(((short)prerequisite % 6 / 3) * 87 + 5), 106, 77, 76, 46);
                }
                EmptyMessage().Text(GameTables.TerrainText(scienceIndex));
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                    CivilopediaTerrainCategoryHeaderAddress, titleHorizontal, 36, 7);
                break;

            case 4:
                if (CivilopediaConcepts.IsSpecial(scienceIndex))
                {
                    Owner.Words.Set(CivilopediaConcepts.Title(scienceIndex));
                }
                else
                {
                    // Ordinary concepts take their name from the word at 15460 + 2*index; Words is
                    // already empty, so appending yields just the name.
                    Owner.Words.Append(Processor.PullWord(dataSegment, (ushort)((scienceIndex << 1) + 15460)));
                }
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                    CivilopediaConceptsCategoryHeaderAddress, titleHorizontal, 36, 7);
                break;
        }
    }

    /// <summary>
    /// Lists prerequisites, what this advance allows, and who discovered it. Technology records are
    /// 22 bytes, with the name at +1242 and the two prerequisite bytes at +1262 and +1263; 0xFF
    /// means none.
    /// </summary>
    private void DrawTechnologyCivilopediaDetails(ushort dataSegment, ushort scienceIndex, short titleHorizontal,
        ushort backgroundColor, short cursorVertical)
    {
        cursorVertical += 8;
        Owner.Words.Clear();

        ushort recordOffset = (ushort)(22 * scienceIndex);
        byte firstPrerequisite = Processor.PullByte(dataSegment, (ushort)(recordOffset + 1262));
        byte secondPrerequisite;
        if (firstPrerequisite != 0xFF)
        {
            Message("Requires ").Text(GameTables.TechnologyText((sbyte)firstPrerequisite));
        }
        secondPrerequisite = Processor.PullByte(dataSegment, (ushort)(recordOffset + 1263));
        if (secondPrerequisite != 0xFF)
        {
            Owner.Words.Append(" and ");
            Owner.Words.Append(GameTables.TechnologyText((sbyte)secondPrerequisite));
        }
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 32, cursorVertical, 1);
        cursorVertical += 16;

        Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextAllows, 32, cursorVertical, 1);
        cursorVertical += 8;
        short allowsRowTop = cursorVertical;

        // Each of the 72 advances that has this one as either prerequisite is listed with its
        // other prerequisite in parentheses. The byte is sign-extended first, so an 0xFF entry
        // becomes 0xFFFF and never matches.
        for (ushort candidate = 0; candidate < 72; candidate++)
        {
            ushort candidateOffset = (ushort)(22 * candidate);
            if ((ushort)(sbyte)Processor.PullByte(dataSegment, (ushort)(candidateOffset + 1262))
                == scienceIndex)
            {
                Owner.Words.Set((ushort)(candidateOffset + 1242));
                byte otherPrerequisite = Processor.PullByte(dataSegment, (ushort)(candidateOffset + 1263));
                if (otherPrerequisite != 0xFF)
                {
                    Owner.Words.Append(" (with ");
                    Owner.Words.Append(GameTables.TechnologyText((sbyte)otherPrerequisite));
                    Owner.Words.Append(")");
                }
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 40, cursorVertical, 9);
                cursorVertical += 8;
            }
            if ((ushort)(sbyte)Processor.PullByte(dataSegment, (ushort)(candidateOffset + 1263))
                == scienceIndex)
            {
                Owner.Words.Set((ushort)(candidateOffset + 1242));
                byte otherPrerequisite = Processor.PullByte(dataSegment, (ushort)(candidateOffset + 1262));
                if (otherPrerequisite != 0xFF)
                {
                    Owner.Words.Append(" (with ");
                    Owner.Words.Append(GameTables.TechnologyText((sbyte)otherPrerequisite));
                    Owner.Words.Append(")");
                }
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 40, cursorVertical, 9);
                cursorVertical += 8;
            }
        }
        cursorVertical += 4;

        // Units are 34-byte records with the required advance at +32. The sprite is chosen from
        // the word table at 54478, offset by the human player's participant index.
        for (ushort candidate = 0; candidate < 28; candidate++)
        {
            ushort candidateOffset = (ushort)(34 * candidate);
            if (Tables.UnitKindWordAt(candidateOffset, 32) == scienceIndex)
            {
                Owner.Services.DrawPictureToScreen(Screen.Box, 40, cursorVertical - 4,
                    Processor.PullWord(dataSegment,
                        (ushort)((candidate + (Owner.World.PersonParticipantIndex << 5) + 64 << 1) + 54478)));
                Message(GameTables.UnitTextAt(candidateOffset)).Text(" unit");
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 60, cursorVertical, 12);
                cursorVertical += 12;
            }
        }

        // Buildings 1–45 are 30-byte records with the required advance at +28; index 25 and above
        // is labelled a Wonder.
        for (ushort candidate = 1; candidate <= 45; candidate++)
        {
            ushort candidateOffset = (ushort)(30 * candidate);
            if (Tables.BuildingWordAt(candidateOffset, 28) == scienceIndex)
            {
                Owner.CityOperations.DrawResourceIcon((short)candidate, 40, (short)(cursorVertical - 2));
                Message(GameTables.BuildingRecordTextAt(candidateOffset))
                    .Text((short)candidate > 24 ? " Wonder" : " improvement");
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 60, cursorVertical, 2);
                cursorVertical += 12;
            }
        }

        // Wealth and Research share the advance required by buildings 10 and 12; Food uses advance
        // 12 directly.
        ushort wealthTech = Tables.BuildingWord(10, 28);
        if (scienceIndex == wealthTech)
        {
            Owner.CityOperations.DrawResourceIcon(10, 40, (short)(cursorVertical - 2));
            Message("Wealth (converts 50% shields to gold)");
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 60, cursorVertical, 2);
            cursorVertical += 12;
        }

        ushort researchTech = Tables.BuildingWord(12, 28);
        if (scienceIndex == researchTech)
        {
            Owner.CityOperations.DrawResourceIcon(12, 40, (short)(cursorVertical - 2));
            Message("Research (converts 50% shields to science)");
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 60, cursorVertical, 2);
            cursorVertical += 12;
        }

        const ushort foodBuildingTech = 12;
        if (scienceIndex == foodBuildingTech)
        {
            Message("Food (converts 50% shields to food)");
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 60, cursorVertical, 2);
            cursorVertical += 12;
        }

        // If nothing was listed, the cursor has moved only by the 4-pixel gap. The "Allows"
        // heading, drawn 12 pixels above, is then redrawn in the background colour to erase it.
        if ((short)(allowsRowTop + 4) == cursorVertical)
        {
            Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextAllowsSecond, 32,
                cursorVertical - 12, backgroundColor);
        }

        // The human player's record for this advance: 0xFFFE and 0 pick stored texts, 0xFFFF shows
        // nothing, and any other value names the civilization it was taken from.
        ushort discoverer = (ushort)Owner.World.Participants[Owner.World.PersonParticipantIndex]
            .ScienceObtainedSince[scienceIndex];
        if (discoverer == 0xFFFE)
        {
            Owner.Words.Set((ushort)15854);
        }
        else if (discoverer == 0xFFFF)
        {
            Owner.Words.Clear();
        }
        else if (discoverer == 0)
        {
            Owner.Words.Set((ushort)15875);
        }
        else
        {
            Message("(Taken from ").Text(Tables.CivilizationPlural(discoverer)).Text(")");
        }
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), titleHorizontal, 48, 7);
    }

    /// <summary>
    /// Wealth, Research and Food: the advance that allows the project and what half the net
    /// shields become.
    /// </summary>
    private void DrawSpecialProjectDetails(short requiredTech, string product, short cursorVertical)
    {
        Owner.Words.Set("Requires ");
        Owner.Words.Append(GameTables.TechnologyText(requiredTech));
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 12, cursorVertical, 9);
        cursorVertical += 8;
        Owner.Words.Set("Cost: Continuous project (no end).");
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 12, cursorVertical, 9);
        cursorVertical += 8;
        Owner.Words.Set("Effect: Converts 50% net shields to " + product + " each turn.");
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 12, cursorVertical, 2);
    }

    /// <summary>
    /// Shows requirement, cost and upkeep. Wealth, Research and Food take their requirement from
    /// buildings 10 and 12 and from advance 12.
    /// </summary>
    private void DrawImprovementCivilopediaDetails(ushort scienceIndex, short cursorVertical)
    {
        if (scienceIndex == 100)
        {
            DrawSpecialProjectDetails((short)Tables.BuildingWord(10, 28), "Gold", cursorVertical);
        }
        else if (scienceIndex == 101)
        {
            DrawSpecialProjectDetails((short)Tables.BuildingWord(12, 28), "Science", cursorVertical);
        }
        else if (scienceIndex == 102)
        {
            DrawSpecialProjectDetails(12, "Food", cursorVertical);
        }
        else
        {
            // Building records are 30 bytes: +24 is cost in tens of shields, +26 upkeep, +28
            // required advance. A value of 6 at +24 prints "Cost: 60 shields."
            ushort recordOffset = (ushort)(30 * scienceIndex);
            Owner.Words.Set("Requires ");
            ushort requiredTech = Tables.BuildingWordAt(recordOffset, 28);
            Owner.Words.Append(GameTables.TechnologyText((short)requiredTech));
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 12, cursorVertical, 9);
            cursorVertical += 8;
            Owner.Words.Set("Cost: ");
            Owner.Words.Append(Owner.Runtime.IntegerToText((short)(10 * (short)Tables.BuildingWordAt(recordOffset, 24)), 10));
            Owner.Words.Append(" shields.");
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 12, cursorVertical, 9);
            cursorVertical += 8;
            Owner.Words.Set("Maintenance: $");
            Owner.Words.Append(Owner.Runtime.IntegerToText((short)Tables.BuildingWordAt(recordOffset, 26), 10));
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 12, cursorVertical, 12);
            if (scienceIndex == 10)
            {
                cursorVertical += 8;
                Owner.Words.Set("Allows city Wealth (50% shields -> gold).");
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 12, cursorVertical, 2);
            }
            else if (scienceIndex == 12)
            {
                cursorVertical += 8;
                Owner.Words.Set("Allows city Research (50% shields -> science).");
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 12, cursorVertical, 2);
            }
        }
    }

    /// <summary>
    /// Unit records are 34 bytes: +16 movement, +20 attack, +22 defense, +24 cost in tens, +32
    /// required advance. Unit 25 has a second requirement appended.
    /// </summary>
    private void DrawUnitCivilopediaDetails(ushort scienceIndex, short cursorVertical)
    {
        ushort recordOffset = (ushort)(34 * scienceIndex);
        Owner.Words.Set("Requires ");
        ushort requiredTech = Tables.UnitKindWordAt(recordOffset, 32);
        Owner.Words.Append(GameTables.TechnologyText((short)requiredTech));
        if (scienceIndex == 25)
        {
            Owner.Words.Append(" and Nuclear Fission");
        }
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 100, cursorVertical, 9);
        cursorVertical += 8;

        Owner.Words.Set("Cost: ");
        Owner.Words.Append(Owner.Runtime.IntegerToText((short)(10 * (short)Tables.UnitKindWordAt(recordOffset, 24)), 10));
        Owner.Words.Append(" resources.");
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 100, cursorVertical, 9);
        cursorVertical += 8;

        Owner.Words.Set("Attack Strength: ");
        Owner.Words.Append(Owner.Runtime.IntegerToText((short)Tables.UnitKindWordAt(recordOffset, 20), 10));
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 100, cursorVertical, 12);
        cursorVertical += 8;

        Owner.Words.Set("Defense Strength: ");
        Owner.Words.Append(Owner.Runtime.IntegerToText((short)Tables.UnitKindWordAt(recordOffset, 22), 10));
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 100, cursorVertical, 12);
        cursorVertical += 8;

        Owner.Words.Set("Movement Rate: ");
        Owner.Words.Append(Owner.Runtime.IntegerToText((short)Tables.UnitKindWordAt(recordOffset, 16), 10));
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 100, cursorVertical, 0);

        // Successor returns -1 when the unit has no upgrade. Otherwise the price comes from
        // UnitUpgradeRules.Cost with both units' cost fields.
        int upgradeSuccessor = UnitUpgradeRules.Successor(scienceIndex);
        if (upgradeSuccessor != -1)
        {
            int upgradePrice = UnitUpgradeRules.Cost(
                (short)Tables.UnitKindWord(scienceIndex, 24), (short)Tables.UnitKindWord(upgradeSuccessor, 24));
            cursorVertical += 12;
            Owner.Words.Set("Can be upgraded to ");
            Owner.Words.Append(GameTables.UnitText(upgradeSuccessor));
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 100, cursorVertical, 9);
            cursorVertical += 8;
            Owner.TextPainter.DrawTextToPrimaryScreen($"for ${upgradePrice} in a city.", 100, cursorVertical, 9);
        }
    }

    /// <summary>
    /// Prints yields for this terrain and, in a second pass at index + 12, for its variant, then
    /// movement and defense. Terrain records are 19 bytes: +12 movement, +13 defense, +14 food, +15
    /// shields, +16 trade.
    /// </summary>
    private void DrawTerrainCivilopediaDetails(ushort dataSegment, ushort scienceIndex, short cursorVertical)
    {
        for (ushort terrainGroup = scienceIndex;
            (short)(scienceIndex + 12) >= (short)terrainGroup;
            terrainGroup += 12)
        {
            // The second pass is skipped when field 14 of the base terrain equals 2.
            if (terrainGroup != scienceIndex
                && Tables.TerrainField((ushort)scienceIndex, 14) == 2)
            {
                break;
            }

            ushort recordOffset = (ushort)(19 * terrainGroup);
            Owner.TextPainter.DrawTextToPrimaryScreen(
                (GameText)GameTables.TerrainTextAt(recordOffset), 12, cursorVertical, 1);
            cursorVertical += 8;

            // A word at 1098 + 12*index holds the irrigation change and the word 4 bytes later the
            // mining change. Only values below -1 count, and the improved yield is base - value -
            // 1; food 1 with -2 gives 2 with irrigation.
            ushort worksedOffset = (ushort)(1098 + 12 * scienceIndex);
            sbyte food = (sbyte)Tables.TerrainFieldAt(recordOffset, 14);
            short foodIrrigated = (short)Processor.PullWord(dataSegment, worksedOffset);
            if (food != 0 || (short)foodIrrigated < -1)
            {
                Message("Food: ").Number(food);
                if (food >= 3)
                {
                    Owner.Words.Append("*");
                }
                if ((short)foodIrrigated < -1)
                {
                    Owner.Words.Append(" (");
                    Owner.Words.Append(Owner.Runtime.IntegerToText((short)(food - foodIrrigated - 1), 10));
                    if (food >= 2)
                    {
                        Owner.Words.Append("*");
                    }
                    Owner.Words.Append(" with Irrigation)");
                }
                Owner.Words.Append(" units.");
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, cursorVertical, 9);
                cursorVertical += 8;
            }

            sbyte shields = (sbyte)Tables.TerrainFieldAt(recordOffset, 15);
            short shieldsMined = (short)Processor.PullWord(dataSegment, (ushort)(worksedOffset + 4));
            if (shields != 0 || (short)shieldsMined < -1)
            {
                Owner.Words.Set("Production: ");
                // Indexes 2 and 11 print production with a "0/" prefix.
                if (scienceIndex == 2 || scienceIndex == 11)
                {
                    Owner.Words.Append("0/");
                }
                Owner.Words.Append(Owner.Runtime.IntegerToText(shields, 10));
                if ((short)shieldsMined < -1)
                {
                    short mined = (short)(shields - shieldsMined - 1);
                    Owner.Words.Append(" (");
                    Owner.Words.Append(Owner.Runtime.IntegerToText(mined, 10));
                    if (mined >= 3)
                    {
                        Owner.Words.Append("*");
                    }
                    Owner.Words.Append(" with Mining)");
                }
                Owner.Words.Append(" units.");
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, cursorVertical, 9);
                cursorVertical += 8;
            }

            sbyte trade = (sbyte)Tables.TerrainFieldAt(recordOffset, 16);
            // Trade is always printed for indexes 0 to 2, with a road value one higher than the
            // base.
            if (trade != 0 || (short)scienceIndex <= 2)
            {
                Message("Trade: ").Number(trade);
                if (trade != 0)
                {
                    Owner.Words.Append("%");
                }
                if (trade >= 3)
                {
                    Owner.Words.Append("*");
                }
                if ((short)scienceIndex <= 2)
                {
                    Owner.Words.Append(" (");
                    Owner.Words.Append(Owner.Runtime.IntegerToText((short)(trade + 1), 10));
                    Owner.Words.Append("% with Roads)");
                }
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, cursorVertical, 9);
                cursorVertical += 8;
            }

            if (terrainGroup == 7)
            {
                Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextNothing, 16, cursorVertical, 9);
                cursorVertical += 8;
            }
            cursorVertical += 4;
        }

        Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TopicFirstIfGovernmentIsDespotismAnarchy, 16, cursorVertical, 9);
        cursorVertical += 8;
        Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextFirstIfGovernmentIsRepublicDemocracy, 16, cursorVertical, 9);
        cursorVertical += 12;

        // The last two lines use the base terrain's record. The bonus is 50 times field 13 minus
        // 100, so 3 prints "+50%" and 2 prints "+0%".
        ushort thisOffset = (ushort)(19 * scienceIndex);
        Owner.Words.Set("Movement cost: ");
        Owner.Words.Append(Owner.Runtime.IntegerToText((sbyte)Tables.TerrainFieldAt(thisOffset, 12), 10));
        Owner.Words.Append(" MP");
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 12, cursorVertical, 12);
        cursorVertical += 8;

        Owner.Words.Set("Defense bonus: +");
        Owner.Words.Append(Owner.Runtime.IntegerToText(
            (short)(50 * (sbyte)Tables.TerrainFieldAt(thisOffset, 13) - 100), 10));
        Owner.Words.Append("%");
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 12, cursorVertical, 12);
    }

    /// <summary>
    /// Linear search of tally bytes starting at origin in segment 14110; it returns the first
    /// matching position or 0xFFFF. It also sets the extra segment register to 14110 as a side
    /// effect.
    /// </summary>
    private ushort FindInScienceList(ushort origin, int tally, ushort scienceIndex)
    {
        ushort foundIndex = 0xFFFF;
        for (int candidate = 0; candidate < tally; candidate++)
        {
            Processor.SegmentExtra.Word = (ushort)14110;
            if ((ushort)(sbyte)Processor.PullByte(Processor.SegmentExtra.Word, (ushort)(origin + candidate))
                == scienceIndex)
            {
                foundIndex = (ushort)candidate;
                break;
            }
        }
        return foundIndex;
    }
}
