/*
 * Runs one town's turn and draws the small widgets of the city screen: motif-filled boxes,
 * bevelled label boxes, the minimap and single minimap dots. HandleCity gives each call its own
 * CityRound scratch state and puts the caller's state back afterwards. RunCity then calls
 * PrepareCity, loops StartCityRound and CountCityEconomy (and the city screen when marker is 1),
 * and for marker 0 ends the turn before FinishHandleCity. The Apply helpers and
 * PayImprovementUpkeep read the shared CityTurn totals (owner, happy, unhappy, taxes, science,
 * shields) and update gold, score, research progress and the town's ConditionMarker bits. Their
 * results therefore depend on PrepareCity having set CityTurn.Owner and the round fields first.
 */
namespace Civ_1_5_Remastered.Core.Game.Towns;

using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.State;

public partial class Cities : GameComponent, ICities
{
    /// <summary>
    /// Fills a rectangle either with a solid style or by tiling a motif image. In the tiled case
    /// the area is split into pieces of at most 16 by 16, row by row. For example, breadth 40 and
    /// altitude 20 give columns 16, 16 and 8 on each of two rows, 16 and 4 high. A zero or negative
    /// size draws nothing.
    /// </summary>
    public void FillBoxWithMotif(int horizontalLocation, int verticalLocation, int breadth, int altitude)
    {
        // CITIES.HS:76
        using var call = Processor.Journal.Scope($"FloodBoxWithMotif({horizontalLocation}, {verticalLocation}, {breadth}, {altitude})");

        // Video mode 0 does not tile. It floods the whole box at once with the fixed style 9.
        if (Screen.VideoGraphicsMode == 0)
        {
            // CITIES.HS:86: rectImg (DrawingBox, x, y, width, height, motif)
            Owner.Services.FloodBox(Screen.Box, horizontalLocation, verticalLocation, breadth, altitude, 9);
            return;
        }

        // CITIES.HS:80: floodBoxUsingMcgaImage tiles the motif image in pieces of at most 16 by 16.
        int currentVertical = verticalLocation, remainingAltitude = altitude;

        // Each pass of the outer loop draws one row of pieces. The last row is shorter when
        // altitude is not a multiple of 16.
        while (remainingAltitude > 0)
        {
            int currentHeight = Math.Min(remainingAltitude, 16);
            int currentHorizontal = horizontalLocation, remainingBreadth = breadth;

            while (remainingBreadth > 0)
            {
                int currentWidth = Math.Min(remainingBreadth, 16);

                // Every piece is copied from the same source corner (208, 100) of
                // PictureScreenBox. A piece narrower or shorter than 16 therefore takes only the
                // top-left part of the motif.
                Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 208, 100, currentWidth, currentHeight, Screen.Box, currentHorizontal, currentVertical);

                currentHorizontal += currentWidth;
                remainingBreadth -= currentWidth;
            }

            currentVertical += currentHeight;
            remainingAltitude -= currentHeight;
        }
    }

    /// <summary>
    /// Floods the rectangle between the two corners with style and draws a bevel around it. The
    /// label is centred inside. Width and height are the corner differences, so the second corner
    /// is expected to lie right of and below the first.
    /// </summary>
    public void DrawLabelBox(int horizontalLocation, int verticalLocation, int firstHorizontalSpot, int firstVerticalSpot, GameText label, ushort style)
    {
        // CITIES.HS:92: LabelBox x y x1 y1 ^textBlock motif
        using var call = Processor.Journal.Scope($"RenderLabelBox({horizontalLocation}, {verticalLocation}, {firstHorizontalSpot}, {firstVerticalSpot}, 0x{label.Address:x4}, {style})");

        Owner.Services.FloodBox(Screen.Box, horizontalLocation, verticalLocation, firstHorizontalSpot - horizontalLocation, firstVerticalSpot - verticalLocation, style);

        // The top and left edges use style+8 when style is below 8, and 7 otherwise. The bottom
        // and right edges use 8 or style-8. For style 3 this gives edges 11 and 8, and text colour
        // 3^8 = 11.
        Owner.VideoCard.RenderLine(Screen.Box, horizontalLocation, verticalLocation, firstHorizontalSpot, verticalLocation, (ushort)(style < 8 ? style + 8 : 7));
        Owner.VideoCard.RenderLine(Screen.Box, horizontalLocation, verticalLocation, horizontalLocation, firstVerticalSpot, (ushort)(style < 8 ? style + 8 : 7));
        // The bottom edge starts one pixel right of the left edge, so the corner pixel drawn by
        // the left edge is not overwritten.
        Owner.VideoCard.RenderLine(Screen.Box, horizontalLocation + 1, firstVerticalSpot, firstHorizontalSpot, firstVerticalSpot, (ushort)(style < 8 ? 8 : style - 8));
        Owner.VideoCard.RenderLine(Screen.Box, firstHorizontalSpot, verticalLocation, firstHorizontalSpot, firstVerticalSpot, (ushort)(style < 8 ? 8 : style - 8));

        // The text centre is the midpoint of the box, one pixel right and two up. For corners
        // (10,20) and (50,40) the text is centred at (31,28).
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(label, (horizontalLocation + firstHorizontalSpot) / 2 + 1, (verticalLocation + firstVerticalSpot) / 2 - 2, (ushort)(style ^ 8));
    }

    /// <summary>
    /// Clears the minimap area, then scans an 80 by 50 window of map cells centred on the human
    /// participant's HorizontalBegin. It draws a 2x2 dot for each cell that participant has seen.
    /// </summary>
    public void DrawMiniMap()
    {
        // CITIES.HS:135
        using var call = Processor.Journal.Scope("RenderMiniMap()");

        Owner.Services.FloodBox(Screen.Box, 0x65, 0x75, 0x78, 0x4b, 0);

        short personParticipantIndex = Owner.World.PersonParticipantIndex;

        for (int verticalIndex = 0; verticalIndex < 50; verticalIndex++)
        {
            for (int horizontalIndex = 0; horizontalIndex < 80; horizontalIndex++)
            {
                // The column is shifted by -40 so HorizontalBegin lands in the middle.
                // TunePosition brings it back into map range before it indexes ChartSight and the
                // terrain lookup.
                int neighborHorizontal = Owner.Routing.TunePosition(Owner.World.Participants[personParticipantIndex].HorizontalBegin + horizontalIndex - 40);

                // ChartSight keeps one bit per participant. Only cells whose bit for the human
                // participant index is set are drawn.
                if ((Owner.World.ChartSight[(ushort)neighborHorizontal, verticalIndex] & (1 << personParticipantIndex)) != 0)
                {
                    // spotMask is 0 to 3, built from the parity of the row and the column. It
                    // selects one of four signed byte offsets from each of the two global tables.
                    ushort spotMask = (ushort)(((verticalIndex & 1) << 1) + (horizontalIndex & 1));

                    // Two map cells share three pixels, so the base is index/2*3 plus the table
                    // offset. For horizontalIndex 5 the base is 6, before the offset for odd
                    // columns and the 0x65 margin are added.
                    int horizontalLocation = horizontalIndex / 2 * 3 + (sbyte)Processor.PullGlobalByte((ushort)(10252 + spotMask)) + 0x65;
                    int verticalLocation = verticalIndex / 2 * 3 + (sbyte)Processor.PullGlobalByte((ushort)(10256 + spotMask)) + 0x76;

                    // Terrain type 10 is drawn with colour 1 and every other terrain with colour
                    // 2.
                    ushort color = (ushort)(Owner.MapOperations.ObtainTerrainType((short)neighborHorizontal, verticalIndex) == 10 ? 1 : 2);

                    // rectImg (DrawingBox, x+1, y+1, 2, 2, color)
                    Owner.Services.FloodBox(Screen.Box, horizontalLocation, verticalLocation, 2, 2, color);
                }
            }
        }

        Owner.Dialogs.DrawBox(0x64, 0x75, 0x79, 0x4b, 9);
    }

    /// <summary>
    /// Draws one minimap dot, but only while the city screen shows tab 2. The column is measured
    /// from the human participant's HorizontalBegin plus 40 and scaled by 3/2, without the
    /// per-parity table offsets that DrawMiniMap adds. For example, a column equal to
    /// HorizontalBegin maps to 40*3/2+0x65 = 161.
    /// </summary>
    public void DrawMiniMapDot(int horizontalLocation, int verticalLocation, ushort style)
    {
        // CITIES.HS:159
        using var call = Processor.Journal.Scope($"RenderMiniMapDot({horizontalLocation}, {verticalLocation}, {style})");

        if (CityTurn.ScreenTab != 2) return;

        horizontalLocation = Owner.Routing.TunePosition(horizontalLocation - Owner.World.Participants[Owner.World.PersonParticipantIndex].HorizontalBegin + 40);

        Owner.Services.FloodBox(Screen.Box, horizontalLocation * 3 / 2 + 0x65, verticalLocation * 3 / 2 + 0x76, 2, 2, style);
    }

    /// <summary>
    /// Draws a citizen picture and returns the x for the next picture. This lets a caller chain
    /// calls across a row with a fixed step.
    /// </summary>
    private short DrawCitizen(short horizontalLocation, short verticalLocation, ushort picture, ushort step)
    {
        // CITIES.HS:1192
        Owner.Services.DrawPictureToScreen(Screen.Box, horizontalLocation, verticalLocation, picture);
        return (short)(horizontalLocation + step);
    }

    /// <summary>
    /// Saves the current CityRound, runs the town with a fresh one, then restores the saved one, so
    /// a nested call does not disturb its caller's scratch values. The result is RunCity's value,
    /// or 0 when the town slot is unused.
    /// </summary>
    public ushort HandleCity(short townIndex, short marker)
    {
        // CITIES.HS:200
        using var call = Processor.Journal.Scope($"HandleCity({townIndex}, {marker})");

        var previousRound = round;
        round = new CityRound(Processor);

        // For incomplete cities, ConditionMarker is 0xff
        // Only attempt to control cities where there is something
        ushort noticeHelp = 0;
        if (Owner.World.Towns[townIndex].ConditionMarker != 0xff)
        {
            noticeHelp = RunCity(townIndex, marker);
        }

        round = previousRound;

        return noticeHelp;
    }

    /// <summary>
    /// Copies the shield and trade values kept in the round back into CityTurn.
    /// </summary>
    private void RestoreShieldsAndTrade()
    {
        CityTurn.Shields = round.ShieldsKept;
        CityTurn.Trade = round.TradeKept;
    }

    private void StopMakingUnit(City town, short owner)
    {
        // Takes the town's current making item out of the owner's making tally. StartMakingUnit
        // adds it back.
        Owner.World.Participants[owner].StopMaking(town.PresentMakingIndex);
    }

    private void StartMakingUnit(City town, short owner)
    {
        Owner.World.Participants[owner].StartMaking(town.PresentMakingIndex);
    }

    /// <summary>
    /// The stop-change-start order moves the owner's making tally from the old item to the new one.
    /// Changing the index first would take the tally away from the wrong item.
    /// </summary>
    private void RepickCityProduction(short townIndex)
    {
        // CITIES.HS:557: a different government repicks the town's making item
        // through the advisor choice and moves the unit-making tally.
        var town = Owner.World.Towns[townIndex];
        short owner = (short)CityTurn.Owner;

        StopMakingUnit(town, owner);
        // The advisor's pick is cut to its low byte and then read as a signed index.
        town.PresentMakingIndex = (sbyte)(byte)Owner.Advisors.PickCityProduction(owner, townIndex);
        StartMakingUnit(town, owner);
    }

    /// <summary>
    /// Decides disorder from happy minus unhappy and keeps bit 0x1 of ConditionMarker as the
    /// disorder flag. On a first disorder it sets the flag; a computer owner also repicks its item.
    /// A repeated disorder under RegimeKind 5 collapses the government. When order returns, the
    /// flag is cleared. Tax income is added only when the town is not in disorder and the regime is
    /// not 0.
    /// </summary>
    private void ApplyCivilOrder(short townIndex)
    {
        // CITIES.HS:508
        var town = Owner.World.Towns[townIndex];
        short owner = (short)CityTurn.Owner;
        bool humanOwned = Owner.World.IsHuman(owner);

        // The subtraction wraps as unsigned. Happy 2 and unhappy 3 give 0xffff, which reads as -1
        // below and means disorder. round.Value is left holding this difference.
        round.Value = (ushort)(CityTurn.Happy - CityTurn.Unhappy);
        if ((short)round.Value < 0)
        {
            if (humanOwned)
            {
                var message = Message("Civil Disorder in\n");
                message = message.City(townIndex);
                message.Text("! Mayor\nflees in panic.\n");
                Owner.Services.PerformSound(36, 0);

                // The riot animation needs preference bit 0x8, a town not already in disorder, and
                // no riot shown yet this turn. Setting RiotShown limits the animation to one per
                // turn, and later towns fall back to the dialog.
                if ((Owner.World.SessionPreferenceMarkers & 0x8) != 0 && (town.ConditionMarker & 0x1) == 0 && Turn.RiotShown == 0)
                {
                    Owner.CityScene.ShowCityScreen(townIndex, -2);
                    Owner.CityScene.RiotAnimation();
                    Owner.Startup.AskForDisk(0, 1);
                    Owner.TurnHooks.RepaintMainScreen();
                    Turn.RiotShown = 1;
                }
                else
                {
                    Screen.DialogStyle = 4;
                    Owner.TurnHooks.ShowDialog(0xba06, 100, 80);
                }

                Owner.Services.PerformSound(1, 0);

                // CityTurn.Again is set only on a first disorder in a human-owned town.
                if ((town.ConditionMarker & 0x1) == 0)
                {
                    // CITIES.HS:741: a newly-occurred disorder (and only that)
                    // allows repeating the round.
                    CityTurn.Again = 1;

                    if ((Owner.World.SessionPreferenceMarkers & 0x1) != 0)
                    {
                        Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicDisorder, false);
                    }
                }
            }

            // This runs for every owner. The first disorder sets the flag, so a later turn of
            // disorder takes the government branch instead.
            if ((town.ConditionMarker & 0x1) == 0)
            {
                town.ConditionMarker |= 0x1;

                // CITIES.HS:765: a computer-owned town repicks its own item.
                if (!humanOwned)
                {
                    RepickCityProduction(townIndex);
                }

                Owner.TurnLogic.RepaintTileIfVisible(round.Horizontal, round.Vertical);
            }
            else if (Owner.World.Participants[owner].RegimeKind == 5)
            {
                // GOVERNM.HS:412: a further disorder overthrows the government currently in power.
                Owner.Services.PerformSound(36, 0);

                var message = Message("Discontented citizens of\n");
                message = message.City(townIndex);
                message.Text(" revolt:\nGovernment Collapses!\n");

                if (owner == Owner.World.PersonParticipantIndex)
                {
                    Owner.Paper.ShowNewspaper(townIndex);
                    // Only when the human participant's government collapses does this set bit 0x4
                    // of Relations[0] and show the newspaper.
                    Owner.World.Participants[owner].Relations[0] |= 0x4;
                }

                Owner.Politics.SwitchGovernment(owner, 0);
                Owner.Services.PerformSound(1, 0);
            }

            // Leaving here skips the tax income at the end, so a town in disorder pays no taxes.
            return;
        }
        else if ((town.ConditionMarker & 0x1) != 0)
        {
            // 0xfe clears only the disorder bit and keeps the other condition bits.
            town.ConditionMarker &= 0xfe;

            if (humanOwned)
            {
                Screen.DialogStyle = 4;
                var message = Message("Order restored\nin ");
                message = message.City(townIndex);
                message = message.Text(".\n");
                message.Dialog(100, 80);
            }
            else
            {
                // CITIES.HS:595/765: a computer-owned town repicks its item.
                RepickCityProduction(townIndex);
            }

            Owner.TurnLogic.RepaintTileIfVisible(round.Horizontal, round.Vertical);
        }

        if (Owner.World.Participants[owner].RegimeKind != 0)
        {
            Owner.World.Participants[owner].Gold += (short)CityTurn.Taxes;
        }
    }

    /// <summary>
    /// Bit 0x40 of ConditionMarker marks a celebrating town. A celebration needs no unhappy
    /// citizens, size above 2, at least half the size rounded up happy, and a regime other than 0.
    /// For size 5 that is (5+1)/2 = 3 happy. A first turn announces it and sets the bit. Later
    /// turns may grow the town. The cancel branch reads round.Value, which ApplyCivilOrder leaves
    /// as happy minus unhappy and ApplyResearch overwrites with science.
    /// </summary>
    private void ApplyCelebration(short townIndex)
    {
        // CITIES.HS:613
        var town = Owner.World.Towns[townIndex];
        short owner = (short)CityTurn.Owner;
        var player = Owner.World.Participants[owner];
        bool humanOwned = Owner.World.IsHuman(owner);

        if (CityTurn.Unhappy == 0 &&
            town.TrueExtent > 2 &&
            (short)((town.TrueExtent + 1) / 2) <= (short)CityTurn.Happy &&
            player.RegimeKind != 0)
        {
            // The announcement happens only on the turn the bit goes from clear to set.
            if ((town.ConditionMarker & 0x40) == 0)
            {
                if (humanOwned && player.RegimeKind != 0)
                {
                    var message = Message("'We love the ");
                    message = message.Text(Tables.GovernmentTitle(player.RegimeKind));
                    message = message.Text("'\nday celebrated in\n");
                    message = message.City(townIndex);
                    message.Text("!\n");
                    Owner.Services.PerformSound(34, 0);

                    if ((Owner.World.SessionPreferenceMarkers & 0x8) != 0)
                    {
                        // CITIES.HS:673: celebration with animation restores
                        // full-screen graphics.
                        Owner.CityScene.ShowCityScreen(townIndex, -2);
                        Owner.CityScene.DrawCitySceneryForHuman();
                        Owner.Startup.AskForDisk(0, 1);
                        Owner.TurnHooks.RepaintMainScreen();
                    }
                    else
                    {
                        Owner.Paper.ShowNewspaper(townIndex);
                    }

                    Owner.Services.PerformSound(1, 0);
                }

                town.ConditionMarker |= 0x40;
            }
            else if (player.RegimeKind >= 4 && (short)(town.TrueExtent * 2 + (short)round.SettlerFood * (short)CityTurn.Settlers) < (short)CityTurn.Food)
            {
                // CITIES.HS:681: a celebrating town grows (past size 10 only with an Aqueduct).
                if (town.TrueExtent < 10 || town.Has(CityStructure.Aqueduct))
                {
                    town.TrueExtent++;
                }
            }
        }
        else if ((short)round.Value < 0 || (town.ConditionMarker & 0x40) == 0)
        {
            // CITIES.HS:645: nothing to report
        }
        else
        {
            // Reached when a celebrating town no longer meets the conditions and is not in
            // disorder. The message is for human owners only, but the bit is cleared for every
            // owner.
            if (humanOwned && player.RegimeKind != 0)
            {
                Owner.Services.PerformSound(35, 0);

                var message = Message("'We love the ");
                message = message.Text(Tables.GovernmentTitle(player.RegimeKind));
                message = message.Text("'\ncelebration canceled\nin ");
                message = message.City(townIndex);
                message.Text(".\n");
                Owner.Paper.ShowNewspaper(townIndex);
                Owner.Services.PerformSound(1, 0);
            }

            // 0xbf clears only the celebration bit 0x40.
            town.ConditionMarker &= 0xbf;
        }
    }

    /// <summary>
    /// Adds the town's science to the owner's InquiryHeadway and reveals an advance once the
    /// headway beats FoundScienceTally times the per-advance Measure. round.Value holds the science
    /// and round.Measure the computed cost.
    /// </summary>
    private void ApplyResearch()
    {
        // CITIES.HS:723
        short owner = (short)CityTurn.Owner;
        short humanIndex = Owner.World.PersonParticipantIndex;
        var ownerPlayer = Owner.World.Participants[owner];
        var humanPlayer = Owner.World.Participants[humanIndex];

        round.Value = CityTurn.Science;

        // CITIES.HS:728: researching an already known target clears the pick
        if (owner == humanIndex)
        {
            // With a pick set, the test is whether that advance is already known. With no pick, it
            // is whether any headway is held. Either case drops the pick and resets headway after
            // the reveal attempt.
            if (humanPlayer.PresentInquiryIndex != -1
                ? Owner.Advisors.PlayerKnowsTechnology(owner, humanPlayer.PresentInquiryIndex) != 0
                : ownerPlayer.InquiryHeadway != 0)
            {
                humanPlayer.PresentInquiryIndex = -1;
                UncoverTechnologyWhenFlagged(owner);
                ownerPlayer.InquiryHeadway = 0;
            }
        }

        // GOVERNM.HS:431: government kind 0 produces no research.
        if (ownerPlayer.RegimeKind == 0) round.Value = 0;

        ownerPlayer.InquiryHeadway += (short)round.Value;

        // CITIES.HS:731: on the easiest level, an own pick another civilization already knows gains double
        if (owner == humanIndex && Owner.World.HardnessTier == 0 && humanPlayer.PresentInquiryIndex >= 0 &&
            (Owner.World.ScienceLeadingFoundVia[humanPlayer.PresentInquiryIndex] & 7) != 0)
        {
            // This second addition doubles the science for this town.
            ownerPlayer.InquiryHeadway += (short)round.Value;
        }

        // CITIES.HS:736: Isaac Newton's College
        if (PlayerEnjoysWonderEffect(owner, 20) != 0)
        {
            // Integer half of the science. A value of 7 adds 3 more.
            ownerPlayer.InquiryHeadway += (short)((short)round.Value / 2);
        }

        // CITIES.HS:740: headway needed per pick depends on the difficulty level
        round.Measure = owner != humanIndex ? (ushort)(14 - Owner.World.HardnessTier) : (ushort)((Owner.World.HardnessTier << 1) + 6);
        round.Measure += Turn.TechnologyLevel;

        // CITIES.HS:745: the human civilization needs at least 11 less its finds
        if (owner == humanIndex && (short)(11 - ownerPlayer.FoundScienceTally) > (short)round.Measure)
            round.Measure = (ushort)(11 - ownerPlayer.FoundScienceTally);

        // CITIES.HS:748: a repeated round of the human civilization finds nothing
        if (owner == humanIndex && CityTurn.Again != 0) return;

        // When Season is 0 or more the headway counts at half. With 10 advances found and Measure
        // 9, the test is headway/2 > 90, so a reveal comes at 182 or more.
        if ((short)(ownerPlayer.InquiryHeadway / (Owner.World.Season < 0 ? 1 : 2)) > (short)(ownerPlayer.FoundScienceTally * (short)round.Measure))
        {
            ownerPlayer.InquiryHeadway = 0;
            UncoverTechnologyWhenFlagged(owner);
        }
    }

    /// <summary>
    /// When bit 0x8 of DiagonalMarkers is clear, this returns at once. UncoverTechnology is then
    /// not called at all.
    /// </summary>
    private void UncoverTechnologyWhenFlagged(short participant)
    {
        // CITIES.HS:758: routes via the advisor component (ADVISORS.HS:1876);
        // when flagged, shows the cursor before and hides it after.
        if ((Owner.World.DiagonalMarkers & 0x8) == 0) return;

        Owner.Startup.ShowMouseCursorFully();
        Owner.Advisors.UncoverTechnology(participant, 0);
        Owner.Startup.HideMouseCursorToSavedLevel();
    }

    /// <summary>
    /// Pollution is the shields divided by PollutionFactor, minus 20, plus size times
    /// ContentAdvances over 4. Shields 60 with factor 2 gives 30; size 8 with 2 advances adds 16/4
    /// = 4; the result is 14. It is also stored in round.Pollution.
    /// </summary>
    private short CountPollution(City town)
    {
        // CITIES.HS:967:26-2066
        short constant = (short)Turn.PollutionFactor;
        if (constant == 0) throw new Exception("Division by zero");

        int pollution = (short)CityTurn.Shields / constant;
        // An int quotient of two shorts leaves the 16-bit range only for -32768 / -1. In that case
        // an exception is thrown.
        if (pollution != (short)pollution) throw new Exception("Division error");

        short count = (short)(pollution - 20 + (short)(town.TrueExtent * (short)Turn.ContentAdvances) / 4);
        round.Pollution = (ushort)count;

        return count;
    }

    /// <summary>
    /// Adds size plus happy minus unhappy to every owner's Tally. Pollution and a nuclear accident
    /// are rolled only for the human participant's towns. The result is false for other owners and
    /// true after the human's checks.
    /// </summary>
    private bool ApplyScoreAndPollution(short townIndex)
    {
        // CITIES.HS:920
        City town = Owner.World.Towns[townIndex];
        short owner = (short)CityTurn.Owner;
        Player player = Owner.World.Participants[owner];
        short personParticipantIndex = Owner.World.PersonParticipantIndex;

        player.Tally += (short)(town.TrueExtent + CityTurn.Happy - CityTurn.Unhappy);

        if (owner != personParticipantIndex) return false;

        // Calculate pollution
        short pollutionCount = CountPollution(town);

        // CITIES.HS:996
        ushort limit = (ushort)(256 - (short)((short)(player.FoundScienceTally * Owner.World.HardnessTier) / 2));

        // Smog is placed when twice the pollution count beats the roll, so a larger count makes
        // smog more likely.
        if ((short)(pollutionCount << 1) > (short)(ushort)Owner.Runtime.Dice.DrawInteger(limit))
        {
            // 20 tiles surrounding the city
            round.Value = (ushort)Owner.Runtime.Dice.DrawInteger(20);

            // The roll picks one of 20 TownDeltas offsets around the town's centre, held in
            // round.Horizontal and round.Vertical.
            var spot = Owner.TownDeltas[round.Value];

            round.TileHorizontal = (ushort)(spot.X + (short)round.Horizontal);
            round.TileVertical = (ushort)(spot.Y + (short)round.Vertical);

            short tileHorizontal = (short)round.TileHorizontal;
            short tileVertical = (short)round.TileVertical;

            // no smog on these terrains
            if ((Owner.MapOperations.ObtainTileImprovements(tileHorizontal, tileVertical) & 0x40) == 0 &&
                Owner.MapOperations.ObtainTerrainType(tileHorizontal, tileVertical) != 10 &&
                (Owner.MapOperations.ObtainTileImprovements(tileHorizontal, tileVertical) & 0x1) == 0)
            {
                // Pollution popup
                AttachSmog(tileHorizontal, tileVertical);

                // Scrolls the view so the tile sits one column left of the middle column and on
                // the middle row.
                Owner.MapOperations.FocusMapView(personParticipantIndex, tileHorizontal - Viewport.MiddleColumn - 1, tileVertical - Viewport.MiddleRow);
                Owner.MapOperations.RepaintMapTile(tileHorizontal, tileVertical);

                Screen.DialogStyle = 6;

                var message = Message("Pollution near ");
                message = message.City(townIndex);
                message = message.Text(".\n");
                message.Dialog(80, 64);
            }
        }

        // CITIES.HS:1648: a nuclear plant in disorder risks a disaster
        if ((town.ConditionMarker & 0x1) != 0 && town.Has(CityStructure.NuclearPlant) &&
            Owner.Runtime.Dice.DrawInteger(3) == 0 && Owner.Advisors.PlayerKnowsTechnology(owner, 66) == 0)
        {
            short horizontalLocation = (short)round.Horizontal;
            short verticalLocation = (short)round.Vertical;

            Owner.MapOperations.FocusMapView(personParticipantIndex, horizontalLocation - Viewport.MiddleColumn - 1, verticalLocation - Viewport.MiddleRow);
            Owner.Diplomats.DrawExplosion(horizontalLocation, verticalLocation);
            Owner.Combat.EnactNuclearFallout(horizontalLocation, verticalLocation);

            town.Remove(CityStructure.NuclearPlant);
            Owner.Services.PerformSound(36, 0);

            var message = Message("Nuclear Catastrophe\nin ");
            message = message.City(townIndex);
            message.Text("!\nContamination feared!\n");
            Owner.Paper.ShowNewspaper(townIndex);
            Owner.Services.PerformSound(1, 0);
        }

        return true;
    }

    /// <summary>
    /// Charges gold for each structure bit from 1 to 23 that is set; bit 0 is never charged. Regime
    /// 0 pays nothing. Item 1 costs up to four more gold: one at tier 2 or above, one at tier 4 or
    /// above, and one for each of advances 34 and 37 known.
    /// </summary>
    private void PayImprovementUpkeep(short townIndex)
    {
        // CITIES.HS:688
        var town = Owner.World.Towns[townIndex];
        short owner = (short)CityTurn.Owner;
        Player player = Owner.World.Participants[owner];
        ushort item = 0;

        for (item = 1; item < 24; item++)
        {
            round.Item = item;
            uint mask = (uint)(1 << item);

            // BuildingWord is looked up with item+1, so the table row is one past the bit number.
            if ((town.Structures & mask) == 0 || player.RegimeKind == 0) continue;

            // This is an improvement present in the town
            player.Gold -= (short)Tables.BuildingWord(item + 1, 26);

            if (item == 1)
            {
                if (Owner.World.HardnessTier >= 2) player.Gold--;
                if (Owner.World.HardnessTier >= 4) player.Gold--;
                if (Owner.Advisors.PlayerKnowsTechnology(owner, 34) != 0) player.Gold--;
                if (Owner.Advisors.PlayerKnowsTechnology(owner, 37) != 0) player.Gold--;
            }

            // If gold would go negative it is set to 0 and the structure is removed. The owner is
            // then credited ten times the BuildingWord value at column 24. Gold 2 against a cost
            // of 3 ends at 0 plus that credit.
            if (player.Gold < 0)
            {
                // CITIES.HS:899: the improvement is lost, except the Palace
                player.Gold = 0;
                town.Structures &= ~mask;

                var message = EmptyMessage();
                message = message.City(townIndex);
                message = message.Text("\ncan't maintain\n");
                message = message.Text(GameTables.BuildingText(item));
                message = message.Text(".\n");
                message = message.Style(4);
                message.Dialog(100, 80);

                player.Gold += (short)(10 * Tables.BuildingWord(item + 1, 24));
            }
        }

        // After the loop item is 24, one past the last bit checked.
        round.Item = item;
    }

    /// <summary>
    /// Runs the unit keeping step when bit 0x4 is set and no adjacent foreign unit is found. It
    /// restores typeface 1 and shows the mouse cursor that PrepareCity hid. The result wraps, so a
    /// town with more unhappy than happy gives a value of 0x8000 or more.
    /// </summary>
    private ushort FinishHandleCity(short townIndex)
    {
        // CITIES.HS:273
        City town = Owner.World.Towns[townIndex];

        if ((town.ConditionMarker & 0x4) != 0)
        {
            // Has allied units, test for foreign units?
            if (Owner.UnitOperations.ContainsAdjacentForeignUnit(town.ParticipantIndex, town.Place.X, town.Place.Y) == 0)
            {
                Owner.UnitOperations.KeepUnitsInCityList(townIndex);
            }
        }

        DrawingBox.TypefaceIndex = 1;
        Owner.Startup.ShowMouseCursor();

        return (ushort)(CityTurn.Happy - CityTurn.Unhappy);
    }

    /// <summary>
    /// Resets the screen and round state, marks the 5 by 5 frames, and finds the nearest other town
    /// and own Palace. It clamps MaterialsTally to 0 through 999 and sets SettlerFood,
    /// ContentAdvances and Specialists. For computer owners it also sets CostFactor and, when
    /// marker is 0, clears either the specialists or the laborer markers.
    /// </summary>
    private void PrepareCity(short townIndex, short marker)
    {
        // CITIES.HS:654
        City town = Owner.World.Towns[townIndex];

        // Initialize city display update markers and pick entries
        CityTurn.ScreenTab = 0;

        round.CursorOn = 0;
        round.ListStart = 0;
        round.ListEnd = 0;
        round.ListFlags = 0;

        Owner.Startup.HideMouseCursor();

        for (ushort indexHorizontal = 0; indexHorizontal < 5; indexHorizontal++)
        {
            round.Horizontal = indexHorizontal;

            for (ushort indexVertical = 0; indexVertical < 5; indexVertical++)
            {
                round.Vertical = indexVertical;
                // Frame index is 0xa6 - (10x + 2y). Cell (2,3) gives 0xa6 - 26 = 0x8c, and the
                // centre (2,2) gives 0x8e. This matches the offsets from the centre used further
                // down.
                round.SetFrame((ushort)(0xa6 - ((indexHorizontal * 0xa) + (indexVertical * 0x2))), 0);
            }

            round.Vertical = 5;
        }

        round.Horizontal = (ushort)town.Place.X;
        round.Vertical = (ushort)town.Place.Y;

        CityTurn.ShownCity = (ushort)townIndex;
        // Distance starts at 7 and ends as the smallest nonzero distance to any other used town,
        // or 7 if none is closer.
        round.Distance = 7;

        // PalaceDistance is 0 for a town with its own Palace. Otherwise it starts at 0x20 and
        // shrinks to the distance of the nearest Palace town of the same participant.
        CityTurn.PalaceDistance = (ushort)(town.Has(CityStructure.Palace) ? 0 : 0x20);

        if (town.MaterialsTally > 999 || town.MaterialsTally < 0)
        {
            town.MaterialsTally = 0;
        }

        // All 0x80 town slots are scanned. Slots marked 255 and the town itself are skipped.
        for (ushort otherCity = 0; otherCity < 0x80; otherCity++)
        {
            round.OtherCity = otherCity;

            City other = Owner.World.Towns[otherCity];

            if (other.ConditionMarker != 255 && otherCity != townIndex)
            {
                short distance = (short)Owner.Helpers.ObtainDistance((short)round.Horizontal, other.Place.X, (short)round.Vertical, other.Place.Y);
                round.Target = (ushort)distance;

                if (distance < (short)round.Distance && distance != 0)
                {
                    round.Distance = (ushort)distance;
                }

                if (other.ParticipantIndex == town.ParticipantIndex && other.Has(CityStructure.Palace) && distance < (short)CityTurn.PalaceDistance)
                {
                    CityTurn.PalaceDistance = (ushort)distance;
                }

                if (distance <= 5)
                {
                    // Indices 0 to 20 cover the neighbour town's worked tiles. Index 20 is
                    // included even without its laborer bit.
                    for (ushort tileIndex = 0; tileIndex <= 20; tileIndex++)
                    {
                        round.Index = tileIndex;

                        uint mask = (uint)(1 << tileIndex);

                        if ((ushort)((mask >> 16) & other.LaborerMarkersHigh) != 0 || (ushort)(mask & other.LaborerMarkersLow) != 0 || tileIndex == 20)
                        {
                            short tileHorizontal = (short)(other.Place.X + Owner.TownDeltas[tileIndex].X);
                            short tileVertical = (short)(other.Place.Y + Owner.TownDeltas[tileIndex].Y);

                            round.TileHorizontal = (ushort)tileHorizontal;
                            round.TileVertical = (ushort)tileVertical;

                            // A neighbour's tile within two squares of this town in both axes gets
                            // frame type 1. Its index is 0x8e minus 10dx plus 2dy, the same cell
                            // as the 5 by 5 loop above.
                            if ((ushort)Owner.Runtime.AbsoluteValue((short)(ushort)(tileHorizontal - (short)round.Horizontal)) <= 2 && (ushort)Owner.Runtime.AbsoluteValue((short)(ushort)(tileVertical - (short)round.Vertical)) <= 2)
                            {
                                int neighborOffset = (tileHorizontal - (short)round.Horizontal) * 10 + ((tileVertical - (short)round.Vertical) << 1);
                                round.SetFrame((ushort)(0x8e - neighborOffset), 1);
                            }
                        }
                    }

                    round.Index = 21;
                }
            }
        }

        round.OtherCity = 128;
        round.CityTileNeighbour = 0;
        CityTurn.Owner = (ushort)town.ParticipantIndex;
        CityTurn.Tiles = 21;

        round.MapViewHorizontal = MapView.Horizontal;
        round.MapViewVertical = MapView.Vertical;

        short owner = (short)CityTurn.Owner;
        round.SettlerFood = (ushort)(Owner.World.Participants[owner].RegimeKind <= 1 ? 1 : 2);

        // Count the advances that make the population pollute,
        // unless the town has the structure that cancels them
        Turn.ContentAdvances = 0;

        if (!town.Has(CityStructure.TheatreHall))
        {
            foreach (short advance in new short[] { 35, 58, 41, 60 })
            {
                if (Owner.Advisors.PlayerKnowsTechnology(owner, advance) != 0) Turn.ContentAdvances++;
            }
        }

        round.CostFactor = 10;
        // The two laborer words form one 32-bit mask. The bits from 26 upward give the specialist
        // count.
        CityTurn.Specialists = (ushort)((town.LaborerMarkersHigh << 16 | town.LaborerMarkersLow) >>> 26);

        // The human participant keeps CostFactor 10 and the laborer state as it is.
        if (owner == Owner.World.PersonParticipantIndex) return;

        // Computer owners get 16 minus twice the tier, so tier 3 gives 10. They lose 2 more when
        // Season is 0 or more, the human's Standing is 7 and the tier is above 1.
        round.CostFactor = (ushort)-(Owner.World.HardnessTier * 2 - 16);

        if (Owner.World.Season >= 0 && Owner.World.Participants[Owner.World.PersonParticipantIndex].Standing == 7 && Owner.World.HardnessTier > 1)
        {
            round.CostFactor -= 2;
        }

        if (marker != 0) return; // Skip to next step

        // Outside disorder only the specialist count is cleared. In disorder both laborer words
        // are cleared.
        if ((town.ConditionMarker & 0x1) == 0)
        {
            CityTurn.Specialists = 0;
        }
        else
        {
            town.LaborerMarkersLow = 0;
            town.LaborerMarkersHigh = 0;
        }
    }

    /// <summary>
    /// StartCityRound runs on the first pass and again after the screen answers Restart. For a
    /// marker other than 1 there is a single pass. Leave restores the map view saved in
    /// PrepareCity. A false result from StartCityRound or CountCityEconomy returns 0 straight away,
    /// which skips EndCityTurn and FinishHandleCity.
    /// </summary>
    private ushort RunCity(short townIndex, short marker)
    {
        PrepareCity(townIndex, marker);
        bool firstRound = true;

        while (true)
        {
            if (firstRound && !StartCityRound(townIndex, marker)) return 0;

            if (!CountCityEconomy(townIndex, marker)) return 0;

            if (marker != 1) break;

            CityScreenStep step = RunCityScreen(townIndex, marker);

            if (step == CityScreenStep.Leave)
            {
                MapView.Horizontal = round.MapViewHorizontal;
                MapView.Vertical = round.MapViewVertical;
                break;
            }

            firstRound = step == CityScreenStep.Restart;
        }

        if (marker == 0) EndCityTurn(townIndex);

        return FinishHandleCity(townIndex);
    }

    /// <summary>
    /// Part one of the city round — displays, feeding, workers and terrain.
    /// </summary>
    /// <param name="townIndex">The city index.</param>
    /// <param name="marker">The screen-display marker.</param>
    /// <returns>False if the city can no longer be handled.</returns>
    private bool StartCityRound(short townIndex, short marker)
    {
        // Puts the round position back on the town's place, which the drawing, distance and
        // repaint code read as the town centre.
        round.Horizontal = (ushort)Owner.World.Towns[townIndex].Place.X;
        round.Vertical = (ushort)Owner.World.Towns[townIndex].Place.Y;

        // CITIES.HS:103: the city header and map show on the city screen.
        if (marker == 1) DrawCityHeaderAndMap(townIndex);

        // Review food status if end-of-turn
        if (marker == 0 && !FeedCity(townIndex)) return false;

        // Count units in city
        CountCityUnits(townIndex);

        // Turn off unavailable tiles
        MarkUnavailableTiles(townIndex);

        // Pick worker tiles
        PickWorkers(townIndex, marker, KeepWorkers(townIndex, marker));

        return true;
    }
}
