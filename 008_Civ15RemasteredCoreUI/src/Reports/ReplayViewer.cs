/*
 * Plays back the recorded event stream at game end, can write it to a text file, and stages the
 * conqueror and destroyed-civilisation screens. ShowReplay picks a mode, ReplayGame decodes events
 * one at a time through ReplayEvent, and each event builds a sentence in Owner.Words that
 * DrawReplayPreamble shows in the top strip and, in mode 3, appends to replay.txt. City events
 * keep a 128-slot table of owner and coordinates in segment 14117, which DrawReplayMapTile uses to
 * colour land near cities. Replay.Mode is read by all of them. Mode 4 is forced while
 * ShowConquerorScreen holds Replay.AtGameEnd set; it draws neither the map nor the text strip, and
 * it shows destroyed screens for civilisations the human player eliminated, which fill a
 * fourteen-slot wall of leaders.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System;

namespace Civ_1_5_Remastered.Core.UI.Reports
{
    /// <summary>
    /// Shows the game replay, the conqueror celebration and the civilisation-destroyed screen.
    /// </summary>
    public class ReplayViewer : GameComponent, IReplayViewer
    {
        /// <summary>
        /// Creates the viewer over one running game engine.
        /// </summary>
        public ReplayViewer(IGameEngine owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Asks for the replay mode, optionally writes the city map to the replay file and plays the replay.
        /// </summary>
        public void ShowReplay()
        {
            using (var _ = Processor.Journal.Scope("DisplayReplay()"))
            {
                // Modes 1 and 2 go back to the dialog after playback, because the loop repeats
                // only while the mode is below 3; modes 3 and 4 run once.
                do
                {
                    // AtGameEnd is set only around ShowConquerorScreen; there the dialog is
                    // skipped and mode 4 plays the stream without drawing the map or the text
                    // strip.
                    if (Replay.AtGameEnd == 0)
                    {
                        Replay.Mode = Owner.TurnHooks.ShowDialog((ushort)GameTexts.TextSeeReplayNoReplayQuickReplayCompleteReplay, 100, 80);
                    }
                    else
                    {
                        Replay.Mode = 4;
                    }

                    // Compared as signed, so any result of 32768 or above counts as negative and
                    // ends the replay just as zero does.
                    if ((short)Replay.Mode <= 0)
                    {
                        break;
                    }

                    // Mode 3 opens the handle before the city map dump and keeps it open for every
                    // DrawReplayPreamble write during ReplayGame; it is closed after playback.
                    if (Replay.Mode == 3)
                    {
                        ushort replayFile = (ushort)Owner.Runtime.OpenHandle("replay.txt", 33537, 128);
                        Replay.File = replayFile;
                        // A handle of 65535 means the open failed; the error dialog is shown and
                        // nothing is played.
                        if (replayFile == 65535)
                        {
                            Message("File Error\n").Dialog(100, 80);
                            break;
                        }

                        // The city map is written before any event, so it heads the file.
                        DumpReplayCities();
                    }

                    ReplayGame();

                    if (Replay.Mode == 3)
                    {
                        Owner.Runtime.CloseHandle((short)Replay.File);
                    }
                }
                while ((short)Replay.Mode < 3);
            }
        }

        /// <summary>
        /// Rewrites the preamble message and, while saving, appends that message to the replay file.
        /// </summary>
        public void DrawReplayPreamble()
        {
            using (var _ = Processor.Journal.Scope("RenderReplayPreamble()"))
            {
                // Mode 4 plays silently, so nothing is drawn or written here.
                if (Replay.Mode != 4)
                {
                    // Events about the human player's civilisation are upper-cased; ReplayEvent
                    // resets Replay.Actor to 65535 first, so only events that set an actor can
                    // match.
                    if (Replay.Actor == (ushort)Owner.World.PersonParticipantIndex)
                    {
                        Owner.Words.Uppercase();
                    }

                    // Clears the 8-pixel strip above the map in colour 15 before drawing the full
                    // sentence.
                    Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 8, 15);
                    Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 4, 1, 0);

                    if (Replay.Mode == 3)
                    {
                        // Owner.Words sits at address 47622, so CR goes at the current end, LF
                        // after it and a terminator after that; the write covers the text plus CR
                        // and LF but not the terminator. Example: a 20-character sentence writes
                        // 22 bytes.
                        ushort wordLength = Owner.Words.Length;
                        Processor.EmitGlobalByte((ushort)(47622 + wordLength), (byte)'\r');
                        Owner.Words[wordLength + 1] = (byte)'\n';
                        Owner.Words[wordLength + 2] = 0;
                        Owner.Runtime.WriteHandle((short)Replay.File, 47622, (ushort)(wordLength + 2));
                    }

                    // The sentence is then fitted to 312 pixels and redrawn, so the file keeps the
                    // full text while the screen shows the fitted one.
                    Owner.BlockText.ShrinkTextToWidth(47622, 312);
                    Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 8, 15);
                    Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 4, 1, 0);
                }
            }
        }

        /// <summary>
        /// Converts a logged turn number into the calendar year printed by the displayed rerun.
        /// </summary>
        public ushort ObtainReplayYear(ushort round)
        {
            using var _ = Processor.Journal.Scope($"ObtainReplayYear({round})");
            // Rounds map to years at five rates: 20 years per round up to round 250 (round 0 is
            // -4000, round 250 is 1000), 10 up to 300 (1500), 5 up to 350 (1750), 2 up to 400
            // (1850), then 1 (round 401 is 1851). Negative years come back in 16-bit
            // two's-complement form, and callers cast to short to get BC years.
            if (round > 250)
            {
                round -= 250;
                if (round > 50)
                {
                    round -= 50;
                    if (round > 50)
                    {
                        round -= 50;
                        if (round > 50)
                        {
                            round -= 50;
                            return (ushort)(round + 1850);
                        }
                        return (ushort)((round << 1) + 1750);
                    }
                    return (ushort)(round * 5 + 1500);
                }
                // Example: round 275 leaves 25 after the first subtraction, giving 25 * 10 + 1000
                // = 1250.
                return (ushort)(round * 10 + 1000);
            }
            return (ushort)(round * 20 - 4000);
        }

        /// <summary>
        /// Stores a logged city record in the first free replay city slot.
        /// </summary>
        public void AssignReplayCityContent(ushort content, ushort horizontalLocation, ushort verticalLocation)
        {
            using var _ = Processor.Journal.Scope($"AssignReplayCityContent({content}, {horizontalLocation}, {verticalLocation})");
            // The extra segment is set to 14117, the segment that holds the replay city table.
            Processor.SegmentExtra.Word = 14117;
            // A slot is free when its owner word is 65535, which ReplayGame writes to every slot
            // before playback and a destroyed city writes back; if all 128 are taken the city is
            // not recorded.
            for (int index = 0; index < 128; index++)
            {
                if (PullReplayCity(index, 0) == 65535)
                {
                    // Offsets 0, 256 and 512 hold owner, x and y; each column is 128 words, so
                    // slot n's fields sit at byte offsets 2n, 256+2n and 512+2n.
                    EmitReplayCity(index, 0, content);
                    EmitReplayCity(index, 256, horizontalLocation);
                    EmitReplayCity(index, 512, verticalLocation);
                    break;
                }
            }
        }

        /// <summary>
        /// Updates the record for a known city location by replacing the content only.
        /// </summary>
        public void AssignReplayCityContentAlternate(ushort content, ushort horizontalLocation, ushort verticalLocation)
        {
            using var _ = Processor.Journal.Scope($"AssignReplayCityContentAlt({content}, {horizontalLocation}, {verticalLocation})");
            Processor.SegmentExtra.Word = 14117;
            for (int index = 0; index < 128; index++)
            {
                // Matches on coordinates alone, whatever the owner word holds, and updates only
                // the first matching slot; with no match nothing changes. Content 65535 frees the
                // slot for AssignReplayCityContent.
                if (PullReplayCity(index, 256) == horizontalLocation &&
                    PullReplayCity(index, 512) == verticalLocation)
                {
                    EmitReplayCity(index, 0, content);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the nearest recorded city to a tile and stores its distance.
        /// </summary>
        public ushort ComputeDistanceToReplayCity(int horizontalLocation, int verticalLocation)
        {
            using var _ = Processor.Journal.Scope($"ObtainDistanceToReplayCity({horizontalLocation}, {verticalLocation})");
            ushort nearestIndex = 0;
            // With no occupied slot, Replay.CityDistance stays 999 and index 0 is returned, so
            // callers must check the distance before using the index.
            Replay.CityDistance = 999;
            Processor.SegmentExtra.Word = 14117;
            for (int index = 0; index < 128; index++)
            {
                // Empty slots are skipped; the distance is compared as a signed value.
                if (PullReplayCity(index, 0) != 65535)
                {
                    short distance = (short)Owner.Helpers.ObtainDistance(
                        horizontalLocation,
                        (short)PullReplayCity(index, 256),
                        verticalLocation,
                        (short)PullReplayCity(index, 512));
                    // Strict comparison keeps the lowest-numbered slot on ties.
                    if (distance < (short)Replay.CityDistance)
                    {
                        Replay.CityDistance = (ushort)distance;
                        nearestIndex = (ushort)index;
                    }
                }
            }

            return nearestIndex;
        }

        /// <summary>
        /// Redraws the map area around a tile, colouring land within five tiles of a recorded city on the same continent by its owner.
        /// </summary>
        public void DrawReplayMapTile(int horizontalLocation, int verticalLocation)
        {
            using var _ = Processor.Journal.Scope($"RenderReplayMapTile({horizontalLocation}, {verticalLocation})");
            // Mode 4 draws no map.
            if (Replay.Mode != 4)
            {
                // The window runs from five tiles before the centre to four after, since the end
                // bound is exclusive, clamped to columns 0..79 and rows 2..48. Example: column 2
                // gives columns 0 through 6.
                int horizontalStart = Owner.Helpers.ClampValue(horizontalLocation - 5, 0, 80);
                int horizontalEnd = Owner.Helpers.ClampValue(horizontalLocation + 5, 0, 80);
                int verticalStart = Owner.Helpers.ClampValue(verticalLocation - 5, 2, 49);
                int verticalEnd = Owner.Helpers.ClampValue(verticalLocation + 5, 2, 49);
                for (int row = verticalStart; row < verticalEnd; row++)
                {
                    for (int column = horizontalStart; column < horizontalEnd; column++)
                    {
                        // Tiles of terrain type 10 are left untouched, keeping the colour
                        // ReplayGame painted.
                        if (Owner.MapOperations.ObtainTerrainType(column, row) != 10)
                        {
                            ushort cityIndex = ComputeDistanceToReplayCity(column, row);
                            ushort tileColour = 8;
                            // Land takes a city colour only when the nearest city is under six
                            // tiles away and on the same continent; otherwise it goes back to
                            // colour 8, the land colour ReplayGame paints.
                            if ((short)Replay.CityDistance < 6 &&
                                Owner.MapOperations.ObtainContinentIdentifier((short)PullReplayCity(cityIndex, 256), (short)PullReplayCity(cityIndex, 512)) ==
                                Owner.MapOperations.ObtainContinentIdentifier(column, row))
                            {
                                ushort participantIndex = PullReplayCity(cityIndex, 0);
                                // The city's own tile (distance 0) is drawn 7 for participant 1
                                // and 15 for others, while surrounding land takes the owner's
                                // player colour.
                                tileColour = Replay.CityDistance == 0
                                    ? (participantIndex == 1 ? (ushort)7 : (ushort)15)
                                    : Tables.PlayerColour(participantIndex);
                            }

                            // Each tile is a 4-by-4 block shifted down 4 pixels, so row 1 starts
                            // at y 8, just below the text strip.
                            Owner.Services.FloodBox(Screen.Box, column * 4, row * 4 + 4, 4, 4, tileColour);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a textual city map to the rerun save file.
        /// </summary>
        public void DumpReplayCities()
        {
            using var _ = Processor.Journal.Scope("DumpReplayCities()");
            // Each of the 50 rows is built in the Owner.Words buffer, where byte n is address
            // 47622 + n, as 80 map characters followed by CR and LF.
            for (int row = 0; row < 50; row++)
            {
                // CR, LF and terminator are set before each row so every written line ends in CR
                // LF.
                Owner.Words[80] = (byte)'\r';
                Owner.Words[81] = (byte)'\n';
                Owner.Words[82] = 0;
                for (int column = 0; column < 80; column++)
                {
                    // First pass: a space for terrain type 10, a dot for all other terrain.
                    bool isOcean = Owner.MapOperations.ObtainTerrainType(column, row) == 10;
                    Processor.EmitGlobalByte((ushort)(47622 + column), isOcean ? (byte)' ' : (byte)'.');
                }

                for (int column = 0; column < 80; column++)
                {
                    if (Owner.MapOperations.ObtainTerrainType(column, row) == 10)
                    {
                        continue;
                    }

                    // Only the first town whose X and Y, read as signed bytes, match the tile is
                    // used.
                    for (int townIndex = 0; townIndex < 256; townIndex++)
                    {
                        if ((sbyte)Owner.World.TownPlaces[townIndex].X == column && (sbyte)Owner.World.TownPlaces[townIndex].Y == row)
                        {
                            // The lowest bit of the tile improvements chooses '*' over '+'.
                            bool hasImprovements = (Owner.MapOperations.ObtainTileImprovements(column, row) & 1) != 0;
                            Processor.EmitGlobalByte((ushort)(47622 + column), hasImprovements ? (byte)'*' : (byte)'+');
                            int labelOffset = 0;
                            // The label is copied starting one column right of the marker,
                            // overwriting map characters, and stops before the label's terminator
                            // or once the next position would be column 80. Later columns are
                            // still scanned, so a city further right on the row can overwrite part
                            // of an earlier label.
                            do
                            {
                                Owner.Words[column + labelOffset + 1] = (byte)Owner.World.TownLabels[townIndex][labelOffset];
                                labelOffset++;
                            }
                            while (column + labelOffset + 1 < 80 && Owner.World.TownLabels[townIndex][labelOffset] != 0);

                            break;
                        }
                    }
                }

                // Writes 82 bytes: the 80 map characters plus CR and LF, without the terminator.
                Owner.Runtime.WriteHandle((short)Replay.File, 47622, 82);
            }
        }

        /// <summary>
        /// Replaces one civilisation's displayed identity using the current leader row and distinct-civilisation substitutions.
        /// </summary>
        public void ObtainReplayPlayerLabel(short participantIndex)
        {
            using var _ = Processor.Journal.Scope($"ObtainReplayPlayerLabel({participantIndex})");
            // Chief values 16 and 17 are handled before the leader table lookup and get fixed
            // singular and plural names.
            if (Owner.World.Participants[participantIndex].ChiefVisuals == 16)
            {
                Owner.Names.Set(Tables.CivilizationName(participantIndex), "Polish");
                Owner.Names.Set(Tables.CivilizationPlural(participantIndex), "Poles");
                return;
            }

            if (Owner.World.Participants[participantIndex].ChiefVisuals == 17)
            {
                Owner.Names.Set(Tables.CivilizationName(participantIndex), "Japanese");
                Owner.Names.Set(Tables.CivilizationPlural(participantIndex), "Japanese");
                return;
            }

            // Each leader row is 58 bytes; the name is read 32 bytes in and the plural 16 bytes
            // in. Example: chief 3 starts at byte 174.
            ushort leaderStart = (ushort)(58 * Owner.World.Participants[participantIndex].ChiefVisuals);
            ushort civilisationText = GameTables.LeaderTextAt(leaderStart, 32);
            ushort pluralText = GameTables.LeaderTextAt(leaderStart, 16);
            Owner.Names.Set(Tables.CivilizationName(participantIndex), civilisationText);
            // An empty plural, with first byte 0, is built by adding 's' to the singular name read
            // from the data segment.
            if (Processor.PullGlobalByte(pluralText) == 0)
            {
                string pluralisedName = Processor.PullText(CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, civilisationText)) + "s";
                Owner.Names.Set(Tables.CivilizationPlural(participantIndex), pluralisedName);
                return;
            }
            Owner.Names.Set(Tables.CivilizationPlural(participantIndex), pluralText);
        }

        /// <summary>
        /// Runs the victory conqueror celebration around the existing rerun screen.
        /// </summary>
        public void ShowConquerorScreen()
        {
            using var _ = Processor.Journal.Scope("DisplayConquerorScreen()");
            // AtGameEnd makes ShowReplay skip its dialog and play in mode 4; it is cleared at the
            // end so later replays prompt again.
            Replay.AtGameEnd = 1;
            Owner.Helpers.HaltHueCycling();
            Owner.Startup.HideMouseCursor();
            // The fallen-leaders count and all 14 wall slots (255 means empty) are reset, so
            // ShowCivilizationDestroyedScreen fills the wall from its first position during this
            // replay.
            Scoring.FallenLeadersCount = 0;
            for (int index = 0; index < 14; index++)
            {
                Processor.EmitByte(14194, (ushort)(index + 14276), 255);
            }

            // The screen is blacked out and typeface 6 selected for the headline; typeface 1 is
            // restored near the end.
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
            DrawingBox.TypefaceIndex = 6;
            ShowReplay();
            // The human player's leader sound is the word 56 bytes into that leader's 58-byte row.
            ushort leaderStart = (ushort)(58 * Owner.World.Participants[Owner.World.PersonParticipantIndex].ChiefVisuals);
            Owner.Services.PerformSound(Tables.LeaderWordAt(leaderStart, 56), 3);
            // A banner box sits behind two centred lines; each line is drawn in colour 20 and
            // again one pixel higher in 23 or 15, by video mode, giving a shadow.
            Owner.Services.FloodBox(Screen.Box, 18, 150, 284, 32, (ushort)(Screen.VideoGraphicsMode != 0 ? 34 : 7));
            Owner.Words.Set("The entire world hails");
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 152, 20);
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 151, (ushort)(Screen.VideoGraphicsMode != 0 ? 23 : 15));
            Message(Tables.LeaderName((int)Owner.World.PersonParticipantIndex)).Text(" the CONQUEROR!");
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 168, 20);
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 167, (ushort)(Screen.VideoGraphicsMode != 0 ? 23 : 15));
            Owner.TurnLogic.WaitForKey();
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.Services.PerformSound(1, 0);
            DrawingBox.TypefaceIndex = 1;
            Owner.Startup.AskForDisk(0, 1);
            Owner.Startup.ShowMouseCursor();
            Owner.TurnHooks.RepaintMainScreen();
            Replay.AtGameEnd = 0;
        }

        /// <summary>
        /// Displays the portrait, replacement portrait gallery and explanatory text for a destroyed civilisation.
        /// </summary>
        public void ShowCivilizationDestroyedScreen(short participantIndex, ushort year)
        {
            using var _ = Processor.Journal.Scope($"DisplayCivilizationDestroyedScreen({participantIndex}, {year})");
            sbyte rankingClass = (sbyte)Processor.PullGlobalByte((ushort)((ushort)Owner.World.Participants[participantIndex].ChiefVisuals + 14648));
            // Two decimal digits name the file. Example: class 12 gives king12.pic, and class 3 in
            // video mode 0 gives kink03.pic.
            char tensDigit = (char)('0' + rankingClass / 10);
            char unitsDigit = (char)('0' + rankingClass % 10);
            string portraitName = Screen.VideoGraphicsMode == 0 && (rankingClass == 0 || rankingClass == 3)
                ? $"kink{tensDigit}{unitsDigit}.pic"
                : $"king{tensDigit}{unitsDigit}.pic";
            // The disk holding the portrait is requested before the picture is loaded into page 1.
            Owner.Startup.AskForDisk(LeaderPortraits.Disk(rankingClass), 1);
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, portraitName, 0);
            // Three pictures are cut from the loaded image before it is replaced: the 139-by-133
            // portrait and two 59-by-49 pieces, drawn as a frame now and, at the end, as a mask in
            // the same place.
            ushort leaderPortrait = Owner.VideoCard.ScreenToPicture(1, 181, 67, 139, 133);
            ushort portraitFrame = Owner.VideoCard.ScreenToPicture(1, 1, 51, 59, 49);
            ushort portraitMask = Owner.VideoCard.ScreenToPicture(1, 1, 151, 59, 49);
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileSlamPicture, 0);
            if (Screen.VideoGraphicsMode != 0)
            {
                Owner.Services.FillColors(5, 0, 0, 0);
            }

            // The loaded background is copied from the back screen to the visible screen, then the
            // gallery strip is loaded at row 133, where DrawWallOfLeaders takes its faces from.
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            string galleryName = Screen.VideoGraphicsMode == 0 ? "slag2.pic" : "slam2.pic";
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 133, galleryName, 0);
            DrawWallOfLeaders(Screen.Box);
            short centreX = 90;
            short centreY = 0;
            // Each class has a four-byte step: words at +16 and +18 give the x parts, +72 and +74
            // the y parts. centreX = 90 + w16 - 180 - w18 and centreY = w72 - 64 - w74;
            // LeaderPortraits.Face replaces both for classes it reports as added.
            ushort rankingEntry = (ushort)(rankingClass << 2);
            centreX += (short)(Processor.PullWord(14074, (ushort)(rankingEntry + 16)) - 180);
            centreX -= (short)Processor.PullWord(14074, (ushort)(rankingEntry + 18));
            centreY += (short)(Processor.PullWord(14074, (ushort)(rankingEntry + 72)) - 64);
            centreY -= (short)Processor.PullWord(14074, (ushort)(rankingEntry + 74));
            if (LeaderPortraits.IsAdded(rankingClass))
            {
                (centreX, centreY) = LeaderPortraits.Face(rankingClass);
            }

            // The portrait goes at x 90 and the frame at the computed position, two pixels higher.
            Owner.Services.DrawPictureToScreen(Screen.Box, 90, 0, leaderPortrait);
            Owner.Services.DrawPictureToScreen(Screen.Box, centreX, centreY - 2, portraitFrame);
            Owner.Services.PerformSound(Tables.LeaderWord(Owner.World.Participants[participantIndex].ChiefVisuals, 56), 3);
            // In a non-zero video mode, bytes 192 to 431 of the leader palette (buffer 49622) are
            // copied over the same bytes of the slam palette (buffer 48622), both counted from six
            // bytes into their buffer, before the merged palette is loaded.
            if (Screen.VideoGraphicsMode != 0)
            {
                string palette = $"king{tensDigit}{unitsDigit}.pal";
                Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, palette, 49622);
                Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, GameTexts.FileSlamPalette, 48622);
                for (ushort colour = 192; colour < 432; colour++)
                {
                    Processor.EmitGlobalByte((ushort)(colour + 48628), Processor.PullGlobalByte((ushort)(colour + 49628)));
                }

                Owner.Services.LoadColorsFromBuffer(8, 48622);
            }

            sbyte existingSlot = (sbyte)Scoring.FallenLeadersCount;
            // The count modulo 7 alternates between the row's ends, giving positions 0, 6, 1, 5,
            // 2, 4, 3 for counts 0 to 6; counts of 7 and up add 7 for the second row, so positions
            // stay within slots 0 to 13. Example: count 9 gives 2, then 1, then 8.
            short frameOffset = (short)(existingSlot % 7);
            frameOffset = (frameOffset & 1) != 0
                ? (short)(-(frameOffset / 2 - 6))
                : (short)(frameOffset / 2);
            Scoring.FallenLeadersCount = (ushort)(existingSlot + 1);
            if (existingSlot >= 7)
            {
                frameOffset += 7;
            }

            Processor.EmitByte(14194, (ushort)(frameOffset + 14276), (byte)LeaderPortraits.StandIn(rankingClass));
            Owner.Services.RestoreTimer();
            // The back screen is rebuilt with the second slam picture, the gallery and the wall
            // that now includes the new face.
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileSlamPictureSecond, 0);
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 133, galleryName, 0);
            DrawWallOfLeaders(Screen.BackScreenBox);
            // Busy-waits until the timer restarted above reaches 240 beats; clearing Owner.Words
            // on each pass also leaves it empty for the text built next.
            while ((short)Owner.Timer.Beats < 240)
            {
                Owner.Words.Clear();
            }

            // The year arrives as the value returned by ObtainReplayYear and is cast back to short
            // for BC years. Example: 65036 reads as -500, giving "500 BC".
            Owner.Words.Append(Owner.Runtime.IntegerToText(Math.Abs((short)year), 10));
            Owner.Words.Append((short)year < 0 ? " BC" : " AD");
            Owner.Words.Append(": ");
            Owner.Words.Append(Tables.CivilizationPlural((ushort)Owner.World.PersonParticipantIndex));
            Owner.Words.Append(" destroy");
            DrawShadowedCentredLine(152);
            Owner.Words.Set("the ");
            Message(Tables.CivilizationName((ushort)participantIndex)).Text(" civilization!");
            DrawShadowedCentredLine(168);
            // The two text lines in the lower 67 rows are copied to the back screen, so the final
            // back-to-front copy keeps them.
            Owner.VideoCard.RenderImage(Screen.Box, 0, 133, 320, 67, Screen.BackScreenBox, 0, 133);
            // The mask is drawn where the frame was, over the portrait.
            Owner.Services.DrawPictureToScreen(Screen.Box, centreX, centreY - 2, portraitMask);
            Owner.Helpers.ReleaseResource(leaderPortrait, 0);
            Owner.Services.PerformSound(1, 0);
            Owner.TextPainter.WaitForTime(60);
            Owner.Services.PerformSound(Tables.LeaderWord(Owner.World.Participants[Owner.World.PersonParticipantIndex].ChiefVisuals, 56), 3);
            Owner.VideoCard.DrawScreenToMainScreen(1, 30);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Services.ShowScreen(0);
            Owner.Services.PerformSound(1, 0);
        }

        /// <summary>
        /// Plays the recorded event stream on the map with replay leader identities, then restores the original identities.
        /// </summary>
        private void ReplayGame()
        {
            // The visible screen is saved to the back screen and copied back at the end, so the
            // replay leaves the game view as it was.
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            // All 128 city slots start empty (owner 65535).
            for (int index = 0; index < 128; index++)
            {
                EmitReplayCity(index, 0, 65535);
            }

            // Chief values of participants 1 to 7 are saved; index 0 is never touched.
            var originalLeaders = new short[8];
            for (int participant = 1; participant < 8; participant++)
            {
                originalLeaders[participant] = Owner.World.Participants[participant].ChiefVisuals;
            }

            // Each participant except the human one gets a replay identity: an original below 16
            // becomes its own index, or index + 8 when its bit in ParticipantIdentifierMarkers is
            // set; 16 or above becomes 17, or 16 with the bit set. Example: participant 3 with its
            // bit set shows as chief 11.
            for (short participant = 1; participant < 8; participant++)
            {
                if (participant != Owner.World.PersonParticipantIndex)
                {
                    bool raceSwapped = (Owner.World.ParticipantIdentifierMarkers & (1 << participant)) != 0;
                    Owner.World.Participants[participant].ChiefVisuals = originalLeaders[participant] < 16
                        ? (short)(raceSwapped ? participant + 8 : participant)
                        : (short)(raceSwapped ? 16 : 17);

                    ObtainReplayPlayerLabel(participant);
                }
            }

            // Outside mode 4 the screen is cleared and rows 1 to 48 painted colour 1 for terrain
            // type 10 and 8 for other terrain, the base that DrawReplayMapTile recolours.
            if (Replay.Mode != 4)
            {
                Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
                for (short row = 1; row < 49; row++)
                {
                    for (short column = 0; column < 80; column++)
                    {
                        bool isAnyOcean = Owner.MapOperations.ObtainTerrainType(column, row) == 10;
                        Owner.Services.FloodBox(Screen.Box, column * 4, row * 4 + 4, 4, 4, (ushort)(isAnyOcean ? 1 : 8));
                    }
                }
            }

            // Events are decoded until the cursor reaches RerunContentSpan; in mode 2 an Escape
            // key (27) stops early, and the identities are still restored below.
            ushort eventSpot = 0;
            while ((short)eventSpot < Owner.World.RerunContentSpan)
            {
                eventSpot = ReplayEvent(eventSpot);
                if (Replay.Mode == 2 && Owner.Runtime.ReadKey() == 27)
                {
                    break;
                }
            }

            // Saved chief values come back before the labels are rebuilt, since
            // ObtainReplayPlayerLabel reads them.
            for (int index = 1; index < 8; index++)
            {
                Owner.World.Participants[index].ChiefVisuals = originalLeaders[index];
            }

            for (short participant = 1; participant < 8; participant++)
            {
                if (participant != Owner.World.PersonParticipantIndex)
                {
                    ObtainReplayPlayerLabel(participant);
                }
            }

            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Startup.ShowMouseCursor();
        }

        /// <summary>
        /// Reads one byte from the rerun stream and advances its cursor.
        /// </summary>
        private byte ReplayByte(ref ushort spot)
        {
            // Post-increment returns the byte at spot and moves the caller's cursor one byte on.
            return Owner.World.RerunContent[(int)spot++];
        }

        /// <summary>
        /// Returns the plural civilisation name of a participant.
        /// </summary>
        private ushort ReplayPlural(int participantIndex)
        {
            return Tables.CivilizationPlural(participantIndex);
        }

        /// <summary>
        /// Renders one gameplay event, ranking or destruction record and returns the next stream position.
        /// </summary>
        private ushort ReplayEvent(ushort spot)
        {
            // Each event starts with two bytes: the high nibble of the first is the kind and the
            // remaining 12 bits the round. Example: bytes 0x51, 0x2C give kind 5 and round 300,
            // year 1500.
            byte code = ReplayByte(ref spot);
            ushort kind = (ushort)(code >> 4);
            ushort elapsedRound = (ushort)(((code & 15) << 8) + ReplayByte(ref spot));
            short year = (short)ObtainReplayYear(elapsedRound);
            // Actor 65535 matches no participant, so the line is not upper-cased unless the event
            // names an actor.
            Replay.Actor = 65535;
            // The year prefix is built first; the cases below append their text to Owner.Words
            // after it.
            GameMessage preamble = EmptyMessage();
            preamble = preamble.Number(Math.Abs(year));
            preamble = preamble.Text(year < 0 ? " BC" : " AD");
            preamble.Text(": ");
            // Payload length depends on the kind: 4 bytes for 1 and 9, 1 for 2 and 3, 2 for 5, 6,
            // 8, 10 and 13, 3 for 11 and 4 for 12. Any other kind has no payload and shows
            // nothing.
            switch (kind)
            {
                case 1:
                case 9:
                    ReplayCityEvent(ref spot, kind);
                    break;
                case 2:
                case 3:
                {
                    // One byte names both sides: the high nibble is the first participant, the low
                    // nibble the second.
                    byte participants = ReplayByte(ref spot);
                    Owner.Words.Append(ReplayPlural(participants >> 4));
                    Owner.Words.Append(kind == 2 ? " declare war on " : " make peace with ");
                    Owner.Words.Append(ReplayPlural(participants & 15));
                    DrawReplayPreamble();
                    break;
                }
                case 5:
                case 6:
                case 8:
                case 10:
                {
                    // The participant comes first, then a table index: technology for 5, unit for
                    // 6, government for 8, wonder for 10.
                    ushort participant = ReplayByte(ref spot);
                    Replay.Actor = participant;
                    ushort entry = ReplayByte(ref spot);
                    Owner.Words.Append(ReplayPlural(Replay.Actor));
                    switch (kind)
                    {
                        case 5:
                            Owner.Words.Append(" discover ");
                            Owner.Words.Append(GameTables.TechnologyText(entry));
                            break;
                        case 6:
                            Owner.Words.Append(" produce first ");
                            Owner.Words.Append(GameTables.UnitText(entry));
                            break;
                        case 8:
                            Owner.Words.Append(" form ");
                            Owner.Words.Append(Tables.GovernmentName(entry));
                            break;
                        default:
                            Owner.Words.Append(" build ");
                            // Wonder indexes 0 to 7 get "the " before the name.
                            if ((short)entry <= 7)
                            {
                                Owner.Words.Append("the ");
                            }

                            Owner.Words.Append(GameTables.WonderText(entry));
                            break;
                    }

                    DrawReplayPreamble();
                    break;
                }
                case 11:
                {
                    // Status lines are always credited to the human player and so are upper-cased.
                    Replay.Actor = (ushort)Owner.World.PersonParticipantIndex;
                    short cityCount = ReplayByte(ref spot);
                    // Population is the sum of the second byte read as signed and the third read
                    // as unsigned, formatted by FormatPopulation.
                    sbyte softPopulation = (sbyte)ReplayByte(ref spot);
                    short hardPopulation = ReplayByte(ref spot);
                    Owner.Words.Append(ReplayPlural(Owner.World.PersonParticipantIndex));
                    Owner.Words.Append(": ");
                    Owner.Words.Append(Owner.Runtime.IntegerToText(cityCount, 10));
                    Owner.Words.Append(" cities; ");
                    Owner.Helpers.FormatPopulation(softPopulation + hardPopulation);
                    Owner.Words.Append(" population");
                    DrawReplayPreamble();
                    break;
                }
                case 12:
                    ReplayRanking(ref spot);
                    break;
                case 13:
                {
                    // The destroyed participant comes first, then the conqueror; in mode 4 the
                    // destroyed screen runs only when the human player is the conqueror.
                    ushort destroyedParticipant = ReplayByte(ref spot);
                    Replay.Actor = destroyedParticipant;
                    short conqueror = ReplayByte(ref spot);
                    Owner.Words.Append(Tables.CivilizationName((int)Replay.Actor));
                    Owner.Words.Append(" civilization destroyed by ");
                    Owner.Words.Append(ReplayPlural(conqueror));
                    if (Replay.Mode == 4 && conqueror == Owner.World.PersonParticipantIndex)
                    {
                        ShowCivilizationDestroyedScreen((short)Replay.Actor, (ushort)year);
                    }

                    // The destroyed civilisation's chief value is flipped (16 and 17 swap, others
                    // xor 8) and its names rebuilt, so later events use the other identity.
                    Owner.World.Participants[Replay.Actor].ChiefVisuals = Owner.World.Participants[Replay.Actor].ChiefVisuals switch
                    {
                        16 => (short)17,
                        17 => (short)16,
                        _ => (short)(Owner.World.Participants[Replay.Actor].ChiefVisuals ^ 8),
                    };
                    ObtainReplayPlayerLabel((short)Replay.Actor);
                    DrawReplayPreamble();
                    break;
                }
            }

            // spot now points at the next event header.
            return spot;
        }

        /// <summary>
        /// Records a city event and redraws the affected map area.
        /// </summary>
        private void ReplayCityEvent(ref ushort spot, ushort kind)
        {
            // Four bytes follow: owner, label index, x and y. Owner 255 marks a destroyed city.
            ushort owner = ReplayByte(ref spot);
            Replay.Actor = owner;
            ushort cityEntry = ReplayByte(ref spot);
            ushort horizontalLocation = ReplayByte(ref spot);
            ushort verticalLocation = ReplayByte(ref spot);
            if (Replay.Actor != 255)
            {
                Owner.Words.Append(ReplayPlural(Replay.Actor));
                // Founding takes a new slot; a capture (kind 9) only changes the owner of the slot
                // at those coordinates.
                if (kind == 1)
                {
                    Owner.Words.Append(" found the city of ");
                    AssignReplayCityContent(Replay.Actor, horizontalLocation, verticalLocation);
                }
                else
                {
                    Owner.Words.Append(" capture ");
                    AssignReplayCityContentAlternate(Replay.Actor, horizontalLocation, verticalLocation);
                }

                AppendReplayCityName(cityEntry);
                DrawReplayPreamble();
            }
            else
            {
                AppendReplayCityName(cityEntry);
                Owner.Words.Append(" destroyed");
                DrawReplayPreamble();
                // The sentence is built before the slot is freed with 65535, so the map redraw
                // below no longer counts this city.
                AssignReplayCityContentAlternate(65535, horizontalLocation, verticalLocation);
            }

            DrawReplayMapTile(horizontalLocation, verticalLocation);
            // Mode 1 pauses 30 after each city event.
            if (Replay.Mode == 1)
            {
                Owner.TextPainter.WaitForTime(30);
            }
        }

        /// <summary>
        /// Appends the stored city label to the current rerun message.
        /// </summary>
        private void AppendReplayCityName(ushort labelIndex)
        {
            // Writes exactly 13 label bytes straight into memory at the end of the Owner.Words
            // text (47622 plus its length), without going through the Words methods.
            ushort thePtrC = (ushort)(47622 + Owner.Words.Length);
            for (int index = 0; index < 13; index++)
            {
                Processor.EmitByte(Processor.SegmentData.Word, (ushort)(thePtrC + index), (byte)Owner.World.TownLabels[labelIndex][index]);
            }
        }

        /// <summary>
        /// Builds the eight-place ranking line, which is only shown while the replay is saved to file.
        /// </summary>
        private void ReplayRanking(ref ushort spot)
        {
            // The ranking line replaces the year prefix. Four bytes carry eight places as nibbles,
            // high for odd places and low for even, and a zero nibble is skipped. Example: 0x35 in
            // the second byte gives "3:" with participant 3's plural and "4:" with participant
            // 5's.
            Owner.Words.Set("*** ");
            for (short place = 0; place < 4; place++)
            {
                byte ranking = Owner.World.RerunContent[(int)spot];
                if ((ranking & 240) != 0)
                {
                    Owner.Words.Append(Owner.Runtime.IntegerToText((short)((place << 1) + 1), 10));
                    Owner.Words.Append(":");
                    Owner.Words.Append(ReplayPlural((ranking & 240) >> 4));
                    Owner.Words.Append(" ");
                }

                if ((ranking & 15) != 0)
                {
                    Owner.Words.Append(Owner.Runtime.IntegerToText((short)((place << 1) + 2), 10));
                    Owner.Words.Append(":");
                    Owner.Words.Append(ReplayPlural(ranking & 15));
                    Owner.Words.Append(" ");
                }

                // spot is advanced by hand because the byte is read directly instead of through
                // ReplayByte.
                spot++;
            }

            // Outside mode 3 the line is built but neither drawn nor written; its four bytes are
            // still consumed.
            if (Replay.Mode == 3)
            {
                DrawReplayPreamble();
            }
        }

        /// <summary>
        /// Reads one field of a replay city record.
        /// </summary>
        private ushort PullReplayCity(int index, int column)
        {
            // The byte offset is index * 2 plus the column offset (0 owner, 256 x, 512 y) within
            // segment 14117.
            return Processor.PullWord(14117, (ushort)((index << 1) + column));
        }

        /// <summary>
        /// Stores one field of a replay city record.
        /// </summary>
        private void EmitReplayCity(int index, int column, ushort amount)
        {
            Processor.EmitWord(14117, (ushort)((index << 1) + column), amount);
        }

        /// <summary>
        /// Copies the recorded wall-of-leaders faces from the back-screen portrait block to a target screen.
        /// </summary>
        private void DrawWallOfLeaders(ushort screen)
        {
            // Slots holding 255 are empty. Face value v is taken from the gallery at x v%7*28+1, y
            // v/7*34+133, 27 by 33 pixels; wall slot i goes to x i%7*46+8, slots 0 to 6 at y 49
            // and 7 to 13 at y 7. Example: slot 8 lands at (54, 7).
            for (ushort index = 0; (short)index < 14; index++)
            {
                byte leaderChief = Processor.PullByte(14194, (ushort)(index + 14276));
                if (leaderChief != 255)
                {
                    Owner.VideoCard.RenderImage(
                        Screen.BackScreenBox,
                        (ushort)(leaderChief % 7 * 28 + 1),
                        (ushort)(leaderChief / 7 * 34 + 133),
                        27,
                        33,
                        screen,
                        (ushort)(index % 7 * 46 + 8),
                        (ushort)(-(index / 7) * 42 + 49));
                }
            }
        }

        /// <summary>
        /// Draws a centred line with a dark shadow effect.
        /// </summary>
        private void DrawShadowedCentredLine(int verticalLocation)
        {
            // Colour 20 at the given row, then 23 or 15 by video mode one pixel higher on top,
            // producing the shadow.
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, verticalLocation, 20);
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, verticalLocation - 1, (ushort)(Screen.VideoGraphicsMode != 0 ? 23 : 15));
        }
    }
}
