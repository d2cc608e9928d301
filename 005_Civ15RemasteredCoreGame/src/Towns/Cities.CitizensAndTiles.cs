/*
 * Handles the city screen's clicks on citizens, units, tiles and improvements, and draws worked
 * tiles and the citizen row. The click handlers read and update shared screen state in round and
 * CityTurn, the town records under Owner.World, and raw words in the processor's data segment.
 * MayCityWorkTile computes one resource yield of a square. DrawCityTile adds that yield to the
 * word slot at 28890 plus twice the resource, and releasing a tile in ToggleCityTile subtracts the
 * same values from the same slots. Specialist reads and writes go through CitizenSpecialistRules
 * on the shown city's markers, and ReshuffleCitizens and DrawCitizenIcons work on the happy and
 * unhappy counts in CityTurn.
 */
namespace Civ_1_5_Remastered.Core.Game.Towns;

using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Processing;
using Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// City screen actions, worked-tile yields and citizen drawing.
/// </summary>
public partial class Cities : GameComponent, ICities
{
    /// <summary>
    /// Walks the city's improvements from the list start; the selected one
    /// is offered for sale at ten gold per unit of its table word, unless an
    /// improvement was already sold in this city.
    /// </summary>
    private bool SellImprovement(short townIndex)
    {
        var TownMemory = Owner.World.Towns![townIndex];
        // Scans improvement bits from round.ListStart up to 23, and each owned one decrements
        // round.Selected, so the one reached while Selected is 0 is the chosen one. Example:
        // ListStart 0, Selected 2, owned bits 1, 4 and 6: bit 1 sees 2, bit 4 sees 1, and bit 6
        // sees 0 and is offered.
        for (var ListIndex = round.ListStart; (short)ListIndex < 24; ListIndex++)
        {
            round.Item = ListIndex;
            // The bit for this index in the 32-bit Structures mask; the loop bound keeps the index
            // below 24.
            var StructureBit = 1u << (byte)ListIndex;
            if ((TownMemory.Structures & StructureBit) != 0)
            {
                var Value = round.Selected;
                round.Selected--;
                // ConditionMarker bit 128 is set after a sale, so a second sale is refused while
                // it stays set. If the chosen improvement is found with the bit set, the scan goes
                // on, Selected is already below zero so nothing else matches, and the method
                // returns false.
                if (Value == 0
                    && (TownMemory.ConditionMarker & 128) == 0)
                {
                    // The shown and paid price is ten times this table word, read for index
                    // ListIndex + 1; a word of 6 gives 60 gold.
                    var Cost = Tables.BuildingWord(
                        ListIndex + 1, 24);
                    var SaleBuilder = Message("Do you want to sell\nyour ");
                    SaleBuilder = SaleBuilder.Text(GameTables.BuildingText(
                        ListIndex));
                    SaleBuilder = SaleBuilder.Text(" for ");
                    SaleBuilder = SaleBuilder.Number((short)(10 * (short)Cost));
                    SaleBuilder.Text("$?\n No.\n Yes.\n");
                    // The cursor is shown for the menu and hidden again after it, whatever the
                    // answer.
                    DrawingBox.TypefaceIndex = 1;
                    Owner.Startup.ShowMouseCursor();
                    // The menu text lists "No." before "Yes.", so result 1 is the Yes line.
                    if (Owner.Dialogs.ShowMenu(0xBA06, 128, 80,
                        1) == 1)
                    {
                        // The gold goes to the participant whose turn CityTurn holds, not to the
                        // town's own ParticipantIndex field.
                        Owner.World.Participants![
                            CityTurn.Owner].Gold
                            += (short)(10 * Cost);
                        // The bit is known to be set here, so subtracting it clears only this
                        // improvement.
                        TownMemory.Structures -= StructureBit;
                        TownMemory.ConditionMarker
                            |= 128;
                        // Index 7 (table index 8) also asks for the map view to be redrawn.
                        if (ListIndex + 1 == 8)
                        {
                            MapView.RedrawRequest = 1;
                        }
                    }
                    Owner.Startup.HideMouseCursor();
                    // True means a sale was offered, whether or not the player accepted it.
                    return true;
                }
            }
        }
        // No improvement was offered: Item becomes the larger of ListStart and 24, compared as
        // signed values.
        round.Item = (ushort)Math.Max(
            (short)round.ListStart, (short)24);
        return false;
    }

    /// <summary>
    /// Advances the citizen at the current index to the next specialist
    /// type (1 to 3, then back to 1) and recounts shields and trade.
    /// </summary>
    private CityScreenStep CycleSpecialist()
    {
        // Type 3 wraps to 1 and any lower type goes up one, so an unset 0 becomes 1.
        round.Value = ObtainCitizenType(round.Index);
        AssignCitizenType(round.Index, (ushort)((short)round.Value < 3 ? round.Value + 1 : 1));
        // Recounts shields and trade so the redrawn screen shows the new specialist's effect.
        RestoreShieldsAndTrade();
        return CityScreenStep.Redraw;
    }

    /// <summary>
    /// Tells the player that specialists need a city of five or more.
    /// </summary>
    private CityScreenStep RefuseSpecialists()
    {
        // The text must be in Owner.Words before ShowMenu, which shows it at 32,32.
        Owner.Words.Set("A City must have five\npopulation units to support\ntaxmen or scientists.\n");
        Owner.Dialogs.ShowMenu(0xBA06, 32, 32, 1);
        return CityScreenStep.Restart;
    }

    /// <summary>
    /// Resolves a click on the citizen row to a specialist position and
    /// cycles that specialist when the position holds one.
    /// </summary>
    private CityScreenStep ClickCitizen(short townIndex)
    {
        // Cities below size five never reach the specialist cycling.
        if (Owner.World.Towns![townIndex].TrueExtent < 5)
        {
            return RefuseSpecialists();
        }
        // round.Measure is used as the width of one citizen slot; zero would make the slot
        // division impossible.
        var Breadth = (short)round.Measure;
        if (Breadth == 0)
        {
            throw new Exception("Division by zero");
        }
        // Slots start 16 pixels from the left edge of the row.
        var Quotient = (short)(Owner.MenuPointerHorizontal - 16) / Breadth;
        if (Quotient != (short)Quotient)
        {
            throw new Exception("Division error");
        }
        // Subtracting TrueExtent - Workers makes the first specialist slot index 0. Example: size
        // 6, Workers 2, Measure 7, pointer x 51: quotient 5, index 5 - 4 = 1.
        round.Index = (ushort)(Quotient - (
            Owner.World.Towns[townIndex].TrueExtent
            - (short)round.Workers));
        // A click outside 0 to Specialists - 1 changes nothing.
        if ((short)round.Index < 0
            || (short)round.Index >= (short)round.Specialists)
        {
            return CityScreenStep.Restart;
        }
        return CycleSpecialist();
    }

    /// <summary>
    /// Wakes the unit at the given address: a unit with status bit 1 or 8
    /// set gets three times its type's word as moves, the status keeps only
    /// bits 0x30 and the orders byte is reset.
    /// </summary>
    private void WakeUnitOfCity(ushort unit)
    {
        // Only units with status bit 1 or 8 (mask 9) get their moves reset.
        if ((Processor!.PullByte(Processor.SegmentData!.Word,
            unit) & 9) != 0)
        {
            // The signed byte at unit + 3 selects a word at type * 34 + 4410.
            var UnitTypeWord = Processor.PullSignedByte(
                Processor.SegmentData.Word, (ushort)(unit + 3));
            var Defense = Processor.PullWord(Processor.SegmentData.Word,
                (ushort)(UnitTypeWord * 34 + 4394 + 16));
            // Three times that word is stored at unit + 4, truncated to a byte.
            Processor.EmitByte(Processor.SegmentData.Word,
                (ushort)(unit + 4), (byte)(3 * Defense));
        }
        // For every unit, the status byte keeps only bits 0x30.
        Processor.EmitByte(Processor.SegmentData.Word, unit,
            (byte)(Processor.PullByte(Processor.SegmentData.Word,
            unit) & 0x30));
        // The byte at unit + 6 is set to 255 for every unit.
        Processor.EmitByte(Processor.SegmentData.Word, (ushort)(unit + 6), 255);
    }

    /// <summary>
    /// Resolves a click on the unit grid (sixteen pixels per cell, six
    /// cells per row) and wakes the chosen unit of the turning civilization.
    /// </summary>
    private bool ClickUnitOfCity()
    {
        // The grid starts at y 116 and x 100 with 16-pixel cells. Example: pointer at (133, 135)
        // gives row 1, column 2, selection 8.
        var StrideRowVertical = (short)(
            (short)(Owner.MenuPointerVertical - 116) / 16);
        var Column = (short)(
            (short)(Owner.MenuPointerHorizontal - 100) / 16);
        round.Selected = (ushort)(StrideRowVertical * 6 + Column);
        // A cell past the units drawn does nothing and returns false.
        if ((short)round.Selected >= (short)round.UnitsDrawn)
        {
            return false;
        }
        var Civilization = (short)CityTurn.Owner;
        // The selection is mapped to a unit number, then to that unit's address for the owner's
        // civilization.
        WakeUnitOfCity(UnitMemory.Address(Civilization,
            UnitOfCityList(round.Selected)));
        RestoreShieldsAndTrade();
        return true;
    }

    /// <summary>
    /// Toggles whether a citizen works the tile under the pointer. Index 20
    /// clears all workers; a tile the owner has not seen is ignored. Working
    /// a tile takes a specialist back, releasing one makes a specialist.
    /// </summary>
    private CityScreenStep ToggleCityTile(short townIndex, short marker)
    {
        var TownMemory = Owner.World.Towns![townIndex];
        // Rebuilds the 32-bit marker from its two halves on every call, so it sees the writes made
        // below.
        uint Workers() => ((uint)TownMemory.LaborerMarkersHigh << 16) | TownMemory.LaborerMarkersLow;
        // 65535 means the pointer is over no city tile.
        round.Index = ObtainCityTileIndex(
            (short)round.DrawHorizontal,
            (short)round.DrawVertical);
        var ToAssign = round.Index;
        if (ToAssign == 65535)
        {
            return CityScreenStep.Restart;
        }
        // Index 20 clears every marker bit, including the count kept in the top bits, and zeroes
        // Specialists; round.Workers is left unchanged.
        if (ToAssign == 20)
        {
            TownMemory.LaborerMarkersLow = 0;
            TownMemory.LaborerMarkersHigh = 0;
            CityTurn.Specialists = 0;
            return CityScreenStep.Restart;
        }
        if ((short)ToAssign >= 20)
        {
            return CityScreenStep.Restart;
        }
        var Horizontal = TownMemory.Place.X + Owner.TownDeltas![ToAssign].X;
        var Vertical = TownMemory.Place.Y + Owner.TownDeltas[ToAssign].Y;
        // The tile must carry the owner's bit in ChartSight; other tiles are ignored.
        if ((Owner.World.ChartSight![
            (ushort)(short)Horizontal,
            (ushort)(short)Vertical] & (short)(1 << CityTurn.Owner)) == 0)
        {
            return CityScreenStep.Restart;
        }
        // Recounts before the toggle, so the totals start from a known state.
        RestoreShieldsAndTrade();
        var Bit = 1u << ToAssign;
        if ((Workers() & Bit) == 0)
        {
            // Only a tile not yet worked is checked: 142 minus (10 * dx + 2 * dy) is passed to
            // round.Frame, and a nonzero result refuses the tile with just a redraw. Example: dx
            // 1, dy -1 gives 8, so Frame(134).
            var DotMask = (ushort)(short)(
                10 * Owner.TownDeltas[ToAssign].X
                + Owner.TownDeltas[ToAssign].Y * 2);
            if (round.Frame(142 - DotMask) != 0)
            {
                return CityScreenStep.Redraw;
            }
        }
        // XOR flips only this tile's bit.
        var Updated = Workers() ^ Bit;
        TownMemory.LaborerMarkersLow = (ushort)Updated;
        TownMemory.LaborerMarkersHigh = (ushort)(Updated >> 16);
        // Bit now set: the tile is drawn with its yields added to the totals, and one specialist,
        // if any, becomes a worker.
        if ((Workers() & Bit) != 0)
        {
            round.WorkersGained++;
            DrawCityTile(townIndex, ToAssign, marker);
            if (CityTurn.Specialists != 0)
            {
                CityTurn.Specialists--;
                round.Workers--;
            }
        }
        else
        {
            // Bit now clear: the tile's three yields are subtracted from the same slots that
            // DrawCityTile added them to, the plain map tile is redrawn, and one citizen becomes a
            // specialist.
            round.WorkersGained--;
            for (round.Item = 0; round.Item < 3; round.Item++)
            {
                round.Amount = MayCityWorkTile(
                    TownMemory.Place.X
                        + Owner.TownDeltas![ToAssign].X,
                    TownMemory.Place.Y
                        + Owner.TownDeltas[ToAssign].Y,
                    round.Item);
                var Slot = (ushort)(
                    (round.Item << 1) + 28890);
                Processor!.EmitWord(Processor.SegmentData!.Word, Slot,
                    (ushort)(Processor.PullWord(Processor.SegmentData.Word, Slot) - round.Amount));
            }
            // Item is left at 3 after the loop.
            round.Item = 3;
            Owner.MapOperations!.DrawMapTile(
                TownMemory.Place.X
                    + Owner.TownDeltas![ToAssign].X,
                TownMemory.Place.Y
                    + Owner.TownDeltas[ToAssign].Y);
            CityTurn.Specialists++;
            round.Workers++;
        }
        // Bits 26 to 31 of the marker hold round.Workers and the low 26 bits keep the tile bits.
        // Example: Workers 3 adds 3 << 26.
        var UpdatedTally = ((uint)(short)round.Workers << 26)
            + (Workers() & 0x3FFFFFF);
        TownMemory.LaborerMarkersLow = (ushort)UpdatedTally;
        TownMemory.LaborerMarkersHigh = (ushort)(UpdatedTally >> 16);
        // A net gain of workers above zero restarts the screen; otherwise it only redraws.
        return (short)round.WorkersGained <= 0
            ? CityScreenStep.Redraw : CityScreenStep.Restart;
    }

    /// <summary>
    /// Counts the city's two special slots in use and records by how much
    /// they exceed the city's size.
    /// </summary>
    private void CountSpecialSlots(short townIndex)
    {
        var TownMemory = Owner.World.Towns![townIndex];
        // An Unfamiliar entry of 255 is empty. Counts are added to SpecialSlots without resetting
        // it first.
        for (round.Index = 0; round.Index < 2; round.Index++)
        {
            if ((byte)TownMemory.Unfamiliar[round.Index] != 255)
            {
                CityTurn.SpecialSlots++;
            }
        }
        round.Index = 2;
        // UnitUpkeep is written only when the slots exceed the size. Example: size 1 and two slots
        // give 1; otherwise it keeps its old value.
        if (TownMemory.TrueExtent < (short)CityTurn.SpecialSlots)
        {
            CityTurn.UnitUpkeep = (ushort)(CityTurn.SpecialSlots
                - TownMemory.TrueExtent);
        }
    }

    /// <summary>
    /// Draws one tile around the city with its resource icons and adds its
    /// yields to the running totals. With a marker other than 1 the tile is
    /// only dotted.
    /// </summary>
    public void DrawCityTile(short townIndex, ushort townTile, short marker)
    {
        using var RenderCityTileJournal = Processor.Journal.Scope(
            $"RenderCityTile({townIndex}, {townTile}, {marker})");
        var TileWorldX = (short)(Owner.World.Towns![townIndex].Place.X
            + Owner.TownDeltas![townTile].X);
        var TileWorldY = (short)(Owner.World.Towns[townIndex].Place.Y
            + Owner.TownDeltas[townTile].Y);
        var IsStacking = marker == 1;
        short NonConnecting = 0;
        short SlotCoordinate = 0;
        // Marker 1 draws the map tile and sums all three yields to choose the icon step: a total
        // of 4 or less gives 8, 5 or 6 gives 5, more gives 3.
        if (IsStacking)
        {
            Owner.MapOperations!.DrawMapTile(TileWorldX, TileWorldY);
            for (ushort Resource = 0; Resource < 3; Resource++)
            {
                NonConnecting += (short)MayCityWorkTile(
                    TileWorldX, TileWorldY, Resource);
            }
            SlotCoordinate = (short)(NonConnecting <= 4 ? 8
                : NonConnecting <= 6 ? 5 : 3);
        }
        else
        {
            // TileDotted stays set while yields are read, so MayCityWorkTile lowers
            // AnarchyPressure and raises DemocracyPressure for this tile; the dot goes at x + 80.
            CityTurn.TileDotted = 1;
            Owner.Services.AssignDot(2, TileWorldX + 80,
                TileWorldY, (ushort)Owner.World.Towns[townIndex].ParticipantIndex);
        }
        short HortoffsetNormal = 0;
        short VertoffsetNormal = 0;
        // In both modes each yield is added to the slot at 28890 plus twice the resource; icons
        // are drawn only when stacking.
        for (ushort Resource = 0; Resource < 3; Resource++)
        {
            var Yield = (short)MayCityWorkTile(TileWorldX, TileWorldY,
                Resource);
            Processor!.EmitGlobalWord(
                (ushort)((Resource << 1) + 28890),
                (ushort)(Processor.PullGlobalWord(
                    (ushort)((Resource << 1) + 28890)) + Yield));
            for (; Yield > 0; Yield--)
            {
                if (IsStacking)
                {
                    Owner.Services.DrawPictureToScreen(
                        Screen!.Box,
                        161 + Owner.TownDeltas![townTile].X * 16
                        + HortoffsetNormal,
                        57 + Owner.TownDeltas[townTile].Y * 16
                        + VertoffsetNormal,
                        Tables.SpritePicture(Resource + 8));
                    // Icons move right by the step until the offset reaches 8, then wrap to a row
                    // 8 lower. Step 3 puts four icons on a row (0, 3, 6, 9), step 5 three, and
                    // step 8 two.
                    if (HortoffsetNormal < 8)
                    {
                        HortoffsetNormal += SlotCoordinate;
                    }
                    else
                    {
                        HortoffsetNormal = 0;
                        VertoffsetNormal += 8;
                    }
                }
            }
        }
        // A worked tile with no yield at all gets sprite 13.
        if (IsStacking && NonConnecting == 0)
        {
            Owner.Services.DrawPictureToScreen(
                Screen!.Box,
                165 + Owner.TownDeltas![townTile].X * 16,
                61 + Owner.TownDeltas[townTile].Y * 16,
                Tables.SpritePicture(13));
        }
        // Cleared so later yield reads do not count as dotted.
        CityTurn.TileDotted = 0;
    }

    /// <summary>
    /// The yield of one resource (0, 1 or 2) on a map square for the shown
    /// city: the terrain table value, adjusted for improvements, the
    /// wonder in the city, the owner's government and halving flags.
    /// </summary>
    public ushort MayCityWorkTile(int horizontalLocation, int verticalLocation,
        ushort resource)
    {
        using var PotentialYieldJournal = Processor.Journal.Scope(
            $"MayCityWorkTile({horizontalLocation}, {verticalLocation}, {resource})");
        var NonConnecting = (short)0;
        // Squares off the map yield 0.
        if (Owner.MapOperations!.CheckMapLimits(horizontalLocation,
            verticalLocation) != 0)
        {
            var Terrain = Owner.MapOperations!.ObtainTerrainType(
                horizontalLocation, verticalLocation);
            // A special resource reads the terrain row 12 places further on.
            var Type = Owner.MapOperations!.ContainsSpecialResource(
                horizontalLocation, verticalLocation) != 0
                ? Terrain + 12 : Terrain;
            NonConnecting = (sbyte)Tables.TerrainField(
                (int)Type, 14 + resource);
            var Improvements =
                Owner.MapOperations!.ObtainTileImprovements(
                    horizontalLocation, verticalLocation);
            // With DiagonalMarkers bit 2 clear, the tile's real improvements are replaced: terrain
            // above 2 gets bit 4, other terrain gets bit 2, and all but terrain 1 also get bit 8.
            if ((Owner.World.DiagonalMarkers & 2) == 0)
            {
                Improvements = (ushort)((short)Terrain > 2 ? 4 : 2);
                if (Terrain != 1)
                {
                    Improvements |= 8;
                }
            }
            // Terrain 10 gets none of the three improvement bonuses.
            if (Terrain != 10)
            {
                if (resource == 0 && (Improvements & 2) != 0)
                {
                    // (short)(65535 - w) equals -1 - w, so a stored word of 65534 adds 1 and 65535
                    // adds 0.
                    NonConnecting += (short)(65535 - Tables.TerrainImprovementWord(
                        Terrain, 0));
                }
                if (resource == 1 && (Improvements & 4) != 0)
                {
                    NonConnecting += (short)(65535 - Tables.TerrainImprovementWord(
                        Terrain, 4));
                }
                // Bit 8 adds one to resource 2, but only on terrain 0 to 2.
                if (resource == 2 && (Improvements & 8) != 0
                    && (short)Terrain <= 2)
                {
                    NonConnecting++;
                }
            }
            if (resource == 1)
            {
                if (Terrain == 2
                    || Terrain == 11)
                {
                    // + binds before &, so this tests bit 2 of 7x + 11y. Example: (1, 0) gives 7,
                    // bit set, and the yield becomes 0; (0, 0) keeps it.
                    if ((7 * horizontalLocation + 11 * verticalLocation & 2) != 0)
                    {
                        NonConnecting = 0;
                    }
                }
            }
            var CityEnjoyingThisSquare = CityTurn.ShownCity;
            // The city holding wonder 3 gets one more of a nonzero resource 2.
            if (NonConnecting != 0 && resource == 2
                && ObtainWonderCityIdentifier(3)
                == CityEnjoyingThisSquare)
            {
                NonConnecting += 1;
            }
            // Bit 16 adds half, rounded down: 3 becomes 4.
            if ((Improvements & 16) != 0)
            {
                NonConnecting += (short)(NonConnecting / 2);
            }
            // Yields above 2 lose one under RegimeKind 0 or 1 unless the city's ConditionMarker
            // bit 64 is set; a dotted tile also lowers AnarchyPressure by 2 on each such call.
            if (NonConnecting > 2
                && (Owner.World.Towns![CityEnjoyingThisSquare].ConditionMarker
                    & 64) == 0)
            {
                if (Owner.World.Participants![CityTurn.Owner].RegimeKind
                    <= 1)
                {
                    NonConnecting--;
                }
                if (CityTurn.TileDotted != 0)
                {
                    Turn.AnarchyPressure -= 2;
                }
            }
            if (NonConnecting != 0 && resource == 2)
            {
                if (CityTurn.TileDotted != 0)
                {
                    Turn.DemocracyPressure++;
                }
                // A nonzero resource 2 gains one when RegimeKind is at least 2 in a city with bit
                // 64 set, or at least 4 otherwise.
                if ((short)((Owner.World.Towns![CityEnjoyingThisSquare].ConditionMarker
                    & 64) != 0 ? 2 : 4)
                    <= Owner.World.Participants![CityTurn.Owner].RegimeKind)
                {
                    NonConnecting++;
                }
            }
            // Bit 64, the bit AttachSmog sets, halves the yield rounding up: 3 becomes 2 and 1
            // stays 1.
            if ((Improvements & 64) != 0)
            {
                NonConnecting = (short)((NonConnecting + 1) / 2);
            }
            // Negative results from the table or the adjustments become 0.
            if (NonConnecting < 0)
            {
                NonConnecting = 0;
            }
        }
        return (ushort)NonConnecting;
    }

    /// <summary>
    /// 1 when the wonder's home city exists, still counts, and belongs to
    /// the given player; otherwise 0.
    /// </summary>
    public ushort PlayerEnjoysWonderEffect(short participantIndex,
        short miracleIdentifier)
    {
        using var PlayerEnjoysWonderEffectJournal = Processor.Journal.Scope(
            $"PlayerEnjoysWonderEffect({participantIndex}, {miracleIdentifier})");
        // 65535 means the wonder has no home city.
        var Home = (ushort)Owner.World.MarvelTownIndex![miracleIdentifier];
        return (ushort)(Home != 65535
                    && WonderCityRules.ReadsCity((short)Home)
                    && Owner.World.Towns![Home].ParticipantIndex
                        == participantIndex
            ? 1 : 0);
    }

    /// <summary>
    /// The index of the city holding the given wonder.
    /// </summary>
    public ushort ObtainWonderCityIdentifier(short miracleIdentifier)
    {
        using var ObtainWonderCityIdentifierJournal = Processor.Journal.Scope(
            $"ObtainWonderCityID({miracleIdentifier})");
        // Returns the raw entry, which may be 65535; PlayerEnjoysWonderEffect treats that value as
        // no city.
        return (ushort)Owner.World.MarvelTownIndex![miracleIdentifier];
    }

    /// <summary>
    /// Adds pollution (improvement bit 64) to a square that has none, keeps
    /// the known improvements in step and counts the polluted square.
    /// </summary>
    public void AttachSmog(int horizontalLocation, int verticalLocation)
    {
        using var AttachSmogJournal = Processor.Journal.Scope(
            $"AttachSmog({horizontalLocation}, {verticalLocation})");
        // Only a square without bit 64 is changed, so each polluted square is counted once.
        if ((Owner.MapOperations!.ObtainTileImprovements(
            horizontalLocation, verticalLocation)
            & 64) == 0)
        {
            Owner.MapOperations.AssignTileImprovements(
                64,
                horizontalLocation, verticalLocation);
            Owner.MapOperations.KeepKnownTileImprovements(
                horizontalLocation, verticalLocation);
            Owner.World.DirtyCellTally++;
        }
    }

    /// <summary>
    /// Sets one citizen's specialist type in the shown city.
    /// </summary>
    public void AssignCitizenType(ushort citizen, ushort specialist)
    {
        using var AssignCitizenTypeJournal = Processor.Journal.Scope(
            $"AssignCitizenType({citizen}, {specialist})");
        var TownIndex = (short)CityTurn.ShownCity;
        var Town = Owner.World.Towns![TownIndex];
        // The rules return a new marker value with one citizen changed, which must be stored back.
        var Updated = CitizenSpecialistRules.SetSpecialistType(
            Town.SpecialistMarkers, (int)citizen,
            (CitizenSpecialistRules.SpecialistType)specialist);
        Town.SpecialistMarkers = Updated;
    }

    /// <summary>
    /// Reads one citizen's specialist type in the shown city.
    /// </summary>
    public ushort ObtainCitizenType(ushort citizen)
    {
        using var ObtainCitizenTypeJournal = Processor.Journal.Scope(
            $"ObtainCitizenType({citizen})");
        var TownIndex = (short)CityTurn.ShownCity;
        return (ushort)CitizenSpecialistRules.GetSpecialistType(
            Owner.World.Towns![TownIndex].SpecialistMarkers, (int)citizen);
    }

    /// <summary>
    /// Counts the citizens of the shown city holding the given specialist
    /// type.
    /// </summary>
    public ushort TallySpecialists(ushort specialist)
    {
        using var TallySpecialistsJournal = Processor.Journal.Scope(
            $"TallySpecialists({specialist})");
        var TownIndex = (short)CityTurn.ShownCity;
        return (ushort)CitizenSpecialistRules.CountSpecialists(
            Owner.World.Towns![TownIndex].SpecialistMarkers,
            (CitizenSpecialistRules.SpecialistType)specialist);
    }

    /// <summary>
    /// Clamps the happy and unhappy counts to the city's size, moves excess
    /// unhappiness into the unhappy count, then lowers both until they fit
    /// within the citizens left after the given workers.
    /// </summary>
    public void ReshuffleCitizens(short townIndex, ushort workerTally)
    {
        using var ReshuffleCitizensJournal = Processor.Journal.Scope(
            $"ReshuffleCitizens({townIndex}, {workerTally})");
        var Town = Owner.World.Towns![townIndex];
        // Happy is kept within 0 and the city size before the sums below.
        CityTurn.Happy = (ushort)Owner.Helpers!.ClampValue(
            (short)CityTurn.Happy, 0, Town.TrueExtent);
        // Moves excess unhappiness into Unhappy until Unhappy reaches the excess. Example: Unhappy
        // 1, Excess 3 gives Excess 2, Unhappy 2.
        while (CityTurn.ExcessUnhappy != 0
            && (short)CityTurn.Unhappy < (short)CityTurn.ExcessUnhappy)
        {
            CityTurn.ExcessUnhappy--;
            CityTurn.Unhappy++;
        }
        var Unhappy = (ushort)Owner.Helpers!.ClampValue(
            (short)CityTurn.Unhappy, 0, Town.TrueExtent);
        // Each pass removes one unhappy citizen and either one excess or one happy citizen until
        // the sum fits. Example: size 5, workers 2, happy 2, unhappy 3: the limit is 3, so one
        // pass gives happy 1, unhappy 2. The clamps keep both counts at zero or above, and a zero
        // sum always fits.
        while (true)
        {
            CityTurn.Unhappy = Unhappy;
            var HalfCount = (short)Owner.Helpers!.ClampValue(
                Town.TrueExtent - (short)workerTally, 0, 99);
            if ((short)(CityTurn.Happy
                + CityTurn.Unhappy) <= HalfCount)
            {
                return;
            }
            if (CityTurn.ExcessUnhappy != 0)
            {
                CityTurn.ExcessUnhappy--;
            }
            else
            {
                CityTurn.Happy--;
                CityTurn.Happy = (ushort)Owner.Helpers!.ClampValue(
                    (short)CityTurn.Happy, 0, Town.TrueExtent);
            }
            CityTurn.Unhappy--;
            Unhappy = (ushort)Owner.Helpers!.ClampValue(
                (short)CityTurn.Unhappy, 0, Town.TrueExtent);
        }
    }

    /// <summary>
    /// Draws the citizen row: happy, content, unhappy (excess unhappy ones
    /// recoloured) and specialists, narrowing the spacing so the row fits
    /// the given breadth. Returns the spacing used.
    /// </summary>
    public ushort DrawCitizenIcons(short townIndex, short horizontalLocation,
        short verticalLocation, ushort specialists, ushort breadth)
    {
        using var DrawCitizenIconsJournal = Processor.Journal.Scope(
            $"RenderCitizenIcons({townIndex}, {horizontalLocation}, {verticalLocation}, {specialists}, {breadth})");
        var Extent = Owner.World.Towns![townIndex].TrueExtent;
        // Spacing is 7 unless seven per citizen exceeds the breadth. Example: size 12, breadth 60:
        // 84 > 60, so 60 / 12 = 5.
        var Spacing = (short)(7 * Extent) > (short)breadth
            ? (ushort)CentralProcessor.SignedQuotient((short)breadth, (short)Extent) : (ushort)7;
        var CitizenIndex = (short)0;
        // Happy icons alternate pictures 0 and 1.
        for (; CitizenIndex < (short)CityTurn.Happy; CitizenIndex++)
        {
            horizontalLocation = DrawCitizen(horizontalLocation,
                verticalLocation,
                CitizenPicture(CitizenIndex & 1), Spacing);
        }
        // Content citizens are those left after specialists, happy and unhappy are taken off the
        // size.
        for (CitizenIndex = 0;
            (short)(Owner.World.Towns[townIndex].TrueExtent - specialists
            - CityTurn.Happy - CityTurn.Unhappy) > CitizenIndex;
            CitizenIndex++)
        {
            horizontalLocation = DrawCitizen(horizontalLocation,
                verticalLocation,
                CitizenPicture(2 + (CitizenIndex & 1)), Spacing);
        }
        // A 2-pixel gap follows the content icons only when there are some.
        if (CitizenIndex != 0)
        {
            horizontalLocation += 2;
        }
        for (CitizenIndex = 0; CitizenIndex < (short)CityTurn.Unhappy;
            CitizenIndex++)
        {
            Owner.Services.DrawPictureToScreen(Screen!.Box,
                horizontalLocation, verticalLocation,
                CitizenPicture(4 + (CitizenIndex & 1)));
            // The first ExcessUnhappy unhappy icons are recoloured.
            if (CitizenIndex < (short)CityTurn.ExcessUnhappy)
            {
                Owner.VideoCard!.SubstituteHue(Screen.Box,
                    horizontalLocation, verticalLocation,
                    12, 14, 5, 12);
            }
            horizontalLocation += (short)Spacing;
        }
        // A 4-pixel gap comes before the specialists.
        horizontalLocation += 4;
        for (CitizenIndex = 0; CitizenIndex < (short)specialists;
            CitizenIndex++)
        {
            // Each specialist's picture is the global word at 28320 plus twice its type.
            horizontalLocation = DrawCitizen(horizontalLocation,
                verticalLocation,
                Processor!.PullGlobalWord((ushort)((
                ObtainCitizenType((ushort)CitizenIndex) << 1) + 28320)), Spacing);
        }
        return Spacing;
    }

    /// <summary>
    /// Copies one 18 by 10 icon from the picture screen to the given spot.
    /// Codes 22 to 24 draw nothing; codes past them move down three; codes
    /// from 40 take one of two icons on row 100, the others come from a grid
    /// of five per column.
    /// </summary>
    public void DrawResourceIcon(short horizontalLocationOrigin,
        short horizontalLocationTo, short verticalLocationTo)
    {
        using var DrawResourceIconJournal = Processor.Journal.Scope(
            $"RenderResourceIcon({horizontalLocationOrigin}, {horizontalLocationTo}, {verticalLocationTo})");
        // Codes 22 to 24 draw nothing.
        if (horizontalLocationOrigin >= 22
            && horizontalLocationOrigin <= 24)
        {
            return;
        }
        horizontalLocationOrigin--;
        // After the decrement, codes from 24 (25 and up originally) shift down three more.
        if (horizontalLocationOrigin >= 24)
        {
            horizontalLocationOrigin -= 3;
        }
        // Example: code 44 becomes 43, then 40, which is even, so the icon at x 161 on row 100 is
        // copied.
        if (horizontalLocationOrigin >= 40)
        {
            Owner.VideoCard!.RenderImage(Screen!.PictureScreenBox,
                (horizontalLocationOrigin & 1) * 19 + 161, 100, 18, 10,
                Screen.Box,
                horizontalLocationTo, verticalLocationTo);
            return;
        }
        // Example: code 30 becomes 26, which is column 5, row 1, so the source is x 256, y 60.
        Owner.VideoCard!.RenderImage(Screen!.PictureScreenBox,
            horizontalLocationOrigin / 5 * 19 + 161,
            horizontalLocationOrigin % 5 * 10 + 50, 18, 10, Screen.Box,
            horizontalLocationTo, verticalLocationTo);
    }

    /// <summary>
    /// Fills the box between the two corners with the motif and draws its
    /// frame.
    /// </summary>
    public void DrawFrame(int horizontalLocation, int verticalLocation,
        int firstHorizontalSpot, int firstVerticalSpot)
    {
        using var DrawFrameJournal = Processor.Journal.Scope(
            $"RenderFrame({horizontalLocation}, {verticalLocation}, {firstHorizontalSpot}, {firstVerticalSpot})");
        // The second corner minus the first gives width and height, so the second corner must lie
        // right of and below the first for positive extents.
        var ExtentHorizontal = firstHorizontalSpot - horizontalLocation;
        var ExtentVertical = firstVerticalSpot - verticalLocation;
        // The motif is filled first, and the frame is drawn over it.
        FillBoxWithMotif(horizontalLocation, verticalLocation,
            ExtentHorizontal, ExtentVertical);
        Owner.Dialogs!.DrawBox(horizontalLocation, verticalLocation,
            ExtentHorizontal, ExtentVertical,
            1);
    }
}
