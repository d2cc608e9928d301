/*
 * Manages the per-participant unit table held in emulated memory through a UnitMemory wrapper. It
 * creates, destroys and upgrades units, restores their orders, and parks a city's fortified home
 * units in two saved slots. After a unit is placed or moves, it spreads sight and contact to the 8
 * near and 16 far ring tiles. It walks unit stacks by following each record's link, sending each
 * member to a step method chosen by an integer key; the step methods accumulate results in shared
 * Stack fields or global words that the matching entry method resets first. It also draws the
 * blinking selection, the attack slide, the stack-choice list and hut outcomes, and appends replay
 * records.
 */
using System;
using Civ_1_5_Remastered.Core.Game.Turns;
using Civ_1_5_Remastered.Core.Shared;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;

namespace Civ_1_5_Remastered.Core.Game.Units
{
    /// <summary>
    /// Creation, destruction, maneuvering, and mutual encounters. Bound by
    /// CITY.PAS, DIPLOMCY.PAS, FOUNDNAT.PAS, MAP.PAS, REPORT.PAS, SELECT.PAS,
    /// UNIT.PAS, and UNITDISP.PAS. It composes terrain and city services through
    /// their startup interfaces rather than borrowing another gameplay component:
    /// the map component itself depends on this component for automatic settlement,
    /// so an owner-field dependency would be circular. Pending screen work and small
    /// visibility/session effects still use the complete final IGameEngine facade.
    /// </summary>
    public class UnitRoster : GameComponent, IUnitRoster
    {
        /// <summary>
        /// Everything else reaches game state through the owner facade, so the component needs the
        /// engine and its Processor to be built first.
        /// </summary>
        public UnitRoster(IGameEngine owner)
            : base(owner)
        {
            // Field reads and writes on unit records all go through this wrapper. Each record is
            // addressed by participant and slot, and by a field offset within the record.
            troops = new UnitMemory(owner.Processor);
        }

        /// <summary>
        /// Accessor for unit records. As the code uses them, offset 3 holds the kind (255 marks a
        /// free slot), offsets 1 and 2 hold the tile position, 0 holds status bits, 4 holds steps,
        /// 5 holds holdover turns, 6 is the field ClearTravel resets to 255, 9 is a bitmask of
        /// participants that can see the unit, and 11 holds the home city.
        /// </summary>
        private readonly UnitMemory troops;

        /// <summary>
        /// Blinks the selected unit, its minimap dot and an optional cursor box until a key arrives
        /// or the menu pointer state becomes nonzero. A cursorHorizontal of 65535 means no box is
        /// drawn. A troopIndex of 128 or more blinks the end-of-turn text instead of a unit.
        /// </summary>
        public void ChoreographUnitMove(
            short participantIndex,
            short troopIndex,
            ushort cursorHorizontal,
            ushort cursorVertical)
        {
            // Camera target or -1 when off the viewport.
            short frameHorizontal;
            // These locals are shared with the Locate and Blink local functions below, which both
            // read and recompute them.
            short frameVertical;
            // Indicator dot position on the local zoom and whether one is shown.
            short dotHorizontal;
            short dotVertical;
            bool dotVisible;

            // The trace scope only wraps the blink loop. The local functions are declared after it
            // and run inside it.
            using (var trace = Processor.Journal.Scope($"ChoreographUnitMove({participantIndex}, {troopIndex}, {cursorHorizontal}, {cursorVertical})"))
            {
                frameHorizontal = -1;
                frameVertical = 0;
                dotHorizontal = 0;
                dotVertical = 0;
                dotVisible = false;

                // Positions are worked out once before the loop and again only after a pending
                // viewport repaint, because the map may have scrolled.
                Locate();
                do
                {
                    // A pending viewport repaint redraws the main screen and the unit panel before
                    // the next blink, so the blink draws over current graphics.
                    if (Viewport.Pending)
                    {
                        Owner.TurnHooks.RepaintMainScreen();
                        Owner.TurnLogic.DrawUnitInformation(participantIndex, (ushort)troopIndex);
                        Locate();
                    }
                    // Each pass draws one highlight phase and one normal phase, then reads the
                    // mouse so the exit test sees fresh pointer state.
                    Blink();
                    Owner.Startup.ReadMouseState();
                } while (Owner.Runtime.KeyAvailable() == 0 && Owner.MenuPointerState == 0);
            }

            // Turns map coordinates into screen pixels for the box and into minimap coordinates
            // for the dot.
            void Locate()
            {
                frameHorizontal = -1;
                frameVertical = 0;
                // Tiles are 16 pixels and the map area starts 80 pixels from the left and 8 from
                // the top. A tuned column offset of 3 and a row offset of 2 give a box at
                // (3*16+80, 2*16+8) = (128, 40).
                if (cursorHorizontal != 65535)
                {
                    frameHorizontal = (short)((Owner.Routing.TunePosition((short)cursorHorizontal - (short)MapView.Horizontal) << 4) + 80);
                    frameVertical = (short)((cursorVertical - MapView.Vertical << 4) + 8);
                    // A box that would start left of the map area, past the screen width, above
                    // row 8 or within 8 pixels of the bottom is dropped by setting the horizontal
                    // position back to -1.
                    if (frameHorizontal < 80
                        || frameHorizontal >= Viewport.ScreenWidth
                        || frameVertical < 8
                        || frameVertical > Viewport.Bottom - 8)
                    {
                        frameHorizontal = -1;
                    }
                }
                // The dot is placed relative to the minimap focus corner. It is shown only when
                // its row lies within 0..49 of the focus top.
                short top = (short)MapView.FocusTop;
                dotHorizontal = (short)Owner.Routing.TunePosition(troops.PullSigned(participantIndex, troopIndex, 1) - (short)MapView.FocusLeft);
                // Slots 127 and above have no usable record row here, so 255 is used. That puts
                // the dot far below any visible row and hides it.
                int fallbackVertical = troopIndex < 127 ? troops.Pull(participantIndex, troopIndex, 2) : 255;
                dotVertical = (short)(fallbackVertical - top);
                dotVisible = dotVertical >= 0 && dotVertical < 50;
            }

            // Draws a highlighted phase, waits, then a normal phase and waits again. Each phase
            // hides the mouse cursor before drawing, and WaitForBlink shows it again.
            void Blink()
            {
                Owner.Startup.HideMouseCursor();
                // For an index of 128 or more there is no unit to draw, so the same screen text is
                // redrawn in colour 7 and then colour 0 to make it flash.
                if (troopIndex >= 128)
                    Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextEndOfTurnSecond, 4, 124, 7);
                else
                {
                    // Drawing the bare map tile removes the unit sprite for the highlighted phase.
                    // The dot and the box are drawn in colour 15.
                    Owner.MapOperations.DrawMapTile(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2));
                    if (dotVisible) Owner.Services.AssignDot(dotHorizontal, dotVertical + 8, 15);
                }
                // The box is drawn in colour 15 during the highlight and in colour 0 in the second
                // phase.
                if (frameHorizontal != -1) Owner.Dialogs.DrawBox(frameHorizontal, frameVertical, 15, 15, 15);
                WaitForBlink();

                Owner.Startup.HideMouseCursor();
                if (troopIndex >= 128)
                    Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextEndOfTurnThird, 4, 124, 0);
                else
                {
                    // The second phase puts the unit sprite back, and the dot goes back to colour
                    // 1 on terrain type 10 or colour 2 on other terrain.
                    Owner.MapOperations.DrawUnitOnWorldMap(participantIndex, troopIndex);
                    if (dotVisible)
                    {
                        // Restore the dot colour from the cached tile's terrain.
                        ushort dotColor = Owner.MapOperations.ObtainTerrainType(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2)) == 10 ? (ushort)1 : (ushort)2;
                        Owner.Services.AssignDot(dotHorizontal, dotVertical + 8, dotColor);
                    }
                }
                if (frameHorizontal != -1) Owner.Dialogs.DrawBox(frameHorizontal, frameVertical, 15, 15, 0);
                WaitForBlink();
            }
        }

        /// <summary>
        /// Plays the attack slide for the unit toward the given direction, but only when its tile
        /// is drawn and both the unit's tile and the target tile are on screen. With the world map
        /// view set to 1, it only redraws the unit's tile.
        /// </summary>
        public void ChoreographUnitCombat(short participantIndex, short troopIndex, ushort direction)
        {
            using (var trace = Processor.Journal.Scope($"ChoreographUnitCombat({participantIndex}, {troopIndex}, {direction})"))
            {
                int horizontalLocation = troops.PullSigned(participantIndex, troopIndex, 1);
                int verticalLocation = troops.PullSigned(participantIndex, troopIndex, 2);
                // In world map view there is no tile-scale animation, so the tile is just
                // refreshed and the mouse cursor is left alone.
                if (MapView.WorldMapView == 1)
                {
                    Owner.MapOperations.DrawMapTile(horizontalLocation, verticalLocation);
                    return;
                }

                Owner.Startup.HideMouseCursor();
                // The tile drawn first also acts as the test: a zero result from DrawMapTile skips
                // the animation, as does either tile lying off screen.
                if (Owner.MapOperations.DrawMapTile(horizontalLocation, verticalLocation) != 0
                    && Owner.TurnLogic.CheckPositionOnScreen(horizontalLocation, verticalLocation) != 0
                    && Owner.TurnLogic.CheckPositionOnScreen(
                        Owner.MapOperations.Chart.DirectionHorizontal((int)direction) + horizontalLocation,
                        Owner.MapOperations.Chart.DirectionVertical((int)direction) + verticalLocation) != 0)
                {
                    AnimateAttack(participantIndex, troopIndex, direction, horizontalLocation, verticalLocation);
                }

                // The mouse cursor is shown again whether or not the animation ran, matching the
                // hide above.
                Owner.Startup.ShowMouseCursor();
            }
        }

        /// <summary>
        /// Copies 8-by-8 pieces from the picture screen to build a frame along the edges of the
        /// 320-by-200 active screen: four corners, the left and right edges at x 0 and 312, and the
        /// top and bottom edges at y 0 and 192.
        /// </summary>
        public void DrawBusyIndicator()
        {
            // UNIT.PAS RenderBusyIndicator.
            using (Processor.Journal.Scope("RenderBusyIndicator()"))
            {
                // One random draw picks between two piece columns. Draws of 0 and 1 give source x
                // 192 and 224, and the four pieces in that column sit 8 pixels apart.
                int horizontalLocation = (Owner.Runtime.Dice.DrawInteger(2) << 5) + 192;
                // Corner pieces come from source row 120. Edge pieces come from row 128, at column
                // offsets chosen for each side.
                DrawBorderPiece(horizontalLocation, 120, 0, 0);
                DrawBorderPiece(horizontalLocation + 8, 120, 312, 0);
                DrawBorderPiece(horizontalLocation + 24, 120, 312, 192);
                DrawBorderPiece(horizontalLocation + 16, 120, 0, 192);
                // Rows 1 to 23 fill y 8 to 184 on the left and right edges between the corners.
                for (int verticalLocation = 1; verticalLocation < 24; verticalLocation++)
                {
                    DrawBorderPiece(horizontalLocation + 24, 128, 0, verticalLocation << 3);
                    DrawBorderPiece(horizontalLocation + 8, 128, 312, verticalLocation << 3);
                }
                // Columns 1 to 38 fill x 8 to 304 on the top and bottom edges.
                for (int horizontalOffset = 1; horizontalOffset < 39; horizontalOffset++)
                {
                    DrawBorderPiece(horizontalLocation, 128, horizontalOffset << 3, 0);
                    DrawBorderPiece(horizontalLocation + 16, 128, horizontalOffset << 3, 192);
                }
            }
        }

        /// <summary>
        /// Shows the cursor between blink phases and pauses. The pause is 1 when a key is already
        /// waiting and 10 otherwise, so a key press ends the blink loop almost at once.
        /// </summary>
        private void WaitForBlink()
        {
            Owner.Startup.ShowMouseCursor();
            Owner.TextPainter.WaitForTime((short)(Owner.Runtime.KeyAvailable() != 0 ? 1 : 10));
        }

        /// <summary>
        /// Slides the attacker's sprite one tile toward the heading over 17 frames. Before each
        /// frame moves on, the area it covered is erased by copying back the saved background.
        /// </summary>
        private void AnimateAttack(short participantIndex, short troopIndex, int heading, int horizontalLocation, int verticalLocation)
        {
            // If the attacker is stacked, the next unit in the stack may have to be drawn on the
            // tile so it stays visible once the attacker sprite leaves.
            sbyte followingTroopIndex = troops.Following(participantIndex, troopIndex);
            if (followingTroopIndex != -1)
            {
                if (Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) != 10
                    || troops.KindField(participantIndex, followingTroopIndex, 14) == 2)
                {
                    // Restore the real stacked unit before detaching the attacker.
                    Owner.MapOperations.DrawUnitOnWorldMap(participantIndex, followingTroopIndex);
                }
            }

            // The map area from x 80 to the screen edge is saved to the back screen first, so
            // later frames can copy the background back.
            ushort activeScreen = Screen.Box;
            ushort backScreen = Screen.BackScreenBox;
            Owner.VideoCard.RenderImage(activeScreen, 80, 0, Viewport.ScreenWidth - 80, Viewport.ScreenHeight, backScreen, 80, 0);

            // The pixel origin uses the same 16-pixel tile and 80/8 pixel offsets as the blink
            // box.
            short horizontalBase = (short)((Owner.Routing.TunePosition(horizontalLocation - (short)MapView.Horizontal) << 4) + 80);
            short verticalBase = (short)((troops.Pull(participantIndex, troopIndex, 2) - MapView.Vertical << 4) + 8);
            int stepHorizontal = Owner.MapOperations.Chart.DirectionHorizontal(heading);
            int stepVertical = Owner.MapOperations.Chart.DirectionVertical(heading);
            // Offsets 0 through 16 move the sprite by the heading's step times the offset. A step
            // of 1 travels 16 pixels, one full tile.
            for (int offset = 0; offset <= 16; offset++)
            {
                // The sprite word is looked up each frame from a global table indexed by the
                // unit's kind plus 32 per participant. It is drawn one pixel right and down of the
                // tile origin.
                ushort shape = Processor.PullGlobalWord((ushort)(54478 + ((troops.Pull(participantIndex, troopIndex, 3) + (participantIndex << 5) + 64) << 1)));
                Owner.Services.DrawPictureToScreen(activeScreen, stepHorizontal * offset + horizontalBase + 1, stepVertical * offset + verticalBase + 1, shape);
                Owner.TextPainter.WaitForTime(1);
                // After the one-tick wait, the 16-by-16 square at the frame's origin is restored
                // from the back screen.
                ushort x = (ushort)(stepHorizontal * offset + horizontalBase);
                ushort y = (ushort)(stepVertical * offset + verticalBase);
                // Selective erase.
                Owner.VideoCard.RenderImage(backScreen, x, y, 16, 16, activeScreen, x, y);
            }
        }

        /// <summary>
        /// Copies one 8-by-8 piece from the picture screen at (pieceLeft, pieceTop) to the active
        /// screen at the given position.
        /// </summary>
        private void DrawBorderPiece(int pieceLeft, int pieceTop, int horizontalLocation, int verticalLocation)
        {
            Owner.VideoCard.RenderImage(Screen.PictureScreenBox, pieceLeft, pieceTop, 8, 8, Screen.Box, horizontalLocation, verticalLocation);
        }

        /// <summary>
        /// Column of the tile at ring offset heading from the given column, tuned by
        /// Routing.TunePosition like other horizontal map positions here.
        /// </summary>
        private int RingHorizontal(int heading, int horizontalLocation)
        {
            return (short)Owner.Routing.TunePosition(Owner.MapOperations.Chart.DirectionHorizontal(heading) + horizontalLocation);
        }

        /// <summary>
        /// Row of the tile at ring offset heading. Unlike the column, it is only truncated to 16
        /// bits and is not tuned.
        /// </summary>
        private int RingVertical(int heading, int verticalLocation)
        {
            return (short)(Owner.MapOperations.Chart.DirectionVertical(heading) + verticalLocation);
        }

        /// <summary>
        /// Each tile's ChartSight byte keeps one bit per participant, and this tests that
        /// participant's bit.
        /// </summary>
        private bool Sees(short participantIndex, int horizontalLocation, int verticalLocation)
        {
            return (Owner.World.ChartSight[horizontalLocation, verticalLocation] & (1 << participantIndex)) != 0;
        }

        /// <summary>
        /// Sets the participant's bit in the tile's sight byte. Other participants' bits are left
        /// as they are.
        /// </summary>
        private void MarkSeen(short participantIndex, int horizontalLocation, int verticalLocation)
        {
            Owner.World.ChartSight[horizontalLocation, verticalLocation] |= (sbyte)(1 << participantIndex);
        }

        /// <summary>
        /// Adds the viewer's bit to unit field 9. Later visibility tests, such as the repaint check
        /// in DestroyUnit, read this bitmask.
        /// </summary>
        private void ShowUnitTo(short participantIndex, short troopIndex, int viewerIndex)
        {
            troops.Assign(participantIndex, troopIndex, 9, (byte)(troops.Pull(participantIndex, troopIndex, 9) | (1 << viewerIndex)));
        }

        /// <summary>
        /// Relations bit 2 is what this code treats as peace with the other participant.
        /// </summary>
        private bool AtPeace(short participantIndex, int otherIndex)
        {
            return (Owner.World.Participants[participantIndex].Relations[otherIndex] & 2) != 0;
        }

        /// <summary>
        /// A unit sees the far ring only if its kind has bit 2 in kind field 26. A unit whose kind
        /// field 14 equals 2 also needs the far tile to be terrain type 10.
        /// </summary>
        private bool SeesFarTile(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation)
        {
            if ((troops.KindField(participantIndex, troopIndex, 26) & 2) == 0) return false;
            return troops.KindField(participantIndex, troopIndex, 14) != 2
                || Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) == 10;
        }

        /// <summary>
        /// Marks the 25 ring tiles around the unit as seen by the participant. Offsets 0 to 8 are
        /// always marked when on the map, and offsets 9 to 24 only when SeesFarTile allows. Known
        /// improvements are kept for each marked tile.
        /// </summary>
        private void RevealSurroundings(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation)
        {
            for (int offset = 0; offset < 25; offset++)
            {
                int ringHorizontal = RingHorizontal(offset, horizontalLocation);
                int ringVertical = RingVertical(offset, verticalLocation);
                // The far test is made on each far tile, because it depends on that tile's
                // terrain.
                if (offset >= 9 && !SeesFarTile(participantIndex, troopIndex, ringHorizontal, ringVertical)) continue;
                if (Owner.MapOperations.CheckMapLimits(ringHorizontal, ringVertical) == 0) continue;
                MarkSeen(participantIndex, ringHorizontal, ringVertical);
                Owner.MapOperations.KeepKnownTileImprovements(ringHorizontal, ringVertical);
            }
        }

        /// <summary>
        /// Handles one of the 8 near-ring tiles after a move. It marks the tile seen, handles a
        /// foreign city there, handles a unit of another participant there, and repaints the tile
        /// if asked. Participant 0 never gets tiles marked as seen.
        /// </summary>
        private void MeetNearTile(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation, int heading, int startTerrain, int startImprovements, bool repaint)
        {
            int nearHorizontal = RingHorizontal(heading, horizontalLocation);
            int nearVertical = RingVertical(heading, verticalLocation);
            // Tiles off the map are skipped before any lookup uses the coordinates.
            if (Owner.MapOperations.CheckMapLimits(nearHorizontal, nearVertical) == 0) return;
            if (participantIndex != 0) MarkSeen(participantIndex, nearHorizontal, nearVertical);

            int nearImprovements = Owner.MapOperations.ObtainTileImprovements(nearHorizontal, nearVertical);
            // Improvement bit 1 is the city marker throughout this code.
            if ((nearImprovements & 1) != 0)
                MeetNearCity(participantIndex, troopIndex, nearHorizontal, nearVertical);

            // ushort.MaxValue means the tile has no unit. The code takes Search.FoundPlayer to be
            // the owner of the unit that was found, so a participant's own units are ignored.
            ushort nearTroopIndex = Owner.MapOperations.ObtainUnitAtTile(nearHorizontal, nearVertical);
            if (nearTroopIndex != ushort.MaxValue && participantIndex != FoundUnitParticipant)
                MeetNearUnit(participantIndex, troopIndex, horizontalLocation, verticalLocation, nearHorizontal, nearVertical, (short)nearTroopIndex, startTerrain, startImprovements, nearImprovements);

            // The repaint comes last, so it shows any visibility bits the earlier steps set.
            if (repaint) RepaintRingTile(participantIndex, nearHorizontal, nearVertical);
        }

        /// <summary>
        /// Reaction to a unit next to a city of another participant. Units saved in that city's
        /// list are recreated, and the human gets the city's true size. A land unit is revealed to
        /// the owner, who sends forces to the city tile if the two are not at peace.
        /// </summary>
        private void MeetNearCity(short participantIndex, short troopIndex, int nearHorizontal, int nearVertical)
        {
            short cityOwner = (short)Owner.MapOperations.ObtainTileOwnerBits(nearHorizontal, nearVertical);
            // A participant's own city causes no reaction.
            if (cityOwner == participantIndex) return;

            ushort townIndex = Owner.Helpers.FindCityAtPosition(nearHorizontal, nearVertical);
            // Units saved in the city's list are put back, so the city's garrison is present
            // before it is seen or approached.
            CreateUnitsFromCityList((short)townIndex);
            if (participantIndex == Owner.World.PersonParticipantIndex)
                Owner.World.Towns[townIndex].ShownExtent = Owner.World.Towns[townIndex].TrueExtent;

            // From here on only units whose kind field 14 is 0 have an effect. Other units neither
            // reveal themselves nor trigger a response.
            if (troops.KindField(participantIndex, troopIndex, 14) != 0) return;
            ShowUnitTo(participantIndex, troopIndex, cityOwner);
            // Two strategic requests are made, each with its own mode and priority arguments, and
            // both target the city's tile.
            if (!AtPeace(participantIndex, cityOwner))
            {
                Owner.Computer.SendUnitToStrategicLocation(cityOwner, (short)nearHorizontal, (short)nearVertical, 1, 4);
                Owner.Computer.SendUnitToStrategicLocation(cityOwner, (short)nearHorizontal, (short)nearVertical, 2, 2);
            }
        }

        /// <summary>
        /// Contact with a foreign unit on a near tile. It sets mutual visibility (each side is
        /// hidden only by standing in a city), clears travel according to the terrain of both
        /// tiles, may start a confrontation, and may direct the mover's AI toward the found unit.
        /// </summary>
        private void MeetNearUnit(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation, int nearHorizontal, int nearVertical, short nearTroopIndex, int startTerrain, int startImprovements, int nearImprovements)
        {
            // The mover stays hidden from the found unit's owner if it started on a city tile.
            if ((startImprovements & 1) == 0)
                ShowUnitTo(participantIndex, troopIndex, FoundUnitParticipant);
            // Every unit in the found stack runs CheckUnitTerrainFlag through the dispatch key.
            VisitEachUnitInStack(FoundUnitParticipant, nearTroopIndex, 5282);

            // The found stack stops travelling unless it stands on land while the mover started on
            // terrain type 10. The mover stops unless it is on terrain type 10 next to a terrain
            // type 10 tile, or its kind field 14 is 1.
            if (Owner.MapOperations.ObtainTerrainType(nearHorizontal, nearVertical) == 10 || startTerrain != 10)
                ClearTravel(FoundUnitParticipant, nearTroopIndex);
            if (Owner.MapOperations.ObtainTerrainType(nearHorizontal, nearVertical) != 10
                || startTerrain == 10
                || troops.KindField(participantIndex, troopIndex, 14) == 1)
                ClearTravel(participantIndex, troopIndex);

            if ((nearImprovements & 1) == 0)
                ShowUnitTo(FoundUnitParticipant, nearTroopIndex, participantIndex);

            // A confrontation needs a mover with kind field 14 equal to 0, both tiles off terrain
            // type 10, and a found unit whose kind field 14 is not 1.
            if (troops.KindField(participantIndex, troopIndex, 14) == 0
                && Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) != 10
                && Owner.MapOperations.ObtainTerrainType(nearHorizontal, nearVertical) != 10
                && troops.KindField(FoundUnitParticipant, nearTroopIndex, 14) != 1)
                ConfrontNearUnit(participantIndex, troopIndex, horizontalLocation, verticalLocation, nearHorizontal, nearVertical, nearTroopIndex);

            // A found unit on terrain type 10 that belongs to someone other than participant 0 and
            // is not at peace becomes a target for the mover's AI.
            if (Owner.MapOperations.ObtainTerrainType(nearHorizontal, nearVertical) == 10
                && FoundUnitParticipant != 0
                && !AtPeace(participantIndex, FoundUnitParticipant))
                Owner.Computer.SendUnitToStrategicLocation(participantIndex, (short)nearHorizontal, (short)nearVertical, 3, 2);
        }

        /// <summary>
        /// First offers a peace treaty between the two sides. If they still are not at peace, the
        /// mover's AI is sent toward the found unit, and unless the mover is of kind 26 the found
        /// side's AI is sent toward the mover.
        /// </summary>
        private void ConfrontNearUnit(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation, int nearHorizontal, int nearVertical, short nearTroopIndex)
        {
            // Peace is tested again after the bargain, because the bargain can change relations.
            Owner.Politics.BargainPeaceTreaty(participantIndex, FoundUnitParticipant, horizontalLocation, verticalLocation);
            // The priority stays 1 against participant 0, against a unit of kind 26, or against a
            // unit with status bit 8 whose kind field 30 is 2. Every other found unit gets
            // priority 3.
            if (!AtPeace(participantIndex, FoundUnitParticipant))
            {
                short priority = 1;
                short foundParticipant = FoundUnitParticipant;
                if (foundParticipant != 0
                    && troops.Pull(foundParticipant, nearTroopIndex, 3) != 26
                    && !((troops.Pull(foundParticipant, nearTroopIndex, 0) & 8) != 0
                        && troops.KindField(foundParticipant, nearTroopIndex, 30) == 2))
                    priority = 3;
                Owner.Computer.SendUnitToStrategicLocation(participantIndex, (short)nearHorizontal, (short)nearVertical, 1, priority);
            }
            // The found side answers with priority 1 when the mover belongs to participant 0 and
            // with priority 2 otherwise.
            if (troops.Pull(participantIndex, troopIndex, 3) != 26)
                Owner.Computer.SendUnitToStrategicLocation(FoundUnitParticipant, (short)horizontalLocation, (short)verticalLocation, 2, (short)(participantIndex == 0 ? 1 : 2));
        }

        /// <summary>
        /// Handles one of the 16 far-ring tiles after a move. It reveals a unit seen there, lets
        /// that unit spot the mover, and shows the mover to the human when it stands within sight
        /// of one of the human's cities.
        /// </summary>
        private void MeetFarTile(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation, int heading, int startImprovements, bool repaint)
        {
            int farHorizontal = RingHorizontal(heading, horizontalLocation);
            int farVertical = RingVertical(heading, verticalLocation);
            if (Owner.MapOperations.CheckMapLimits(farHorizontal, farVertical) == 0) return;

            ushort farTroopIndex = Owner.MapOperations.ObtainUnitAtTile(farHorizontal, farVertical);
            int farImprovements = Owner.MapOperations.ObtainTileImprovements(farHorizontal, farVertical);
            // Whether the mover sees this far tile is decided per tile. A repaint happens only for
            // tiles the mover actually sees.
            if (SeesFarTile(participantIndex, troopIndex, farHorizontal, farVertical))
            {
                SpotFarUnit(participantIndex, farHorizontal, farVertical, farTroopIndex, farImprovements);
                if (repaint) RepaintRingTile(participantIndex, farHorizontal, farVertical);
            }

            // The far unit may spot the mover even when the mover cannot see it. A mover of kind
            // 22 is never spotted this way.
            if (farTroopIndex != ushort.MaxValue
                && participantIndex != FoundUnitParticipant
                && troops.Pull(participantIndex, troopIndex, 3) != 22)
                SpottedByFarUnit(participantIndex, troopIndex, horizontalLocation, verticalLocation, farHorizontal, farVertical, (short)farTroopIndex, startImprovements);

            // A city of the human on the far ring reveals the mover only if the human already sees
            // the mover's own tile.
            if ((farImprovements & 1) != 0
                && (short)Owner.MapOperations.ObtainTileOwnerBits(farHorizontal, farVertical) == Owner.World.PersonParticipantIndex
                && Sees(Owner.World.PersonParticipantIndex, horizontalLocation, verticalLocation))
            {
                ShowUnitTo(participantIndex, troopIndex, Owner.World.PersonParticipantIndex);
                Owner.MapOperations.RepaintMapTile(horizontalLocation, verticalLocation);
            }
        }

        /// <summary>
        /// Reveals a far unit to the mover's participant unless it belongs to that participant or
        /// is of kind 22. Units in cities stay hidden. A far unit on terrain type 10 that belongs
        /// to someone other than participant 0 and is not at peace becomes an AI target.
        /// </summary>
        private void SpotFarUnit(short participantIndex, int farHorizontal, int farVertical, ushort farTroopIndex, int farImprovements)
        {
            // Participant 0 never gets tiles marked as seen, the same as in MeetNearTile.
            if (participantIndex != 0) MarkSeen(participantIndex, farHorizontal, farVertical);
            if (farTroopIndex == ushort.MaxValue
                || participantIndex == FoundUnitParticipant
                || troops.Pull(FoundUnitParticipant, farTroopIndex, 3) == 22)
                return;

            if ((farImprovements & 1) == 0)
                ShowUnitTo(FoundUnitParticipant, (short)farTroopIndex, participantIndex);
            if (Owner.MapOperations.ObtainTerrainType(farHorizontal, farVertical) == 10
                && FoundUnitParticipant != 0
                && !AtPeace(participantIndex, FoundUnitParticipant))
                Owner.Computer.SendUnitToStrategicLocation(participantIndex, (short)farHorizontal, (short)farVertical, 3, 2);
        }

        /// <summary>
        /// The far unit spots the mover when its kind sees far and it is not limited by terrain. It
        /// then loses status bit 1, stops travelling, and may set its AI on the mover. Otherwise a
        /// human city on the far tile can still reveal the mover when the human sees the mover's
        /// tile.
        /// </summary>
        private void SpottedByFarUnit(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation, int farHorizontal, int farVertical, short farTroopIndex, int startImprovements)
        {
            // The terrain test is made on the mover's tile here, not on the far tile, because the
            // far unit is the one looking.
            if ((troops.KindField(FoundUnitParticipant, farTroopIndex, 26) & 2) != 0
                && (troops.KindField(FoundUnitParticipant, farTroopIndex, 14) != 2
                    || Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) == 10))
            {
                // Clearing bit 1 of the spotting unit's status, together with ClearTravel below,
                // interrupts its current activity.
                troops.Assign(FoundUnitParticipant, farTroopIndex, 0, (byte)(troops.Pull(FoundUnitParticipant, farTroopIndex, 0) & ~1));
                ClearTravel(FoundUnitParticipant, farTroopIndex);
                // A mover that started on a city tile is not revealed to the spotting side.
                if ((startImprovements & 1) == 0)
                    ShowUnitTo(participantIndex, troopIndex, FoundUnitParticipant);
                if (Owner.MapOperations.ObtainTerrainType(farHorizontal, farVertical) == 10
                    && FoundUnitParticipant != 0
                    && !AtPeace(participantIndex, FoundUnitParticipant))
                    Owner.Computer.SendUnitToStrategicLocation(FoundUnitParticipant, (short)horizontalLocation, (short)verticalLocation, 3, 2);
            }
            else if (FoundUnitParticipant == Owner.World.PersonParticipantIndex
                && (Owner.MapOperations.ObtainTileImprovements(farHorizontal, farVertical) & 1) != 0
                && Sees(Owner.World.PersonParticipantIndex, horizontalLocation, verticalLocation))
            {
                ShowUnitTo(participantIndex, troopIndex, FoundUnitParticipant);
                Owner.MapOperations.RepaintMapTile(horizontalLocation, verticalLocation);
            }
        }

        /// <summary>
        /// Repaints a ring tile and its minimap dot, but only for the human participant or when the
        /// whole map is revealed. The dot goes to colour 1 when the dot read back was 1 and to
        /// colour 2 otherwise, and is drawn 240 columns to the right.
        /// </summary>
        private void RepaintRingTile(short participantIndex, int ringHorizontal, int ringVertical)
        {
            if (participantIndex != Owner.World.PersonParticipantIndex && !RevealAll) return;
            Owner.MapOperations.RepaintMapTile(ringHorizontal, ringVertical);
            // The current dot is read first so that colour 1 survives the repaint and any other
            // value becomes 2.
            ushort dot = Owner.VideoCard.ObtainDot(2, ringHorizontal, ringVertical);
            Owner.Services.AssignDot(2, ringHorizontal + 240, ringVertical, (ushort)(dot == 1 ? 1 : 2));
        }

        /// <summary>
        /// Makes a foreign unit or city at the tile known to the human. If the human's bit is not
        /// yet set in the unit's field 9, it is set there and in the tile's sight byte. A city
        /// there also gets its shown size brought up to date. Each change is repainted.
        /// </summary>
        private void RevealToHuman(short participantIndex, int horizontalLocation, int verticalLocation)
        {
            short personIndex = Owner.World.PersonParticipantIndex;
            byte personBit = (byte)(1 << personIndex);
            ushort troopIndex = Owner.MapOperations.ObtainUnitAtTile(horizontalLocation, verticalLocation);
            // The visibility test reads field 9 as signed and masks it, so only the human's bit
            // decides.
            if ((troops.PullSigned(participantIndex, troopIndex, 9) & (ushort)(1 << personIndex)) == 0)
            {
                troops.Assign(participantIndex, troopIndex, 9, (byte)(troops.Pull(participantIndex, troopIndex, 9) | personBit));
                Owner.World.ChartSight[horizontalLocation, verticalLocation] |= (sbyte)personBit;
                Owner.MapOperations.RepaintMapTile(horizontalLocation, verticalLocation);
            }
            // The city branch runs even when the unit was already visible, so a city's shown size
            // is refreshed on every call.
            if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0)
            {
                ushort townIndex = Owner.Helpers.FindCityAtPosition(horizontalLocation, verticalLocation);
                Owner.World.Towns[townIndex].ShownExtent = Owner.World.Towns[townIndex].TrueExtent;
                Owner.MapOperations.KeepKnownTileImprovements(horizontalLocation, verticalLocation);
                Owner.World.ChartSight[horizontalLocation, verticalLocation] |= (sbyte)personBit;
                Owner.MapOperations.RepaintMapTile(horizontalLocation, verticalLocation);
            }
        }

        /// <summary>
        /// Hut outcomes repaint the tile only when the human is the one who triggered them.
        /// </summary>
        private void RepaintForHuman(short participantIndex, int horizontalLocation, int verticalLocation)
        {
            if (participantIndex == Owner.World.PersonParticipantIndex)
                Owner.MapOperations.RepaintMapTile(horizontalLocation, verticalLocation);
        }

        /// <summary>
        /// Owner of the unit found by the last tile lookup, read from Search.FoundPlayer. Each
        /// caller reads it right after ObtainUnitAtTile, before other lookups can change it.
        /// </summary>
        private short FoundUnitParticipant => (short)Search.FoundPlayer;

        /// <summary>
        /// When Revealed is nonzero, tiles are repainted for everyone, not only for the human.
        /// </summary>
        private bool RevealAll => MapView.Revealed != 0;

        /// <summary>
        /// Recreates the up to two units saved in a human-owned city's list at the city tile. The
        /// saved byte keeps the kind in its low 6 bits and a flag in bit 64. Towns of other owners
        /// are not touched.
        /// </summary>
        public void CreateUnitsFromCityList(short townIndex)
        {
            using (var trace = Processor.Journal.Scope($"ConstructUnitsFromCityList({townIndex})"))
            {
                GameModel.State.City town = Owner.World.Towns[townIndex];
                if (town.ParticipantIndex == Owner.World.PersonParticipantIndex)
                {
                    // QuietUnitSetup stops SetUpUnit from repainting, running ShiftUnit and
                    // showing help while the garrison is rebuilt.
                    Turn.QuietUnitSetup = 1;
                    for (int slot = 0; slot < 2; slot++)
                    {
                        sbyte saved = town.Unfamiliar[slot];
                        // A saved value of -1 marks an empty slot.
                        if (saved == -1) continue;
                        // Keep the saved entry for a later opening when the
                        // unit table is full.
                        ushort created = CreateUnit(town.ParticipantIndex, (short)(saved & 63), town.Place.X, town.Place.Y);
                        if (created != ushort.MaxValue)
                        {
                            // Recreated units always get status bit 8, and get bit 32 when the
                            // saved byte had bit 64. For example, a saved 70 gives kind 6 with
                            // status bits 8 and 32 added.
                            byte orders = (byte)(troops.Pull(town.ParticipantIndex, created, 0) | 8);
                            if ((saved & 64) != 0) orders |= 32;
                            troops.Assign(town.ParticipantIndex, created, 0, orders);
                            // The slot is emptied only after a unit was actually created.
                            town.Unfamiliar[slot] = -1;
                        }
                    }
                    // Condition bit 4 is set even when no slot held a unit. KeepUnitsInCityList
                    // clears it again.
                    Turn.QuietUnitSetup = 0;
                    town.ConditionMarker |= 4;
                }
            }
        }

        /// <summary>
        /// For a human-owned city, saves every fortified home unit except the first into the city's
        /// two slots and destroys it. The first such unit found stays on the map. With three such
        /// units, the second fills slot 0 and the third fills slot 1.
        /// </summary>
        public void KeepUnitsInCityList(short townIndex)
        {
            // Save fortified home units before removing a city's garrison.
            using (var trace = Processor.Journal.Scope($"KeepUnitsInCityList({townIndex})"))
            {
                GameModel.State.City town = Owner.World.Towns[townIndex];
                short cityOwner = town.ParticipantIndex;
                if (cityOwner == Owner.World.PersonParticipantIndex)
                {
                    // Loss counting is switched off so that the DestroyUnit calls below do not add
                    // to MissingTroops, and the previous value is put back afterwards.
                    ushort previousCountLosses = Turn.CountLosses;
                    Turn.CountLosses = 0;
                    Turn.QuietUnitSetup = 1;
                    // The first matching unit by slot order is skipped, so one unit always keeps
                    // the city garrisoned.
                    bool keptFirstUnit = false;
                    for (short troopIndex = 0; troopIndex < 128; troopIndex++)
                    {
                        if (!IsFortifiedHomeUnitIn(town, townIndex, cityOwner, troopIndex)) continue;
                        if (!keptFirstUnit)
                        {
                            keptFirstUnit = true;
                            continue;
                        }

                        // Slot 0 is used while empty, then slot 1. Once both hold units the scan
                        // stops, and remaining fortified units stay on the map.
                        int slot = town.Unfamiliar[0] == -1 ? 0 : 1;
                        if (slot == 1 && town.Unfamiliar[1] != -1) break; // The Pascal original has no third slot to write.
                        // Stores the kind, plus 64 when status bit 32 is set.
                        // CreateUnitsFromCityList splits the two apart again.
                        town.Unfamiliar[slot] = (sbyte)troops.Pull(cityOwner, troopIndex, 3);
                        if ((troops.Pull(cityOwner, troopIndex, 0) & 32) != 0)
                            town.Unfamiliar[slot] |= 64;
                        // DestroyUnit frees the slot by setting field 3 to 255, so later scans and
                        // IsFortifiedHomeUnitIn skip it.
                        DestroyUnit(cityOwner, troopIndex);
                    }
                    Turn.QuietUnitSetup = 0;
                    Turn.CountLosses = previousCountLosses;
                    // Clearing condition bit 4 undoes the bit CreateUnitsFromCityList sets.
                    town.ConditionMarker &= 251;
                }
            }
        }

        /// <summary>
        /// Updates sight and contact after a unit arrives at a tile. The human's own surroundings
        /// are revealed first, then each near ring tile and each far ring tile is processed. A
        /// nonzero marker also repaints the tile and every seen tile out to ring offset 48 for the
        /// human.
        /// </summary>
        public void ShiftUnit(
            int horizontalLocation,
            int verticalLocation,
            short participantIndex,
            short troopIndex,
            ushort marker)
        {
            // TILES.PAS RefreshSurroundings.
            using (var trace = Processor.Journal.Scope($"ShiftUnit({horizontalLocation}, {verticalLocation}, {participantIndex}, {troopIndex}, {marker})"))
            {
                // Terrain and improvements at the arrival tile are read once and passed to every
                // ring handler as the starting conditions.
                int producedTerrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
                // Only the human's sight is spread through RevealSurroundings. Other participants
                // get near tiles marked inside MeetNearTile.
                if (participantIndex == Owner.World.PersonParticipantIndex)
                    RevealSurroundings(participantIndex, troopIndex, horizontalLocation, verticalLocation);

                int producedImprovements = Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation);
                bool redraw = marker != 0;
                // Offsets 1 to 8 are the near ring and 9 to 24 the far ring. Offset 0 is the tile
                // itself, which these loops leave out.
                for (int offset = 1; offset < 9; offset++)
                    MeetNearTile(participantIndex, troopIndex, horizontalLocation, verticalLocation, offset, producedTerrain, producedImprovements, redraw);
                for (int offset = 9; offset < 25; offset++)
                    MeetFarTile(participantIndex, troopIndex, horizontalLocation, verticalLocation, offset, producedImprovements, redraw);

                // The larger repaint reaches offsets 9 to 48. Tiles the human has not seen are
                // skipped, so hidden areas stay dark.
                if (participantIndex == Owner.World.PersonParticipantIndex && redraw)
                {
                    Owner.MapOperations.RepaintMapTile(horizontalLocation, verticalLocation);
                    for (int offset = 9; offset < 49; offset++)
                    {
                        int ringHorizontal = RingHorizontal(offset, horizontalLocation);
                        int ringVertical = RingVertical(offset, verticalLocation);
                        if (Owner.MapOperations.CheckMapLimits(ringHorizontal, ringVertical) != 0
                            && Sees(participantIndex, ringHorizontal, ringVertical))
                            Owner.MapOperations.RepaintMapTile(ringHorizontal, ringVertical);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the lowest free slot from 0 to 126 and fills it through SetUpUnit, returning the
        /// slot. When no slot is free it returns ushort.MaxValue, and the human is told about the
        /// limit once, gated by UnitLimitTold. Slot 127 is never handed out.
        /// </summary>
        public ushort CreateUnit(short participantIndex, short kind, int horizontalLocation, int verticalLocation)
        {
            using (var trace = Processor.Journal.Scope($"ConstructUnit({participantIndex}, {kind}, {horizontalLocation}, {verticalLocation})"))
            {
                short troopIndex = -1;
                // A slot is free when its kind field is 255, the value DestroyUnit writes.
                for (short slot = 0; slot < 127; slot++)
                {
                    if (troops.Pull(participantIndex, slot, 3) == 255)
                    {
                        troopIndex = slot;
                        break;
                    }
                }

                if (troopIndex == -1)
                {
                    // UnitLimitTold keeps the notice from showing again. The code shown never
                    // resets it to 0.
                    if (participantIndex == Owner.World.PersonParticipantIndex && Turn.UnitLimitTold == 0)
                    {
                        Screen.DialogStyle = 3;
                        Owner.Words.Clear();
                        Owner.BlockText.ShowTextDialog(GameTexts.TopicUnitMaximum);
                        Owner.TurnHooks.ShowDialog(47622, 80, 64);
                        Turn.UnitLimitTold = 1;
                    }
                    // Callers must check for ushort.MaxValue before using the result as a slot, as
                    // CreateUnitsFromCityList and UnleashBarbarians do.
                    return ushort.MaxValue;
                }

                // The unit is placed on the map and counted inside SetUpUnit, so the returned slot
                // is fully set up.
                SetUpUnit(participantIndex, troopIndex, kind, horizontalLocation, verticalLocation);
                return (ushort)troopIndex;
            }
        }

        /// <summary>
        /// Frees a unit's slot. It counts the loss when CountLosses is on, removes any cargo it
        /// carries at sea, lowers the live count for its kind, takes it off its tile, and repaints
        /// the tile when the unit was visible to the human.
        /// </summary>
        public void DestroyUnit(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"EliminateUnit({participantIndex}, {troopIndex})"))
            {
                // MissingTroops is only raised when the kind index fits the array, so an odd kind
                // value is ignored here.
                if (Turn.CountLosses != 0)
                {
                    ushort lostKind = (ushort)troops.TroopKind(participantIndex, troopIndex);
                    var participant = Owner.World.Participants[participantIndex];
                    if (lostKind < participant.MissingTroops.Length) participant.MissingTroops[lostKind]++;
                }

                // A transported stack is removed with its boat.
                if (troops.KindField(participantIndex, troopIndex, 28) != 0
                    && troops.Following(participantIndex, troopIndex) != -1
                    && IsOnOcean(participantIndex, troopIndex))
                    VisitEachUnitInStack(participantIndex, troopIndex, 5648);
                // A unit of kind 23 at sea removes the stack members whose kind field 14 is 1.
                if (troops.Pull(participantIndex, troopIndex, 3) == 23
                    && troops.Following(participantIndex, troopIndex) != -1
                    && IsOnOcean(participantIndex, troopIndex))
                    VisitEachUnitInStack(participantIndex, troopIndex, 5750);

                // The live count must be lowered before field 3 is overwritten with 255 below,
                // because TroopKind reads the unit's kind.
                sbyte troopKind = troops.TroopKind(participantIndex, troopIndex);
                if (troopKind >= 0 && troopKind < Owner.World.Participants[participantIndex].LiveTroops.Length)
                    Owner.World.Participants[participantIndex].LiveTroops[troopKind]--;

                // Setting the kind to 255 frees the slot for CreateUnit. Steps go to 0.
                troops.Assign(participantIndex, troopIndex, 3, 255);
                troops.Assign(participantIndex, troopIndex, 4, 0);

                // Position fields are left in place, so the tile can still be found for removal
                // and repaint after the slot is freed.
                int horizontalLocation = troops.PullSigned(participantIndex, troopIndex, 1);
                int verticalLocation = troops.PullSigned(participantIndex, troopIndex, 2);
                Owner.MapOperations.RemoveUnitFromTile(participantIndex, troopIndex, horizontalLocation, verticalLocation);
                // The repaint is skipped during quiet setup and when King.Mood is anything other
                // than 65535. Otherwise it happens when the map is revealed, the unit is the
                // human's, or the human's bit is set in field 9.
                if (Turn.QuietUnitSetup == 0 && King.Mood == 65535
                    && (MapView.Revealed != 0
                        || participantIndex == Owner.World.PersonParticipantIndex
                        || (troops.PullSigned(participantIndex, troopIndex, 9) & (ushort)(1 << Owner.World.PersonParticipantIndex)) != 0))
                {
                    Owner.MapOperations.RepaintMapTile(
                        troops.PullSigned(participantIndex, troopIndex, 1),
                        troops.PullSigned(participantIndex, troopIndex, 2));
                }
            }
        }

        /// <summary>
        /// Clears the Fairness status unless the unit is a land unit (kind field 14 equal to 0)
        /// standing on terrain type 10. It is used as a stack step to check every unit in a stack.
        /// </summary>
        public void CheckUnitTerrainFlag(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"VerifyUnitTerrainFlag({participantIndex}, {troopIndex})"))
                if (!(IsOnOcean(participantIndex, troopIndex) && troops.KindField(participantIndex, troopIndex, 14) == 0))
                    ClearStatus(participantIndex, troopIndex, UnitStatus.Fairness);
        }

        /// <summary>
        /// When status bit 1 is set, clears Fairness, refills steps, and sets holdover to one less
        /// than kind field 18 (if that is nonzero). Fields 8 and 6 are reset to 255 in every case.
        /// </summary>
        public void ClearUnitOrders(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"WipeUnitOrders({participantIndex}, {troopIndex})"))
            {
                if ((troops.Pull(participantIndex, troopIndex, 0) & 1) != 0)
                {
                    ClearStatus(participantIndex, troopIndex, UnitStatus.Fairness);
                    // Refilled steps are three times kind field 16. For example, a kind field of 2
                    // gives 6.
                    troops.Assign(participantIndex, troopIndex, 4, FullSteps(participantIndex, troopIndex));
                    ushort holdoverTurns = troops.KindField(participantIndex, troopIndex, 18);
                    if (holdoverTurns != 0) troops.Assign(participantIndex, troopIndex, 5, (byte)(holdoverTurns - 1));
                }
                troops.Assign(participantIndex, troopIndex, 8, 255);
                troops.Assign(participantIndex, troopIndex, 6, 255);
            }
        }

        /// <summary>
        /// Only units whose kind field 14 is 2 get their status restored. Other units pass through
        /// unchanged, so the method can run over a whole stack.
        /// </summary>
        public void RestoreUnitOrders(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"RestoreUnitOrders({participantIndex}, {troopIndex})"))
                if (troops.KindField(participantIndex, troopIndex, 14) == 2)
                    RestoreUnitStatus(participantIndex, troopIndex);
        }

        /// <summary>
        /// Brings a unit back to a plain state. Holdover goes to 0 if any of bits 2, 64 and 128
        /// were set, and steps are refilled if any of bits 1, 2, 8, 64 and 128 were set. All status
        /// bits except 16 and 32 are cleared, field 6 is reset, and the human's units are redrawn.
        /// </summary>
        public void RestoreUnitStatus(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"RestoreUnitStatus({participantIndex}, {troopIndex})"))
            {
                byte status = troops.Pull(participantIndex, troopIndex, 0);
                // Both tests use the status read before it is masked, so the checks and the
                // clearing agree on the same bits.
                if ((status & 194) != 0) troops.Assign(participantIndex, troopIndex, 5, 0);
                if ((status & 203) != 0)
                    troops.Assign(participantIndex, troopIndex, 4, FullSteps(participantIndex, troopIndex));
                // The mask 48 keeps only bits 16 and 32. Bit 32 is the bit KeepUnitsInCityList
                // saves with a unit.
                troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 48));
                troops.Assign(participantIndex, troopIndex, 6, 255);
                if (participantIndex == Owner.World.PersonParticipantIndex)
                    Owner.MapOperations.DrawUnitOnWorldMap(participantIndex, troopIndex);
            }
        }

        /// <summary>
        /// Destroys the unit only when kind field 14 is 0. It is used as a stack step so cargo can
        /// be removed selectively.
        /// </summary>
        public void DestroyLandUnit(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"EliminateLandUnit({participantIndex}, {troopIndex})"))
                if (troops.KindField(participantIndex, troopIndex, 14) == 0)
                    DestroyUnit(participantIndex, troopIndex);
        }

        /// <summary>
        /// Destroys any unit whose kind field 14 is nonzero and leaves those with 0 alone.
        /// </summary>
        public void DestroyNonLandUnit(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"EliminateNonLandUnit({participantIndex}, {troopIndex})"))
                if (troops.KindField(participantIndex, troopIndex, 14) != 0)
                    DestroyUnit(participantIndex, troopIndex);
        }

        /// <summary>
        /// Destroys the unit only when kind field 14 is 1.
        /// </summary>
        public void DestroySeaUnit(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"EliminateSeaUnit({participantIndex}, {troopIndex})"))
                if (troops.KindField(participantIndex, troopIndex, 14) == 1)
                    DestroyUnit(participantIndex, troopIndex);
        }

        /// <summary>
        /// Re-centres the map view on the position when it lies within 2 columns of either side, 2
        /// rows of the top, or 3 rows of the bottom. A position already well inside the view leaves
        /// it unchanged.
        /// </summary>
        public void PanMapToPosition(short participantIndex, int horizontalLocation, int verticalLocation)
        {
            using (var trace = Processor.Journal.Scope($"PanMapToPosition({participantIndex}, {horizontalLocation}, {verticalLocation})"))
            {
                short horizontalFocus = (short)MapView.Horizontal;
                // Handles horizontal wrap. With the focus at column 70 and a target of 5, the
                // target is compared as 85, so a tile just past the wrap point counts as to the
                // right of the view.
                if (horizontalLocation < 16 && horizontalFocus > 64) horizontalLocation += 80;
                short verticalFocus = (short)MapView.Vertical;
                if (horizontalLocation < horizontalFocus + 2 || horizontalLocation > horizontalFocus + Viewport.Columns - 2
                    || verticalLocation < verticalFocus + 2 || verticalLocation > verticalFocus + Viewport.Rows - 3)
                {
                    // The new focus puts the target one column right of the middle column and on
                    // the middle row. The column is tuned like other horizontal positions.
                    int targetHorizontal = (short)Owner.Routing.TunePosition(horizontalLocation - Viewport.MiddleColumn - 1);
                    Owner.MapOperations.FocusMapView(participantIndex, targetHorizontal, verticalLocation - Viewport.MiddleRow);
                }
            }
        }

        /// <summary>
        /// City tiles always return 0 (no blocking neighbour). Any other tile defers to
        /// CheckTileOccupation.
        /// </summary>
        public ushort MayOccupyTile(short participantIndex, int horizontalLocation, int verticalLocation)
        {
            // UNIT.PAS VerifyLandOccupancy.
            using (var trace = Processor.Journal.Scope($"MayOccupyTile({participantIndex}, {horizontalLocation}, {verticalLocation})"))
                return (Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0
                    ? (ushort)0
                    : CheckTileOccupation(participantIndex, horizontalLocation, verticalLocation);
        }

        /// <summary>
        /// Returns 1 as soon as one of the 8 neighbours holds a unit of another participant in the
        /// same domain as the origin. Ocean neighbours count for an ocean origin and land
        /// neighbours for a land origin. For the human, the first such neighbour is also revealed.
        /// </summary>
        public ushort CheckTileOccupation(short participantIndex, int horizontalLocation, int verticalLocation)
        {
            // CITY.PAS VerifyOccupancy.
            using (var trace = Processor.Journal.Scope($"VerifyTileOccupation({participantIndex}, {horizontalLocation}, {verticalLocation})"))
            {
                // Domain here means only whether the terrain type is 10. Neighbours of the other
                // kind cannot block and are skipped.
                bool originOcean = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) == 10;
                ushort occupied = 0;
                for (int direction = 1; direction < 9; direction++)
                {
                    int checkedHorizontal = Owner.Routing.TunePosition(Owner.MapOperations.Chart.DirectionHorizontal(direction) + horizontalLocation);
                    int checkedVertical = (short)(Owner.MapOperations.Chart.DirectionVertical(direction) + verticalLocation);
                    if ((Owner.MapOperations.ObtainTerrainType(checkedHorizontal, checkedVertical) == 10) != originOcean) continue;
                    ushort owner = Owner.MapOperations.ObtainTileOwner(checkedHorizontal, checkedVertical);
                    // ushort.MaxValue means no unit on the tile. A participant's own units never
                    // block.
                    if (owner == ushort.MaxValue || owner == participantIndex) continue;
                    // Only the first blocking neighbour is revealed, because the loop stops at the
                    // first match.
                    if (participantIndex == Owner.World.PersonParticipantIndex)
                        RevealToHuman((short)owner, checkedHorizontal, checkedVertical);
                    occupied = 1;
                    break;
                }
                return occupied;
            }
        }

        /// <summary>
        /// Returns 1 or 0 from MovementRules.HasAdjacentForeignUnit. The lambda gives that rule
        /// tile owners as shorts, so an empty tile's ushort.MaxValue reaches it as -1.
        /// </summary>
        public ushort ContainsAdjacentForeignUnit(short participantIndex, int horizontalLocation, int verticalLocation)
        {
            // UNIT.PAS VerifyUnitBarrier.
            using (var trace = Processor.Journal.Scope($"ContainsAdjacentForeignUnit({participantIndex}, {horizontalLocation}, {verticalLocation})"))
                return (ushort)(MovementRules.HasAdjacentForeignUnit(
                    horizontalLocation,
                    verticalLocation,
                    participantIndex,
                    (horizontal, vertical) => (short)Owner.MapOperations.ObtainTileOwner(horizontal, vertical)) ? 1 : 0);
        }

        /// <summary>
        /// Finds the nearest own city, or own unit of kind 23, by wrapped Chebyshev distance. It
        /// then returns the direction 1 to 8 of the neighbour that moves closest to that target, or
        /// 0 if no allowed neighbour is closer than the unit already is.
        /// </summary>
        public ushort FindNearestFriendlyCity(short participantIndex, short troopIndex)
        {
            // UNIT.PAS LocateNearestFriendlyCity.
            using (var trace = Processor.Journal.Scope($"LocateNearestFriendlyCity({participantIndex}, {troopIndex})"))
            {
                // The search uses unsigned position fields while the final distance uses signed
                // ones. The two agree for positions from 0 to 127.
                int horizontalSource = troops.Pull(participantIndex, troopIndex, 1);
                int verticalSource = troops.Pull(participantIndex, troopIndex, 2);
                // The target starts at the unit's own tile, so if nothing is found the direction
                // result stays 0.
                int horizontalLocation = troops.PullSigned(participantIndex, troopIndex, 1);
                int verticalLocation = troops.PullSigned(participantIndex, troopIndex, 2);
                // Only candidates closer than 999 are taken, and ties keep the first one found.
                int minimumSeparation = 999;
                foreach (GameModel.State.City town in Owner.World.Towns)
                {
                    // A condition marker of 255 marks an unused town entry.
                    if (town.ConditionMarker == 255) continue;
                    if (town.ParticipantIndex != participantIndex) continue;
                    // Distance wraps horizontally at 80 columns, so a unit at column 75 is 7
                    // columns from a city at column 2.
                    int separation = WrappedChebyshev(horizontalSource - town.Place.X, verticalSource - town.Place.Y);
                    if (separation < minimumSeparation)
                    {
                        minimumSeparation = separation;
                        horizontalLocation = town.Place.X;
                        verticalLocation = town.Place.Y;
                    }
                }
                // Kind 23 units owned by the same participant also count as targets. Their slots
                // are searched after the cities.
                for (short otherTroop = 0; otherTroop < 128; otherTroop++)
                {
                    if (troops.Pull(participantIndex, otherTroop, 3) != 23) continue;
                    int x = troops.Pull(participantIndex, otherTroop, 1);
                    int y = troops.Pull(participantIndex, otherTroop, 2);
                    int separation = WrappedChebyshev(horizontalSource - x, verticalSource - y);
                    if (separation < minimumSeparation)
                    {
                        minimumSeparation = separation;
                        horizontalLocation = x;
                        verticalLocation = y;
                    }
                }

                // The starting distance comes from Helpers.ComputeDistanceFromOffsets, and a
                // neighbour must beat it strictly to be chosen.
                int distance = Owner.Helpers.ComputeDistanceFromOffsets(
                    troops.PullSigned(participantIndex, troopIndex, 1) - horizontalLocation,
                    troops.PullSigned(participantIndex, troopIndex, 2) - verticalLocation);
                ushort direction = 0;
                for (int candidate = 1; candidate <= 8; candidate++)
                {
                    int neighbourHorizontal = (short)(horizontalSource + Owner.MapOperations.Chart.DirectionHorizontal(candidate));
                    int neighbourVertical = (short)(verticalSource + Owner.MapOperations.Chart.DirectionVertical(candidate));
                    ushort owner = Owner.MapOperations.ObtainTileOwner(neighbourHorizontal, neighbourVertical);
                    // Neighbours holding another participant's units, or a city not owned by the
                    // participant, are never chosen.
                    if (owner != ushort.MaxValue && owner != participantIndex) continue;
                    if ((Owner.MapOperations.ObtainTileImprovements(neighbourHorizontal, neighbourVertical) & 1) != 0
                        && Owner.MapOperations.ObtainTileOwnerBits(neighbourHorizontal, neighbourVertical) != participantIndex)
                        continue;
                    int neighbourDistance = Owner.Helpers.ComputeDistanceFromOffsets(
                        neighbourHorizontal - horizontalLocation,
                        neighbourVertical - verticalLocation);
                    if (neighbourDistance < distance)
                    {
                        distance = neighbourDistance;
                        direction = (ushort)candidate;
                    }
                }
                // The loop keeps the first candidate with the smallest distance, so lower
                // direction numbers win ties.
                return direction;
            }
        }

        /// <summary>
        /// Chebyshev distance with the horizontal offset wrapped on an 80-column map. An offset of
        /// 70 becomes 10, and with a vertical offset of -3 the result is max(10, 3) = 10.
        /// </summary>
        private static int WrappedChebyshev(int horizontalStep, int verticalStep)
        {
            horizontalStep = Math.Abs(horizontalStep);
            // Offsets above 40 are measured the other way around the map. Exactly 40 stays 40.
            if (horizontalStep > 40) horizontalStep = 80 - horizontalStep;
            return Math.Max(horizontalStep, Math.Abs(verticalStep));
        }

        /// <summary>
        /// True for a live unit standing on the town's tile whose home is this town and whose
        /// status bit 8 is set. Coordinates are compared as bytes, the same width the record
        /// stores.
        /// </summary>
        private bool IsFortifiedHomeUnitIn(GameModel.State.City town, short townIndex, short participantIndex, short troopIndex)
        {
            // TROOPS.PAS VerifyHomeUnit.
            return troops.Pull(participantIndex, troopIndex, 3) != 255
                && troops.Pull(participantIndex, troopIndex, 1) == (byte)(sbyte)town.Place.X
                && troops.Pull(participantIndex, troopIndex, 2) == (byte)(sbyte)town.Place.Y
                && troops.PullSigned(participantIndex, troopIndex, 11) == townIndex
                && (troops.Pull(participantIndex, troopIndex, 0) & 8) != 0;
        }

        /// <summary>
        /// Resets field 6 to 255. The meet handlers and the battle screen call this to stop a
        /// unit's travel.
        /// </summary>
        private void ClearTravel(short participantIndex, short troopIndex)
        {
            troops.Assign(participantIndex, troopIndex, 6, 255);
        }

        /// <summary>
        /// Fills a freed slot. It claims the tile for the participant, places the unit, sets the
        /// tile's sight bit, writes position, kind, visibility and cleared orders, sets holdover
        /// and home city, counts the unit, and, unless setup is quiet, repaints and runs ShiftUnit.
        /// </summary>
        private void SetUpUnit(short participantIndex, short troopIndex, short kind, int horizontalLocation, int verticalLocation)
        {
            // UNIT.PAS InitializeUnitRecord.
            byte playerBit = (byte)(1 << participantIndex);
            // Field 1 is set to 255 before the map calls and replaced by the real column
            // afterwards.
            troops.Assign(participantIndex, troopIndex, 1, 255);
            troops.Assign(participantIndex, troopIndex, 10, 255);
            Owner.MapOperations.MapAssignCityOwner(participantIndex, horizontalLocation, verticalLocation);
            Owner.MapOperations.PlaceUnitOnTile(participantIndex, troopIndex, horizontalLocation, verticalLocation);
            // The owning participant always sees the tile where its unit appears.
            Owner.World.ChartSight[horizontalLocation, verticalLocation] |= (sbyte)playerBit;

            // Status starts at 0 and field 9 at the owner's bit only, so other participants learn
            // of the unit only through later contact.
            troops.Assign(participantIndex, troopIndex, 0, 0);
            troops.Assign(participantIndex, troopIndex, 1, (byte)horizontalLocation);
            troops.Assign(participantIndex, troopIndex, 2, (byte)verticalLocation);
            troops.Assign(participantIndex, troopIndex, 3, (byte)kind);
            Owner.World.Vitals.Wipe(participantIndex, troopIndex);
            troops.Assign(participantIndex, troopIndex, 9, playerBit);
            troops.Assign(participantIndex, troopIndex, 6, 255);
            troops.Assign(participantIndex, troopIndex, 8, 255);
            // Holdover starts from kind field 18 and is lowered by one below when nonzero. A kind
            // field of 3 stores 2.
            troops.Assign(participantIndex, troopIndex, 5, (byte)troops.KindField(participantIndex, troopIndex, 18));

            // The home city is the nearest city, but only if it is a valid index below 128 and
            // owned by the same participant. Otherwise field 11 is 255.
            byte nearestCity = (byte)Owner.Helpers.FindNearestCity(horizontalLocation, verticalLocation);
            troops.Assign(participantIndex, troopIndex, 11, nearestCity);
            int nearestCityOwner = nearestCity < 128 ? Owner.World.Towns[nearestCity].ParticipantIndex : ushort.MaxValue;
            if (nearestCityOwner != participantIndex) troops.Assign(participantIndex, troopIndex, 11, 255);

            byte holdover = troops.Pull(participantIndex, troopIndex, 5);
            if (holdover != 0) troops.Assign(participantIndex, troopIndex, 5, (byte)(holdover - 1));

            // The live count is indexed by kind without a range check, so the kind must fit
            // LiveTroops.
            Owner.World.Participants[participantIndex].LiveTroops[kind]++;

            // ShiftUnit with marker 1 spreads sight and contact around the new unit and repaints
            // the ring.
            if (Turn.QuietUnitSetup == 0)
            {
                if (MapView.Revealed != 0
                    || participantIndex == Owner.World.PersonParticipantIndex
                    || (troops.PullSigned(participantIndex, troopIndex, 9) & (ushort)(1 << Owner.World.PersonParticipantIndex)) != 0)
                    Owner.MapOperations.RepaintMapTile(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2));
                ShiftUnit(horizontalLocation, verticalLocation, participantIndex, troopIndex, 1);
            }

            // The first-unit help pages appear only for the human, after round 0, and outside
            // quiet setup. They are chosen by a TroopTally of 0 or 1.
            if (participantIndex == Owner.World.PersonParticipantIndex && Owner.World.RoundTally != 0 && Turn.QuietUnitSetup == 0)
            {
                if (Owner.World.Participants[participantIndex].TroopTally == 0)
                    Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicFirstUnitOne, false);
                if (Owner.World.Participants[participantIndex].TroopTally == 1)
                    Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicFirstUnitTwo, false);
            }
        }

        /// <summary>
        /// True when the unit's tile has terrain type 10.
        /// </summary>
        private bool IsOnOcean(short participantIndex, short troopIndex)
        {
            return Owner.MapOperations.ObtainTerrainType(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2)) == 10;
        }

        /// <summary>
        /// Adds to a 16-bit global word, wrapping on overflow. Adding -1 to 0 stores 65535.
        /// </summary>
        private void AddToGlobal(ushort address, int amount)
        {
            Processor.EmitGlobalWord(address, (ushort)(Processor.PullGlobalWord(address) + amount));
        }

        /// <summary>
        /// Clears the given flag bits in status field 0 and keeps the rest.
        /// </summary>
        private void ClearStatus(short participantIndex, short troopIndex, UnitStatus flags)
        {
            // UNIT.PAS ClearUnitFlags.
            byte status = troops.Pull(participantIndex, troopIndex, 0);
            troops.Assign(participantIndex, troopIndex, 0, (byte)(status & ~(int)flags));
        }

        /// <summary>
        /// Full steps are three times kind field 16, cast to a byte.
        /// </summary>
        private byte FullSteps(short participantIndex, short troopIndex)
        {
            return (byte)(3 * troops.KindField(participantIndex, troopIndex, 16));
        }

        /// <summary>
        /// Field 12 of the terrain table read as a signed value. UnleashBarbarians uses it to pick
        /// a unit kind.
        /// </summary>
        private sbyte TerrainMoveCost(int terrain)
        {
            return (sbyte)Tables.TerrainField(terrain, 12);
        }

        /// <summary>
        /// Resolves a hut visit. Units of participant 0 and units whose kind field 14 is 1 do
        /// nothing. Otherwise a four-way random draw picks a case, and cases 0, 1 and 3 can fall
        /// back to another outcome depending on distance to the nearest city, the current date or
        /// round, and the number of towns.
        /// </summary>
        public void VisitHut(short participantIndex, short troopIndex)
        {
            // Tribal hut: one of four random outcomes.
            using (var trace = Processor.Journal.Scope($"VisitHut({participantIndex}, {troopIndex})"))
            {
                if (participantIndex == 0 || troops.KindField(participantIndex, troopIndex, 14) == 1) return;
                int originX = troops.PullSigned(participantIndex, troopIndex, 1);
                int originY = troops.PullSigned(participantIndex, troopIndex, 2);
                // Distance to the nearest city is measured once, before any case creates a city or
                // units.
                short nearestCityDistance = DistanceToNearestCity(originX, originY);
                switch (Owner.Runtime.Dice.DrawInteger(4))
                {
                    // An advanced tribe founds a city here.
                    case 0:
                    {
                        // Only the low three bits of the minimap dot read are used. Values up to 4
                        // give gold instead of a city.
                        int moundScratch = Owner.VideoCard.ObtainDot(2, originX + 80, originY) & 7;
                        // A city closer than 4 tiles blocks founding a new one, so mercenaries are
                        // given instead.
                        if (nearestCityDistance < 4) { MeetMercenaries(participantIndex, originX, originY); break; }
                        if (moundScratch <= 4) { FindMetalDeposits(participantIndex); break; }
                        AnnounceHut(participantIndex, "You have discovered\nan advanced tribe.\n");
                        // The new city is founded at the unit's position.
                        Owner.Founding.EstablishCity(participantIndex, 0, originX, originY, 1);
                        RepaintForHuman(participantIndex, originX, originY);
                        break;
                    }

                    // Ancient scrolls up to the year 1000, otherwise metal deposits.
                    case 1:
                        // A RoundTally of 0 also falls back to gold.
                        if (Owner.World.RoundTally != 0 && Owner.World.Season <= 1000) FindAncientScrolls(participantIndex);
                        else FindMetalDeposits(participantIndex);
                        break;
                    case 2:
                        FindMetalDeposits(participantIndex);
                        break;
                    case 3:
                        // Barbarians need some distance from the nearest city and at least one
                        // town. Otherwise mercenaries are given.
                        if (nearestCityDistance >= 4 && Owner.World.Participants[participantIndex].TownTally != 0)
                            UnleashBarbarians(participantIndex, troopIndex);
                        else MeetMercenaries(participantIndex, originX, originY);
                        break;
                }
            }
        }

        /// <summary>
        /// Uses Helpers.ObtainDistance to the nearest city. When no city index below 128 is found,
        /// -1 coordinates are passed instead of a town's position.
        /// </summary>
        private short DistanceToNearestCity(int horizontalLocation, int verticalLocation)
        {
            ushort roster = Owner.Helpers.FindNearestCity(horizontalLocation, verticalLocation);
            bool valid = roster < 128;
            return (short)Owner.Helpers.ObtainDistance(horizontalLocation, valid ? Owner.World.Towns[roster].Place.X : -1, verticalLocation, valid ? Owner.World.Towns[roster].Place.Y : -1);
        }

        /// <summary>
        /// The message text is always set in Words. Only the human sees the dialog.
        /// </summary>
        private void AnnounceHut(short participantIndex, string text)
        {
            Owner.Words.Set(text);
            if (participantIndex == Owner.World.PersonParticipantIndex)
                Owner.TurnHooks.ShowDialog(47622, 100, 80);
        }

        /// <summary>
        /// Adds 50 gold to the participant's treasury.
        /// </summary>
        private void FindMetalDeposits(short participantIndex)
        {
            AnnounceHut(participantIndex, "You have discovered\nvaluable metal deposits\nworth 50$\n");
            Owner.World.Participants[participantIndex].Gold += 50;
        }

        /// <summary>
        /// Creates one unit of kind 3 or 6, chosen evenly, at the hut tile. A full unit table
        /// simply yields none.
        /// </summary>
        private void MeetMercenaries(short participantIndex, int horizontalLocation, int verticalLocation)
        {
            AnnounceHut(participantIndex, "You have discovered\na friendly tribe of\nskilled mercenaries.\n");
            CreateUnit(participantIndex, (short)(Owner.Runtime.Dice.DrawInteger(2) != 0 ? 3 : 6), horizontalLocation, verticalLocation);
            RepaintForHuman(participantIndex, horizontalLocation, verticalLocation);
        }

        /// <summary>
        /// Starting from a random advance between 0 and 71 and wrapping at 72, grants the first
        /// advance the participant lacks whose two prerequisites it already knows. If none
        /// qualifies in 999 tries, the message still shows and nothing is granted.
        /// </summary>
        private void FindAncientScrolls(short participantIndex)
        {
            AnnounceHut(participantIndex, "You have discovered\nscrolls of ancient wisdom.\n");
            int startingScience = Owner.Runtime.Dice.DrawInteger(72);
            for (int offset = 0; offset < 999; offset++)
            {
                // The unknown advance must have both of its prerequisites known.
                if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, (short)startingScience) == 0
                    && Owner.Advisors.PlayerKnowsTechnology(participantIndex, RequiredScience(startingScience, 0)) != 0
                    && Owner.Advisors.PlayerKnowsTechnology(participantIndex, RequiredScience(startingScience, 1)) != 0)
                {
                    Owner.Advisors.EarnTechnology(participantIndex, (short)startingScience, 0);
                    return;
                }
                startingScience = (startingScience + 1) % 72;
            }
        }

        /// <summary>
        /// Reads one of two signed prerequisite bytes for an advance from a table in the data
        /// segment with a 22-byte stride per advance.
        /// </summary>
        private sbyte RequiredScience(int scienceIndex, int requiredIndex)
            => Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(1262 + requiredIndex + 22 * scienceIndex));

        /// <summary>
        /// Creates barbarian units (participant 0) on empty, non-city, non-ocean tiles around the
        /// unit. Directions are visited in steps of 4 minus the participant's town count, clamped
        /// to 1..4. One town checks directions 1, 4 and 7; two towns check 1, 3, 5 and 7.
        /// </summary>
        private void UnleashBarbarians(short participantIndex, short troopIndex)
        {
            AnnounceHut(participantIndex, "You have unleashed\na horde of barbarians!\n");
            for (int direction = 1; direction <= 8; direction += Owner.Helpers.ClampValue(4 - Owner.World.Participants[participantIndex].TownTally, 1, 4))
            {
                int horizontalLocation = (short)(troops.Pull(participantIndex, troopIndex, 1) + Owner.MapOperations.Chart.DirectionHorizontal(direction));
                int verticalLocation = (short)(troops.Pull(participantIndex, troopIndex, 2) + Owner.MapOperations.Chart.DirectionVertical(direction));
                // A tile is skipped if it holds any unit, has a city, or is terrain type 10.
                if (Owner.MapOperations.ObtainTileOwner(horizontalLocation, verticalLocation) != ushort.MaxValue
                    || (Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0
                    || Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) == 10) continue;
                int tile = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
                // Terrain whose move cost is above 2 gets kind 3, and other terrain gets kind 6.
                short barbarianKind = (short)(TerrainMoveCost(tile) > 2 ? 3 : 6);
                ushort barbarian = CreateUnit(0, barbarianKind, horizontalLocation, verticalLocation);
                if (barbarian == ushort.MaxValue) continue;
                // Each barbarian is made visible to the participant who opened the hut.
                ShowUnitTo(0, (short)barbarian, participantIndex);
                RepaintForHuman(participantIndex, horizontalLocation, verticalLocation);
            }
        }

        /// <summary>
        /// Each overload adds one replay record of 1 to 4 content bytes through WriteReplayEntry.
        /// </summary>
        public void AttachReplayContent(ushort rerunIndex, byte firstContent)
        {
            using (var trace = Processor.Journal.Scope($"AttachReplayContent({rerunIndex}, {firstContent})"))
                WriteReplayEntry(rerunIndex, firstContent);
        }

        public void AttachReplayContent(ushort rerunIndex, byte firstContent, byte secondContent)
        {
            using (var trace = Processor.Journal.Scope($"AttachReplayContent({rerunIndex}, {firstContent}, {secondContent})"))
                WriteReplayEntry(rerunIndex, firstContent, secondContent);
        }

        public void AttachReplayContent(ushort rerunIndex, byte firstContent, byte secondContent, byte thirdContent)
        {
            using (var trace = Processor.Journal.Scope($"AttachReplayContent({rerunIndex}, {firstContent}, {secondContent}, {thirdContent})"))
                WriteReplayEntry(rerunIndex, firstContent, secondContent, thirdContent);
        }

        public void AttachReplayContent(ushort rerunIndex, byte firstContent, byte secondContent, byte thirdContent, byte fourthContent)
        {
            using (var trace = Processor.Journal.Scope($"AttachReplayContent({rerunIndex}, {firstContent}, {secondContent}, {thirdContent}, {fourthContent})"))
                WriteReplayEntry(rerunIndex, firstContent, secondContent, thirdContent, fourthContent);
        }

        /// <summary>
        /// Appends a two-byte key and the content bytes to the 4096-byte replay buffer. The key
        /// holds the entry index in its top 4 bits and the round modulo 4096 in the low 12.
        /// </summary>
        private void WriteReplayEntry(ushort rerunIndex, params byte[] content)
        {
            const int RerunBuffer = 4096;
            // An entry is dropped when it would leave no free byte. At span 4090, a four-byte
            // entry needs 4096, which is not below the limit.
            if (Owner.World.RerunContentSpan + 2 + content.Length >= RerunBuffer) return;
            // Index 3 at round 5000 gives 3 << 12 | (5000 & 4095) = 12288 + 904 = 13192.
            ushort key = (ushort)((rerunIndex << 12) | (ushort)Owner.World.RoundTally & 4095);
            // The key is stored high byte first, then low byte, so 13192 is written as 0x33
            // followed by 0x88.
            Owner.World.RerunContent[Owner.World.RerunContentSpan++] = (byte)(((int)key & 0xff00) >> 8);
            Owner.World.RerunContent[Owner.World.RerunContentSpan++] = (byte)(key & 255);
            foreach (byte value in content) Owner.World.RerunContent[Owner.World.RerunContentSpan++] = value;
        }

        /// <summary>
        /// Returns the unit itself when it is not stacked. Otherwise it scores the stack with
        /// FindBestGuardianStep and returns the best unit, starting from a score of 0, so only a
        /// positive score replaces the unit passed in.
        /// </summary>
        public ushort FindStackLeader(short participantIndex, short troopIndex)
        {
            // REPORT.PAS LocateStackLeader, with the player record passed as a
            // parameter rather than a hidden request-context variable.
            using (var trace = Processor.Journal.Scope($"LocateStackLeader({participantIndex}, {troopIndex})"))
            {
                ushort leader = (ushort)troopIndex;
                // A link of -1 means the unit is alone on its tile.
                if (troops.Following(participantIndex, troopIndex) != -1)
                {
                    Stack.Leader = (ushort)troopIndex;
                    Stack.LeaderScore = 0;
                    // The walk begins at the lowest live slot on the same tile, not at the given
                    // unit, but covers the same linked stack.
                    for (short scan = 0; scan < 128; scan++)
                    {
                        if (troops.Pull(participantIndex, scan, 3) != 255
                            && troops.Pull(participantIndex, scan, 1) == troops.Pull(participantIndex, troopIndex, 1)
                            && troops.Pull(participantIndex, scan, 2) == troops.Pull(participantIndex, troopIndex, 2))
                        {
                            VisitEachUnitInStack(participantIndex, scan, 4457);
                            break;
                        }
                    }
                    leader = Stack.Leader;
                }
                return leader;
            }
        }

        /// <summary>
        /// Like FindStackLeader, except the walk starts at the given unit and the recorded score
        /// starts at ushort.MaxValue. FindBestGuardianStep reads that as -1, so any score of 0 or
        /// more wins.
        /// </summary>
        public ushort FindBestGuardianInStack(short participantIndex, short troopIndex)
        {
            // REPORT.PAS EvaluateStackGuardian.
            using (var trace = Processor.Journal.Scope($"LocateBestGuardianInStack({participantIndex}, {troopIndex})"))
            {
                ushort leader = (ushort)troopIndex;
                if (troops.Following(participantIndex, troopIndex) != -1)
                {
                    Stack.Leader = (ushort)troopIndex;
                    Stack.LeaderScore = ushort.MaxValue;
                    VisitEachUnitInStack(participantIndex, troopIndex, 4457);
                    leader = Stack.Leader;
                }
                return leader;
            }
        }

        /// <summary>
        /// Scores one stack member as a defender with CombatRules.ComputeGuardianScore. It uses the
        /// kind's defence and attack words, terrain, a terrain table byte, and status bits 8 and
        /// 32, and records the unit in Stack when the score beats the current best.
        /// </summary>
        public void FindBestGuardianStep(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"LocateBestGuardianStep({participantIndex}, {troopIndex})"))
            {
                int kind = Troops.PullSigned(participantIndex, troopIndex, 3);
                int horizontalLocation = Troops.PullSigned(participantIndex, troopIndex, 1);
                int verticalLocation = Troops.PullSigned(participantIndex, troopIndex, 2);
                int terrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
                short defense = (short)Tables.UnitKindWord(kind, 14);
                short attack = (short)Tables.UnitKindWord(kind, 22);
                // The extra terrain value is read as a signed byte from the terrain table row of
                // 19 bytes.
                int rampart = (sbyte)Owner.Tables.Byte((ushort)(19 * terrain + 642 + 13));
                bool fortified = (Troops.Pull(participantIndex, troopIndex, 0) & 8) != 0;
                bool veteran = (Troops.Pull(participantIndex, troopIndex, 0) & 32) != 0;
                int score = CombatRules.ComputeGuardianScore(defense, attack, terrain, rampart, fortified, veteran);
                // Negative scores never replace the current leader.
                if (score >= 0)
                {
                    // The recorded score is compared as signed, so the ushort.MaxValue start of
                    // FindBestGuardianInStack acts as -1.
                    int recordedScore = (short)Stack.LeaderScore;
                    if (score > recordedScore)
                    {
                        Stack.LeaderScore = (ushort)score;
                        Stack.Leader = (ushort)troopIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Resets the tally, stores the mode and starting index in Stack, and walks the stack with
        /// CountUnitsByDomainStep. It returns Stack.DomainTally once the walk ends.
        /// </summary>
        public ushort CountUnitsByDomainInStack(short participantIndex, short troopIndex, ushort mode)
        {
            using (var trace = Processor.Journal.Scope($"TallyUnitsByDomainInStack({participantIndex}, {troopIndex}, {mode})"))
            {
                Stack.DomainTally = 0;
                Stack.DomainMode = mode;
                // The starting index is kept so mode 4 can count only units in lower slots.
                Stack.IndexLimit = (ushort)troopIndex;
                VisitEachUnitInStack(participantIndex, troopIndex, 4736);
                return Stack.DomainTally;
            }
        }

        /// <summary>
        /// Adds one member's contribution to a global word according to Stack.DomainMode. Modes 0,
        /// 1 and 3 add kind fields 24, 22 and 20, mode 2 adds 1, and mode 4 adds 1 for lower-slot
        /// units whose kind field 30 is 2. Any other mode adds nothing.
        /// </summary>
        public void CountUnitsByDomainStep(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"TallyUnitsByDomainStep({participantIndex}, {troopIndex})"))
            {
                ushort address = 25906;
                // The mode comes from Stack, so this step is only meaningful after
                // CountUnitsByDomainInStack has set it.
                switch (Stack.DomainMode)
                {
                    case 0:
                        AddToGlobal(address, troops.KindField(participantIndex, troopIndex, 24));
                        break;
                    case 1:
                        AddToGlobal(address, troops.KindField(participantIndex, troopIndex, 22));
                        break;
                    case 2:
                        AddToGlobal(address, 1);
                        break;
                    case 3:
                        AddToGlobal(address, troops.KindField(participantIndex, troopIndex, 20));
                        break;
                    case 4:
                        if (troopIndex < (short)Stack.IndexLimit && troops.KindField(participantIndex, troopIndex, 30) == 2)
                            AddToGlobal(address, 1);
                        break;
                }
            }
        }

        /// <summary>
        /// Counts stack members of one kind. It stores the kind and a zero tally in Stack, walks
        /// the stack with CountUnitsOfTypeStep, and returns Stack.Tally.
        /// </summary>
        public ushort CountUnitsOfTypeInStack(short participantIndex, short troopIndex, ushort kind)
        {
            using (var trace = Processor.Journal.Scope($"TallyUnitsOfTypeInStack({participantIndex}, {troopIndex}, {kind})"))
            {
                Stack.Kind = kind;
                Stack.Tally = 0;
                VisitEachUnitInStack(participantIndex, troopIndex, 4954);
                return Stack.Tally;
            }
        }

        /// <summary>
        /// Adds 1 to a global word when the member's kind equals Stack.Kind.
        /// </summary>
        public void CountUnitsOfTypeStep(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"TallyUnitsOfTypeStep({participantIndex}, {troopIndex})"))
            {
                ushort address = 25916;
                // The kind is compared as a ushort, the same type as Stack.Kind.
                if ((ushort)troops.TroopKind(participantIndex, troopIndex) == Stack.Kind) AddToGlobal(address, 1);
            }
        }

        /// <summary>
        /// Counts stack members whose kind field 30 equals the group, using the same Stack.Kind and
        /// Stack.Tally pair as the kind count.
        /// </summary>
        public ushort CountUnitsWithFlagInStack(short participantIndex, short troopIndex, ushort group)
        {
            using (var trace = Processor.Journal.Scope($"TallyUnitsWithFlagInStack({participantIndex}, {troopIndex}, {group})"))
            {
                Stack.Kind = group;
                Stack.Tally = 0;
                VisitEachUnitInStack(participantIndex, troopIndex, 5033);
                return Stack.Tally;
            }
        }

        /// <summary>
        /// Adds 1 to the same global word when the member's kind field 30 equals Stack.Kind.
        /// </summary>
        public void CountUnitsWithFlagStep(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"TallyUnitsWithFlagStep({participantIndex}, {troopIndex})"))
            {
                ushort address = 25916;
                if (troops.KindField(participantIndex, troopIndex, 30) == Stack.Kind) AddToGlobal(address, 1);
            }
        }

        /// <summary>
        /// Returns a net count. Land members subtract 1, and members whose kind field 30 is 5 add
        /// kind field 28. A stack with one such unit whose field 28 is 3 and two land units nets 3
        /// - 2 = 1 when the first unit is not land.
        /// </summary>
        public ushort CountSpecialUnitsInStack(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"TallySpecialUnitsInStack({participantIndex}, {troopIndex})"))
            {
                Stack.Tally = 0;
                VisitEachUnitInStack(participantIndex, troopIndex, 5112);
                return Stack.Tally;
            }
        }

        /// <summary>
        /// Both adjustments can apply to one unit, and a negative net wraps in the 16-bit word.
        /// </summary>
        public void CountSpecialUnitsStep(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"TallySpecialUnitsStep({participantIndex}, {troopIndex})"))
            {
                ushort address = 25916;
                if (troops.KindField(participantIndex, troopIndex, 14) == 0) AddToGlobal(address, -1);
                if (troops.KindField(participantIndex, troopIndex, 30) == 5) AddToGlobal(address, troops.KindField(participantIndex, troopIndex, 28));
            }
        }

        /// <summary>
        /// Runs the step method that StackStep maps to the key on every unit in the stack. An
        /// unknown key throws before any unit is visited.
        /// </summary>
        public void VisitEachUnitInStack(short participantIndex, short troopIndex, int functionAddress)
        {
            using (var trace = Processor.Journal.Scope($"VisitEachUnitInStack({participantIndex}, {troopIndex}, 0x{functionAddress:x4})"))
            {
                Action<short, short> step = StackStep(functionAddress);
                ForEachUnitInStack(participantIndex, troopIndex, (stepParticipantIndex, stepTroopIndex) => step(stepParticipantIndex, stepTroopIndex));
            }
        }

        /// <summary>
        /// Visits up to 10 units by following each record's link. It stops at a link of -1 or on
        /// returning to the starting unit, so both open and circular stacks end.
        /// </summary>
        public void ForEachUnitInStack(short participantIndex, short troopIndex, Action<short, short> visit)
        {
            short current = troopIndex;
            for (int visits = 0; visits < 10; visits++)
            {
                // The next link is read before the visit, so a visit that destroys or relinks the
                // current unit does not change where the walk goes next.
                sbyte next = troops.Following(participantIndex, current);
                visit(participantIndex, current);
                current = next;
                // The starting unit is visited once even if its link points back to itself.
                if (current == -1 || current == troopIndex) break;
            }
        }

        /// <summary>
        /// Lets the player pick units from a stack of up to 12. Each unit picked has its steps
        /// refilled when it holds any of bits 2, 64 or 128 and loses every status bit but 16 and
        /// 32. Its travel and automation are cleared too. It returns the last unit picked, or the
        /// stack leader if none.
        /// </summary>
        public ushort ShowBattleScreen(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"DisplayBattleScreen({participantIndex}, {troopIndex})"))
            {
                ushort activeScreen = Screen.Box;
                ushort backScreen = Screen.BackScreenBox;
                Owner.Startup.HideMouseCursor();
                // The full 320-by-200 screen is saved to the back screen and copied back at the
                // end, so the list leaves no trace.
                Owner.VideoCard.RenderImage(activeScreen, 0, 0, 320, 200, backScreen, 0, 0);

                // The stack leader is the default result when the player closes the list without
                // picking.
                ushort defender = FindStackLeader(participantIndex, troopIndex);
                // Stack members are recorded in link order so a list row can be mapped back to a
                // slot.
                short[] choices = new short[12];
                int visibleTally = 0;
                short current = troopIndex;
                do
                {
                    choices[visibleTally] = current;
                    current = troops.Following(participantIndex, current);
                    visibleTally++;
                } while (visibleTally < 12 && current != -1 && current != troopIndex);

                // The list is centred on row 96. Three units give a top of 96 - 24 = 72.
                short listTop = (short)(96 - (visibleTally << 3));
                int selected = 0;
                // Picking repeats while the list shows more than one unit. A single unit ends
                // after one choice.
                do
                {
                    visibleTally = DrawStackList(participantIndex, troopIndex, listTop, visibleTally);
                    int chosenVisibleIndex = ChooseFromStackList(listTop, visibleTally, ref selected);
                    // A negative or out-of-range row ends picking without changing the defender.
                    if (chosenVisibleIndex < 0 || chosenVisibleIndex >= visibleTally) break;
                    defender = (ushort)choices[chosenVisibleIndex];
                    if ((troops.Pull(participantIndex, defender, 0) & 194) != 0)
                        troops.Assign(participantIndex, defender, 4, (byte)(3 * troops.KindField(participantIndex, defender, 16)));
                    troops.Assign(participantIndex, defender, 0, (byte)(troops.Pull(participantIndex, defender, 0) & 48));
                    ClearTravel(participantIndex, (short)defender);
                    Owner.World.Extras.ClearAutomation(participantIndex, (short)defender);
                } while (visibleTally > 1);

                // The saved screen is put back before waiting for a key.
                Owner.VideoCard.RenderImage(backScreen, 0, 0, 320, 200, activeScreen, 0, 0);
                Owner.Startup.ShowMouseCursor();
                Owner.TurnLogic.WaitForKey();
                return defender;
            }
        }

        /// <summary>
        /// Maps the integer keys used by the stack walks to step methods. An unknown key throws.
        /// </summary>
        private Action<short, short> StackStep(int functionAddress) => functionAddress switch
        {
            3856 => DestroyUnit,
            4457 => FindBestGuardianStep,
            4736 => CountUnitsByDomainStep,
            4954 => CountUnitsOfTypeStep,
            5033 => CountUnitsWithFlagStep,
            5112 => CountSpecialUnitsStep,
            5282 => CheckUnitTerrainFlag,
            5366 => ClearUnitOrders,
            5472 => RestoreUnitOrders,
            5523 => RestoreUnitStatus,
            5648 => DestroyLandUnit,
            5699 => DestroyNonLandUnit,
            5750 => DestroySeaUnit,
            _ => throw new Exception("Unknown function address")
        };

        /// <summary>
        /// Draws the stack list box and one 16-pixel row per unit, up to 12. Each row shows the
        /// sprite, the kind name with its rank suffix in colour 15, and the home city line in
        /// colour 14 below. It returns the number of rows drawn.
        /// </summary>
        private int DrawStackList(short participantIndex, short troopIndex, short listTop, int boxTally)
        {
            // The box is 16 pixels per row plus 5. Three rows give a height of 53.
            Owner.Dialogs.FillBoxWithDoubleShadow(100, listTop, 120, (boxTally << 4) + 5, 3);
            int drawn = 0;
            short current = troopIndex;
            int rowTop = listTop + 5;
            do
            {
                Owner.MapOperations.DrawUnitSprite(participantIndex, current, 106, rowTop);
                // The kind name is read from a table with 34 bytes per kind.
                Owner.Words.Set((ushort)(4394 + 34 * troops.TroopKind(participantIndex, current)));
                Owner.Words.Append(UnitRankRules.Suffix((troops.Pull(participantIndex, current, 0) & 32) != 0, Owner.World.Vitals.VerifyElite(participantIndex, current, troops.TroopKind(participantIndex, current))));
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 128, rowTop, 15);
                EmptyMessage().City(troops.PullSigned(participantIndex, current, 11));
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 128, rowTop + 8, 14);
                current = troops.Following(participantIndex, current);
                rowTop += 16;
                drawn++;
            } while (drawn < 12 && current != -1 && current != troopIndex);
            return drawn;
        }

        /// <summary>
        /// Returns the chosen list row, or -1. Without a mouse, Enter or Space returns the
        /// highlighted row, 18432 moves it up and 20480 down within the list, and Escape ends the
        /// keyboard loop. With a mouse, it waits for a click or key and maps the pointer to a row.
        /// </summary>
        private int ChooseFromStackList(short listTop, int stackTally, ref int selected)
        {
            // SELECT.PAS PickFromList and TabulateMenu.
            ushort activeScreen = Screen.Box;
            Owner.Startup.ShowMouseCursor();
            Owner.TurnLogic.WaitForKey();
            // With a mouse, the loop waits for a nonzero pointer state or a key press.
            if (Mouse.Present != 0)
                do
                {
                    Owner.Startup.ReadMouseState();
                    if (Owner.MenuPointerState != 0) break;
                } while (Owner.Runtime.KeyAvailable() == 0);
            else
            {
                ushort keyCode;
                do
                {
                    // The highlight recolours the row from colour 3 to 11, and the previous row is
                    // set back before the next key is read.
                    Owner.VideoCard.SubstituteHue(activeScreen, 105, selected * 16 + listTop + 4, 112, 17, 3, 11);
                    int previous = selected;
                    keyCode = Owner.Dialogs.ReadNavigationKey();
                    if (keyCode == 18432) { if (selected != 0) selected--; }
                    else if (keyCode == 20480 && stackTally - 1 > selected) selected++;
                    Owner.VideoCard.SubstituteHue(activeScreen, 105, previous * 16 + listTop + 4, 112, 17, 11, 3);
                    // Enter and Space both confirm the highlighted row at once.
                    if (keyCode == 13 || keyCode == 32) return selected;
                } while (keyCode != 27);
            }
            Owner.Startup.HideMouseCursor();
            // A click with state 1 between x 101 and 219 picks a row. With a list top of 72, a
            // click at y 100 gives (100 - 77) / 16 = 1.
            return Owner.MenuPointerState == 1 && (short)Owner.MenuPointerHorizontal > 100 && (short)Owner.MenuPointerHorizontal < 220
                ? (short)(Owner.MenuPointerVertical - listTop - 5) / 16
                : -1;
        }

        /// <summary>
        /// Returns the kind the unit may upgrade to, or -1. It requires a live unit with a
        /// successor kind, the advance that successor needs, and a position in a city the
        /// participant owns that WonderCityRules accepts.
        /// </summary>
        public short UpgradeKind(short participantIndex, short troopIndex)
        {
            byte horn = troops.Pull(participantIndex, troopIndex, 3);
            if (horn == 255) return -1;
            short upgraded = (short)UnitUpgradeRules.Successor(horn);
            // The advance is read from the successor's kind word 32.
            if (upgraded == -1 || Owner.Advisors.PlayerKnowsTechnology(participantIndex, (short)Tables.UnitKindWord(upgraded, 32)) == 0) return -1;
            short horizontalLocation = troops.PullSigned(participantIndex, troopIndex, 1);
            short verticalLocation = troops.PullSigned(participantIndex, troopIndex, 2);
            // The unit must be standing on a city tile.
            if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) == 0) return -1;
            ushort town = Owner.MapOperations.FindCityAtTile(horizontalLocation, verticalLocation);
            if (!WonderCityRules.ReadsCity((short)town) || Owner.World.Towns[town].ParticipantIndex != participantIndex) return -1;
            return upgraded;
        }

        /// <summary>
        /// Returns 0 when no upgrade is possible. Otherwise it returns UnitUpgradeRules.Cost
        /// computed from kind word 24 of the current and the successor kind.
        /// </summary>
        public short UpgradeCost(short participantIndex, short troopIndex)
        {
            short upgraded = UpgradeKind(participantIndex, troopIndex);
            if (upgraded == -1) return 0;
            byte current = troops.Pull(participantIndex, troopIndex, 3);
            return (short)UnitUpgradeRules.Cost((short)Tables.UnitKindWord(current, 24), (short)Tables.UnitKindWord(upgraded, 24));
        }

        /// <summary>
        /// Applies an upgrade the participant can pay for. It keeps the unit's lost hit points and
        /// elite standing across the kind change, moves the live count to the new kind, sets steps
        /// to 0, and reports whether the upgrade happened.
        /// </summary>
        public bool UpgradeUnit(short participantIndex, short troopIndex)
        {
            using (var trace = Processor.Journal.Scope($"UpgradeUnit({participantIndex}, {troopIndex})"))
            {
                short target = UpgradeKind(participantIndex, troopIndex);
                short cost = UpgradeCost(participantIndex, troopIndex);
                Player participant = Owner.World.Participants[participantIndex];
                // No gold is spent when there is no target or the gold falls short of the cost.
                if (target == -1 || participant.Gold < cost) return false;

                byte previous = troops.Pull(participantIndex, troopIndex, 3);
                // Hit points and elite standing are read against the old kind before field 3
                // changes, then written back under the new kind.
                int hitPoints = Owner.World.Vitals.ObtainLostHitPoints(participantIndex, troopIndex, previous);
                bool elite = Owner.World.Vitals.VerifyElite(participantIndex, troopIndex, previous);
                participant.Gold -= cost;
                // The live counts are moved between kinds so they still match the kinds of live
                // units.
                participant.LiveTroops[previous]--;
                participant.LiveTroops[target]++;
                troops.Assign(participantIndex, troopIndex, 3, (byte)target);
                troops.Assign(participantIndex, troopIndex, 4, 0);
                Owner.World.Vitals.Assign(participantIndex, troopIndex, target, hitPoints, elite);
                return true;
            }
        }
    }
}
