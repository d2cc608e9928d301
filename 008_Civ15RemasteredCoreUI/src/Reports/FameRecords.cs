/*
 * Keeps a six-entry Hall of Fame in a far memory segment and loads and saves it as one 276-byte
 * block through the scratch buffer. It also draws the Hall of Fame, the end-of-game rank ladder
 * and the top-five-cities screens. Each record is 46 bytes: score at +0, difficulty at +2, the
 * schism, wonder and citizen scores at +4, +8 and +0xA, year at +6, population at +0xC, leader
 * name at +0xE and civilization name at +0x1E. AttachHallOfFameRecord inserts the current game by
 * weighted score and shows the table through ShowHallOfFame. If the player then asks to clear the
 * table, it wipes the table and inserts the game again. Text is built in Owner.Words, but several
 * steps copy bytes straight into the scratch buffer behind it, so the order of copies and appends
 * matters.
 */
using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.UI.Reports;

/// <summary>
/// Ranks civilisations and displays the game results and Hall of Fame screens.
/// </summary>
public class FameRecords(IGameEngine owner)
    : GameComponent(owner), IFameRecords
{
    private const ushort HallOfFameSegment = 0x3772;
    /// <summary>
    /// Segment of the rank title strings, which sit 25 bytes apart: offsets 0 to 475 hold the 20
    /// rank titles, and 500 to 575 hold the header lines read by PullRankTitle.
    /// </summary>
    private const ushort RankTitleSegment = 0x36D4;
    /// <summary>
    /// Data-segment buffer used both for disk transfers and as the text that Owner.Words is read
    /// back from; appending by copying to ScratchBuffer + Words.Length depends on this.
    /// </summary>
    private const ushort ScratchBuffer = 0xBA06;
    private const ushort HallOfFameEntries = 0x37D2;
    private const ushort RecordLength = 46;
    /// <summary>
    /// Six records of 46 bytes: 6 × 46 = 276, the whole block moved to and from disk.
    /// </summary>
    private const ushort HallOfFameByteCount = 276;
    /// <summary>
    /// Highest rank index: ranks run 0 to 19, and the title for rank r is at (19 − r) × 25 in the
    /// title segment.
    /// </summary>
    private const short RankLimit = 19;
    /// <summary>
    /// Table of word-sized string addresses, indexed by difficulty × 2, whose string is appended
    /// after the leader's name.
    /// </summary>
    private const ushort DifficultyLevelsBase = 0x33A2;
    private const ushort FameFileOpenMode = 0x8102;
    private const ushort FameFileCreateMode = 0x8302;
    private const ushort FameFilePermissions = 0x80;
    /// <summary>
    /// Number of town slots scanned; a slot whose ConditionMarker is 255 is unused.
    /// </summary>
    private const short TownCapacity = 128;

    private static readonly GameText HallOfFameTitleStringAddress =
        new GameText(0x33BE, "CIVILIZATION");
    private static readonly GameText HallOfFameSubtitleStringAddress =
        new GameText(0x33CB, "HALL OF FAME");
    private static readonly GameText TopCitiesTitleStringAddress =
        new GameText(0x3486, "The Top Five Cities in the World");

    /// <summary>
    /// Difficulty name strings for levels 0 to 4, appended after the score; a stored difficulty
    /// above 4 gets no name.
    /// </summary>
    private static readonly ushort[] DifficultyNameAddresses =
    [
        0x3412, 0x341E, 0x3429,
        0x3433, 0x343B
    ];

    /// <summary>
    /// Erases every record in the Hall of Fame, marking each entry as vacant.
    /// </summary>
    public void ClearHallOfFame()
    {
        using JournalScope scope = Processor.Journal.Scope("WipeHallOfFame()");
        Processor.SegmentExtra.Word = HallOfFameSegment;
        for (int entryIndex = 0; entryIndex < 6; entryIndex++)
        {
            // A score of −1 marks the slot vacant, and DrawFameRecord shows any score of 0 or less
            // as " ---". Only the score word is written, so the other fields keep their old bytes.
            SetFameScore(entryIndex, -1);
        }
    }

    /// <summary>
    /// Loads the Hall of Fame records from the FAME.DTA disk file.
    /// </summary>
    public void LoadHallOfFame()
    {
        using JournalScope scope = Processor.Journal.Scope("ImportHallOfFame()");
        // Clearing first means a short read leaves six vacant slots rather than whatever the
        // segment held before.
        ClearHallOfFame();
        short handle = Owner.Runtime.OpenHandle("fame.dta",
            FameFileOpenMode, FameFilePermissions);
        // The file is read into the scratch buffer in the data segment, then copied into the
        // record segment as one 276-byte block. The open creates a missing file, so a new, empty
        // file leaves the records vacant.
        if (Owner.Runtime.ReadHandle(handle, ScratchBuffer, HallOfFameByteCount) == HallOfFameByteCount)
        {
            Owner.Runtime.MoveFarData(Processor.SegmentData.Word, ScratchBuffer,
                HallOfFameSegment, HallOfFameRecordAddress(0), HallOfFameByteCount);
        }
        // The handle is closed whether or not the full block was read.
        Owner.Runtime.CloseHandle(handle);
    }

    /// <summary>
    /// Saves the Hall of Fame records to the FAME.DTA disk file.
    /// </summary>
    public void SaveHallOfFame()
    {
        using JournalScope scope = Processor.Journal.Scope("StoreHallOfFame()");
        short handle = Owner.Runtime.OpenHandle("fame.dta",
            FameFileCreateMode, FameFilePermissions);
        // The records are staged in the scratch buffer because WriteHandle takes only an offset in
        // the data segment.
        Owner.Runtime.MoveFarData(HallOfFameSegment, HallOfFameRecordAddress(0),
            Processor.SegmentData.Word, ScratchBuffer, HallOfFameByteCount);
        Owner.Runtime.WriteHandle(handle, ScratchBuffer, HallOfFameByteCount);
        Owner.Runtime.CloseHandle(handle);
    }

    /// <summary>
    /// Displays the Hall of Fame, highlighting the record just earned.
    /// </summary>
    /// <param name="newPlace">The new record index, or 65535 to show no highlight.</param>
    /// <returns>1 if the player chose to clear the Hall of Fame, otherwise 0.</returns>
    public ushort ShowHallOfFame(ushort newPlace)
    {
        using JournalScope scope = Processor.Journal.Scope($"DisplayHallOfFame({newPlace})");
        // Clears the whole 320×200 screen to colour 15 before drawing the titles and rule.
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 15);
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(HallOfFameTitleStringAddress, 160, 16, 0);
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(HallOfFameSubtitleStringAddress, 160, 24, 0);
        Owner.VideoCard.RenderLine(Screen.Box, 80, 32, 240, 32, 14);
        // Each drawn record takes 26 rows (8 + 8 + 10), so five records starting at row 40 end at
        // row 170, above the prompt at 189.
        short entryTop = 40;
        for (ushort slot = 0; slot < 6; slot++)
        {
            // Only five of the six slots are shown; the sixth is drawn only when it holds the new
            // record.
            if (slot != newPlace && slot == 5)
            {
                break;
            }
            // When the new record is in slot 5, slot 4 is skipped so that the new one still
            // appears as the fifth entry on screen.
            if (newPlace == 5 && slot == 4)
            {
                continue;
            }
            entryTop = DrawFameRecord(slot, newPlace, entryTop);
        }
        // 65535 means no new record, so the clear prompt and its box appear only right after a
        // game has been added.
        if (newPlace != 65535)
        {
            Owner.TextPainter.DrawTextToPrimaryScreen((GameText)(ushort)0x346A, 252, 189, 0);
            Owner.Dialogs.DrawBox(236, 187, 60, 10, 11);
        }
        ushort keyCode = (ushort)Owner.Conquest.WaitForKeyPressOrMouseClick();
        // Only 'c' or 'C' (ASCII 99 or 67) pressed after a new record returns 1; any other key, or
        // viewing without a new record, returns 0.
        return (ushort)(newPlace != 65535 && (keyCode == 99 || keyCode == 67) ? 1 : 0);
    }

    /// <summary>
    /// Attaches the current game to the Hall of Fame, recording it if it qualifies.
    /// </summary>
    /// <returns>The record index added to the Hall of Fame, or 65535 if unranked.</returns>
    public ushort AttachHallOfFameRecord()
    {
        using JournalScope scope = Processor.Journal.Scope("AttachHallOfFameRecord()");
        ushort newPlace = 65535;
        for (int slot = 0; slot < 6; slot++)
        {
            ushort slotAddress = HallOfFameRecordAddress(slot);
            // Weighted score of the stored record is (difficulty + 2) × score, kept as a signed
            // 16-bit value; for example, score 500 at difficulty 1 weighs 1500.
            short recordedScore = (short)((Processor.PullWord(
                HallOfFameSegment, (ushort)(slotAddress + 2)) + 2)
                * Processor.PullWord(HallOfFameSegment, slotAddress));
            // The current game is weighted the same way by HardnessTier: raw 800 at tier 3 (4000)
            // outranks raw 1200 at tier 1 (3600).
            short currentScore = (short)((Owner.World.HardnessTier + 2) * Scoring.HallOfFameScore);
            // The first slot whose record the game beats takes it, and slot 5 is taken regardless,
            // so every game enters the table.
            if (recordedScore < currentScore || slot == 5)
            {
                // Copies from the bottom up (4→5, 3→4, …) so no record is overwritten before it is
                // moved; the old slot 5 record is dropped.
                for (int moveIndex = 5; moveIndex > slot; moveIndex--)
                {
                    Owner.Runtime.MoveFarData(HallOfFameSegment,
                        HallOfFameRecordAddress(moveIndex - 1), HallOfFameSegment,
                        HallOfFameRecordAddress(moveIndex), RecordLength);
                }
                // The human player's participant index selects the leader name (14 bytes) and
                // plural civilization name (16 bytes) copied into the record.
                short leaderIndex = (short)Owner.World.PersonParticipantIndex;
                Processor.EmitWord(HallOfFameSegment, slotAddress, (ushort)Scoring.HallOfFameScore);
                Owner.Runtime.MoveFarData(Processor.SegmentData.Word,
                    Tables.LeaderName(leaderIndex), HallOfFameSegment, (ushort)(slotAddress + 0xE), 14);
                Owner.Runtime.MoveFarData(Processor.SegmentData.Word,
                    Tables.CivilizationPlural(leaderIndex), HallOfFameSegment, (ushort)(slotAddress + 0x1E), 16);
                // The raw score and difficulty are stored separately; the weighting is recomputed
                // on each comparison and display.
                Processor.EmitWord(HallOfFameSegment, (ushort)(slotAddress + 2), (ushort)Owner.World.HardnessTier);
                Processor.EmitWord(HallOfFameSegment, (ushort)(slotAddress + 4), (ushort)Scoring.SchismShare);
                Processor.EmitWord(HallOfFameSegment, (ushort)(slotAddress + 8), (ushort)Scoring.WonderScore);
                Processor.EmitWord(HallOfFameSegment, (ushort)(slotAddress + 0xA), (ushort)Scoring.CitizenScore);
                Processor.EmitSignedWord(HallOfFameSegment, (ushort)(slotAddress + 6), Owner.World.Season);
                ushort population = Owner.Helpers.ComputePlayerPopulation(leaderIndex);
                Processor.SegmentExtra.Word = HallOfFameSegment;
                Processor.EmitWord(HallOfFameSegment, (ushort)(slotAddress + 0xC), population);
                if (ShowHallOfFame((ushort)slot) == 0)
                {
                    newPlace = (ushort)slot;
                    break;
                }
                // Clearing wipes every record, including the one just written. Setting slot to −1
                // lets the loop increment restart at slot 0, so the game is inserted into the
                // empty table and shown again.
                ClearHallOfFame();
                slot = -1;
            }
        }
        return newPlace;
    }

    /// <summary>
    /// Ranks the conquest result and displays the game results screen.
    /// </summary>
    public void ShowGameResultsScreen(ushort rankGiven, ushort score)
    {
        using JournalScope scope = Processor.Journal.Scope($"DisplayGameResultsScreen({rankGiven}, {score})");
        // When score is 0, the caller's rank is used as given; otherwise the rank is recomputed
        // from the score below.
        short rank = (short)rankGiven;
        short percentile = 0;
        if (score != 0)
        {
            // Rating = score × (HardnessTier + 1) / 50; for example, score 1000 at tier 2 gives
            // 3000 / 50 = 60.
            percentile = CentralProcessor.SignedQuotient((short)(score * (Owner.World.HardnessTier + 1)), 50);
            rank = -1;
            // Because tier² / 3 rises with tier, rank ends as the highest tier − 1 whose threshold
            // is below the rating. For rating 60, tier 13 gives 56 and tier 14 gives 65, so rank
            // is 12. A rating of 0 or less leaves rank −1 and nothing is drawn; above 133, rank is
            // 19.
            for (short tier = 1; tier <= 20; tier++)
            {
                if (CentralProcessor.SignedQuotient((short)(tier * tier), 3) < percentile)
                {
                    rank = (short)(tier - 1);
                }
            }
        }
        if (rank >= 0)
        {
            // Only a caller-supplied rank can exceed 19, since the computed rank tops out at 19.
            if (rank > RankLimit)
            {
                rank = RankLimit;
            }
            Owner.Startup.HideMouseCursor();
            // The current screen is saved to the back screen here and copied back at the end, so
            // the caller's display returns unchanged.
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            Owner.Services.PerformSound(34, 0);
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 15);
            Owner.UnitOperations.DrawBusyIndicator();
            Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 200, 140, 40, 60, Screen.Box, 10, 10);
            Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 240, 140, 40, 60, Screen.Box, 270, 10);
            DrawingBox.TypefaceIndex = 7;
            Owner.Helpers.FillBoxWithMotif(80, 4, 160, 27);
            Owner.Dialogs.DrawShadowBox(80, 4, 159, 26, 11, 8);
            // A different string is appended after the player's rank title in the given-rank and
            // scored cases.
            ushort adjective;
            if (score == 0)
            {
                // Each PullRankTitle overwrites the scratch text, so each line is drawn before the
                // next pull.
                PullRankTitle(500);
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 6, 15);
                PullRankTitle(525);
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 14, 15);
                adjective = 13425;
            }
            else
            {
                PullRankTitle(550);
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 6, 15);
                PullRankTitle(575);
                // The rating is appended to the header title at offset 575 to form the second
                // header line.
                Owner.Words.Append(Owner.Runtime.IntegerToText(percentile, 10));
                Owner.Words.Append("% exceeds even");
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 14, 15);
                adjective = 13442;
            }
            // Rank r's title is read from (19 − r) × 25: rank 19 from offset 0, rank 0 from offset
            // 475.
            PullRankTitle((ushort)((RankLimit - rank) * 0x19));
            Owner.Words.Append(adjective);
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 22, 15);
            // Titles stack upward from row 184 at 8 rows per rank, so rank 0 is at the bottom and
            // rank 12 is at row 88. The player's rank is drawn in colour 0, lower ranks in colour
            // 7, and higher ranks are not drawn.
            for (short displayRank = 0; displayRank <= rank; displayRank++)
            {
                PullRankTitle((ushort)((RankLimit - displayRank) * 0x19));
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160,
                    (short)(displayRank * -8 + 0xB8), (ushort)(displayRank == rank ? 0 : 7));
            }
            // Recolours the player's row from colour 15 to 14, starting one row above its text at
            // 183 − rank × 8, across the 160-pixel-wide ladder.
            Owner.VideoCard.SubstituteHue(Screen.Box, 80, 0xB7 - rank * 8, 160, 8,
                15, 14);
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.Services.PerformSound(1, 0);
            DrawingBox.TypefaceIndex = 1;
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Startup.ShowMouseCursor();
        }
    }

    /// <summary>
    /// Displays the top five cities of the conquest with their statistics.
    /// </summary>
    public void ShowTopCities()
    {
        using JournalScope scope = Processor.Journal.Scope("DisplayTopCities()");
        const int topCities = 5;
        // Parallel arrays kept in descending score order, with −1 marking an empty slot.
        short[] bestScores = new short[topCities];
        short[] bestTowns = new short[topCities];
        for (int slot = 0; slot < topCities; slot++)
        {
            bestTowns[slot] = -1;
            bestScores[slot] = -1;
        }
        for (short townIndex = 0; townIndex < TownCapacity; townIndex++)
        {
            if (Owner.World.Towns[townIndex].ConditionMarker != 255)
            {
                // HandleCity recomputes the town so that CityTurn's happy and unhappy figures
                // belong to it before they are read.
                Owner.CityOperations.HandleCity(townIndex, -1);
                // Score = size + happy − unhappy + 10 per wonder held; for example, size 8 with 4
                // happy, 2 unhappy and one wonder scores 20.
                short score = (short)(Owner.World.Towns[townIndex].TrueExtent + CityTurn.Happy - CityTurn.Unhappy);
                for (int wonder = 1; wonder <= 21; wonder++)
                {
                    if (Owner.World.MarvelTownIndex[wonder] == townIndex)
                    {
                        score += 10;
                    }
                }
                for (int slot = 0; slot < topCities; slot++)
                {
                    // The strict comparison keeps an earlier town ahead on ties, and only a score
                    // of 0 or more can displace an empty −1 slot.
                    if (bestScores[slot] < score)
                    {
                        // Moves entries slot to 3 one place later and drops the fifth; for
                        // example, [12, 8, −1, −1, −1] plus 10 becomes [12, 10, 8, −1, −1].
                        for (int shift = 3; shift >= slot; shift--)
                        {
                            bestScores[shift + 1] = bestScores[shift];
                            bestTowns[shift + 1] = bestTowns[shift];
                        }
                        bestScores[slot] = score;
                        bestTowns[slot] = townIndex;
                        break;
                    }
                }
            }
        }
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 3);
        Owner.TextPainter.DrawTextWithShadow(TopCitiesTitleStringAddress, 80, 12, 15);
        short entryTop = 32;
        for (short slot = 0; slot < topCities; slot++)
        {
            // Only filled slots are drawn and advance entryTop, so fewer than five cities leave no
            // gaps.
            if (bestScores[slot] != -1)
            {
                short townIndex = bestTowns[slot];
                EmptyMessage().Number(slot + 1).Text(". ").City(townIndex)
                    .Text(" (").Text(Tables.CivilizationName(Owner.World.Towns[townIndex].ParticipantIndex)).Text(")");
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160,
                    (short)(entryTop + 3), Tables.PlayerColour(Owner.World.Towns[townIndex].ParticipantIndex));
                // HandleCity runs again because the ranking pass left CityTurn holding the last
                // town scanned, and DrawCitizenIcons reads its specialist count.
                Owner.CityOperations.HandleCity(townIndex, -1);
                Owner.CityOperations.DrawCitizenIcons(townIndex, 48, (short)(entryTop + 10),
                    CityTurn.Specialists, 160);
                // Wonder icons begin 8 pixels after the citizen row, whose width is size × 8
                // clamped to 0 to 160; size 12 puts the first icon at 48 + 96 + 8 = 152.
                short iconLeft = (short)(48 + Owner.Helpers.ClampValue(Owner.World.Towns[townIndex].TrueExtent * 8, 0, 160) + 8);
                for (int wonder = 1; wonder <= 21; wonder++)
                {
                    if (Owner.World.MarvelTownIndex[wonder] == townIndex)
                    {
                        // Each wonder advances the position by 19 pixels, but an icon starting at
                        // 293 or further right is not drawn.
                        if (iconLeft < 293)
                        {
                            Owner.CityOperations.DrawResourceIcon((short)(wonder + 24), iconLeft, (short)(entryTop + 12));
                        }
                        iconLeft += 19;
                    }
                }
                Owner.Dialogs.DrawBox(8, entryTop, 303, 25,
                    Tables.PlayerColour(Owner.World.Towns[townIndex].ParticipantIndex));
                entryTop += 32;
            }
        }
        Owner.Conquest.WaitForKeyPressOrMouseClick();
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>
    /// Record i starts 46 × i bytes after HallOfFameEntries; entry 2 is at 0x37D2 + 92 = 0x382E.
    /// </summary>
    private static ushort HallOfFameRecordAddress(int entryIndex) =>
        (ushort)(HallOfFameEntries + entryIndex * RecordLength);

    /// <summary>
    /// The signed read makes the −1 vacancy marker negative.
    /// </summary>
    private short FameScore(int entryIndex) =>
        Processor.PullSignedWord(HallOfFameSegment, HallOfFameRecordAddress(entryIndex));

    private void SetFameScore(int entryIndex, short score) =>
        Processor.EmitWord(HallOfFameSegment, HallOfFameRecordAddress(entryIndex), (ushort)score);

    private ushort FameDifficulty(int entryIndex) =>
        Processor.PullWord(HallOfFameSegment, (ushort)(HallOfFameRecordAddress(entryIndex) + 2));

    private short FameYear(int entryIndex) =>
        (short)Processor.PullWord(HallOfFameSegment, (ushort)(HallOfFameRecordAddress(entryIndex) + 6));

    private short FamePopulation(int entryIndex) =>
        Processor.PullSignedWord(HallOfFameSegment, (ushort)(HallOfFameRecordAddress(entryIndex) + 0xC));

    /// <summary>
    /// Draws one record as three lines and returns the next top row, 26 rows lower, whether the
    /// slot is filled or vacant.
    /// </summary>
    private short DrawFameRecord(ushort placeIndex, ushort newPlace, short verticalLocation)
    {
        ushort recordAddress = HallOfFameRecordAddress(placeIndex);
        Processor.SegmentExtra.Word = HallOfFameSegment;
        if (FameScore(placeIndex) <= 0)
        {
            Owner.Words.Set(" ---");
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, verticalLocation, 0);
            return (short)(verticalLocation + 0x1A);
        }
        EmptyMessage().Number(placeIndex + 1).Text(". ");
        // The leader name is copied straight into the scratch buffer at the current text end,
        // which appends it to Owner.Words.
        Owner.Runtime.MoveFarData(HallOfFameSegment, (ushort)(recordAddress + 0xE),
            Processor.SegmentData.Word, (ushort)(ScratchBuffer + Owner.Words.Length), 16);
        Owner.Words.Append(", ");
        Processor.SegmentExtra.Word = HallOfFameSegment;
        // The difficulty selects a word-sized string address from the table at
        // DifficultyLevelsBase.
        Owner.Words.Append(Processor.PullGlobalWord((ushort)((FameDifficulty(placeIndex) << 1)
            + DifficultyLevelsBase)));
        Owner.Words.Append(" of the ");
        Owner.Runtime.MoveFarData(HallOfFameSegment, (ushort)(recordAddress + 0x1E),
            Processor.SegmentData.Word, (ushort)(ScratchBuffer + Owner.Words.Length), 16);
        // Records where the " to <year>" tail begins, so the tail can be cut off below.
        ushort rulerLength = Owner.Words.Length;
        Owner.Words.Append(" to ");
        Processor.SegmentExtra.Word = HallOfFameSegment;
        short rulerYear = FameYear(placeIndex);
        Owner.Words.Append(Owner.Runtime.IntegerToText(Math.Abs(rulerYear), 10));
        Owner.Words.Append(rulerYear < 0 ? (ushort)0x33F1 : (ushort)0x33F6);
        // If the line plus an 8-pixel margin would reach 320 pixels, a zero byte at rulerLength
        // drops the year tail.
        if ((short)(Owner.TextPainter.MeasureTextWidth(Owner.Words.ToString()) + 8) >= 320)
        {
            Processor.EmitGlobalByte((ushort)(ScratchBuffer + rulerLength), 0);
        }
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, verticalLocation, 0);
        verticalLocation += 8;
        Owner.Words.Set("Population: ");
        Processor.SegmentExtra.Word = HallOfFameSegment;
        Owner.Helpers.FormatPopulation(FamePopulation(placeIndex));
        Owner.Words.Append(", Score: ");
        Processor.SegmentExtra.Word = HallOfFameSegment;
        Owner.Words.Append(Owner.Runtime.IntegerToText(FameScore(placeIndex), 10));
        Processor.SegmentExtra.Word = HallOfFameSegment;
        ushort difficulty = FameDifficulty(placeIndex);
        // Keeps the index inside the five-entry DifficultyNameAddresses table.
        if (difficulty <= 4)
        {
            Owner.Words.Append(DifficultyNameAddresses[difficulty]);
        }
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 20, verticalLocation, 7);
        verticalLocation += 8;
        Owner.Words.Set("    --- CIVILIZATION RATING: ");
        // Rating = (difficulty + 1) × score / 50, the same formula as the results screen; score
        // 1000 at difficulty 2 shows 60%. The score is read through SegmentExtra, so it depends on
        // the assignment above still holding the record segment.
        Owner.Words.Append(Owner.Runtime.IntegerToText(
            (short)(((short)FameDifficulty(placeIndex) + 1) * (short)Processor.PullWord(Processor.SegmentExtra.Word, recordAddress) / 50), 10));
        Owner.Words.Append("% ---");
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 20, verticalLocation, 12);
        verticalLocation += 10;
        if (placeIndex == newPlace)
        {
            // After the three lines, verticalLocation is 26 below the first line, so the highlight
            // starts 2 rows above the text and recolours 15 to 14 over a 296 × 26 area.
            Owner.VideoCard.SubstituteHue(Screen.Box, 4, verticalLocation - 0x1C, 296, 26,
                15, 14);
        }
        return verticalLocation;
    }

    /// <summary>
    /// Copies a 32-byte title over the start of the scratch buffer, replacing the current text of
    /// Owner.Words.
    /// </summary>
    private void PullRankTitle(ushort offset) =>
        Owner.Runtime.MoveFarData(RankTitleSegment, offset, Processor.SegmentData.Word,
            ScratchBuffer, 32);
}
