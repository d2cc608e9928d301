/*
 * Sets up a new game and rebuilds civilizations during play. ConfigureFreshGame runs a fixed
 * chain: difficulty, an optional Europe start mode, the number of rivals, a world reset, the tribe
 * pick, CreateCivilization for all eight slots, and a welcome screen. Later steps read what
 * earlier ones stored in Owner.World and in the fields polandSlot and trueLineup. Once play has
 * begun, CreateCivilization and DestroyCivilization reuse the same RemakeCivilization and
 * SettleCivilization path to reset a slot and place a new civilization in it, and that slot can
 * return with its alternate leader. The remaining public methods cut picture handles for screen
 * regions into word tables in emulated global memory, and they load or show the government
 * pictures.
 */
using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.UI.Opening;

/// <summary>
/// Keeps two pieces of state between calls. polandSlot is chosen in StartCivilizations, and
/// trueLineup is set by ChooseTribe when true start locations are used. SettleCivilization reads
/// both while RoundTally is 0.
/// </summary>
public class NewGameSetup : GameComponent, INewGameSetup
{
    public NewGameSetup(IGameEngine owner)
        : base(owner)
    {
    }

    /// <summary>
    /// Order matters here. ChooseTribe reads the ComputerRivalTally that ChooseCompetition sets.
    /// ClearWorld must run before ChooseTribe because it resets each slot's ChiefVisuals to -1 and
    /// SessionPreferenceMarkers to 250, and ChooseTribe then changes both. StartCivilizations
    /// depends on the PersonParticipantIndex and trueLineup produced by ChooseTribe.
    /// </summary>
    public void ConfigureFreshGame()
    {
        using (JournalScope section = Processor.Journal.Scope("ConfigureFreshGame()"))
        {
            Owner.Startup.HideMouseCursor();
            // Copies the full 320x200 back screen onto the visible screen with the cursor hidden,
            // before the first menu is drawn.
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Startup.ShowMouseCursor();
            DrawingBox.TypefaceIndex = 7;
            ChooseDifficulty();
            ChooseEuropeStarts();
            ChooseCompetition();
            ClearWorld();
            ChooseTribe();
            StartCivilizations();
            WelcomeHumanPlayer();
        }
    }

    /// <summary>
    /// Returns 0 without touching the slot when it is the human's slot and RoundTally is non-zero,
    /// so the human's civilization is rebuilt only while RoundTally is 0. Otherwise it returns
    /// RemakeCivilization's result: 0 when settling the slot failed, 1 in every other case.
    /// </summary>
    public ushort CreateCivilization(short participantIndex)
    {
        using JournalScope _ = Processor.Journal.Scope($"ConstructCivilization({participantIndex})");
        ushort result = 0;
        if (participantIndex != Owner.World.PersonParticipantIndex || Owner.World.RoundTally == 0)
        {
            result = RemakeCivilization(participantIndex);
        }
        return result;
    }

    public void DestroyCivilization(short participantIndex, short firstParticipantIndex)
    {
        using JournalScope _ = Processor.Journal.Scope($"EliminateCivilization({participantIndex}, {firstParticipantIndex})");
        // Runs only for a slot other than 0 and the human's, and only when that slot owns no live
        // town according to OwnsCity.
        if (participantIndex != 0 && participantIndex != Owner.World.PersonParticipantIndex && !OwnsCity(participantIndex))
        {
            GameMessage dialog = Message(Tables.CivilizationName(participantIndex)).Text("\ncivilization\ndestroyed\nby ").Text(Tables.CivilizationPlural(firstParticipantIndex))
                .Text("!\n");
            short humanIndex = Owner.World.PersonParticipantIndex;
            // Uses dialog style 5 when bit 0x40 of the human's relation toward the fallen
            // civilization is set, and 2 otherwise. Style 3 overrides both when the human was the
            // destroyer.
            Screen.DialogStyle = (ushort)((Owner.World.Participants[humanIndex].Relations[participantIndex] & 0x40) != 0 ? 5 : 2);
            if (firstParticipantIndex == humanIndex)
            {
                Screen.DialogStyle = 3;
            }
            Owner.TurnHooks.ShowDialog(47622, 100, 80);
            Owner.Conquest.DestroySpaceship(participantIndex);
            Owner.UnitOperations.AttachReplayContent(13, (byte)participantIndex, (byte)firstParticipantIndex);
            UnitMemory unitMemory = new UnitMemory(Processor);
            // Destroys each of the slot's 128 unit records that still exists.
            for (short unit = 0; unit < 128; unit++)
            {
                if (unitMemory.Exists(participantIndex, unit))
                {
                    Owner.UnitOperations.DestroyUnit(participantIndex, unit);
                }
            }
            // Clears this participant's bit in each of the 80x50 ChartSight cells. For participant
            // 3 the mask is ~8 = 0xF7. For participant 7 it is ~128, which truncated to sbyte is
            // 0x7F and still clears only bit 7.
            sbyte mask = (sbyte)(~(1 << (int)participantIndex));
            for (int i = 0; i < 80; i++)
            {
                for (int j = 0; j < 50; j++)
                {
                    Owner.World.ChartSight[i, j] = (sbyte)(Owner.World.ChartSight[i, j] & mask);
                }
            }
            // Rebuilds the emptied slot at once. Because the slot is not the human's, this runs
            // RemakeCivilization, which either settles a reborn civilization or drops the slot
            // from LiveRealms when settling fails.
            CreateCivilization(participantIndex);
        }
    }

    /// <summary>
    /// Balances starting positions after the slots have been founded. A slot's first unit record
    /// sits at 1536 * participant; byte 3 is not 255 when the record is live, and bytes 1 and 2
    /// hold its x and y. Each live first unit gets a rating from RateStartLocation. A slot trailing
    /// the best by more than 3 receives an extra unit of kind 0 worth 3 points, and then one
    /// technology per point still missing. Returns the chosen best-rated slot, or 65535 when no
    /// slot has a live first unit.
    /// </summary>
    public ushort CharacterizeStartLocation()
    {
        using JournalScope _ = Processor.Journal.Scope("CharacterizeStartLocation()");
        short[] ratings = new short[8];
        // The first pass asks for the continent identifier at each live first unit's square; the
        // return value is not kept here.
        for (ushort participant = 1; participant < 8; participant++)
        {
            ushort troop = (ushort)(1536 * participant);
            if (Troops.PullAt(troop, 3) != 255)
            {
                Owner.MapOperations.ObtainContinentIdentifier((sbyte)Troops.PullAt(troop, 1), (sbyte)Troops.PullAt(troop, 2));
            }
        }
        ushort isolatedMarkers = 0;
        short bestRating = 0;
        for (ushort participant = 1; participant < 8; participant++)
        {
            ushort troop = (ushort)(1536 * participant);
            if (Troops.PullAt(troop, 3) != 255)
            {
                short nearest = NearestCivilization(participant, troop);
                // Marks slots whose nearest rival on the same continent is 10 or more away but not
                // absent (999). A marked slot wins the tie for the returned slot below.
                if (nearest >= 10 && nearest != 999)
                {
                    isolatedMarkers |= (ushort)(1 << (byte)participant);
                }
                short rating = RateStartLocation(troop, nearest);
                if (rating > bestRating)
                {
                    bestRating = rating;
                }
                ratings[participant] = rating;
            }
        }
        short chosenParticipant = -1;
        for (ushort participant = 1; participant < 8; participant++)
        {
            ushort troop = (ushort)(1536 * participant);
            if (Troops.PullAt(troop, 3) != byte.MaxValue)
            {
                Owner.Words.Set("Skills: ");
                // Worked example: the best rating is 7 and this slot has 2. The gap of 5 exceeds
                // 3, so the rating becomes 5 and a kind-0 unit appears on the first unit's square.
                // The loop below then adds 7 - 5 = 2 technologies. A gap of exactly 3 gets 3
                // technologies and no unit.
                if ((short)(bestRating - ratings[participant]) > 3)
                {
                    ratings[participant] += 3;
                    Owner.UnitOperations.CreateUnit((short)participant, 0, (sbyte)Troops.PullAt(troop, 1), (sbyte)Troops.PullAt(troop, 2));
                    Owner.Words.Append("Settlers+");
                }
                // The condition is re-evaluated on each pass, but ratings[participant] does not
                // change inside the loop, so the number of technologies equals the remaining gap.
                // Each UncoverTechnology result is turned into a text reference by * 22 + 1242 and
                // appended.
                for (ushort step = 0; (short)(bestRating - ratings[participant]) > (short)step; step++)
                {
                    if (step != 0)
                    {
                        Owner.Words.Append("+");
                    }
                    Owner.Words.Append((ushort)((ushort)(Owner.Advisors.UncoverTechnology((short)participant, 0) * 22) + 1242));
                }
                // A boosted slot cannot reach the best rating, because the +3 is applied only when
                // the gap exceeds 3. So only slots that started at the best rating get "NONE". The
                // first such slot is taken, and a later one replaces it only when its isolation
                // bit is set.
                if (ratings[participant] == bestRating)
                {
                    Owner.Words.Append("NONE");
                    if (chosenParticipant == -1 || (isolatedMarkers & (1 << (byte)participant)) != 0)
                    {
                        chosenParticipant = (short)participant;
                    }
                }
            }
        }
        // The cast turns -1 into 65535 when no slot qualified.
        return (ushort)chosenParticipant;
    }

    /// <summary>
    /// Loads several pictures and stores handles for screen regions into word tables through
    /// SavePicture. The unit sprite branch depends on VideoGraphicsMode, and the last loop
    /// recolours and cuts the city sprites of all eight players.
    /// </summary>
    public void ShowTribeSelection()
    {
        using (Processor.Journal.Scope("DisplayTribeSelection()"))
        {
            Owner.Startup.AskForDisk(7, 1);
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileSpaceshipPartsPicture);
            // Copies the 160x150 region at 160,50 of the back screen to the same place on the
            // picture screen.
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 160, 50, 160, 150, Screen.PictureScreenBox, 160, 50);
            for (int i = 0; i < 3; i++)
            {
                // Cuts three 41x58 cells side by side, starting at x 160 and 42 pixels apart, into
                // word entries 0..2 of the table at 57186.
                SavePicture(57186, i, 1, (ushort)(42 * i + 160), 142, 41, 58);
            }
            if (Screen.VideoGraphicsMode != 0)
            {
                CutVideoGraphicsUnitSprites();
            }
            else
            {
                CutEnhancedGraphicsUnitSprites();
            }
            if (Screen.VideoGraphicsMode != 0)
            {
                Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileSpaceshipPictureSecond);
                // The palette file is loaded to address 48622. The 48 bytes that start 6 bytes
                // further on, at 48628, are then copied to 27444.
                Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, GameTexts.FileSpaceshipPalette, 48622);
                for (int j = 0; j < 48; j++)
                {
                    Processor.EmitGlobalByte((ushort)(27444 + j), Processor.PullGlobalByte((ushort)(48628 + j)));
                }
            }
            // Cuts two rows of eight 16x16 cells, one at y 48 from x 0 and one at y 96 from x 128,
            // into the tables at 45690 and 45722.
            for (int k = 0; k < 8; k++)
            {
                SavePicture(45690, k, 1, (ushort)(k << 4), 48, 16, 16);
                SavePicture(45722, k, 1, (ushort)((k << 4) + 128), 96, 16, 16);
            }
            SavePicture(45754, 0, 1, 48, 32, 16, 16);
            // Writes entries 1..15 only; entry 0 of the tables at 28158 and 28190 is not set here.
            for (int l = 1; l < 16; l++)
            {
                SavePicture(28158, l, 1, (ushort)(l << 4), 64, 16, 16);
                SavePicture(28190, l, 1, (ushort)(l << 4), 80, 16, 16);
            }
            // Cuts three rows of twenty 7x15 cells from x 160, at y 0, 16 and 32, one table per
            // row. Each table holds 20 words, which is 40 bytes and matches the gap between 53788,
            // 53828 and 53868.
            for (int m = 0; m < 20; m++)
            {
                ushort horizontalLocation = (ushort)(7 * m + 160);
                SavePicture(53788, m, 1, horizontalLocation, 0, 7, 15);
                SavePicture(53828, m, 1, horizontalLocation, 16, 7, 15);
                SavePicture(53868, m, 1, horizontalLocation, 32, 7, 15);
            }
            for (int n = 0; n < 4; n++)
            {
                SavePicture(32492, n, 1, (ushort)((n << 4) + 80), 128, 16, 16);
            }
            // Entry 7 is Mouse.Picture, the normal cursor (SpritePictureAt(7 << 1) in goto mode).
            for (int index = 0; index < 8; index++)
            {
                SavePicture(54478, index, 1, (ushort)(index << 4), 32, 16, 16);
            }
            for (int index = 0; index < 8; index++)
            {
                // Cuts two rows of four 7x7 cells. index & 3 picks the column, 8 pixels apart from
                // x 129, and index & 4 picks the row, y 33 or 41. For example, index 5 gives x
                // 137, y 41.
                SavePicture(54494, index, 1, (ushort)(((index & 3) << 3) + 129), (ushort)(((index & 4) << 1) + 33), 7, 7);
            }
            for (int index = 0; index < 9; index++)
            {
                SavePicture(28310, index, 1, (ushort)(index << 3), 128, 8, 16);
            }
            // Sixteen 15x15 cells at y 113 and eight at y 97, each starting one pixel into its
            // 16-pixel column.
            for (int index = 0; index < 16; index++)
            {
                SavePicture(54510, index, 1, (ushort)((index << 4) + 1), 113, 15, 15);
            }
            for (int index = 0; index < 8; index++)
            {
                SavePicture(54542, index, 1, (ushort)((index << 4) + 1), 97, 15, 15);
            }
            SavePicture(47232, 0, 1, 153, 41, 7, 7);
            SavePicture(57100, 0, 1, 176, 128, 20, 9);
            // Recolours and cuts the city sprites for each of the eight players, so every player
            // has entries in the 54606 table after this call.
            for (int index = 0; index < 8; index++)
            {
                CutPlayerCitySprites(index);
            }
        }
    }

    /// <summary>
    /// Chooses the government picture file from the human's RegimeKind and knowledge of technology
    /// 20, then loads it. Its top-left 160x60 region is kept on the picture screen at 160,140,
    /// which is where ShowRevolutionScreen takes its four 40-pixel portraits from.
    /// </summary>
    public void LoadGovernmentGraphics()
    {
        using (Processor.Journal.Scope("ImportGovernmentGraphics()"))
        {
            Owner.Startup.AskForDisk(2, 1);
            short regimeKind = Owner.World.Participants[Owner.World.PersonParticipantIndex].RegimeKind;
            int digit;
            if (regimeKind != 3)
            {
                // The digit is '0' plus RegimeKind / 2, except kind 3, which gets '3'. For
                // example, kind 1 gives govt0, kind 2 gives govt1, and kinds 4 and 5 give govt2.
                // The letter is 'm' when the kind is not 3 and the human knows technology 20, so
                // kind 2 with that technology loads govt1m.pic.
                digit = (ushort)(regimeKind / 2 + 48);
            }
            else
            {
                digit = 51;
            }
            char level = (char)digit;
            char variant = ((regimeKind != 3 && Owner.Advisors.PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, 20) != 0) ? 'm' : 'a');
            string imageName = $"govt{level}{variant}.pic";
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, imageName);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 160, 60, Screen.PictureScreenBox, 160, 140);
            // Asks for disk 0 again once the picture is loaded.
            Owner.Startup.AskForDisk(0, 1);
        }
    }

    /// <summary>
    /// Does nothing while the human's RegimeKind is 0. Otherwise it announces the new government in
    /// the newspaper. It then fills the lower half of the screen with colour 15 and shows four
    /// captioned portraits from the region LoadGovernmentGraphics placed, and waits for a key or
    /// click.
    /// </summary>
    public void ShowRevolutionScreen()
    {
        using (Processor.Journal.Scope("DisplayRevolutionScreen()"))
        {
            if (Owner.World.Participants[Owner.World.PersonParticipantIndex].RegimeKind != 0)
            {
                Owner.Advisors.DrawAdvisorScenery();
                Message(Tables.CivilizationName(Owner.World.PersonParticipantIndex)).Text(" government\nchanged to ");
                Owner.Words.Append(Tables.GovernmentName(Owner.World.Participants[Owner.World.PersonParticipantIndex].RegimeKind));
                Owner.Words.Append("!\n");
                Owner.Paper.ShowNewspaper(-2);
                Owner.Startup.HideMouseCursor();
                Owner.Services.FloodBox(Screen.Box, 0, 100, 320, 100, 15);
                DrawingBox.TypefaceIndex = 6;
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(GameTexts.TextNewCabinet, 160, 102);
                DrawingBox.TypefaceIndex = 2;
                for (int i = 0; i < 4; i++)
                {
                    // Portrait i is the 40x60 strip at x 160 + 40i on the picture screen, drawn at
                    // 20 + 80i, 118. Its caption is the word at 12204 + 2i, and the last position
                    // of Words is overwritten with 0 before drawing. Odd captions sit at y 186
                    // instead of 180, which staggers them.
                    Owner.VideoCard.RenderImage(Screen.PictureScreenBox, (ushort)(40 * i + 160), 140, 40, 60, Screen.Box, (ushort)(80 * i + 20), 118);
                    Owner.Words.Set(Processor.PullGlobalWord((ushort)((i << 1) + 12204)));
                    Owner.Words[Owner.Words.Length - 1] = 0;
                    Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 80 * i + 40, (i & 1) != 0 ? 186 : 180);
                }
                DrawingBox.TypefaceIndex = 1;
                Owner.Startup.ShowMouseCursor();
                Owner.Conquest.WaitForKeyPressOrMouseClick();
                Owner.Advisors.RecoverAdvisorScenery();
            }
        }
    }

    /// <summary>
    /// Marks the slot's starship arrival season as -1 and fills its 180-byte block (15 rows of 12
    /// bytes) at 5856 + 180 * participantIndex with 255. For participant 2 this covers 6216 to
    /// 6395. The writes go through SegmentExtra, which stays set to 14194 afterwards.
    /// </summary>
    public void ClearSpaceshipContent(short participantIndex)
    {
        using (Processor.Journal.Scope($"WipeSpaceshipContent({participantIndex})"))
        {
            Owner.World.Participants[participantIndex].StarshipArrivalSeason = -1;
            Processor.SegmentExtra.Word = 14194;
            for (int i = 0; i < 15; i++)
            {
                for (int j = 0; j < 12; j++)
                {
                    Processor.EmitByte(Processor.SegmentExtra.Word, (ushort)(180 * participantIndex + 12 * i + j + 5856), byte.MaxValue);
                }
            }
        }
    }

    /// <summary>
    /// Recolours slots 1..7 to their OriginalColours pair, except slots whose leader is 16 or
    /// above, which get 12 and 15.
    /// </summary>
    public void ApplyCivilizationColours()
    {
        ApplyColours(withAddedCivilizations: true);
    }

    public void CutPolishUnitSprites(int playerIndex)
    {
        // Without display 1 and the back screen's display nothing is cut, so nothing is loaded.
        if (!Owner.VideoCard.Displays.ContainsKey(1) || !Owner.VideoCard.Displays.ContainsKey(new Civ_1_5_Remastered.Imaging.Pictures.CivilizationRectangle(Processor, CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, Screen.BackScreenBox)).DisplayIndex))
        {
            return;
        }
        // Loads the second spaceship picture, recolours and cuts one player's city sprites from
        // it, and then loads the diffs picture.
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileSpaceshipPictureSecond);
        CutPlayerCitySprites(playerIndex);
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileDiffsPicture, 1);
    }

    public void CutPlayerCitySprites(int playerIndex)
    {
        // Copies back-screen rows 160..191 up to rows 128..159 and recolours only the copy, so
        // rows 160..191 keep their original hues between calls.
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 160, 320, 32, Screen.BackScreenBox, 0, 128);
        int names = playerIndex << 1;
        int primary = Tables.PlayerColourAt(names);
        int secondary = Tables.PlayerSecondaryColourAt(names);
        // Pixels already in hue 15 or 7 are moved to 11 or 3 before hue 10 is replaced by the
        // primary colour. This way, when the primary is 15 or 7, the existing pixels are not
        // merged with the newly painted ones.
        if (primary == 15)
        {
            Owner.VideoCard.SubstituteHue(Screen.BackScreenBox, 0, 128, 320, 32, 15, 11);
        }
        if (primary == 7)
        {
            Owner.VideoCard.SubstituteHue(Screen.BackScreenBox, 0, 128, 320, 32, 7, 3);
        }
        // The 12/15 pair, which SetColours gives the Poles and the Japanese, is painted as two-row
        // stripes. i / 2 % 2 is 0 for rows 0 and 1 (primary), 1 for rows 2 and 3 (secondary), and
        // so on.
        if (primary == 12 && secondary == 15)
        {
            for (int i = 0; i < 32; i++)
            {
                byte newValue = (byte)((i / 2 % 2 == 1) ? secondary : primary);
                Owner.VideoCard.SubstituteHue(Screen.BackScreenBox, 0, (ushort)(128 + i), 320, 1, 10, newValue);
            }
        }
        else
        {
            Owner.VideoCard.SubstituteHue(Screen.BackScreenBox, 0, 128, 320, 32, 10, (byte)primary);
        }
        Owner.VideoCard.SubstituteHue(Screen.BackScreenBox, 0, 128, 320, 32, 2, (byte)secondary);
        // Cuts 28 sprites of 15x15: twenty per row in 16-pixel steps from x 1 at y 129, and the
        // last eight at y 145. Each player owns 32 word entries at 54606, of which 28 are used.
        // For example, j 23 gives x 49, y 145.
        for (int j = 0; j < 28; j++)
        {
            SavePicture(54606, (playerIndex << 5) + j, 1, (ushort)((j % 20 << 4) + 1), (ushort)((j / 20 << 4) + 129), 15, 15);
        }
    }

    /// <summary>
    /// Primary and secondary colour per slot 0..7. ApplyColours starts at slot 1, so the first pair
    /// is not applied there.
    /// </summary>
    private static readonly (byte, byte)[] OriginalColours = new(byte, byte)[8]
    {
        (12, 4),
        (15, 7),
        (10, 2),
        (9, 1),
        (14, 10),
        (11, 3),
        (13, 4),
        (7, 8)
    };

    /// <summary>
    /// The slot that becomes Polish at game start. ChoosePolandSlot sets it in StartCivilizations;
    /// -1 matches no slot.
    /// </summary>
    private short polandSlot = -1;

    /// <summary>
    /// Leader number per slot for true start locations, taken from EuropeMap.TrueStartLineup in
    /// ChooseTribe. The position of 16 in it marks the Polish slot.
    /// </summary>
    private int[] trueLineup;

    /// <summary>
    /// The menu returns tier 0..4. When the mouse made the pick and the pointer is left of x 135,
    /// the tier comes from the pointer height instead: (y - 12) / 35, clamped to 0..4. For example,
    /// y 90 gives 78 / 35 = 2. A cancelled menu (-1) falls back to tier 0. Afterwards the left 150
    /// columns are blanked, the portrait is drawn and the right panel is restored from the back
    /// screen.
    /// </summary>
    private void ChooseDifficulty()
    {
        Owner.Words.Set("Difficulty Level...\n Chieftain (easiest)\n Warlord\n Prince\n King\n Emperor (toughest)\n");
        Owner.World.HardnessTier = (short)Owner.Dialogs.ShowMenu(47622, 160, 35, 1);
        if (Mouse.Present != 0 && Menu.MouseUsed != 0)
        {
            Owner.Startup.ReadMouseState();
            if ((short)Owner.MenuPointerHorizontal < 135)
            {
                Owner.World.HardnessTier = (short)Owner.Helpers.ClampValue(((short)Owner.MenuPointerVertical - 12) / 35, 0, 4);
            }
        }
        if (Owner.World.HardnessTier == -1)
        {
            Owner.World.HardnessTier = 0;
        }
        Owner.Startup.HideMouseCursor();
        Owner.Services.FloodBox(Screen.Box, 0, 0, 150, 200, 0);
        DrawDifficultyPortrait(20, 100);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 150, 0, 160, 200, Screen.Box, 150, 0);
        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>
    /// Picks the source cell on the back screen for the current tier: x 80 for odd tiers, x 21 for
    /// even ones, row 35 * tier + 6, size 53x47. For example, tier 3 reads from 80,111.
    /// </summary>
    private void DrawDifficultyPortrait(ushort horizontalLocation, ushort verticalLocation)
    {
        ushort sourceHorizontalLocation = (ushort)(((Owner.World.HardnessTier & 1) != 0) ? 80 : 21);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, sourceHorizontalLocation, (ushort)(35 * Owner.World.HardnessTier + 6), 53, 47, Screen.Box, horizontalLocation, verticalLocation);
    }

    /// <summary>
    /// Runs only when the Europe map is chosen. Menu entry 1 sets EarthGame to 3, and any other
    /// result, a cancel included, sets 2. EuropeMap.TrueStarts later reads this value.
    /// </summary>
    private void ChooseEuropeStarts()
    {
        if (!EuropeMap.Chosen(NewWorld.EarthGame))
        {
            return;
        }
        Owner.Words.Set("Start Locations...\n Random civilizations\n True start locations\n");
        ushort choice = Owner.Dialogs.ShowMenu(47622, 160, 35, 1);
        NewWorld.EarthGame = ((choice == 1) ? ((ushort)3) : ((ushort)2));
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 150, 0, 160, 200, Screen.Box, 150, 0);
        Owner.Startup.ShowMouseCursor();
    }

    private void ChooseCompetition()
    {
        // With true starts the field is fixed at 6 rivals and all eight LiveRealms bits, and no
        // menu is shown. Otherwise the menu lists 7 down to 3 civilizations and repeats while it
        // is cancelled (65535).
        if (EuropeMap.TrueStarts(NewWorld.EarthGame))
        {
            Owner.World.ComputerRivalTally = 6;
            Owner.World.LiveRealms = (short)byte.MaxValue;
            Owner.Startup.HideMouseCursor();
            for (short portrait = 6; portrait >= 0; portrait--)
            {
                DrawDifficultyPortrait((ushort)((portrait << 1) + 20), (ushort)(3 * portrait + 100));
            }
            return;
        }
        Owner.Words.Set("Level of Competition...\n ");
        for (short count = 7; count > 2; count--)
        {
            Owner.Words.Append(Owner.Runtime.IntegerToText(count, 10));
            Owner.Words.Append(" Civilizations\n ");
        }
        do
        {
            Owner.World.ComputerRivalTally = (short)Owner.Dialogs.ShowMenu(47622, 160, 35, 1);
        }
        while ((ushort)Owner.World.ComputerRivalTally == 65535);
        // Maps the menu entry to a rival count of 6 - choice, clamped to 2..6. Entry 0 ("7
        // Civilizations") gives 6 and entry 4 ("3 Civilizations") gives 2. The shift binds after
        // the subtraction, so LiveRealms = 255 >> (6 - rivals): 6 rivals keep all 8 bits, while 2
        // rivals give 15, meaning slots 0..3.
        Owner.World.ComputerRivalTally = (short)Owner.Helpers.ClampValue(6 - Owner.World.ComputerRivalTally, 2, 6);
        Owner.World.LiveRealms = (short)(byte.MaxValue >> 6 - (byte)Owner.World.ComputerRivalTally);
        // On both paths the cursor stays hidden until ChooseTribe shows it again.
        Owner.Startup.HideMouseCursor();
        // Stacks one portrait per rival plus one, each 2 pixels right and 3 down from the one
        // before. Portrait 0, at 20,100, is drawn last.
        for (short portrait = Owner.World.ComputerRivalTally; portrait >= 0; portrait--)
        {
            DrawDifficultyPortrait((ushort)((portrait << 1) + 20), (ushort)(3 * portrait + 100));
        }
    }

    /// <summary>
    /// Resets the world for a new game. It restores the original town labels and colours, sets the
    /// season to -4000, and empties the town slots; a ConditionMarker of 255 is what OwnsCity
    /// treats as no town. It also clears town places, technology founders, MarvelTownIndex entries,
    /// each slot's leader and spaceship, and the ChartSight map.
    /// </summary>
    private void ClearWorld()
    {
        RestoreOriginalCivilizations();
        Owner.World.Season = -4000;
        Owner.World.DiagonalMarkers = 15;
        Owner.World.Extras.WipeAll();
        for (int i = 0; i < 128; i++)
        {
            Owner.World.Towns[i].LabelIndex = byte.MaxValue;
            Owner.World.Towns[i].ConditionMarker = byte.MaxValue;
        }
        for (int j = 0; j < 256; j++)
        {
            Owner.World.TownPlaces[j].X = -1;
        }
        for (int k = 0; k < 72; k++)
        {
            Owner.World.ScienceLeadingFoundVia[k] = 0;
        }
        // Covers 22 entries, 0..21 inclusive.
        for (int l = 0; l <= 21; l++)
        {
            Owner.World.MarvelTownIndex[l] = -1;
        }
        for (short participant = 0; participant < 8; participant++)
        {
            Owner.World.Participants[participant].ChiefVisuals = -1;
            ClearSpaceshipContent(participant);
        }
        for (int m = 0; m < 80; m++)
        {
            for (int n = 0; n < 50; n++)
            {
                Owner.World.ChartSight[m, n] = 0;
            }
        }
        // 250 has bit 4 set. When global byte 6704 holds 78, the mask 32751 clears bits 4 and 15,
        // which leaves 234.
        Owner.World.SessionPreferenceMarkers = 250;
        if (Processor.PullGlobalByte(6704) == 78)
        {
            Owner.World.SessionPreferenceMarkers &= 32751;
        }
    }

    /// <summary>
    /// Builds and shows the tribe menu, maps the pick to PersonParticipantIndex and names the
    /// human's civilization.
    /// </summary>
    private void ChooseTribe()
    {
        Owner.Words.Set("Pick your tribe...\n ");
        _ = Owner.Words.Length;
        int civilizationCount = Owner.World.ComputerRivalTally + 1;
        bool trueStarts = EuropeMap.TrueStarts(NewWorld.EarthGame);
        int entryCount;
        // With true starts the menu lists each playable leader, showing leader 16 as "Poles".
        // Otherwise it lists Poles, Japanese, and then one entry per slot 1..count from each of
        // two text sets, for 2 * count + 2 entries.
        if (trueStarts)
        {
            int[] playableLeaders = EuropeMap.PlayableLeaders;
            foreach (int leader in playableLeaders)
            {
                if (leader == 16)
                {
                    Owner.Words.Append("Poles");
                }
                else
                {
                    Owner.Words.Append(GameTables.LeaderTextAt((ushort)(58 * leader), 32));
                }
                Owner.Words.Append("\n ");
            }
            entryCount = EuropeMap.PlayableLeaders.Length;
        }
        else
        {
            Owner.Words.Append("Poles\n ");
            Owner.Words.Append("Japanese\n ");
            for (int j = 1; j <= civilizationCount; j++)
            {
                Owner.Words.Append(GameTables.LeaderText(j, 32));
                Owner.Words.Append("\n ");
            }
            for (int k = 1; k <= civilizationCount; k++)
            {
                Owner.Words.Append((ushort)(58 * k + 5842));
                Owner.Words.Append("\n ");
            }
            entryCount = 2 * civilizationCount + 2;
        }
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 150, 0, 160, 200, Screen.Box, 150, 0);
        // Each entry past 14 moves the bottom of the panel down by 8 pixels. For example, 7
        // civilizations give 16 entries and a shift of 16: back rows 152..183 go to screen rows
        // 168..199, and back rows 136..151 fill rows 152..167.
        int overflow = entryCount - 14;
        if (overflow > 0)
        {
            int shift = overflow * 8;
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 150, 152, 160, 48 - shift, Screen.Box, 150, 152 + shift);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 150, 152 - shift, 160, shift, Screen.Box, 150, 152);
        }
        Owner.Startup.ShowMouseCursor();
        int choice = (short)Owner.Dialogs.ShowMenu(47622, 160, 27, 1);
        bool isPoland = false;
        bool isJapan = false;
        if (trueStarts)
        {
            // An out-of-range pick, a cancel included, chooses a playable leader at random. The
            // lineup gives each slot its leader. The human takes the slot numbered chosenLeader,
            // or the slot holding 16 when the Poles are picked.
            int chosenLeader = EuropeMap.PlayableLeaders[(choice >= 0 && choice < entryCount) ? choice : Owner.Runtime.Dice.DrawInteger(entryCount)];
            trueLineup = EuropeMap.TrueStartLineup(chosenLeader, Owner.Runtime.Dice.DrawInteger);
            isPoland = chosenLeader == 16;
            Owner.World.PersonParticipantIndex = (isPoland ? ((short)Array.IndexOf(trueLineup, 16)) : ((short)chosenLeader));
        }
        else if (choice == 0)
        {
            isPoland = true;
            Owner.World.PersonParticipantIndex = 1;
        }
        else if (choice == 1)
        {
            isJapan = true;
            Owner.World.PersonParticipantIndex = 1;
        }
        else if (choice >= 2 && choice < civilizationCount + 2)
        {
            Owner.World.PersonParticipantIndex = (short)(choice - 1);
        }
        else if (choice >= civilizationCount + 2 && choice < 2 * civilizationCount + 2)
        {
            int offset = choice - (civilizationCount + 2);
            Owner.World.PersonParticipantIndex = (short)(offset + 9);
        }
        else
        {
            Owner.World.PersonParticipantIndex = 0;
        }
        if (Owner.World.HardnessTier == 0)
        {
            Owner.World.SessionPreferenceMarkers |= 1;
        }
        // Masked with 7 because the index can still be 9 or higher at this point.
        Owner.World.Participants[Owner.World.PersonParticipantIndex & 7].PresentInquiryIndex = -1;
        Owner.World.FollowingCollectionRound += (short)Owner.Runtime.Dice.DrawInteger(50);
        // Sets the twelve words at 55582 to 65535 and clears the twelve at 45602. The second loop
        // then clears entries 3..5 of the first table and, since 55594 = 55582 + 12, entries 9..11
        // as well.
        for (int l = 0; l < 12; l++)
        {
            Processor.EmitGlobalWord((ushort)(55582 + (l << 1)), ushort.MaxValue);
            Processor.EmitGlobalWord((ushort)(45602 + (l << 1)), 0);
        }
        for (int m = 3; m <= 5; m++)
        {
            Processor.EmitGlobalWord((ushort)(55594 + (m << 1)), 0);
            Processor.EmitGlobalWord((ushort)(55582 + (m << 1)), 0);
        }
        // A random pick takes slot DrawInteger(ComputerRivalTally) + 1. A listed alternate leader
        // shows up as an index above 7 and is reduced to its slot.
        bool isRandom = !isPoland && !isJapan && Owner.World.PersonParticipantIndex == 0;
        bool isAlternate = false;
        if (isRandom)
        {
            Owner.World.PersonParticipantIndex = (short)(Owner.Runtime.Dice.DrawInteger(Owner.World.ComputerRivalTally) + 1);
        }
        else if (!isPoland && !isJapan)
        {
            isAlternate = Owner.World.PersonParticipantIndex > 7;
            Owner.World.PersonParticipantIndex &= 7;
        }
        short personParticipantIndex = Owner.World.PersonParticipantIndex;
        int names = personParticipantIndex << 1;
        // Empties the civilization name. NameCivilization fills the human's name only while this
        // first byte is 0, so in the random case the name is set later. The other branches set it
        // here, or use leader 16 or 17, which NameCivilization skips.
        Processor.EmitGlobalByte(Tables.CivilizationNameAt(names), 0);
        if (isRandom)
        {
            Owner.CityNaming.ShowCityFoundedMessage();
            Owner.World.Participants[personParticipantIndex].ChiefVisuals = personParticipantIndex;
            Owner.Names.Set(Tables.LeaderNameAt(names), GameTables.LeaderText(personParticipantIndex, 0));
        }
        else if (isPoland)
        {
            EstablishPoland(personParticipantIndex);
        }
        else if (isJapan)
        {
            EstablishJapan(personParticipantIndex, LeaderPortraits.CityBlock(personParticipantIndex, false) << 4, reserve: true);
        }
        else
        {
            // Leader records are 58 bytes: the leader name at offset 0, the civilization name at
            // 32 and the plural at 16. An empty plural is built as the name plus "s". Alternate
            // leaders use record slot + 8.
            Player player = Owner.World.Participants[personParticipantIndex];
            player.ChiefVisuals = (short)(isAlternate ? (personParticipantIndex + 8) : personParticipantIndex);
            int leaderText = 58 * player.ChiefVisuals;
            Owner.Names.Set(Tables.LeaderNameAt(names), GameTables.LeaderTextAt((ushort)leaderText, 0));
            Owner.Names.Set(Tables.CivilizationNameAt(names), GameTables.LeaderTextAt((ushort)leaderText, 32));
            Owner.Words.Set(GameTables.LeaderTextAt((ushort)leaderText, 16));
            if (Owner.Words[0] == 0)
            {
                Message(Tables.CivilizationNameAt(names)).Text("s");
            }
            Owner.Names.Set(Tables.CivilizationPluralAt(names), Owner.Words.ToString());
        }
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen((GameText)Tables.CivilizationPluralAt(names), 46, 92, 15);
    }

    private void EstablishPoland(short participantIndex)
    {
        // Takes the slot's label block. Reserve labels are written unless the human plays leader
        // 17, because that human's EstablishJapan call in ChooseTribe already filled the same
        // labels from 224 on.
        EstablishPoland(participantIndex, LeaderPortraits.CityBlock(participantIndex, false) << 4, Owner.World.Participants[Owner.World.PersonParticipantIndex].ChiefVisuals != 17);
    }

    private void EstablishPoland(short participantIndex, int firstLabel, bool reserve)
    {
        // Turns a slot into the Poles: leader 16, fixed names, colours 12/15, three global bytes,
        // recut sprites and 16 city labels from firstLabel (CityBlock * 16). Bytes 13818 and 13819
        // are the pair SettleCivilization reads as the start x and y of leader 16 (13786 + 2 *
        // 16).
        Player player = Owner.World.Participants[participantIndex];
        ushort names = (ushort)(participantIndex << 1);
        player.ChiefVisuals = 16;
        Owner.Names.Set(Tables.LeaderNameAt(names), "Casimir Great");
        Owner.Names.Set(Tables.CivilizationNameAt(names), "Polish");
        Owner.Names.Set(Tables.CivilizationPluralAt(names), "Poles");
        SetColours(names, 12, 15);
        Processor.EmitGlobalByte(13818, 35);
        Processor.EmitGlobalByte(13819, 14);
        Processor.EmitGlobalByte(14664, 14);
        CutPolishUnitSprites(participantIndex);
        ApplyPolishCityNames(firstLabel, reserve);
    }

    private void EstablishJapan(short participantIndex, int firstLabel, bool reserve)
    {
        // Same steps for leader 17. Bytes 13820 and 13821 are its start x and y pair in the same
        // 13786 table.
        Player player = Owner.World.Participants[participantIndex];
        ushort names = (ushort)(participantIndex << 1);
        player.ChiefVisuals = 17;
        Owner.Names.Set(Tables.LeaderNameAt(names), "Tokugawa");
        Owner.Names.Set(Tables.CivilizationNameAt(names), "Japanese");
        Owner.Names.Set(Tables.CivilizationPluralAt(names), "Japanese");
        SetColours(names, 12, 15);
        Processor.EmitGlobalByte(13820, 72);
        Processor.EmitGlobalByte(13821, 17);
        Processor.EmitGlobalByte(14665, 15);
        CutPolishUnitSprites(participantIndex);
        ApplyJapaneseCityNames(firstLabel, reserve);
    }

    private void ApplyPolishCityNames(int firstLabel, bool reserve)
    {
        string[] cities = new string[16]
        {
            "Warsaw", "Krakow", "Gdansk", "Poznan", "Wroclaw", "Gniezno", "Szczecin", "Lublin", "Torun", "Lodz",
            "Katowice", "Plock", "Bialystok", "Czestochowa", "Bydgoszcz", "Zamosc"
        };
        // Each label is the name padded with spaces to at least 12 characters, followed by a NUL.
        // The 32 reserve names go to labels 224..255 and stop at the end of TownLabels.
        for (int i = 0; i < cities.Length && i < 16; i++)
        {
            Owner.World.TownLabels[firstLabel + i] = cities[i].PadRight(12, ' ') + "\0";
        }
        if (!reserve)
        {
            return;
        }
        string[] reserveCities = new string[32]
        {
            "Sandomierz", "Kielce", "Radom", "Rzeszow", "Opole", "Olsztyn", "Gdynia", "Kalisz", "Legnica", "Gliwice",
            "Elblag", "Koszalin", "Tarnow", "Przemysl", "Zielona Gora", "Wloclawek", "Rybnik", "Walbrzych", "Inowroclaw", "Piotrkow",
            "Slupsk", "Grudziadz", "Zabrze", "Bielsko-Biala", "Lomza", "Suwalki", "Ostroleka", "Chelm", "Zagan", "Malbork",
            "Sanok", "Wieliczka"
        };
        for (int j = 0; j < reserveCities.Length && 224 + j < Owner.World.TownLabels.Length; j++)
        {
            Owner.World.TownLabels[224 + j] = reserveCities[j].PadRight(12, ' ') + "\0";
        }
    }

    private void ApplyJapaneseCityNames(int firstLabel, bool reserve)
    {
        string[] cities = new string[16]
        {
            "Kyoto", "Tokyo", "Osaka", "Edo", "Kagoshima", "Nara", "Nagoya", "Yokohama", "Hiroshima", "Nagasaki",
            "Sapporo", "Sendai", "Fukuoka", "Kobe", "Kamakura", "Shimonoseki"
        };
        for (int i = 0; i < cities.Length && i < 16; i++)
        {
            Owner.World.TownLabels[firstLabel + i] = cities[i].PadRight(12, ' ') + "\0";
        }
        if (!reserve)
        {
            return;
        }
        string[] reserveCities = new string[32]
        {
            "Kanazawa", "Niigata", "Shizuoka", "Okayama", "Kumamoto", "Matsuyama", "Hakodate", "Takamatsu", "Toyama", "Nagano",
            "Gifu", "Himeji", "Ube", "Chiba", "Aomori", "Akita", "Morioka", "Fukushima", "Yamagata", "Mito",
            "Utsunomiya", "Maebashi", "Kofu", "Tsu", "Otsu", "Wakayama", "Tottori", "Matsue", "Tokushima", "Kochi",
            "Miyazaki", "Naha"
        };
        for (int j = 0; j < reserveCities.Length && 224 + j < Owner.World.TownLabels.Length; j++)
        {
            Owner.World.TownLabels[224 + j] = reserveCities[j].PadRight(12, ' ') + "\0";
        }
    }

    private void StartCivilizations()
    {
        // Founds the game's civilizations. polandSlot must be set before the loop, because
        // SettleCivilization compares each slot against it. The slots go through
        // CreateCivilization in slot order, which ChooseStartPlace relies on when it measures the
        // distance to lower slots' first units.
        Owner.World.Extras.World = (byte)(EuropeMap.Chosen(NewWorld.EarthGame) ? 2 : 0);
        polandSlot = ChoosePolandSlot();
        for (short participant = 0; participant < 8; participant++)
        {
            CreateCivilization(participant);
            int index = participant;
            for (int kind = 0; kind < 8; kind++)
            {
                Owner.World.Participants[index].TroopsRuined[kind] = 0;
            }
        }
        CharacterizeStartLocation();
        Player player = Owner.World.Participants[Owner.World.PersonParticipantIndex];
        // After balancing, only the human's bit is set in ParticipantMarkers. The human's rates
        // become 5/5, replacing RemakeCivilization's 4/4, and the human gets 50 gold at tier 0.
        Owner.World.ParticipantMarkers = (short)(1 << Owner.World.PersonParticipantIndex);
        player.LevyRatio = 5;
        player.ResearchLevyRatio = 5;
        if (Owner.World.HardnessTier == 0)
        {
            player.Gold = 50;
        }
        // Bit i is set when slot i started with a leader of 8 or above other than 17, Poland
        // included. SettleCivilization uses this bit to force a reborn slot onto the other leader
        // type.
        Owner.World.ParticipantIdentifierMarkers = 0;
        for (int i = 0; i < 8; i++)
        {
            short chiefVisuals = Owner.World.Participants[i].ChiefVisuals;
            if (chiefVisuals >= 8 && chiefVisuals != 17)
            {
                Owner.World.ParticipantIdentifierMarkers |= (short)(1 << i);
            }
        }
    }

    private void WelcomeHumanPlayer()
    {
        // Clears the right panel, shows the found-city message and an introduction that uses the
        // leader name in code 3 and the plural in code 0. Then it lists the human's known
        // technologies, plays the sound named by word 56 of the leader record, and draws the
        // portrait and text on a screen filled with colour 15 until a key or click.
        Owner.Startup.HideMouseCursor();
        Owner.Services.FloodBox(Screen.Box, 150, 0, 170, 200, 0);
        Owner.CityNaming.ShowFoundCityMessage();
        Owner.Startup.ShowMouseCursor();
        DrawingBox.TypefaceIndex = 1;
        ushort names = (ushort)(Owner.World.PersonParticipantIndex << 1);
        Owner.Codes.Set(3, Tables.LeaderNameAt(names));
        Owner.Codes.Set(0, Tables.CivilizationPluralAt(names));
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(GameTexts.TopicInitialization);
        _ = Owner.Words.Length;
        int known = 0;
        // Joins the technologies with ", " and puts a line break after the second one; the list
        // ends with "and Roads.".
        for (short technology = 0; technology < 72; technology++)
        {
            if (Owner.Advisors.PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, technology) != 0)
            {
                Owner.Words.Append(GameTables.TechnologyText(technology));
                Owner.Words.Append(", ");
                known++;
                if (known == 2)
                {
                    Owner.Words.Append("\n");
                }
            }
        }
        Owner.Words.Append("and Roads.\n");
        ushort leaderText = (ushort)(58 * Owner.World.Participants[Owner.World.PersonParticipantIndex].ChiefVisuals);
        Owner.Services.PerformSound(Tables.LeaderWordAt(leaderText, 56), 3);
        Owner.Startup.HideMouseCursor();
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 15);
        Owner.UnitOperations.DrawBusyIndicator();
        DrawDifficultyPortrait(134, 20);
        Owner.BlockText.DrawTextChunk(99, 88, 81, 0);
        Owner.Startup.ShowMouseCursor();
        Owner.Conquest.WaitForKeyPressOrMouseClick();
    }

    /// <summary>
    /// Resets a slot to a fresh state: its 128 unit records, relations in both directions and
    /// science markers. When RoundTally is non-zero it may first receive technologies through
    /// ShareKnownTechnologies. The slot is settled only when it is not slot 0 and its LiveRealms
    /// bit is set. A failed settle returns 0 before the 28 unit-kind counters are cleared;
    /// otherwise the method returns 1.
    /// </summary>
    private ushort RemakeCivilization(short participantIndex)
    {
        Player player = Owner.World.Participants[participantIndex];
        player.StarshipInhabitants = 0;
        player.RunningSagaStanding = 0;
        player.FoundScienceTally = 0;
        player.InquiryHeadway = 0;
        player.Gold = 0;
        player.RegimeKind = 1;
        player.LevyRatio = 4;
        player.ResearchLevyRatio = 4;
        // Counts towns per landmass over slots 1..7, this slot included, before its own TownTally
        // is zeroed. Once the season is above 0, ChooseStartPlace rejects landmasses with a
        // non-zero count.
        ushort[] foreignTowns = new ushort[16];
        for (int i = 0; i < 16; i++)
        {
            player.Landmasses[i].Approach = 0;
            for (int j = 1; j < 8; j++)
            {
                foreignTowns[i] += (ushort)Owner.World.Participants[j].Landmasses[i].TownTally;
            }
        }
        player.TownTally = 0;
        player.TroopTally = 0;
        player.SoilTally = 1;
        player.ColonistTally = 1;
        player.TouchParticipantTimeLeft = -1;
        for (int k = 0; k < player.ScienceObtainedSince.Length; k++)
        {
            player.ScienceObtainedSince[k] = -1;
        }
        for (int l = 0; l < 128; l++)
        {
            // Byte 3 = 255 frees the record, and byte 0 is cleared as well.
            ushort troop = (ushort)(1536 * participantIndex + 12 * l);
            Troops.AssignAt(troop, 3, byte.MaxValue);
            Troops.AssignAt(troop, 0, 0);
        }
        Processor.EmitGlobalWord((ushort)(53772 + (participantIndex << 1)), 0);
        player.Tally = 0;
        if (participantIndex == Owner.World.PersonParticipantIndex)
        {
            // For the human's slot, blanks the 80x50 area at 240,0 of the picture screen.
            Owner.Services.FloodBox(Screen.PictureScreenBox, 240, 0, 80, 50, 0);
        }
        Owner.Computer.ClearStrategicLocations(participantIndex);
        for (int m = 0; m < 8; m++)
        {
            player.Relations[m] = 0;
            Owner.World.Participants[m].Relations[participantIndex] = 0;
        }
        for (int n = 0; n < 5; n++)
        {
            player.FoundScienceMarkers[n] = 0;
        }
        if (Owner.World.RoundTally != 0)
        {
            ShareKnownTechnologies(participantIndex);
        }
        if (participantIndex != 0 && (Owner.World.LiveRealms & (1 << participantIndex)) != 0)
        {
            if (!SettleCivilization(participantIndex, foreignTowns))
            {
                return 0;
            }
            player.FoundScienceTally = 1;
        }
        for (int kind = 0; kind < 28; kind++)
        {
            player.MissingTroops[kind] = 0;
            player.LiveTroops[kind] = 0;
            player.TroopsInsideMaking[kind] = 0;
        }
        return 1;
    }

    /// <summary>
    /// Checks each of the 72 technologies the human knows. When a technology's founder, the low 3
    /// bits of ScienceLeadingFoundVia, is a slot other than 0 and the human, a DrawInteger(2)
    /// result of 0 gives it to the rebuilt slot.
    /// </summary>
    private void ShareKnownTechnologies(short participantIndex)
    {
        short humanIndex = Owner.World.PersonParticipantIndex;
        for (short technology = 0; technology < 72; technology++)
        {
            if (Owner.Advisors.PlayerKnowsTechnology(humanIndex, technology) != 0)
            {
                int founder = ((byte)Owner.World.ScienceLeadingFoundVia[technology] & 7);
                if (founder != 0 && founder != (ushort)humanIndex && Owner.Runtime.Dice.DrawInteger(2) == 0)
                {
                    Owner.Advisors.EarnTechnology(participantIndex, technology, participantIndex);
                }
            }
        }
    }

    /// <summary>
    /// Places a civilization for a slot and returns false when the slot is given up. Computer
    /// leaders come from the Polish slot, the true-start lineup or a free draw while RoundTally is
    /// 0, and from RebornLeader later. The start square comes from ChooseStartPlace, or from fixed
    /// coordinates on Earth maps while RoundTally is 0.
    /// </summary>
    private bool SettleCivilization(short participantIndex, ushort[] foreignTowns)
    {
        Player player = Owner.World.Participants[participantIndex];
        if (participantIndex != Owner.World.PersonParticipantIndex)
        {
            if (Owner.World.RoundTally == 0 && participantIndex == polandSlot)
            {
                EstablishPoland(participantIndex);
            }
            else if (Owner.World.RoundTally == 0 && EuropeMap.TrueStarts(NewWorld.EarthGame) && trueLineup != null)
            {
                player.ChiefVisuals = (short)trueLineup[participantIndex];
            }
            else if (Owner.World.RoundTally == 0)
            {
                ChooseFreeLeader(participantIndex);
            }
            else
            {
                player.ChiefVisuals = RebornLeader(player.ChiefVisuals);
            }
        }
        var (horizontalLocation, verticalLocation, attempts) = ChooseStartPlace(participantIndex, foreignTowns);
        if (Owner.World.RoundTally == 0 && NewWorld.EarthGame != 0)
        {
            // The byte pair at 13786 + 2 * leader holds the fixed x and y; on the Europe map,
            // EuropeMap.Start replaces them. Setting attempts to 0 keeps the 2000-attempt test
            // below from firing.
            int leaderOffset = player.ChiefVisuals << 1;
            horizontalLocation = (sbyte)Processor.PullGlobalByte((ushort)(leaderOffset + 13786));
            verticalLocation = (sbyte)Processor.PullGlobalByte((ushort)(leaderOffset + 13786 + 1));
            attempts = 0;
            if (EuropeMap.Chosen(NewWorld.EarthGame))
            {
                var (startHorizontal, startVertical) = EuropeMap.Start(player.ChiefVisuals);
                horizontalLocation = startHorizontal;
                verticalLocation = startVertical;
            }
        }
        if (Owner.World.RoundTally != 0)
        {
            // A reborn slot must take the other leader type from the one its bit records. For 16
            // and 17 the test is (ChiefVisuals == 16) == alternate, because the == operators bind
            // left to right. Example: a slot that started as leader 3 (bit clear) returns as 11
            // and passes. Destroyed again, it would return as 3, get attempts 2000 and be dropped.
            bool alternate = (Owner.World.ParticipantIdentifierMarkers & (1 << participantIndex)) != 0;
            if (player.ChiefVisuals >= 16)
            {
                // Also fails when another slot that is live, or is the human's, already has this
                // leader.
                if (player.ChiefVisuals == 16 == alternate || AnotherSlotPlays(participantIndex, player.ChiefVisuals))
                {
                    attempts = 2000;
                }
            }
            else
            {
                if (player.ChiefVisuals >= 8 && alternate)
                {
                    attempts = 2000;
                }
                if (player.ChiefVisuals < 8 && !alternate)
                {
                    attempts = 2000;
                }
            }
        }
        if (participantIndex != Owner.World.PersonParticipantIndex)
        {
            // Sets the computer's rates: research is word 52 of the leader record plus 3, and levy
            // gets the rest of 9. For example, word 1 gives research 4 and levy 5.
            player.ResearchLevyRatio = (short)(Tables.LeaderWord(player.ChiefVisuals, 52) + 3);
            player.LevyRatio = (short)(9 - player.ResearchLevyRatio);
        }
        // Gives up on a computer slot when RoundTally is past 350 - 50 * tier (350 at tier 0, 150
        // at tier 4) or no place was found. The leader is passed through RebornLeader, the
        // LiveRealms bit is cleared, and the game-end flags are raised when only slot 0 and the
        // human remain live. For example, with the human in slot 2, this happens when LiveRealms
        // is 5.
        if ((ushort)(350 - 50 * Owner.World.HardnessTier) < Owner.World.RoundTally || attempts >= 2000)
        {
            if (participantIndex != Owner.World.PersonParticipantIndex)
            {
                player.ChiefVisuals = RebornLeader(player.ChiefVisuals);
                Owner.World.LiveRealms &= (short)~(1 << participantIndex);
                if ((ushort)(1 << Owner.World.PersonParticipantIndex | 1) == (ushort)Owner.World.LiveRealms)
                {
                    Turn.GameEndRequest = 1;
                    Turn.ConquestEnd = 1;
                }
                return false;
            }
        }
        // A reborn computer Pole or Japanese gets names and labels in block CityBlock(slot, true),
        // without reserve names.
        if (Owner.World.RoundTally != 0 && participantIndex != Owner.World.PersonParticipantIndex)
        {
            if (player.ChiefVisuals == 16)
            {
                EstablishPoland(participantIndex, LeaderPortraits.CityBlock(participantIndex, true) << 4, reserve: false);
            }
            else if (player.ChiefVisuals == 17)
            {
                EstablishJapan(participantIndex, LeaderPortraits.CityBlock(participantIndex, true) << 4, reserve: false);
            }
        }
        NameCivilization(participantIndex);
        Owner.MapOperations.MapAssignCityOwner(participantIndex, horizontalLocation, verticalLocation);
        Owner.UnitOperations.CreateUnit(participantIndex, 0, horizontalLocation, verticalLocation);
        player.HorizontalBegin = horizontalLocation;
        // Destroys slot 0's unit records (at 12 * unit) that lie within distance 8 of the new
        // start square.
        for (short unit = 0; unit < 128; unit++)
        {
            ushort troop = (ushort)(12 * unit);
            if (Troops.PullAt(troop, 3) != byte.MaxValue && (short)Owner.Helpers.ObtainDistance(horizontalLocation, (sbyte)Troops.PullAt(troop, 1), verticalLocation, (sbyte)Troops.PullAt(troop, 2)) <= 8)
            {
                Owner.UnitOperations.DestroyUnit(0, unit);
            }
        }
        return true;
    }

    private void RestoreOriginalCivilizations()
    {
        // Copies the town labels of a new GameState over the current ones, up to the shorter
        // length, and then resets slots 1..7 to OriginalColours.
        string[] townLabels = new GameState().TownLabels;
        for (int i = 0; i < townLabels.Length && i < Owner.World.TownLabels.Length; i++)
        {
            Owner.World.TownLabels[i] = townLabels[i];
        }
        ApplyColours(withAddedCivilizations: false);
    }

    private void ApplyColours(bool withAddedCivilizations)
    {
        // Rewrites the colours and recuts the sprites only for slots whose current pair differs
        // from the target, so unchanged slots skip the picture loads in CutPolishUnitSprites.
        for (int i = 1; i < OriginalColours.Length; i++)
        {
            var (primary, secondary) = OriginalColours[i];
            if (withAddedCivilizations && Owner.World.Participants[i].ChiefVisuals >= 16)
            {
                primary = 12;
                secondary = 15;
            }
            ushort names = (ushort)(i << 1);
            if (Tables.PlayerColourAt(names) != primary || Tables.PlayerSecondaryColourAt(names) != secondary)
            {
                SetColours(names, primary, secondary);
                CutPolishUnitSprites(i);
            }
        }
    }

    /// <summary>
    /// Writes the pair into Tables.Content as two-byte entries, low byte the colour and high byte
    /// 0, at 5828 and 5844 plus names. It also writes them as words into global memory at 6470 and
    /// 6486 plus names. names is slot * 2.
    /// </summary>
    private void SetColours(ushort names, byte primary, byte secondary)
    {
        Owner.Tables.Content[5828 + names] = primary;
        Owner.Tables.Content[5828 + names + 1] = 0;
        Owner.Tables.Content[5844 + names] = secondary;
        Owner.Tables.Content[5844 + names + 1] = 0;
        Processor.EmitGlobalWord((ushort)(6470 + names), (ushort)primary);
        Processor.EmitGlobalWord((ushort)(6486 + names), (ushort)secondary);
    }

    /// <summary>
    /// Picks the slot that becomes Polish at game start. With true starts and a non-Polish human,
    /// it is the lineup position of 16, or -1 if that value is absent. Otherwise
    /// LeaderPortraits.PolandSlot decides from whether the human is Polish, the human's slot and
    /// the civilization count.
    /// </summary>
    private short ChoosePolandSlot()
    {
        short personParticipantIndex = Owner.World.PersonParticipantIndex;
        bool polishHuman = Owner.World.Participants[personParticipantIndex].ChiefVisuals == 16;
        if (!polishHuman && EuropeMap.TrueStarts(NewWorld.EarthGame) && trueLineup != null)
        {
            return (short)Array.IndexOf(trueLineup, 16);
        }
        return (short)LeaderPortraits.PolandSlot(polishHuman, personParticipantIndex, Owner.World.ComputerRivalTally + 1, Owner.Runtime.Dice.DrawInteger);
    }

    /// <summary>
    /// Swaps 16 and 17, and for other leaders toggles bit 3, which pairs leader n with n + 8 (for
    /// example 3 and 11).
    /// </summary>
    private short RebornLeader(short leader)
    {
        return leader switch
        {
            16 => 17,
            17 => 16,
            _ => (short)(leader ^ 8),
        };
    }

    /// <summary>
    /// True when some slot 1..7 other than this one has the same leader and is either live in
    /// LiveRealms or the human's.
    /// </summary>
    private bool AnotherSlotPlays(short participantIndex, short leader)
    {
        for (short slot = 1; slot < 8; slot++)
        {
            if (slot != participantIndex && Owner.World.Participants[slot].ChiefVisuals == leader && ((Owner.World.LiveRealms & (1 << slot)) != 0 || slot == Owner.World.PersonParticipantIndex))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Draws leaders from DrawInteger(16) until one has low 3 bits equal to the slot and no other
    /// slot uses it, so slot 3 ends up with 3 or 11.
    /// </summary>
    private void ChooseFreeLeader(short participantIndex)
    {
        Player player = Owner.World.Participants[participantIndex];
        bool unique;
        do
        {
            player.ChiefVisuals = (short)Owner.Runtime.Dice.DrawInteger(16);
            unique = (player.ChiefVisuals & 7) == participantIndex;
            for (int i = 0; i < 8; i++)
            {
                if (i != participantIndex && Owner.World.Participants[i].ChiefVisuals == player.ChiefVisuals)
                {
                    unique = false;
                }
            }
        }
        while (!unique);
    }

    /// <summary>
    /// Random search for a start square. Each try measures the distance to the nearest town and,
    /// while RoundTally is 0, to lower slots' first units, then reads land quality from display 2
    /// at x + 80. The quality bar 12 - attempts / 32 and the relief attempts / 64 both ease as
    /// attempts grow. After 2000 tries the method returns with the count, except for the human's
    /// slot while RoundTally is 0, which keeps searching.
    /// </summary>
    private (short, short, ushort) ChooseStartPlace(short participantIndex, ushort[] foreignTowns)
    {
        ushort attempts = 0;
        short horizontalLocation;
        short verticalLocation;
        while (true)
        {
            horizontalLocation = (short)(Owner.Runtime.Dice.DrawInteger(64) + 8);
            verticalLocation = (short)(Owner.Runtime.Dice.DrawInteger(34) + 8);
            ushort city = Owner.Helpers.FindNearestCity(horizontalLocation, verticalLocation);
            // FindNearestCity returns 65535 when there is no town, which counts as distance 30.
            short distance = ((city == 65535) ? ((short)30) : ((short)Owner.Helpers.ObtainDistance(horizontalLocation, Owner.World.Towns[city].Place.X, verticalLocation, Owner.World.Towns[city].Place.Y)));
            if (Owner.World.RoundTally == 0)
            {
                // Compares against the first unit record of each slot 1..participantIndex - 1,
                // reading bytes 1 and 2 without checking byte 3.
                for (int i = 1; i < participantIndex; i++)
                {
                    ushort troop = (ushort)(1536 * i);
                    short troopDistance = (short)Owner.Helpers.ObtainDistance(horizontalLocation, (sbyte)Troops.PullAt(troop, 1), verticalLocation, (sbyte)Troops.PullAt(troop, 2));
                    if (troopDistance < distance)
                    {
                        distance = troopDistance;
                    }
                }
            }
            short quality = (short)Owner.VideoCard.ObtainDot(2, horizontalLocation + 80, verticalLocation);
            attempts++;
            if (participantIndex != Owner.World.PersonParticipantIndex || Owner.World.RoundTally != 0)
            {
                if ((short)attempts > 2000)
                {
                    return (horizontalLocation, verticalLocation, attempts);
                }
            }
            // Rejects terrain 10 and any quality below the bar. For example, after 160 tries the
            // quality must be at least 12 - 5 = 7.
            if (Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) == 10 || (short)(12 - (short)attempts / 32) > quality)
            {
                continue;
            }
            short relief = (short)((short)attempts / 64);
            if (distance >= (short)(10 - relief))
            {
                ushort continentIdentifier = Owner.MapOperations.ObtainContinentIdentifier(horizontalLocation, verticalLocation);
                // Example: RoundTally 160 and 128 tries give relief 2, so the square needs
                // distance 8 or more and a ConstructionSpotTally of at least 32 - 10 - 2 = 20.
                // While the season is 0 or less, other towns on the landmass are ignored. A square
                // with a hut is not accepted by this test.
                short required = (short)(32 - Owner.World.RoundTally / 16 - relief);
                if (Owner.World.Landmasses[continentIdentifier].ConstructionSpotTally >= required && (Owner.World.Season <= 0 || foreignTowns[Owner.MapOperations.ObtainContinentIdentifier(horizontalLocation, verticalLocation)] == 0) && Owner.MapOperations.ContainsHut(Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation), horizontalLocation, verticalLocation) == 0)
                {
                    break;
                }
            }
        }
        return (horizontalLocation, verticalLocation, attempts);
    }

    /// <summary>
    /// Names a slot from its leader record; leaders 16 and above keep the names set by
    /// EstablishPoland or EstablishJapan. The human keeps a civilization name that is already set,
    /// and only the leader name is refreshed.
    /// </summary>
    private void NameCivilization(short participantIndex)
    {
        if (Owner.World.Participants[participantIndex].ChiefVisuals >= 16)
        {
            return;
        }
        ushort leaderText = (ushort)(58 * Owner.World.Participants[participantIndex].ChiefVisuals);
        ushort names = (ushort)(participantIndex << 1);
        Owner.Names.Set(Tables.LeaderNameAt(names), GameTables.LeaderTextAt(leaderText, 0));
        if (participantIndex == Owner.World.PersonParticipantIndex && Processor.PullGlobalByte(Tables.CivilizationNameAt(names)) != 0)
        {
            return;
        }
        Owner.Names.Set(Tables.CivilizationNameAt(names), GameTables.LeaderTextAt(leaderText, 32));
        Owner.Words.Set(GameTables.LeaderTextAt(leaderText, 16));
        if (Owner.Words[0] == 0)
        {
            Message(Tables.CivilizationNameAt(names)).Text("s");
        }
        Owner.Names.Set(Tables.CivilizationPluralAt(names), Owner.Words.ToString());
    }

    /// <summary>
    /// A town slot counts when its ConditionMarker is not 255 (the empty value ClearWorld sets) and
    /// its owner is this participant.
    /// </summary>
    private bool OwnsCity(short participantIndex)
    {
        for (int i = 0; i < 128; i++)
        {
            if (Owner.World.Towns[i].ConditionMarker != byte.MaxValue && Owner.World.Towns[i].ParticipantIndex == participantIndex)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the shortest distance from this slot's first unit to the first unit of any other
    /// slot 1..7 on the same continent, or 999 when no other slot shares it.
    /// </summary>
    private short NearestCivilization(ushort participantIndex, ushort troop)
    {
        short nearest = 999;
        for (ushort other = 1; other < 8; other++)
        {
            if (other == participantIndex)
            {
                continue;
            }
            ushort otherTroop = (ushort)(1536 * other);
            if (Troops.PullAt(otherTroop, 3) != byte.MaxValue && Owner.MapOperations.ObtainContinentIdentifier((sbyte)Troops.PullAt(otherTroop, 1), (sbyte)Troops.PullAt(otherTroop, 2)) == Owner.MapOperations.ObtainContinentIdentifier((sbyte)Troops.PullAt(troop, 1), (sbyte)Troops.PullAt(troop, 2)))
            {
                short distance = (short)Owner.Helpers.ObtainDistance((sbyte)Troops.PullAt(troop, 1), (sbyte)Troops.PullAt(otherTroop, 1), (sbyte)Troops.PullAt(troop, 2), (sbyte)Troops.PullAt(otherTroop, 2));
                if (distance < nearest)
                {
                    nearest = distance;
                }
            }
        }
        return nearest;
    }

    /// <summary>
    /// Scores 0..8 from three parts. The nearest rival gives 0 under 10, 1 under 20, 2 farther away
    /// and 4 for none. The nine squares of directions 0..8 give +2 for more than one terrain 11,
    /// otherwise +1 for three or more terrain 2. Land mass size / 50 gives 0 for 0 or 1, +1 for 2
    /// or 3 and +2 for 4 or more. For example, isolated, two terrain 11 and size 130 scores 4 + 2 +
    /// 1 = 7.
    /// </summary>
    private short RateStartLocation(ushort troop, short nearest)
    {
        short rating = 0;
        Owner.Words.Set("Nearest civilization: ");
        if (nearest < 10)
        {
            Owner.Words.Append("close");
        }
        else if (nearest < 20)
        {
            Owner.Words.Append("moderate");
            rating++;
        }
        else if (nearest != 999)
        {
            Owner.Words.Append("far away");
            rating += 2;
        }
        else
        {
            Owner.Words.Append("isolated");
            rating += 4;
        }
        ushort ocean = 0;
        ushort grass = 0;
        ushort river = 0;
        for (ushort direction = 0; direction <= 8; direction++)
        {
            ushort terrain = Owner.MapOperations.ObtainTerrainType((sbyte)Troops.PullAt(troop, 1) + (short)Tables.DirectionHorizontal(direction), (sbyte)Troops.PullAt(troop, 2) + (short)Tables.DirectionVertical(direction));
            if (terrain == 10)
            {
                ocean++;
            }
            if (terrain == 2)
            {
                grass++;
            }
            if (terrain == 11)
            {
                river++;
            }
        }
        // Starts a new Words text, replacing the nearest-civilization phrase, with one of two
        // texts depending on whether any of the nine squares is terrain 10.
        Owner.Words.Set((ocean != 0) ? (ushort)13907 : (ushort)13916);
        if ((short)river > 1)
        {
            Owner.Words.Append("river valley on a ");
            rating += 2;
        }
        else if ((short)grass >= 3)
        {
            Owner.Words.Append("grasslands on a ");
            rating++;
        }
        else
        {
            Owner.Words.Append("plains on a ");
        }
        switch (CentralProcessor.SignedQuotient((short)Owner.MapOperations.ObtainLandMassSize((sbyte)Troops.PullAt(troop, 1), (sbyte)Troops.PullAt(troop, 2)), 50))
        {
            case 0:
                Owner.Words.Append((ushort)13973);
                break;
            case 1:
                Owner.Words.Append((ushort)13987);
                break;
            case 2:
                Owner.Words.Append((ushort)14001);
                rating++;
                break;
            case 3:
                Owner.Words.Append((ushort)14018);
                rating++;
                break;
            default:
                Owner.Words.Append("large continent.");
                rating += 2;
                break;
        }
        return rating;
    }

    /// <summary>
    /// Stores the handle that ScreenToPicture returns for a region of a display as word entry index
    /// of the table at tableAddress.
    /// </summary>
    private void SavePicture(ushort tableAddress, int index, ushort displayIndex, ushort horizontalLocation, ushort verticalLocation, ushort breadth, ushort altitude)
    {
        ushort value = Owner.VideoCard.ScreenToPicture(displayIndex, horizontalLocation, verticalLocation, breadth, altitude);
        Processor.EmitGlobalWord((ushort)(tableAddress + (index << 1)), value);
    }

    /// <summary>
    /// Fills ten rows of 16 handles at 47238, with a row stride of 32 bytes, from 16x16 cells of
    /// the terrain picture. Rows 6..9, and every row in low-memory mode, cut only column 0 and copy
    /// that handle into columns 1..15.
    /// </summary>
    private void CutVideoGraphicsUnitSprites()
    {
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileTerrainPicture);
        for (int i = 0; i < 10; i++)
        {
            for (int j = 0; j < 16; j++)
            {
                ushort address = (ushort)(47238 + (i << 5) + (j << 1));
                if ((i >= 6 || Screen.LowMemoryVideoGraphics != 0) && j != 0)
                {
                    Processor.EmitGlobalWord(address, Processor.PullGlobalWord((ushort)(address - 2)));
                }
                else
                {
                    Processor.EmitGlobalWord(address, Owner.VideoCard.ScreenToPicture(1, (ushort)(j << 4), (ushort)(i << 4), 16, 16));
                }
            }
        }
        for (int k = 0; k < 8; k++)
        {
            for (int l = 0; l < 4; l++)
            {
                // Cuts four 8x8 quarters of each 16-pixel block at y 176..191, stored as four
                // words at 53908 + 8k. l 0 and 1 are the top-left and top-right quarters, and l 2
                // and 3 the bottom-right and bottom-left. For example, k 1 gives x 16, 24, 24, 16.
                ushort horizontalLocation = ((l < 2) ? ((ushort)(((l & 1) << 3) + (k << 4))) : ((ushort)((k << 4) - ((l & 1) << 3) + 8)));
                ushort altitude = (ushort)((l < 2) ? 176 : 184);
                SavePicture((ushort)(53908 + (k << 3)), l, 1, horizontalLocation, altitude, 8, 8);
            }
        }
        for (int m = 0; m < 4; m++)
        {
            SavePicture(53972, m, 1, (ushort)((m << 4) + 128), 176, 16, 16);
        }
    }

    /// <summary>
    /// Loads the sprite picture into display 3, copies it onto the back screen and cuts two 16x16
    /// handles per row for 12 rows of the 47238 table. Entry i * 16 is column 0 of row i (47238 +
    /// 32i), and 47240 gives column 1. For example, i 2 writes 47302 and 47304 from x 32, y 0 and
    /// 16.
    /// </summary>
    private void CutEnhancedGraphicsUnitSprites()
    {
        Owner.ImageToolkit.LoadPictureOrColors(3, 0, 0, GameTexts.FileSpritesPictureSecond, 1);
        Owner.VideoCard.RenderImage(Screen.SpriteScreenBox, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        for (int i = 0; i < 12; i++)
        {
            SavePicture(47238, i << 4, 3, (ushort)(i << 4), 0, 16, 16);
            SavePicture(47240, i << 4, 3, (ushort)(i << 4), 16, 16, 16);
        }
    }
}
