/*
 * Draws the lower part of a city screen and handles its input. The drawing methods cover the food,
 * shield and trade rows, count badges, shortfall overlays, trade-route lines, pollution and the
 * Exit and Rename boxes. The input methods wait for a key or click, then dispatch it to buying,
 * changing production, tab switching, unit activation, selling, specialists, the map cursor or
 * list paging. State passes through the shared `round` fields: DrawResourceRows leaves
 * DrawVertical at 33, which DrawTradeRow and DrawShortfalls offset from, and ReadCityScreenInput
 * stores the key that the later handlers test. Each handler returns a CityScreenStep telling the
 * caller to redraw, restart, leave, sell or try the next handler.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.GameModel.State;
using City = Civ_1_5_Remastered.GameModel.State.City;

namespace Civ_1_5_Remastered.Core.Game.Towns;

public partial class Cities
{
    /// <summary>
    /// Draws the three icon rows at y 33, 41 and 49. Each row reads its count from the word at
    /// 28890 plus twice the row number. Icon spacing is 116 divided by count plus one, clamped to
    /// 1..8 pixels: 14 icons give 7 pixels each, and 200 icons give 1. The food row's divisor is
    /// first clamped to at least the food eaten, so a surplus never widens its icons past the space
    /// the eaten part needs.
    /// </summary>
    private void DrawResourceRows(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        DrawFrame(2, 23, 124, 65);
        round.DrawVertical = 25;
        Owner.Services.FloodBox(Screen.Box, 2, 23, 122, 9, 1);
        Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextCityResources, 8, (short)round.DrawVertical, 15);
        round.DrawVertical += 8;
        for (ushort item = 0; item < 3; item++)
        {
            ushort eaten;
            round.Item = item;
            round.Horizontal = 4;
            ushort amountBase = (ushort)((item << 1) + 28890);
            // Example for the food row: a size 4 city with no settlers eats 8. A stored value of 6
            // is raised to 8, giving 116 / 9 = 12, clamped to 8 pixels.
            int barWidth = item == 0 ? Owner.Helpers.ClampValue(116 / ((short)Owner.Helpers.ClampValue(Processor.PullSignedWord(Processor.SegmentData.Word, amountBase), town.TrueExtent * 2 + (short)round.SettlerFood * (short)CityTurn.Settlers, 999) + 1), 1, 8) : Owner.Helpers.ClampValue(116 / (Processor.PullSignedWord(Processor.SegmentData.Word, amountBase) + 1), 1, 8);
            round.Value = (ushort)barWidth;
            for (eaten = 0; (short)Processor.PullWord(Processor.SegmentData.Word, amountBase) > (short)eaten; eaten++)
            {
                round.Index = eaten;
                // A gap opens where the eaten food ends, where unit upkeep ends and where trade
                // after corruption ends. The same offsets (4, 4 and 2) are assumed by
                // DrawResourceQuantities and DrawShortfalls when they place badges and recolour
                // spans.
                if (item == 0 && (ushort)(town.TrueExtent * 2 + (short)round.SettlerFood * (short)CityTurn.Settlers) == eaten) round.Horizontal += 4;
                if (item == 1 && CityTurn.UnitUpkeep != 0 && eaten == CityTurn.UnitUpkeep) round.Horizontal += 4;
                if (item == 2 && (ushort)(CityTurn.Trade - CityTurn.Corruption) == eaten) round.Horizontal += 2;
                // Sprites 8, 9 and 10 are used for the three rows.
                Owner.Services.DrawPictureToScreen(Screen.Box, (short)round.Horizontal, (short)round.Item * 8 + (short)round.DrawVertical, Tables.SpritePicture(item + 8));
                round.Horizontal += round.Value;
            }

            round.Index = eaten;
        }
        round.Item = 3;
    }

    /// <summary>
    /// Draws the three trade-split icon groups at DrawVertical + 24 (y 57). Horizontal is counted
    /// in half pixels and halved when drawn. The step is 224 divided by the icon total plus two,
    /// clamped to 1..16 half pixels. A total of 26 gives 224 / 28 = 8 half pixels, which is 4
    /// screen pixels per icon.
    /// </summary>
    private void DrawTradeRow()
    {
        round.Horizontal = 8;
        round.Value = (ushort)Owner.Helpers.ClampValue(224 / (CityTurn.Luxuries + CityTurn.Science + CityTurn.Taxes + CityTurn.Corruption + 2), 1, 16);

        DrawTradeIcons(28896, 14);
        // An 8 half-pixel (4 pixel) gap follows the luxuries group, and another follows taxes,
        // each only when that group is non-empty. DrawResourceQuantities repeats this layout to
        // centre its badges.
        if (CityTurn.Luxuries != 0) round.Horizontal += 8;
        round.DrawHorizontal = round.Horizontal;
        DrawTradeIcons(57722, 11);
        if (CityTurn.Taxes != 0) round.Horizontal += 8;
        DrawTradeIcons(28902, 12);
    }

    /// <summary>
    /// Draws as many copies of sprite `icon` as the global word at `amount` holds. Drawing starts
    /// at round.Horizontal and advances it by round.Value per icon, so consecutive calls continue
    /// one line.
    /// </summary>
    private void DrawTradeIcons(ushort amount, ushort icon)
    {
        ushort i;
        for (i = 0; (short)Processor.PullGlobalWord(amount) > (short)i; i++)
        {
            round.Index = i;
            Owner.Services.DrawPictureToScreen(Screen.Box, (short)round.Horizontal / 2, (short)round.DrawVertical + 24, Tables.SpritePicture(icon));
            round.Horizontal += round.Value;
        }
        round.Index = i;
    }

    /// <summary>
    /// Centres text on horizontalLocation over a cleared six-pixel-high strip, kept inside x
    /// 4..124. Example: text 20 pixels wide centred at 8 would start at -2, so it is moved to start
    /// at 4 and recentred at 14.
    /// </summary>
    private void DrawResourceBadge(string text, int horizontalLocation, int verticalLocation, ushort textColor)
    {
        int textWidth = Owner.TextPainter.MeasureTextWidth(text);
        int leftEdge = horizontalLocation - textWidth / 2;
        if (leftEdge < 4)
        {
            leftEdge = 4;
            horizontalLocation = leftEdge + textWidth / 2;
        }
        if (leftEdge + textWidth + 2 > 124)
        {
            leftEdge = 124 - textWidth - 2;
            horizontalLocation = leftEdge + textWidth / 2;
        }
        int top = verticalLocation + 1;
        Owner.Services.FloodBox(Screen.Box, leftEdge - 1, top, textWidth + 2, 6, 0);
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(text, horizontalLocation, top, textColor);
    }

    /// <summary>
    /// Writes numeric badges over any row whose numbers reach two digits, where the icons alone are
    /// hard to count. Each badge is centred on the line DrawResourceRows drew, recomputed with the
    /// same widths and gaps.
    /// </summary>
    private void DrawResourceQuantities(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        int foodProduction = (short)CityTurn.Food;
        int eaten = town.TrueExtent * 2 + (short)round.SettlerFood * (short)CityTurn.Settlers;
        int food = foodProduction - eaten;
        if (foodProduction >= 10 || eaten >= 10 || food >= 10 || food <= -10)
        {
            // The food badge reads eaten/surplus, and the surplus may be negative.
            string foodText = $"{eaten}/{food}";
            int foodValue = System.Math.Max(foodProduction, eaten);
            int foodBarWidth = Owner.Helpers.ClampValue(116 / (foodValue + 1), 1, 8);
            int foodEndOffset = foodProduction > eaten ? 4 : 0;
            // Example: production 12 and eaten 8 give width 116 / 13 = 8 and a 4-pixel gap. The
            // line is 4 + 96 + 4 = 104 wide, so the badge centres at (4 + 104) / 2 = 54.
            int foodLineWidth = 4 + foodValue * foodBarWidth + foodEndOffset;
            int foodTextX = foodValue > 0 ? (4 + foodLineWidth) / 2 : 24;
            DrawResourceBadge(foodText, foodTextX, 33, 15);
        }

        int shieldProduction = (short)CityTurn.Shields;
        int shieldUpkeep = (short)CityTurn.UnitUpkeep;
        int shieldBalance = shieldProduction - shieldUpkeep;
        if (shieldProduction >= 10 || shieldUpkeep >= 10 || shieldBalance >= 10 || shieldBalance <= -10)
        {
            string shieldText = $"{shieldUpkeep}/{shieldBalance}";
            int shieldValue = System.Math.Max(shieldProduction, shieldUpkeep);
            int shieldBarWidth = Owner.Helpers.ClampValue(116 / (shieldValue + 1), 1, 8);
            // The gap only counts when upkeep is non-zero, matching the rule used for the shield
            // row in DrawResourceRows.
            int shieldEndOffset = shieldUpkeep != 0 && shieldProduction > shieldUpkeep ? 4 : 0;
            int shieldLineWidth = 4 + shieldValue * shieldBarWidth + shieldEndOffset;
            int shieldTextX = shieldValue > 0 ? (4 + shieldLineWidth) / 2 : 24;
            DrawResourceBadge(shieldText, shieldTextX, 41, 15);
        }

        int tradeValue = CityTurn.Trade;
        if (tradeValue >= 10)
        {
            int tradeBarWidth = Owner.Helpers.ClampValue(116 / (tradeValue + 1), 1, 8);
            int tradeEndOffset = tradeValue > CityTurn.Trade - CityTurn.Corruption ? 2 : 0;
            int tradeLineWidth = 4 + tradeValue * tradeBarWidth + tradeEndOffset;
            int tradeTextX = (4 + tradeLineWidth) / 2;
            DrawResourceBadge(tradeValue.ToString(), tradeTextX, 49, 15);
        }

        int luxuries = CityTurn.Luxuries;
        int taxes = CityTurn.Taxes;
        int science = CityTurn.Science;
        int corruption = CityTurn.Corruption;
        int totalIcons = luxuries + taxes + science + corruption;
        // The trade badges use DrawTradeRow's half-pixel layout, starting at 8 with 8-unit gaps.
        // Each segment's start and end are halved to pixels before their midpoint is taken.
        // Example: 10 luxuries at step 8 run from 4 to (8 + 80) / 2 = 44, so the badge sits at 24.
        int iconBarWidth = Owner.Helpers.ClampValue(224 / (totalIcons + 2), 1, 16);
        int iconEndOffset = 8;
        if (luxuries > 0)
        {
            int segmentStart = iconEndOffset / 2;
            iconEndOffset += luxuries * iconBarWidth;
            int segmentEnd = iconEndOffset / 2;
            if (luxuries >= 10)
            {
                int badgeX = (segmentStart + segmentEnd) / 2;
                DrawResourceBadge(luxuries.ToString(), badgeX, 57, 11);
            }

            iconEndOffset += 8;
        }

        if (taxes > 0)
        {
            int segmentStart = iconEndOffset / 2;
            iconEndOffset += taxes * iconBarWidth;
            int segmentEnd = iconEndOffset / 2;
            if (taxes >= 10)
            {
                int badgeX = (segmentStart + segmentEnd) / 2;
                DrawResourceBadge(taxes.ToString(), badgeX, 57, 14);
            }

            iconEndOffset += 8;
        }

        if (science > 0)
        {
            int segmentStart = iconEndOffset / 2;
            iconEndOffset += science * iconBarWidth;
            int segmentEnd = iconEndOffset / 2;
            if (science >= 10)
            {
                int badgeX = (segmentStart + segmentEnd) / 2;
                DrawResourceBadge(science.ToString(), badgeX, 57, 11);
            }
        }
    }

    /// <summary>
    /// Marks shortfalls on the rows at DrawVertical, +8 and +16. When food eaten exceeds food
    /// produced, the missing food icons are drawn from the produced count up to the eaten count.
    /// The same happens for missing shields against upkeep. The span covering these missing icons
    /// is then recoloured, and so is the span of trade lost to corruption.
    /// </summary>
    private void DrawShortfalls(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        // A local function recomputes the food eaten as city size times two plus the per-settler
        // food for each settler, the same formula used by DrawResourceRows.
        int Eaten() => town.TrueExtent * 2 + (short)round.SettlerFood * (short)CityTurn.Settlers;
        if ((short)Eaten() > (short)CityTurn.Food)
        {
            round.Value = (ushort)Owner.Helpers.ClampValue(116 / (Eaten() + 1), 1, 8);
            ushort i = CityTurn.Food;
            for (; (short)Eaten() > (short)i; i++)
            {
                round.Index = i;
                Owner.Services.DrawPictureToScreen(Screen.Box, (short)round.Index * (short)round.Value + 8, (short)round.DrawVertical, Tables.SpritePicture(8));
            }
            round.Index = i;
            // The recoloured span starts where the produced food ends and is 4 pixels wider than
            // the missing icons, covering the gap DrawResourceRows put at that point.
            Owner.VideoCard.SubstituteHue(Screen.Box, (short)round.Value * (short)CityTurn.Food + 8, (short)round.DrawVertical, (Eaten() - (short)CityTurn.Food) * (short)round.Value + 4, 8, 15, 0);
        }
        if ((short)CityTurn.Shields < (short)CityTurn.UnitUpkeep)
        {
            round.Value = (ushort)Owner.Helpers.ClampValue(116 / ((short)CityTurn.Shields + 1), 1, 8);
            ushort i = CityTurn.Shields;
            for (; (short)CityTurn.UnitUpkeep > (short)i; i++)
            {
                round.Index = i;
                Owner.Services.DrawPictureToScreen(Screen.Box, (short)round.Index * (short)round.Value + 8, (short)round.DrawVertical + 8, Tables.SpritePicture(9));
            }
            round.Index = i;
            Owner.VideoCard.SubstituteHue(Screen.Box, (short)CityTurn.Shields * (short)round.Value + 8, (short)round.DrawVertical + 8, ((short)CityTurn.UnitUpkeep - (short)CityTurn.Shields) * (short)round.Value, 8, 15, 0);
        }
        if (CityTurn.Corruption != 0)
        {
            round.Value = (ushort)Owner.Helpers.ClampValue(116 / ((short)CityTurn.Trade + 1), 1, 8);
            // The span starts at the trade-after-corruption position minus 2 and is widened by 2,
            // so it covers the 2-pixel gap drawn before the corrupted icons.
            Owner.VideoCard.SubstituteHue(Screen.Box, ((short)CityTurn.Trade - (short)CityTurn.Corruption) * (short)round.Value + 6, (short)round.DrawVertical + 16, (short)round.Value * (short)CityTurn.Corruption + 2, 8, 15, 0);
        }
    }

    /// <summary>
    /// Draws the citizen band. Then, for each of the three commerce slots, it builds a route line
    /// naming the partner city and its bonus. The value 255 marks an empty slot.
    /// </summary>
    private void DrawCitizensAndRoutes(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        FillBoxWithMotif(8, 8, 200, 13);
        round.Measure = DrawCitizenIcons(townIndex, 8, 8, round.Specialists, 192);
        round.Value = (ushort)Owner.Helpers.ClampValue(town.TrueExtent * 8 + 24, 0, 128);
        for (ushort i = 0; i < 3; i++)
        {
            round.Item = i;
            ushort tradingPartnerTownIndex = (byte)town.CommerceTownIndices[i];
            round.OtherCity = tradingPartnerTownIndex;
            if (tradingPartnerTownIndex != 255)
            {
                GameMessage message = EmptyMessage();
                message = message.City((short)tradingPartnerTownIndex);
                message = message.Text(":+");
                City otherTown = Owner.World.Towns[(ushort)tradingPartnerTownIndex];
                // The route bonus is the two cities' base commerce plus 4, shifted right by 4.
                // When the partner belongs to another participant it is shifted by 3 instead,
                // which doubles it. Example: 30 + 50 + 4 = 84 gives 5 for a domestic route and 10
                // for a foreign one.
                int interestPrecision = (ushort)otherTown.ParticipantIndex != CityTurn.Owner ? 3 : 4;
                Owner.Words.Append(Owner.Runtime.IntegerToText((short)((town.RootCommerce + otherTown.RootCommerce + 4) >> interestPrecision), 10));
                Owner.Words.Append("} ");
                // On tab 2 each partner only gets a mini-map dot. On tab 0 the text line is drawn,
                // one line every 6 pixels from y 179.
                if (CityTurn.ScreenTab == 2)
                {
                    DrawMiniMapDot((ushort)(short)otherTown.Place.X, (ushort)(short)otherTown.Place.Y, 10);
                }

                if (CityTurn.ScreenTab == 0)
                {
                    Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 98, (short)round.Item * 6 + 179, 10);
                }

            }
        }
        round.Item = 3;
    }

    /// <summary>
    /// On tab 2 this marks the shown city on the mini-map. On tab 0 it draws round.Pollution icons
    /// alternately at y 161 and 162. The spacing is 100 divided by the pollution count (clamped to
    /// 1..99), then clamped to 1..8 pixels: 20 gives 5 pixels.
    /// </summary>
    private void DrawCityDotAndPollution(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        if (CityTurn.ScreenTab == 2)
        {
            City shownCity = Owner.World.Towns[CityTurn.ShownCity];
            DrawMiniMapDot((ushort)(short)shownCity.Place.X, (ushort)(short)shownCity.Place.Y, 15);
        }

        if (CityTurn.ScreenTab != 0) return;
        short pollution = CountPollution(town);
        round.DrawVertical = (ushort)Owner.Helpers.ClampValue(100 / (short)Owner.Helpers.ClampValue(pollution, 1, 99), 1, 8);
        ushort i;
        for (i = 0; (short)i < (short)round.Pollution; i++)
        {
            round.Index = i;
            Owner.Services.DrawPictureToScreen(Screen.Box, (short)round.Index * (short)round.DrawVertical + 98, (round.Index & 1) + 161, Icons.PollutionIconPicture);
        }
        round.Index = i;
    }

    /// <summary>
    /// Draws the Exit and Rename boxes. It sets ChangeBlinks to 1 when the current production meets
    /// one of the listed conditions, so that WaitForCityScreenInput makes the change-production
    /// area blink.
    /// </summary>
    private void DrawExitAndBuyButtons(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        short owner = (short)CityTurn.Owner;
        DrawLabelBox(284, 190, 316, 198, GameTexts.TextExit, 12);
        DrawLabelBox(231, 190, 272, 198, GameTexts.TextRename, 9);
        round.ChangeBlinks = 0;
        sbyte presentMakingIndex = town.PresentMakingIndex;
        // Indexes -1 to -21 name structures through -index - 1, so -3 checks structure 2. Indexes
        // -22 to -24 test the owner's bit in StarshipMarkers. Indexes -25 to -48 check whether
        // that marvel's town index is set. Unit indexes (0 and up) test a troop tally of 127 or
        // more.
        if (presentMakingIndex < 0 && presentMakingIndex >= -21 && town.Has((CityStructure)(-presentMakingIndex - 1)))
            round.ChangeBlinks = 1;
        if (presentMakingIndex < -21 && presentMakingIndex >= -24 && ((ushort)(1 << (owner & 255)) & (ushort)Owner.World.StarshipMarkers) != 0)
            round.ChangeBlinks = 1;
        if (presentMakingIndex < -24 && presentMakingIndex >= -48 && Owner.World.MarvelTownIndex[System.Math.Abs(presentMakingIndex) - 24] != -1)
            round.ChangeBlinks = 1;
        if (presentMakingIndex >= 0 && Owner.World.Participants[owner].TroopTally >= 127)
            round.ChangeBlinks = 1;
    }

    /// <summary>
    /// Waits for any pointer button to be released first, so a click that is still held is not read
    /// again. It then polls until a button is pressed, a key is waiting or the map cursor is on.
    /// When blinking is enabled, it swaps colours 14 and 9 in the 32x8 box at (231, 106) on each
    /// pass. That box lies inside the hit area ReadCityScreenInput tests.
    /// </summary>
    private void WaitForCityScreenInput()
    {
        Owner.Startup.ShowMouseCursor();
        while (Owner.MenuPointerState != 0) Owner.Startup.ReadMouseState();
        while (Owner.MenuPointerState == 0)
        {
            if (Owner.Runtime.KeyAvailable() != 0 || round.CursorOn != 0) break;
            Owner.Startup.ReadMouseState();
            if (round.ChangeBlinks != 0)
            {
                Owner.Startup.HideMouseCursor();
                round.ChangeBlinks += 1;
                if (((byte)round.ChangeBlinks & 1) != 0)
                {
                    Owner.VideoCard.SubstituteHue(Screen.Box, 231, 106, 32, 8, 14, 9);
                }
                else
                {
                    Owner.VideoCard.SubstituteHue(Screen.Box, 231, 106, 32, 8, 9, 14);
                }
                Owner.Startup.ShowMouseCursor();
                Owner.TextPainter.WaitForTime(10);
            }
        }
    }

    /// <summary>
    /// Records the key in round.Key, using 65535 for none. Keyboard input zeroes the pointer
    /// position so the later pointer range tests fail. An active map cursor is reported as key 112
    /// so the cursor handler runs again.
    /// </summary>
    private CityScreenStep ReadCityScreenInput(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        round.Key = 65535;
        if (Owner.Runtime.KeyAvailable() != 0)
        {
            round.Key = Owner.Dialogs.ReadNavigationKey();
            Owner.MenuPointerVertical = 0;
            Owner.MenuPointerHorizontal = 0;
        }
        else if (round.CursorOn != 0)
        {
            round.Key = 112;
        }

        Owner.Startup.HideMouseCursor();
        // Only pointer state 2 inside x 230..264 and y 106..116, or key 65, continues. Everything
        // else is left for the other handlers.
        if ((Owner.MenuPointerState != 2 || (short)Owner.MenuPointerHorizontal < 230 || (short)Owner.MenuPointerHorizontal >= 265 || (short)Owner.MenuPointerVertical < 106 || (short)Owner.MenuPointerVertical > 116) && round.Key != 65)
        {
            return CityScreenStep.Others;
        }
        // Bit 16 toggles on each such input. When it becomes set, the advisor's pick replaces the
        // current production and the panel at (230, 99) is cleared. When it becomes clear, only
        // the redraw happens. The pick 99 restarts the screen without changing anything.
        town.ConditionMarker ^= 16;
        if ((town.ConditionMarker & 16) != 0)
        {
            short owner = (short)CityTurn.Owner;
            round.AdvisorPick = Owner.Advisors.PickCityProduction(owner, townIndex);
            DrawingBox.TypefaceIndex = 2;
            if (round.AdvisorPick == 99) return CityScreenStep.Restart;
            CityTurn.Again = 0;
            StopMakingUnit(town, owner);
            town.PresentMakingIndex = (sbyte)round.AdvisorPick;
            StartMakingUnit(town, owner);
            Owner.Services.FloodBox(Screen.Box, 230, 99, 90, 100, 0);
        }
        RestoreShieldsAndTrade();
        return CityScreenStep.Redraw;
    }

    /// <summary>
    /// With no key, only pointer state 1 on the button row (y 106..116) goes on. The x position
    /// then selects buy (300 and up), change (230..264) or the production queue (265..299). The
    /// keys 98, 99 and 113 do the same. The queue opens only for the person's own city, and
    /// otherwise input falls through to tab selection.
    /// </summary>
    private CityScreenStep HandleCityScreenButtons(short townIndex)
    {
        ushort key = round.Key;
        short pointerX = (short)Owner.MenuPointerHorizontal;
        short pointerY = (short)Owner.MenuPointerVertical;
        if (key == 65535 && (Owner.MenuPointerState != 1 || pointerY < 106 || pointerY > 116))
        {
            return CityScreenStep.Others;
        }

        if (pointerX >= 300 || key == 98)
        {
            BuyCityProduction(townIndex);
            return CityScreenStep.Restart;
        }
        if ((pointerX >= 230 && pointerX < 265) || key == 99)
        {
            ChangeCityProduction(townIndex);
            return CityScreenStep.Restart;
        }
        if ((key == 65535 && pointerX >= 265 && pointerX < 300) || key == 113)
        {
            short humanOwner = (short)Owner.World.PersonParticipantIndex;
            if (CityTurn.Owner == (ushort)humanOwner)
            {
                ManageProductionQueue(townIndex);
                return CityScreenStep.Restart;
            }
        }
        ushort screenTab;
        if (key == 105)
        {
            screenTab = 0;
        }
        else if (key == 104)
        {
            screenTab = 1;
        }
        else if (key == 109)
        {
            screenTab = 2;
        }
        else if (key == 118)
        {
            screenTab = 3;
        }
        else if (pointerX >= 96 && pointerX < 224)
        {
            // Tabs are 32 pixels wide from x 96. Example: x 170 gives (170 - 96) >> 5 = 2.
            screenTab = (ushort)((pointerX - 96) >> 5);
        }
        else
        {
            return CityScreenStep.Others;
        }
        CityTurn.ScreenTab = screenTab;
        RestoreShieldsAndTrade();
        // Tab 3 opens a separate full city view. After it returns, the map is marked for redraw
        // and the tab resets to 0, so the screen restarts on the first tab.
        if (CityTurn.ScreenTab != 3) return CityScreenStep.Redraw;
        DrawingBox.TypefaceIndex = 1;
        Owner.Words.Clear();
        Owner.CityScene.ShowCityScreen(townIndex, -1);
        MapView.RedrawRequest = 1;
        CityTurn.ScreenTab = 0;
        return CityScreenStep.Restart;
    }

    /// <summary>
    /// Prices the remaining shields. For units, with n shields left, the price is n * n / 20 + 2n:
    /// n = 30 costs 45 + 60 = 105. Buildings cost 2n, doubled for indexes beyond -21, and any item
    /// doubles again when no shields are stored yet. Special projects cannot be bought.
    /// </summary>
    private void BuyCityProduction(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        short owner = (short)CityTurn.Owner;
        sbyte presentMakingIndex = town.PresentMakingIndex;
        if (SpecialProjects.IsSpecialProject(presentMakingIndex)) return;
        short adjustedShieldsNeeded;
        short presentShieldsNeeded;
        if (presentMakingIndex >= 0)
        {
            round.Selected = Tables.UnitKindWord(presentMakingIndex, 24);
            presentShieldsNeeded = (short)Owner.Helpers.ClampValue(10 * (short)round.Selected - (short)town.MaterialsTally, 0, 999);
            round.Value = (ushort)((presentShieldsNeeded * presentShieldsNeeded) / 20 + presentShieldsNeeded * 2);
        }
        else
        {
            round.Selected = Tables.BuildingWord(-presentMakingIndex, 24);
            round.Value = (ushort)((ushort)Owner.Helpers.ClampValue(10 * (short)round.Selected - (short)town.MaterialsTally, 0, 999) << 1);
            if (-presentMakingIndex > 21) round.Value <<= 1;
        }
        if (town.MaterialsTally == 0) round.Value <<= 1;
        adjustedShieldsNeeded = (short)round.Value;
        GameMessage message = Message("Cost to complete\n");
        message = message.Text((ushort)(presentMakingIndex >= 0 ? presentMakingIndex * 34 + 4394 : -presentMakingIndex * 30 + 2970));
        message = message.Text(": $");
        message = message.Number(adjustedShieldsNeeded);
        message = message.Text("\nTreasury: $");
        message = message.Number(Owner.World.Participants[owner].Gold);
        message = message.Text("\n");
        // Units in a city with bit 1 set get a disorder line instead of choices. Otherwise the
        // Yes/No choices are offered only when the treasury covers the price.
        if (presentMakingIndex >= 0 && (town.ConditionMarker & 1) != 0)
        {
            Owner.Words.Append("CIVIL DISORDER\n");
        }
        else if (Owner.World.Participants[owner].Gold >= adjustedShieldsNeeded)
        {
            Owner.Words.Append(" Yes\n No\n");
        }
        Owner.Startup.ShowMouseCursor();
        DrawingBox.TypefaceIndex = 1;
        // Choice 0 buys only if the gold still covers the price. The stored shields are then set
        // to the full cost so the item completes.
        if (Owner.Dialogs.ShowMenu(47622, 100, 80, 1) == 0 && Owner.World.Participants[owner].Gold >= (short)round.Value)
        {
            town.MaterialsTally = (short)(10 * (short)round.Selected);
            Owner.World.Participants[owner].Gold -= (short)round.Value;
        }
        Owner.Startup.HideMouseCursor();
    }

    private void ChangeCityProduction(short townIndex)
    {
        // Clearing bit 16 resets the toggle that ReadCityScreenInput flips, so the next advisor
        // click starts from the cleared state again.
        Owner.World.Towns[townIndex].ConditionMarker &= 239;
        Owner.Startup.ShowMouseCursor();
        RepickCityProduction(townIndex);
        Owner.Startup.HideMouseCursor();
    }

    /// <summary>
    /// City-list entries are two bytes apart, counting down from frame offset 116: entry 0 is at
    /// 116 and entry 3 at 110.
    /// </summary>
    private ushort UnitOfCityList(ushort place) => round.Frame(116 - (place << 1));

    /// <summary>
    /// Lets the player step through the units shown in the city and wake them. The grid has six
    /// units per row, each 18 pixels wide and 16 pixels tall, starting at (100, 116): unit 7 sits
    /// at (118, 132).
    /// </summary>
    private void ActivateUnitsInCity()
    {
        short owner = (short)CityTurn.Owner;
        ushort Unit(ushort place) => UnitMemory.Address(owner, UnitOfCityList(place));

        round.Selected = 0;
        while ((Processor.PullByte(Processor.SegmentData.Word, Unit(round.Selected)) & 207) == 0 && (short)round.Selected < (short)round.UnitsDrawn) round.Selected += 1;
        if (round.Selected == round.UnitsDrawn) round.Selected = 0;
        ushort activation;
        short selectedUnit;
        do
        {
            selectedUnit = (short)round.Selected;
            round.UnitHorizontal = (ushort)((selectedUnit % 6) * 18 + 100);
            round.UnitVertical = (ushort)((selectedUnit / 6 << 4) + 116);
            // Blinks the selected unit by clearing and redrawing it, 10 time units each, until a
            // key arrives.
            do
            {
                FillBoxWithMotif((short)round.UnitHorizontal, (short)round.UnitVertical, 16, 16);
                Owner.TextPainter.WaitForTime(10);
                Owner.MapOperations.DrawUnitSprite(owner, (short)UnitOfCityList(round.Selected), (short)round.UnitHorizontal, (short)round.UnitVertical);
                Owner.TextPainter.WaitForTime(10);
            } while (Owner.Runtime.KeyAvailable() == 0);
            activation = Owner.Dialogs.ReadNavigationKey();
            round.DrawVertical = activation;
            // Two of the keys move by six, which is one grid row, and two move by one. The result
            // is clamped to 0..UnitsDrawn-1. Keys 13 and 32 wake the selected unit, and only 27
            // ends the loop.
            round.Index = activation switch
            {
                18432 => (ushort)(round.Selected - 6),
                19200 => (ushort)(round.Selected - 1),
                19712 => (ushort)(round.Selected + 1),
                20480 => (ushort)(round.Selected + 6),
                _ => round.Selected,
            };
            round.Selected = (ushort)Owner.Helpers.ClampValue((short)round.Index, 0, round.UnitsDrawn - 1);
            if (activation == 13 || activation == 32) WakeUnitOfCity(Unit(round.Selected));
        } while (activation != 27);
        RestoreShieldsAndTrade();
    }

    /// <summary>
    /// Runs only for key 115 when bit 128 of the city's condition is clear. It blinks the
    /// improvement line at y (selected + WonderRows) * 6 + 3, moves one line up or down, and clamps
    /// to the improvement count. It returns true on 13 or 32, leaving the choice in round.Selected,
    /// and false on 27.
    /// </summary>
    private bool PickImprovementToSell(short townIndex)
    {
        if (round.Key != 115 || (Owner.World.Towns[townIndex].ConditionMarker & 128) != 0) return false;
        round.Selected = 0;
        while (true)
        {
            short lineTop = (short)(((short)round.Selected + (short)round.WonderRows) * 6 + 3);
            Owner.VideoCard.SubstituteHue(Screen.Box, 252, lineTop, 56, 7, 9, 1);
            Owner.TextPainter.WaitForTime(10);
            Owner.VideoCard.SubstituteHue(Screen.Box, 252, lineTop, 56, 7, 1, 9);
            Owner.TextPainter.WaitForTime(10);
            if (Owner.Runtime.KeyAvailable() != 0)
            {
                ushort activation = Owner.Dialogs.ReadNavigationKey();
                round.DrawVertical = activation;
                if (activation == 18432)
                {
                    round.Index = (ushort)(round.Selected - 1);
                }
                else if (activation == 20480)
                {
                    round.Index = (ushort)(round.Selected + 1);
                }
                else
                {
                    round.Index = round.Selected;
                }
                round.Selected = (ushort)Owner.Helpers.ClampValue((short)round.Index, 0, round.ImprovementCount - 1);
                if (activation == 13 || activation == 32) return true;
                if (activation == 27) break;
            }
        }
        return false;
    }

    /// <summary>
    /// Number keys 49..57 pick specialist 0..8. A number beyond the current specialists just
    /// restarts the screen. Cities smaller than 5 are refused before cycling.
    /// </summary>
    private CityScreenStep ToggleSpecialist(short townIndex)
    {
        short key = (short)round.Key;
        if (key < 49 || key > 57) return CityScreenStep.Others;
        round.Index = (ushort)(key - 49);
        if ((short)round.Index >= (short)round.Specialists) return CityScreenStep.Restart;
        if (Owner.World.Towns[townIndex].TrueExtent < 5) return RefuseSpecialists();
        return CycleSpecialist();
    }

    /// <summary>
    /// Moves a highlight over the city's tiles, one tile per key, as an offset from the centre.
    /// Each tile is 16 pixels, so offset -2 sits at x 128. Before drawing the box, the tile is
    /// copied to the back screen and afterwards copied back.
    /// </summary>
    private bool MoveCityMapCursor(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        if (round.CursorOn == 0)
        {
            round.CursorVertical = 0;
            round.CursorHorizontal = 0;
            round.CursorOn = 1;
        }
        while (true)
        {
            ushort key;
            (int, int) DELTA;
            short newHorizontal;
            short newVertical;
            ushort tileLeft = (ushort)((round.CursorHorizontal << 4) + 160);
            ushort tileTop = (ushort)((round.CursorVertical << 4) + 56);
            Owner.VideoCard.RenderImage(Screen.Box, tileLeft, tileTop, 16, 16, Screen.BackScreenBox, 0, 0);
            Owner.Dialogs.DrawBox((short)round.CursorHorizontal * 16 + 160, (short)round.CursorVertical * 16 + 56, 15, 15, 15);
            Owner.TextPainter.WaitForTime(10);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 16, 16, Screen.Box, tileLeft, tileTop);
            Owner.TextPainter.WaitForTime(10);
            MapView.RedrawRequest = 1;
            if (Owner.Runtime.KeyAvailable() != 0)
            {
                round.DrawHorizontal = round.CursorHorizontal;
                round.DrawVertical = round.CursorVertical;
                key = Owner.Dialogs.ReadNavigationKey();
                round.Value = key;
                DELTA = key switch
                {
                    18176 => (-1, -1),
                    18432 => (0, -1),
                    18688 => (1, -1),
                    19200 => (-1, 0),
                    19712 => (1, 0),
                    20224 => (-1, 1),
                    20480 => (0, 1),
                    20736 => (1, 1),
                    _ => (0, 0),
                };
                round.CursorHorizontal = (ushort)(round.CursorHorizontal + DELTA.Item1);
                round.CursorVertical = (ushort)(round.CursorVertical + DELTA.Item2);
                newHorizontal = (short)round.CursorHorizontal;
                newVertical = (short)round.CursorVertical;
                // A move is undone when it leaves the 5x5 square, lands on one of its four corners
                // (|x| + |y| >= 4) or reaches a tile the person's participant has not seen. This
                // leaves 21 reachable tiles.
                if (System.Math.Abs(newHorizontal) > 2 || System.Math.Abs(newVertical) > 2 || System.Math.Abs(newVertical) + System.Math.Abs(newHorizontal) >= 4 || (Owner.World.ChartSight[(ushort)((short)town.Place.X + newHorizontal), (ushort)((short)town.Place.Y + newVertical)] & (short)((1 << (Owner.World.PersonParticipantIndex & 255)))) == 0)
                {
                    round.CursorHorizontal = round.DrawHorizontal;
                    round.CursorVertical = round.DrawVertical;
                }
                // On confirm the offset is kept in DrawHorizontal and DrawVertical and CursorOn
                // stays set, so ReadCityScreenInput re-enters the cursor on the next pass. Key 27
                // turns the cursor off.
                if (key == 13 || key == 32)
                {
                    round.DrawHorizontal = round.CursorHorizontal;
                    round.DrawVertical = round.CursorVertical;
                    return true;
                }
                if (key == 27) break;
            }
        }
        round.CursorOn = 0;
        return false;
    }

    /// <summary>
    /// Key 77, or a click on the arrow at x 288 and up with y 89..95, turns the list page when bit
    /// 2 of ListFlags is set. Key 114 or a click on the Rename box opens the name prompt. Any other
    /// key leaves the screen. A click at x 300 and up above y 94 picks an improvement to sell.
    /// </summary>
    private CityScreenStep HandleListAndRename(short townIndex)
    {
        ushort key = round.Key;
        short mouseX = (short)Owner.MenuPointerHorizontal;
        short mouseY = (short)Owner.MenuPointerVertical;
        bool mouseLeft = Owner.MenuPointerState == 1;
        if (key == 77 && ((byte)round.ListFlags & 2) != 0)
        {
            return TurnListPage();
        }
        if (key == 114 || mouseLeft && mouseX >= 231 && mouseY > 190 && mouseX < 270)
        {
            Owner.TurnLogic.WaitForKey();
            DrawingBox.TypefaceIndex = 1;
            Owner.CityNaming.ShowCityLabelPrompt(townIndex);
            MapView.RedrawRequest = 1;
            return CityScreenStep.Restart;
        }
        if (!mouseLeft) return CityScreenStep.Leave;
        if (mouseX >= 288 && mouseY < 96 && mouseY > 88 && ((byte)round.ListFlags & 2) != 0)
        {
            return TurnListPage();
        }

        if (mouseX >= 300 && mouseY < 94)
        {
            // The row is (y - 2) / 6 minus the wonder rows, the inverse of the line position in
            // PickImprovementToSell. Example: y 32 with 2 wonder rows gives 5 - 2 = 3.
            round.Selected = (ushort)((short)(mouseY - 2) / 6 - (short)round.WonderRows);
            return CityScreenStep.Sell;
        }
        return CityScreenStep.Others;
    }

    /// <summary>
    /// Flips bit 1 of ListFlags and starts the next page where the last page ended.
    /// </summary>
    private CityScreenStep TurnListPage()
    {
        round.ListFlags = (ushort)(round.ListFlags ^ 1);
        round.ListStart = round.ListEnd;
        RestoreShieldsAndTrade();
        return CityScreenStep.Redraw;
    }
}
