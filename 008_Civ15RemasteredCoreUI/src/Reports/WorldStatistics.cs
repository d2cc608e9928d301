/*
 * Draws the full-screen world reports: a world map, a table of landmass figures, a power graph
 * over past rounds, the wonders list, a ranked chronicle that also adds to each realm's running
 * saga standing, and a demographics census. Each Show method hides the cursor, saves Screen.Box
 * into BackScreenBox, paints over the screen, and, except for a world map drawn with WorldMapView
 * equal to 1, waits for a key or click before copying the saved image back and showing the cursor.
 * Text is built through the GameMessage helpers and then read back from Owner.Words for drawing.
 * The census first totals all 128 towns into a CensusTally. Row callbacks then fill the shared
 * censusValues array, which DrawCensusLine ranks, so the rows must run in their current order.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Processing = Civ_1_5_Remastered.Machine.Processing;

using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;

namespace Civ_1_5_Remastered.Core.UI.Reports
{
    public class WorldStatistics : GameComponent, IWorldStatistics
    {
        /// <summary>
        /// Scratch values for one census row, indexed by participant. The row callbacks set entries
        /// 1 to 7, and DrawCensusLine reads them and may negate them, so the contents are only
        /// meaningful for the row being drawn.
        /// </summary>
        private readonly short[] censusValues = new short[8];

        public WorldStatistics(IGameEngine owner)
            : base(owner)
        {
        }

        /// <summary>
        /// A marker of 0 paints each tile as a flat colour; any other marker copies a 4x4 terrain
        /// picture instead.
        /// </summary>
        public void ShowWorldMap(ushort marker)
        {
            using var scope = Processor.Journal.Scope($"DisplayWorldMap({marker})");
            Owner.Startup.HideMouseCursor();
            // The current screen is saved to BackScreenBox so it can be restored once the map is
            // dismissed.
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, (ushort)0);

            short participantIndex = Owner.World.PersonParticipantIndex;
            // Bit mask of the viewing participant, used to test the per-tile sight bits in
            // ChartSight.
            ushort horizontalFilter = (ushort)(1 << participantIndex);
            // Top starts high and bottom starts low so the first fitted row sets both bounds.
            ushort top = 999;
            ushort bottom = 0;
            // Shifts the columns so the player's HorizontalBegin lands at column 40, the middle of
            // the 80-column map.
            short horizontalShift = (short)(40 - Owner.World.Participants[participantIndex].HorizontalBegin);
            short verticalShift;

            // A revealed map is drawn unshifted and in full, so the row fitting below is skipped.
            if (MapView.Revealed != 0)
            {
                horizontalShift = 0;
                verticalShift = 0;
            }
            else
            {
                // Widens the top/bottom row range to cover every troop of the player whose field 3
                // is not 255, using field 2 as its row.
                for (int troopIndex = 0; troopIndex < 128; troopIndex++)
                    if (Troops.Pull(participantIndex, troopIndex, 3) != 255)
                        FitWorldMapRows(Troops.Pull(participantIndex, troopIndex, 2), ref top, ref bottom);
                // Widens the range to cover the rows of every town the player owns.
                for (int townIndex = 0; townIndex < 128; townIndex++)
                    if (Owner.World.Towns[townIndex].ParticipantIndex == participantIndex)
                        FitWorldMapRows((byte)Owner.World.Towns[townIndex].Place.Y, ref top, ref bottom);
                // If any column has a seen tile in row 0 or 1, the whole 0 to 49 range is used, so
                // the map is not recentred.
                for (ushort horizontal = 0; horizontal < 80; horizontal++)
                    if ((Owner.World.ChartSight[horizontal, 0] & horizontalFilter) != 0 || (Owner.World.ChartSight[horizontal, 1] & horizontalFilter) != 0)
                    {
                        top = 0;
                        bottom = 49;
                    }
                // Centres the occupied rows on row 25. For example, top 10 and bottom 30 give a
                // midpoint of 20 and a shift of 5, so row 20 is drawn at row 25.
                verticalShift = (short)(-(((short)(bottom + top) / 2) - 25));
            }

            short horizontalLocation = 0;
            // Walks all 50 rows and 80 columns. At 4 pixels per tile this fills the 320x200
            // screen.
            for (short verticalLocation = 0; verticalLocation < 50; verticalLocation++)
            {
                horizontalLocation = 0;
                while (horizontalLocation < 80)
                {
                    // A tile is drawn if the player has seen it and its shifted row passes
                    // CheckMapLimits, or if the map is revealed.
                    if (((Owner.World.ChartSight[horizontalLocation, verticalLocation] & horizontalFilter) != 0
                            && Owner.MapOperations.CheckMapLimits(0, verticalLocation + verticalShift) != 0)
                        || MapView.Revealed != 0)
                        DrawWorldMapTile(marker, horizontalLocation, verticalLocation, horizontalShift, verticalShift);
                    horizontalLocation++;
                }
            }

            // With WorldMapView equal to 1, the map stays on screen and the saved image is not
            // restored here.
            if (MapView.WorldMapView != 1)
            {
                Owner.Conquest.WaitForKeyPressOrMouseClick();
                Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            }
            Owner.Startup.ShowMouseCursor();
        }

        public void ShowGameFigures()
        {
            using var scope = Processor.Journal.Scope("DisplayGameFigures()");
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            // Fills the whole screen with colour 4 as the table background.
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, (ushort)4);

            // The column header puts each participant 1 to 7 in a 40-pixel column, showing the
            // name and a sprite numbered (index << 5) + 64.
            for (int participantIndex = 1; participantIndex < 8; participantIndex++)
            {
                Owner.TextPainter.DrawTextWithShadow(Tables.CivilizationName(participantIndex), participantIndex * 40, 8, Tables.PlayerColour(participantIndex));
                Owner.Services.DrawPictureToScreen(Screen.Box, participantIndex * 40, 16, Tables.SpritePicture((participantIndex << 5) + 64));
            }

            // Rows for landmass figures 1 to 14 sit 8 pixels apart starting at y 32. For example,
            // figure 3 is at y 48.
            for (int figureIndex = 1; figureIndex < 15; figureIndex++)
            {
                int verticalLocation = (figureIndex << 3) + 24;
                GameMessage message = EmptyMessage();
                // The row label is a number read from a global word at a base plus twice the
                // figure index.
                message.Number((short)Processor.PullGlobalWord((ushort)((figureIndex << 1) + 56574)));
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, verticalLocation, (ushort)0);
                for (int participantIndex = 1; participantIndex < 8; participantIndex++)
                {
                    // Each participant's entry for this landmass index is shown only when its
                    // Assault value is nonzero.
                    PlayerContinent landmass = Owner.World.Participants[participantIndex].Landmasses[figureIndex];
                    if (landmass.Assault != 0)
                    {
                        // Prints Guard/Assault/TownTally in the participant's colour in that
                        // participant's column.
                        message = EmptyMessage();
                        message = message.Number(landmass.Guard);
                        message = message.Text("/");
                        message = message.Number(landmass.Assault);
                        message = message.Text("/");
                        message.Number(landmass.TownTally);
                        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), participantIndex * 40, verticalLocation, Tables.PlayerColour(participantIndex));
                    }
                }
            }

            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Startup.ShowMouseCursor();
        }

        public void ShowCivilizationGraph()
        {
            using var achart = Processor.Journal.Scope("DisplayCivilizationGraph()");
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            // Fills the screen with colour 8, then frames the plot area with a box at (4, 9) of
            // size 311x183.
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, (ushort)8);
            // The vertical scale never goes below 50, so small scores are not stretched to the
            // full height.
            ushort topScore = 50;
            Owner.Dialogs.DrawBox(4, 9, 311, 183, (ushort)0);
            DrawingBox.TypefaceIndex = (ushort)2;
            // Draws a grid line every 50 rounds at x = round / 2 + 4, up to the current round or
            // round 600, whichever is lower. The last possible line is at x 304.
            for (short loopAddress = 0; loopAddress <= Owner.World.RoundTally && loopAddress <= 600; loopAddress += 50)
            {
                short verticalLocation = (short)(loopAddress / 2);
                Owner.VideoCard.RenderLine(Screen.Box, verticalLocation + 4, 9, verticalLocation + 4, 192, (ushort)0);
                // Every 100 rounds the line is labelled with that round's year. The absolute value
                // is printed, and one of two suffix texts is chosen by the year's sign.
                if (loopAddress % 100 == 0)
                {
                    short worldYear = (short)Owner.Replayer.ObtainReplayYear((ushort)loopAddress);
                    GameMessage message = EmptyMessage();
                    message = message.Number(Math.Abs(worldYear));
                    message.Text(worldYear < 0 ? (ushort)17362 : (ushort)17365);
                    Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), verticalLocation, 194, (ushort)15);
                }
            }
            DrawingBox.TypefaceIndex = (ushort)1;
            // One history sample exists per 4 rounds. Plotting samples 2 pixels apart puts epoch e
            // at x = 2e + 4, which matches round 4e on the grid.
            short epochTally = (short)(Owner.World.RoundTally / 4);
            // This pass lists the names of graphed participants and raises topScore to the highest
            // sample any of them has.
            for (int participantIndex = 1; participantIndex <= 8; participantIndex++)
            {
                if (InGraph(participantIndex))
                {
                    Owner.TextPainter.DrawTextToPrimaryScreen(Tables.CivilizationName(participantIndex), 8, (participantIndex << 3) + 4, Tables.PlayerColour(participantIndex));
                    for (int epochIndex = 0; epochIndex < epochTally; epochIndex++)
                    {
                        byte epochScore = HistoryScore(epochIndex, participantIndex);
                        if (topScore < epochScore)
                            topScore = epochScore;
                    }
                }
            }
            Owner.TextPainter.DrawTextWithShadow(GameTexts.TextCivilizationPowerGraph, 100, 2, (ushort)15);
            // The plot is drawn for participants 1 to 7, with at most 150 epochs so that x stays
            // within the 600-round grid.
            for (int participantIndex = 1; participantIndex < 8; participantIndex++)
            {
                if (InGraph(participantIndex))
                {
                    // Every line starts from the baseline corner at (4, 192), because the previous
                    // point starts at zero.
                    short previousHorizontalLocation = 0;
                    short previousVerticalLocation = 0;
                    for (int epochIndex = 0; epochIndex < epochTally && epochIndex < 150; epochIndex++)
                    {
                        short horizontalLocation = (short)(epochIndex << 1);
                        // Scales a sample so that topScore reaches 180 pixels above the baseline
                        // at 192. For example, a score of 25 with topScore 50 gives 90, drawn at y
                        // 102.
                        short verticalLocation = (short)((ushort)(180 * HistoryScore(epochIndex, participantIndex)) / topScore);
                        Owner.VideoCard.RenderLine(Screen.Box, previousHorizontalLocation + 4, 192 - previousVerticalLocation, horizontalLocation + 4, 192 - verticalLocation, Tables.PlayerColour(participantIndex));
                        previousHorizontalLocation = horizontalLocation;
                        previousVerticalLocation = verticalLocation;
                    }
                }
            }
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Startup.ShowMouseCursor();
        }

        /// <summary>
        /// Title text for the wonders page; the number is an address-style key and the string is
        /// the readable form.
        /// </summary>
        private static readonly GameText WondersOfTheWorldTitleAddress = new((ushort)17392, "The Wonders of the World");

        public void ShowWondersOfTheWorld()
        {
            using var scope = Processor.Journal.Scope("DisplayWondersOfTheWorld()");
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            // The value 999 marks that no page has started yet. It forces a new page on the first
            // wonder without waiting for a key first.
            short verticalLocation = 999;
            // Walks wonders 1 to 21, skipping those whose town index is -1.
            for (short wonderIndex = 1; wonderIndex <= 21; wonderIndex++)
            {
                short townIndex = Owner.World.MarvelTownIndex[wonderIndex];
                if (townIndex != -1)
                {
                    // Rows are 24 pixels apart from y 32, so a page holds 7 rows (32 to 176). The
                    // next row, at 200, starts a new page after a key press.
                    if (verticalLocation > 180)
                    {
                        if (verticalLocation != 999)
                            Owner.Conquest.WaitForKeyPressOrMouseClick();
                        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, (ushort)3);
                        Owner.TextPainter.DrawTextWithShadow(WondersOfTheWorldTitleAddress, 100, 12, (ushort)15);
                        verticalLocation = 32;
                    }
                    // The owner's colour and name are used only when WonderCityRules.ReadsCity
                    // accepts the town index. Otherwise participant 0 is used.
                    short participantIndex = WonderCityRules.ReadsCity(townIndex) ? Owner.World.Towns[townIndex].ParticipantIndex : (short)0;
                    Owner.Words.Clear();
                    // Only wonders 1 to 7 are prefixed with "The ".
                    if (wonderIndex <= 7)
                        Owner.Words.Append("The ");
                    Owner.Words.Append(GameTables.WonderText(wonderIndex));
                    // Town index 128 marks a destroyed wonder. It gets participant 0's colour and
                    // no city or civilization name.
                    if (townIndex == 128)
                    {
                        Owner.Words.Append(" (Destroyed)");
                        participantIndex = 0;
                    }
                    else
                    {
                        // Picks one of two connecting texts depending on whether the wonder index
                        // is above 7, then requests the city label before the civilization name is
                        // added.
                        Owner.Words.Append(wonderIndex > 7 ? (ushort)17427 : (ushort)17422);
                        Owner.Conquest.ObtainCityLabel(townIndex);
                        Owner.Words.Append(". (");
                        Owner.Words.Append(Tables.CivilizationName(participantIndex));
                        Owner.Words.Append(")");
                    }
                    Owner.Dialogs.DrawBox(8, verticalLocation, 303, 15, Tables.PlayerColour(participantIndex));
                    // Draws the wonder's icon as resource icon number wonderIndex + 24 at the left
                    // of the row.
                    Owner.CityOperations.DrawResourceIcon((short)(wonderIndex + 24), 16, (short)(verticalLocation + 3));
                    // Fits the row text within 270 pixels so it stays inside the 303-wide box,
                    // starting at x 40.
                    Owner.BlockText.ShrinkTextToWidth((ushort)47622, 270);
                    Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 40, verticalLocation + 5, (ushort)15);
                    verticalLocation += 24;
                }
            }
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Startup.ShowMouseCursor();
        }

        public void ShowEpicChronicle()
        {
            using var scope = Processor.Journal.Scope("DisplayEpicChronicle()");
            var topScore = new ushort[8];
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            // The story category picks which measure ranks the civilizations. Cases 0 to 4 are
            // handled below.
            ushort storyCategory = (ushort)Owner.Runtime.Dice.DrawInteger(5);
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, (ushort)3);
            // The heading names the historian using a global word picked at random from four
            // entries two bytes apart, then appends the fixed phrase.
            GameMessage message = Message(Processor.PullGlobalWord((ushort)((Owner.Runtime.Dice.DrawInteger(4) << 1) + 17686)));
            message.Text(" completes his epic history:");
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 4, (ushort)15);
            message = Message("'The ");
            // The title's adjective is a global word indexed by the story category.
            message = message.Text(Processor.PullGlobalWord((ushort)((storyCategory << 1) + 17708)));
            message.Text(" Civilizations in the World'");
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 12, (ushort)15);
            for (int participantIndex = 1; participantIndex < 8; participantIndex++)
                topScore[participantIndex] = 0;
            // HandleCity is run on each live town so that the CityTurn figures read next belong to
            // that town. Category 3 sums size plus happy minus unhappy citizens, and category 4
            // sums town size.
            for (short townIndex = 0; townIndex < 128; townIndex++)
            {
                City town = Owner.World.Towns[townIndex];
                if (town.ParticipantIndex != -1 && town.ConditionMarker != 0xFF)
                {
                    Owner.CityOperations.HandleCity(townIndex, -1);
                    short participantIndex = town.ParticipantIndex;
                    if (storyCategory == 3)
                        topScore[participantIndex] = (ushort)(topScore[participantIndex] + town.TrueExtent + CityTurn.Happy - CityTurn.Unhappy);
                    if (storyCategory == 4)
                        topScore[participantIndex] = (ushort)(topScore[participantIndex] + town.TrueExtent);
                }
            }
            // Categories 0 to 2 overwrite all eight entries with gold, martial might, or the count
            // of the 72 advances the participant knows. Categories 3 and 4 keep the town sums.
            for (short participantIndex = 0; participantIndex < 8; participantIndex++)
            {
                short tableIndex = participantIndex;
                switch (storyCategory)
                {
                    case 0:
                        topScore[tableIndex] = (ushort)Owner.World.Participants[participantIndex].Gold;
                        break;
                    case 1:
                        topScore[tableIndex] = (ushort)Owner.World.Participants[participantIndex].MartialMight;
                        break;
                    case 2:
                        topScore[tableIndex] = 0;
                        for (short advanceIndex = 0; advanceIndex < 72; advanceIndex++)
                            if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, advanceIndex) != 0)
                                topScore[tableIndex] = (ushort)(topScore[tableIndex] + 1);
                        break;
                }
            }
            short goldLine = 32;
            short placeTally = 0;
            short leaderIndex = -1;
            short maximumScore = 0;
            // Runs one ranking round for each live realm among participants 1 to 7, so every live
            // realm gets exactly one place.
            for (short heirloomIndex = 1; heirloomIndex < 8; heirloomIndex++)
            {
                if ((1 << heirloomIndex & Owner.World.LiveRealms) != 0)
                {
                    maximumScore = 0;
                    leaderIndex = -1;
                    for (short participantIndex = 1; participantIndex < 8; participantIndex++)
                    {
                        short score = (short)topScore[participantIndex];
                        // Uses >= so that on equal scores the higher participant index wins the
                        // place.
                        if (score >= maximumScore && (1 << participantIndex & Owner.World.LiveRealms) != 0)
                        {
                            maximumScore = score;
                            leaderIndex = participantIndex;
                        }
                    }
                    if (leaderIndex != -1)
                    {
                        message = EmptyMessage();
                        message = message.Number((short)(placeTally + 1));
                        message = message.Text(". The ");
                        // The place's adjective is a global word indexed by the place number.
                        message = message.Text(Processor.PullGlobalWord((ushort)((placeTally << 1) + 17694)));
                        message = message.Text(" Civilization of the ");
                        message = message.Text(Tables.CivilizationPlural(leaderIndex));
                        message.Text(".");
                        short viewingParticipant = Owner.World.PersonParticipantIndex;
                        // The line is shown only if the viewer has relation bit 64 with the
                        // leader, the leader is the viewer, or HardnessTier is 0. Hidden places
                        // still count and still score.
                        if ((Owner.World.Participants[viewingParticipant].Relations[leaderIndex] & 64) != 0
                            || leaderIndex == viewingParticipant
                            || Owner.World.HardnessTier == 0)
                        {
                            Owner.TextPainter.WaitForTime((short)60);
                            // Draws the leader's palace 13 pixels above the row, at a level taken
                            // from the participant's Tally.
                            Owner.TurnHooks.DrawPalace(leaderIndex, Owner.TurnHooks.ObtainPalaceLevel(Owner.World.Participants[leaderIndex].Tally), 0x80, (short)(goldLine - 13));
                            Owner.Dialogs.DrawBox(8, goldLine, 303, 15, Tables.PlayerColour(leaderIndex));
                            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 40, goldLine + 5, (ushort)15);
                            goldLine += 24;
                        }
                        // Adds to saga standing by place: first place gets 7, second gets 6, and
                        // so on.
                        Owner.World.Participants[leaderIndex].RunningSagaStanding = (short)(Owner.World.Participants[leaderIndex].RunningSagaStanding + (7 - placeTally));
                        placeTally++;
                        // Stored as ushort.MaxValue, which reads back as -1 through the short
                        // cast. That is below the starting maximum of 0, so the ranked realm is
                        // not picked again.
                        topScore[leaderIndex] = ushort.MaxValue;
                    }
                }
            }
            // Participant 0 is not ranked above and instead gets one point each time the chronicle
            // is shown.
            Owner.World.Participants[0].RunningSagaStanding++;
            Owner.TurnLogic.WaitForKey();
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Startup.ShowMouseCursor();
        }

        public void ShowCensus(short participantIndex)
        {
            using var scope = Processor.Journal.Scope($"DisplayCensus({participantIndex})");
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, (ushort)1);
            Message(Tables.CivilizationName(participantIndex)).Text(" Demographics");
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 4, (ushort)15);
            // Gathers totals for all participants, then DrawCensus ranks each row across them and
            // details the given participant.
            CensusTally tally = GatherCensus();
            DrawCensus(participantIndex, tally);
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Startup.ShowMouseCursor();
        }

        /// <summary>
        /// Public entry that ranks a caller's value array. The fixed number only appears in the
        /// journal label.
        /// </summary>
        public void DrawCensusLine(short[] values, short verticalLocation, ushort charactersAddress)
        {
            DrawCensusLine(values, (ushort)59584, verticalLocation, charactersAddress);
        }

        /// <summary>
        /// Widens [top, bottom] to include the given row.
        /// </summary>
        private static void FitWorldMapRows(byte verticalLocation, ref ushort top, ref ushort bottom)
        {
            if (top > verticalLocation)
                top = verticalLocation;
            if (bottom < verticalLocation)
                bottom = verticalLocation;
        }

        /// <summary>
        /// Draws one tile 4x4 at the shifted, position-adjusted location. Town tiles are filled
        /// with the owner colour, and units show as a small coloured square with an offset shadow.
        /// </summary>
        private void DrawWorldMapTile(ushort marker, short horizontalLocation, short verticalLocation, short shiftHorizontal, short shiftVertical)
        {
            // The shifted column is passed through TunePosition before scaling by 4, while the row
            // is only scaled.
            short drawHorizontal = (short)(Owner.Routing.TunePosition(horizontalLocation + shiftHorizontal) << 2);
            short drawVertical = (short)((verticalLocation + shiftVertical) << 2);
            ushort terrainType = (ushort)Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
            if (marker == 0)
                Owner.Services.FloodBox(Screen.Box, drawHorizontal, drawVertical, 4, 4, terrainType == 10 ? (ushort)1 : (ushort)2);
            else
                Owner.VideoCard.RenderImage(Screen.PictureScreenBox, (ushort)((terrainType << 2) + 160), (ushort)(((horizontalLocation + verticalLocation & 1) << 2) + 111), 4, 4, Screen.Box, (ushort)drawHorizontal, (ushort)drawVertical);
            // Bit 1 of the tile improvements marks a tile that holds a town, which
            // FindCityAtPosition then looks up.
            if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0)
            {
                ushort townAddress = Owner.Helpers.FindCityAtPosition(horizontalLocation, verticalLocation);
                // A town is coloured only if its ShownExtent is nonzero, the map is revealed, or
                // the viewing player owns it.
                if (Owner.World.Towns[townAddress].ShownExtent != 0 || MapView.Revealed != 0 || Owner.World.Towns[townAddress].ParticipantIndex == Owner.World.PersonParticipantIndex)
                {
                    ushort colourAddress = Tables.PlayerColour(Owner.MapOperations.ObtainTileOwnerBits(horizontalLocation, verticalLocation));
                    Owner.Services.FloodBox(Screen.Box, drawHorizontal, drawVertical, 4, 4, colourAddress);
                }
            }
            else
            {
                ushort tileParticipantIndex = Owner.MapOperations.ObtainTileOwner(horizontalLocation, verticalLocation);
                // An owner of 65535 means no unit owner on the tile, so only terrain is drawn.
                if (tileParticipantIndex == 65535)
                    return;
                // Another participant's unit on an unrevealed map is drawn only if field 9 of its
                // troop record has the viewer's bit set. The record address steps 12 per troop and
                // 1536 per participant.
                if (tileParticipantIndex != Owner.World.PersonParticipantIndex && MapView.Revealed == 0)
                {
                    ushort troopAddress = Owner.MapOperations.ObtainUnitAtTile(horizontalLocation, verticalLocation);
                    if (((sbyte)Troops.PullAt((ushort)((12 * troopAddress) + (1536 * tileParticipantIndex)), 9) & 1 << Owner.World.PersonParticipantIndex) == 0)
                        return;
                }
                ushort colourParticipantAddress = Tables.PlayerColour(tileParticipantIndex);
                // Draws a 3x3 square of colour 0 one pixel down and right, then the 3x3
                // owner-colour square over it, which leaves an edge of colour 0.
                Owner.Services.FloodBox(Screen.Box, drawHorizontal + 1, drawVertical + 1, 3, 3, (ushort)0);
                Owner.Services.FloodBox(Screen.Box, drawHorizontal, drawVertical, 3, 3, colourParticipantAddress);
            }
        }

        /// <summary>
        /// A participant is graphed if it is alive or its index is within ComputerRivalTally + 1,
        /// so dead rivals from the start of the game still appear.
        /// </summary>
        private bool InGraph(int participantIndex)
        {
            return (Owner.World.LiveRealms & (1 << participantIndex)) != 0 || participantIndex <= Owner.World.ComputerRivalTally + 1;
        }

        /// <summary>
        /// History holds eight bytes per epoch, one per participant slot, starting at a fixed
        /// global base.
        /// </summary>
        private byte HistoryScore(int epochIndex, int participantIndex)
        {
            return Processor.PullByte((ushort)14194, (ushort)((epochIndex * 8) + participantIndex));
        }

        /// <summary>
        /// Counts owned land tiles and sums per-town figures by participant. Every live town gets
        /// HandleCity run so CityTurn holds that town's numbers.
        /// </summary>
        private CensusTally GatherCensus()
        {
            var tally = new CensusTally();
            // Only rows 2 to 47 are counted, and tiles of terrain type 10 are excluded. Each
            // counted tile adds to the slot of its owner bits.
            for (short horizontalLocation = 0; horizontalLocation < 80; horizontalLocation++)
                for (short verticalLocation = 2; verticalLocation < 48; verticalLocation++)
                    if (Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) != 10)
                        tally.Land[Owner.MapOperations.ObtainTileOwnerBits(horizontalLocation, verticalLocation)]++;
            for (short townIndex = 0; townIndex < 128; townIndex++)
            {
                City town = Owner.World.Towns[townIndex];
                if (town.ParticipantIndex != -1 && town.ConditionMarker != 0xFF)
                {
                    Owner.CityOperations.HandleCity(townIndex, -1);
                    int participantIndex = town.ParticipantIndex;
                    short townExtent = town.TrueExtent;
                    tally.Size[participantIndex] += townExtent;
                    tally.Approval[participantIndex] += (short)(townExtent + CityTurn.Happy - CityTurn.Unhappy);
                    // Gross product weights luxuries twice and taxes once. Unrest is food beyond
                    // two per citizen, and output is food plus shields plus trade.
                    tally.Money[participantIndex] += (short)((CityTurn.Luxuries << 1) + CityTurn.Taxes);
                    tally.Unrest[participantIndex] += (short)(CityTurn.Food - (townExtent << 1));
                    tally.Output[participantIndex] += (short)(CityTurn.Food + CityTurn.Shields + CityTurn.Trade);
                    short shields = (short)CityTurn.Shields;
                    tally.Shields[participantIndex] += shields;
                    // Pollution is shields divided by PollutionFactor, minus 20, plus size times
                    // ContentAdvances divided by 4, and counts only when positive. For example, 25
                    // - 20 + (8 * 2) / 4 gives 9.
                    short pollution = (short)(Processing.CentralProcessor.SignedQuotient(shields, (short)Turn.PollutionFactor) - 20);
                    pollution += (short)((short)(townExtent * Turn.ContentAdvances) / 4);
                    if (pollution > 0)
                        tally.Pollution[participantIndex] += pollution;
                    // Each of these structures adds the town's size once to Health or Learning, so
                    // a town with both a library and a university counts twice.
                    if (town.Has(CityStructure.CircusRomanum))
                        tally.Health[participantIndex] += townExtent;
                    if (town.Has(CityStructure.HospitalUnitedNations))
                        tally.Health[participantIndex] += townExtent;
                    if (town.Has(CityStructure.Library))
                        tally.Learning[participantIndex] += townExtent;
                    if (town.Has(CityStructure.University))
                        tally.Learning[participantIndex] += townExtent;
                }
            }
            return tally;
        }

        private short CensusValue(int participantIndex) => censusValues[participantIndex];

        private void SetCensusValue(int participantIndex, short value) => censusValues[participantIndex] = value;

        /// <summary>
        /// Draws one census row. The callback fills censusValues for participants 1 to 7, a
        /// negative y tells DrawCensusLine that lower values rank higher, and the caller's y
        /// advances 12 pixels.
        /// </summary>
        private void DrawCensusRow(GameText title, ref short verticalLocation, bool lowerIsBetter, ushort unit, Action<short> valueOfPlayer)
        {
            Owner.TextPainter.DrawTextWithShadow(title, 8, verticalLocation, (ushort)15);
            for (short participantIndex = 1; participantIndex < 8; participantIndex++)
                valueOfPlayer(participantIndex);
            DrawCensusLine(censusValues, lowerIsBetter ? (short)-verticalLocation : verticalLocation, unit);
            verticalLocation = (short)(verticalLocation + 12);
        }

        /// <summary>
        /// Prints a number with an optional unit suffix at x 104, the detail column.
        /// </summary>
        private void DrawCensusFigure(short value, string unit, short verticalLocation)
        {
            GameMessage message = EmptyMessage();
            message.Number(value);
            if (unit.Length > 0)
                Owner.Words.Append(unit);
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 104, verticalLocation, (ushort)15);
        }

        /// <summary>
        /// Rows run from y 24 in steps of 12. Each closure reads row for the y of the row being
        /// drawn and shows text only for shownIndex.
        /// </summary>
        private void DrawCensus(short shownIndex, CensusTally tally)
        {
            short verticalLocation = 24;
            short row = verticalLocation;
            DrawCensusRow(GameTexts.TextApprovalRating, ref verticalLocation, false, 17751,
                participantIndex =>
                {
                    SetCensusValue(participantIndex, CensusRules.ApprovalRating(tally.Approval[participantIndex], tally.Size[participantIndex]));
                    if (participantIndex == shownIndex)
                        DrawCensusFigure(CensusValue(participantIndex), "%", row);
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextPopulation, ref verticalLocation, false, 17765,
                participantIndex =>
                {
                    Owner.Words.Clear();
                    // This row builds no message of its own. It draws whatever Owner.Words holds
                    // after ComputePlayerPopulation, which is why Words is cleared first.
                    SetCensusValue(participantIndex, (short)Owner.Helpers.ComputePlayerPopulation(participantIndex));
                    if (participantIndex == shownIndex)
                        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 104, row, (ushort)15);
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextGrossProduct, ref verticalLocation, false, 17786,
                participantIndex =>
                {
                    Owner.Words.Clear();
                    SetCensusValue(participantIndex, tally.Money[participantIndex]);
                    GameMessage message = EmptyMessage();
                    message = message.Number(CensusValue(participantIndex));
                    message.Text(" million $");
                    if (participantIndex == shownIndex)
                        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 104, row, (ushort)15);
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextManufacturedGoods, ref verticalLocation, false, 17808,
                participantIndex =>
                {
                    SetCensusValue(participantIndex, tally.Shields[participantIndex]);
                    if (participantIndex == shownIndex)
                        DrawCensusFigure(CensusValue(participantIndex), " Mtons", row);
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextLandArea, ref verticalLocation, false, 17840,
                participantIndex =>
                {
                    Owner.Words.Clear();
                    SetCensusValue(participantIndex, tally.Land[participantIndex]);
                    GameMessage message = EmptyMessage();
                    message = message.Number(CensusValue(participantIndex));
                    message.Text(",000 sq.miles");
                    if (participantIndex == shownIndex)
                        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 104, row, (ushort)15);
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextLiteracy, ref verticalLocation, false, 17857,
                participantIndex =>
                {
                    // Literacy is ((size * 2 + learning) * 2) / size, doubled for each of the four
                    // listed advances known, and clamped to 0 to 100. For example, size 10 and
                    // learning 10 give 6, and all four advances give 96.
                    SetCensusValue(participantIndex, Processing.CentralProcessor.SignedQuotient((short)(((tally.Size[participantIndex] << 1) + tally.Learning[participantIndex]) << 1), tally.Size[participantIndex]));
                    short[] bonusAdvances = [0, 22, 30, 13];
                    foreach (short advanceIndex in bonusAdvances)
                        if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, advanceIndex) != 0)
                            SetCensusValue(participantIndex, (short)(CensusValue(participantIndex) << 1));
                    SetCensusValue(participantIndex, (short)Owner.Helpers.ClampValue(CensusValue(participantIndex), 0, 100));
                    if (participantIndex == shownIndex)
                        DrawCensusFigure(CensusValue(participantIndex), "%", row);
                });
            row = verticalLocation;
            // Must run before the pollution and life expectancy rows, because it replaces Health
            // with 1500 / (disease + 20) as the base life expectancy. For example, disease 10
            // gives 50.
            DrawCensusRow(GameTexts.TextDisease, ref verticalLocation, true, 17870,
                participantIndex =>
                {
                    SetCensusValue(participantIndex, CensusRules.DiseaseRate(tally.Size[participantIndex], tally.Health[participantIndex]));
                    // Knowing advance 10 halves the disease rate.
                    if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, (short)10) != 0)
                        SetCensusValue(participantIndex, Processing.CentralProcessor.SignedQuotient(CensusValue(participantIndex), (short)2));
                    tally.Health[participantIndex] = Processing.CentralProcessor.SignedQuotient((short)1500, (short)(CensusValue(participantIndex) + 20));
                    if (participantIndex == shownIndex)
                        DrawCensusFigure(CensusValue(participantIndex), "%", row);
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextPollution, ref verticalLocation, true, 17895,
                participantIndex =>
                {
                    SetCensusValue(participantIndex, tally.Pollution[participantIndex]);
                    // Lowers life expectancy by 10 * pollution / size. For example, pollution 20
                    // with size 10 takes 50 down to 30.
                    tally.Health[participantIndex] -= Processing.CentralProcessor.SignedQuotient((short)(10 * tally.Pollution[participantIndex]), tally.Size[participantIndex]);
                    if (participantIndex == shownIndex)
                        DrawCensusFigure(CensusValue(participantIndex), "0 tons/year", row);
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextLifeExpectancy, ref verticalLocation, false, 17926,
                participantIndex =>
                {
                    // Reads the Health value adjusted by the two previous rows and clamps it to 20
                    // to 99 years.
                    SetCensusValue(participantIndex, (short)Owner.Helpers.ClampValue(tally.Health[participantIndex], 20, 99));
                    if (participantIndex == shownIndex)
                        DrawCensusFigure(CensusValue(participantIndex), " years", row);
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextFamilySize, ref verticalLocation, false, 17956,
                participantIndex =>
                {
                    // Family size is computed in tenths and displayed as whole.tenth, for example
                    // 23 shown as "2.3 children". It is then divided by 10 so the ranking uses
                    // whole children only.
                    SetCensusValue(participantIndex, CensusRules.FamilySize(tally.Unrest[participantIndex], tally.Size[participantIndex]));
                    if (participantIndex == shownIndex)
                    {
                        GameMessage message = EmptyMessage();
                        message = message.Number(TenthsRules.Whole(CensusValue(participantIndex)));
                        message = message.Text(".");
                        message = message.Number(TenthsRules.Tenth(CensusValue(participantIndex)));
                        message.Text(" children");
                        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 104, row, (ushort)15);
                    }
                    SetCensusValue(participantIndex, Processing.CentralProcessor.SignedQuotient(CensusValue(participantIndex), (short)10));
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextMilitaryService, ref verticalLocation, false, 17982,
                participantIndex =>
                {
                    // Military service is 10 * TroopTally / size. For example, 5 troops with size
                    // 25 gives 2.
                    SetCensusValue(participantIndex, Processing.CentralProcessor.SignedQuotient((short)(10 * Owner.World.Participants[participantIndex].TroopTally), tally.Size[participantIndex]));
                    if (participantIndex == shownIndex)
                        DrawCensusFigure(CensusValue(participantIndex), " years", row);
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextAnnualIncome, ref verticalLocation, false, 18015,
                participantIndex =>
                {
                    short researched = Owner.World.Participants[participantIndex].FoundScienceTally;
                    short money = tally.Money[participantIndex];
                    // Multiplies money by researched advances before dividing only when 30000 /
                    // (researched + 1) exceeds money, keeping the product within short range. For
                    // example, money 100 with 9 advances uses 900 / size, while money 5000 divides
                    // first.
                    SetCensusValue(participantIndex, Processing.CentralProcessor.SignedQuotient((short)30000, (short)(researched + 1)) > money
                        ? Processing.CentralProcessor.SignedQuotient((short)(money * researched), tally.Size[participantIndex])
                        : (short)(Processing.CentralProcessor.SignedQuotient(money, tally.Size[participantIndex]) * researched));
                    if (participantIndex == shownIndex)
                        DrawCensusFigure(CensusValue(participantIndex), "$ per capita", row);
                });
            row = verticalLocation;
            DrawCensusRow(GameTexts.TextProductivity, ref verticalLocation, false, 18031,
                participantIndex =>
                {
                    SetCensusValue(participantIndex, CensusRules.Productivity(tally.Output[participantIndex], tally.Size[participantIndex]));
                    if (participantIndex == shownIndex)
                        DrawCensusFigure(CensusValue(participantIndex), string.Empty, row);
                });
        }

        /// <summary>
        /// Ranks the viewer among live realms, draws the separator and place text, and names the
        /// leader if the viewer has relation bit 64 with it.
        /// </summary>
        private void DrawCensusLine(short[] values, ushort valuesAddress, short verticalLocation, ushort charactersAddress)
        {
            using var scope = Processor.Journal.Scope($"RenderCensusLine({valuesAddress}, {verticalLocation}, 0x{charactersAddress:x4})");
            short Amount(int participantIndex) => values[participantIndex];
            short viewingParticipant = Owner.World.PersonParticipantIndex;
            short placeTally = 1;
            short maximumAmount = -9999;
            short leaderIndex = viewingParticipant;
            // For lower-is-better rows, live entries are negated in place so the larger-wins
            // comparisons below rank the smallest value first.
            if (verticalLocation < 0)
                for (short participantIndex = 1; participantIndex < 8; participantIndex++)
                    if ((1 << participantIndex & Owner.World.LiveRealms) != 0)
                        values[participantIndex] = (short)-Amount(participantIndex);
            // The place is 1 plus the number of live realms strictly ahead of the viewer, so tied
            // realms share a place. The leader is the lowest index holding the maximum, and it
            // stays the viewer if no live realm exceeds -9999.
            for (short participantIndex = 1; participantIndex < 8; participantIndex++)
            {
                if ((1 << participantIndex & Owner.World.LiveRealms) != 0)
                {
                    if (Amount(participantIndex) > Amount(viewingParticipant))
                        placeTally++;
                    if (maximumAmount < Amount(participantIndex))
                    {
                        maximumAmount = Amount(participantIndex);
                        leaderIndex = participantIndex;
                    }
                }
            }
            GameMessage message = EmptyMessage();
            message.Number(placeTally);
            // Chooses the suffix text for places 1, 2 and 3, and one shared text for every later
            // place.
            Owner.Words.Append(placeTally switch
            {
                1 => (ushort)18032,
                2 => (ushort)18035,
                3 => (ushort)18038,
                _ => (ushort)18041,
            });
            // Absolute y is used because a negative y only flags the ranking direction. The
            // separator is drawn 3 pixels above the row in colour 9.
            Owner.VideoCard.RenderLine(Screen.Box, 4, Math.Abs(verticalLocation) - 3, 316, Math.Abs(verticalLocation) - 3, (ushort)9);
            Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), 192, Math.Abs(verticalLocation), (ushort)15);
            if (leaderIndex != viewingParticipant && (Owner.World.Participants[viewingParticipant].Relations[leaderIndex] & 64) != 0)
            {
                message = Message("(");
                message = message.Text(Tables.CivilizationPlural(leaderIndex));
                message = message.Text(": ");
                // The absolute value undoes the negation of lower-is-better rows. For example,
                // values 5, 3 and 8 become -5, -3 and -8, so the leader's 3 is shown.
                message = message.Number(Math.Abs(maximumAmount));
                message = message.Text(charactersAddress);
                message.Text(")");
                // Right-aligns the leader text to end at x 318 by subtracting its measured width.
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), -(Owner.TextPainter.MeasureTextWidth(Owner.Words.ToString()) - 318), Math.Abs(verticalLocation), Tables.PlayerColour(leaderIndex));
            }
        }

        /// <summary>
        /// Per-participant sums for one census, indexed by participant slot 0 to 7.
        /// </summary>
        private sealed class CensusTally
        {
            /// <summary>
            /// Size starts at 1 so that the divisions by size in DrawCensus have a nonzero divisor
            /// for a realm with no towns.
            /// </summary>
            public short[] Size { get; } = [1, 1, 1, 1, 1, 1, 1, 1];

            public short[] Land { get; } = new short[8];

            public short[] Money { get; } = new short[8];

            public short[] Learning { get; } = new short[8];

            public short[] Health { get; } = new short[8];

            public short[] Unrest { get; } = new short[8];

            public short[] Approval { get; } = new short[8];

            public short[] Output { get; } = new short[8];

            public short[] Shields { get; } = new short[8];

            public short[] Pollution { get; } = new short[8];
        }
    }
}
