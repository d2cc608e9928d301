/*
 * Runs the per-city turn steps for one town: counting the units it supports, feeding and growing
 * it, choosing which map tiles its citizens work, applying factory bonuses to shields and
 * finishing units it builds. The methods pass results through the shared round and CityTurn
 * scratch fields rather than return values. CountCityUnits fills Workers, Settlers, UnitUpkeep and
 * AttackersAway. MarkUnavailableTiles sets the per-tile frames that KeepWorkers, FindFreeTile and
 * PickWorkers read. ProduceInCity leaves round.NewUnit for FinishUnitOfCity and SendDiplomat. A
 * method reading one of these fields depends on the method that sets it having run first for the
 * same town.
 */
namespace Civ_1_5_Remastered.Core.Game.Towns;

using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.Core.Game.Opponents;


public partial class Cities : GameComponent, ICities
{
    /// <summary>
    /// Draws the unit at round.Index beside the city view and prints its home-city label under it,
    /// when marker is 1, the unit sits on the tile held in round.Horizontal/Vertical and fewer than
    /// 18 units are already drawn. Each drawn unit records townIndex in frame 116 - 2 * order and
    /// moves the pen 18 pixels right. After every sixth unit it wraps to x = 100 and drops 16
    /// pixels, so the 6th unit sends the 7th to a new row.
    /// </summary>
    void DrawUnitInCity(short marker)
    {
        short owner = (short) CityTurn.Owner;
        short townIndex = (short) round.Index;
        // Field 3 equal to 255 marks an empty unit slot throughout this class, so such slots are
        // skipped here.
        if ((short) round.UnitsDrawn >= 18 || CityTurn.ScreenTab != 0) return;
        if (troops.Pull(owner, townIndex, 3) == 255) return;
        if (marker != 1) return;
        if (troops.Pull(owner, townIndex, 1) != round.Horizontal) return;
        if (troops.Pull(owner, townIndex, 2) != round.Vertical) return;
        Owner.MapOperations.DrawUnitSprite(owner, townIndex, (short) round.UnitHorizontal, (short) round.UnitVertical);
        Owner.Words.Clear();
        Owner.Conquest.ObtainCityLabel(troops.PullSigned(owner, townIndex, 11));
        // Two fixed values are written into the label buffer at positions 3 and 4 before it is
        // drawn.
        Owner.Words[3] = 46; Owner.Words[4] = 0;
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), (short) round.UnitHorizontal, (short) round.UnitVertical + 15, 0);
        ushort unitOrder = round.UnitsDrawn;
        round.UnitsDrawn = (ushort) (unitOrder + 1);
        round.SetFrame(116 - (ushort) (unitOrder << 1), (ushort) townIndex);
        round.UnitHorizontal = (ushort) (round.UnitHorizontal + 18);
        if ((short) round.UnitsDrawn % 6 == 0)
        {
            round.UnitHorizontal = 100;
            round.UnitVertical = (ushort) (round.UnitVertical + 16);
        }
    }

    /// <summary>
    /// Adds to the turn's anarchy pressure for supported units and subtracts democracy pressure for
    /// units away. If SpecialSlots is 4 and Shields is 2, the shortfall adds 10, and min(4,
    /// TrueExtent) is then added as well.
    /// </summary>
    void CountSupportCosts(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        Player person = Owner.World.Participants[(short) CityTurn.Owner];
        if ((short) CityTurn.Shields < (short) CityTurn.SpecialSlots)
        {
            Turn.AnarchyPressure = (ushort) (Turn.AnarchyPressure +
                (ushort) ((CityTurn.SpecialSlots - CityTurn.Shields) * 5));
        }
        Turn.AnarchyPressure = (ushort) (Turn.AnarchyPressure + (ushort) Owner.Helpers.ClampValue((short) CityTurn.SpecialSlots, 0, town.TrueExtent));
        // The per-unit factor is 5 with a Courthouse or 7 without, less the leader word read from
        // ChiefVisuals. It is multiplied by AttackersAway from CountCityUnits.
        short adj = (short) ((town.Has(CityStructure.Courthouse) ? 5 : 7) - Tables.LeaderWord(person.ChiefVisuals, 52));
        Turn.DemocracyPressure = (ushort) (Turn.DemocracyPressure - (ushort) (adj * (short) CityTurn.AttackersAway));
    }

    /// <summary>
    /// Handles a negative grain store, then tries to grow the city. Returns false only when
    /// starvation removes the city, through LoseStarvingCity; every other path returns GrowCity's
    /// true.
    /// </summary>
    bool FeedCity(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        short owner = (short) CityTurn.Owner;
        // Clears bit 7 of ConditionMarker at the start of every feeding pass.
        town.ConditionMarker &= 127;
        if (town.GrainTally < 0)
        {
            round.Value = 65535;
            ushort troopIndex = 0;
            // Looks for the first unit homed here whose field 3 is 0. round.Value keeps 65535 when
            // none is found, and that choice decides both the message text and whether a unit or a
            // citizen is lost.
            for (; troopIndex < 128; troopIndex++)
            {
                round.Index = troopIndex;
                if (troops.Pull(owner, troopIndex, 3) == 0 && troops.PullSigned(owner, troopIndex, 11) == townIndex)
                {
                    round.Value = troopIndex; break;
                }
            }
            // When the scan finds nothing, round.Index is left at 128, one past the last slot.
            if (troopIndex == 128) round.Index = troopIndex;
            if (owner == Owner.World.PersonParticipantIndex)
            {
                GameMessage line = Message("Food storage exhausted\nin ");
                line = line.City(townIndex);
                line = line.Text((ushort) (round.Value != 65535 ? 9488 : 9506));
                Owner.Services.PerformSound(36, 0);
                Owner.Paper.ShowNewspaper(townIndex);
                Owner.Services.PerformSound(1, 0);
            }
            if (round.Value != 65535)
            {
                Owner.UnitOperations.DestroyUnit(owner, (short) round.Value);
            }
            else if (--town.TrueExtent == 0)
            {
                return LoseStarvingCity(town, townIndex);
            }
            town.GrainTally = 0;
            Owner.TurnLogic.RepaintTileIfVisible(round.Horizontal, round.Vertical);
        }
        return GrowCity(town, townIndex);
    }

    /// <summary>
    /// Finalizes the town's production at its location, then calls DestroyCivilization for the
    /// current owner and restores the mouse cursor. It returns false so FeedCity can report the
    /// loss.
    /// </summary>
    bool LoseStarvingCity(City town, short townIndex)
    {
        Owner.Advisors.FinalizeProduction(townIndex, (ushort) town.Place.X, (ushort) town.Place.Y);
        Owner.NewGameWizard.DestroyCivilization((short) CityTurn.Owner, 0);
        Owner.Startup.ShowMouseCursor();
        return false;
    }

    bool GrowCity(City town, short townIndex)
    {
        // Growth needs (TrueExtent + 1) * CostFactor grain. A size 3 city with CostFactor 10 needs
        // 40; below that the method returns true without changes.
        if ((short) ((town.TrueExtent + 1) * (short) round.CostFactor) > town.GrainTally) return true;
        town.TrueExtent++;
        // With a Granary the store restarts at 5 * newSize + 5, so growing to 4 leaves 25. Without
        // one it restarts at 0.
        town.GrainTally = (short) (town.Has(CityStructure.Granary) ? 5 * town.TrueExtent + 5 : 0);
        // Past size 10, when no Aqueduct exists and bit 4 of DiagonalMarkers is set, the growth is
        // undone. The grain store keeps the value just reset above.
        if (town.TrueExtent > 10 && !town.Has(CityStructure.Aqueduct) && (Owner.World.DiagonalMarkers & 4) != 0)
        {
            town.TrueExtent--;
            if (CityTurn.Owner == (ushort) Owner.World.PersonParticipantIndex)
            {
                Screen.DialogStyle = 4;
                GameMessage note = EmptyMessage();
                note = note.City(townIndex);
                note = note.Text(" requires an AQUEDUCT\nfor further growth.\n");
                note.Dialog(100, 80);
            }
        }
        Owner.TurnLogic.RepaintTileIfVisible(round.Horizontal, round.Vertical);
        return true;
    }

    /// <summary>
    /// Resets the per-city unit counters and walks all 128 unit slots of the owner, counting only
    /// units whose field 11 names this town. Workers starts at TrueExtent + 1; PickWorkers spends
    /// one of these on the center tile 20.
    /// </summary>
    void CountCityUnits(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        short owner = (short) CityTurn.Owner;
        round.Workers = (ushort) (town.TrueExtent + 1);
        CityTurn.AttackersAway = 0;
        CityTurn.SpecialSlots = 0;
        CityTurn.UnitUpkeep = 0;
        CityTurn.Settlers = 0;
        CountSpecialSlots(townIndex);
        for (ushort troopIndex = 0; troopIndex < 128; troopIndex++)
        {
            round.Index = troopIndex;
            if (troops.Pull(owner, troopIndex, 3) == 255) continue;
            if (troops.PullSigned(owner, troopIndex, 11) != townIndex) continue;
            // Only kinds below 26 count toward SpecialSlots. Upkeep is charged once slots exceed
            // TrueExtent: a size 2 city with 4 such units pays for the 3rd and 4th, giving 2.
            // Upkeep is charged for every unit when RegimeKind is above 1 and bit 2 of
            // DiagonalMarkers is set.
            if (troops.PullSigned(owner, troopIndex, 3) < 26)
            {
                CityTurn.SpecialSlots = (ushort) (CityTurn.SpecialSlots + 1);
                if (town.TrueExtent < (short) CityTurn.SpecialSlots ||
                    (Owner.World.Participants[owner].RegimeKind > 1 && (Owner.World.DiagonalMarkers & 2) != 0))
                {
                    CityTurn.UnitUpkeep = (ushort) (CityTurn.UnitUpkeep + 1);
                }
                if (MilitaryUnhappinessRules.CausesUnhappinessAway(troops.Pull(owner, troopIndex, 3), troops.KindField(owner, troopIndex, 20)))
                {
                    // A unit that causes unhappiness counts as away when kind field 14 is 1, or
                    // when its position fields 1 and 2 differ from the town's place.
                    if (troops.KindField(owner, troopIndex, 14) == 1 ||
                        (troops.Pull(owner, troopIndex, 1) != (byte) (sbyte) town.Place.X ||
                         troops.Pull(owner, troopIndex, 2) != (byte) (sbyte) town.Place.Y))
                    {
                        CityTurn.AttackersAway = (ushort) (CityTurn.AttackersAway + 1);
                    }
                }
            }
            if (troops.Pull(owner, troopIndex, 3) == 0)
            {
                CityTurn.Settlers = (ushort) (CityTurn.Settlers + 1);
            }
        }
        // Leaves round.Index at 128 after the scan.
        round.Index = 128;
    }

    /// <summary>
    /// Decides which of the CityTurn.Tiles surrounding tiles the city may not work. Frame 62 - 2 *
    /// tile is set to 1 for each blocked tile, and the tile's worker bit is cleared in
    /// LaborerMarkersLow/High. Tiles are blocked when unseen by a nonzero owner, owned by another
    /// participant, or when their offset frame is already set.
    /// </summary>
    void MarkUnavailableTiles(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        CityTurn.HumanTileNear = 0;
        ushort tile = 0;
        for (; (short) tile < (short) CityTurn.Tiles; tile++)
        {
            round.Index = tile;
            int tileOffset = 62 - (tile << 1);
            round.SetFrame(tileOffset, 0);
            short tx = (short) (town.Place.X + Owner.TownDeltas[tile].X);
            short ty = (short) (town.Place.Y + Owner.TownDeltas[tile].Y);
            round.TileHorizontal = (ushort) tx;
            round.TileVertical = (ushort) ty;
            short owner = (short) CityTurn.Owner;
            if (owner != 0 && (Owner.World.ChartSight[(ushort) tx, (ushort) ty] & (1 << (owner & 0xFF))) == 0)
            {
                round.SetFrame(tileOffset, 1);
            }
            round.Value = Owner.MapOperations.ObtainTileOwner(tx, ty);
            // A second frame is keyed by the tile's offset from the center, 10 * dx + 2 * dy,
            // instead of by tile number. For dx = 1 and dy = -2 that is 6, so frame 136 is used.
            ushort otherTile = (ushort) (short) (10 * Owner.TownDeltas[tile].X + Owner.TownDeltas[tile].Y * 2);
            if (round.Value != 65535 && round.Value != CityTurn.Owner)
            {
                round.SetFrame(142 - otherTile, 1);
                round.SetFrame(tileOffset, 1);
                if (round.Value == (ushort) Owner.World.PersonParticipantIndex)
                {
                    // Records that a tile owned by the human participant is in range. KeepWorkers
                    // uses this flag to skip its early exit for computer cities.
                    CityTurn.HumanTileNear = 1;
                }
            }
            if (round.Frame(142 - otherTile) != 0)
            {
                round.SetFrame(tileOffset, 1);
            }
            if (round.Frame(tileOffset) != 0)
            {
                // The tile bit is split across two 16-bit words. Tile 18 clears bit 2 of
                // LaborerMarkersHigh, and tiles below 16 clear a bit in LaborerMarkersLow.
                uint mask = ~(1u << (tile & 0xFF));
                town.LaborerMarkersLow &= (ushort) mask;
                town.LaborerMarkersHigh &= (ushort) (mask >> 16);
            }
        }
        round.Index = tile;
        // Writes zero into four consecutive words of the processor data segment and leaves
        // round.Index at 4.
        for (ushort scratch = 0; scratch < 4; scratch++)
        {
            round.Index = scratch;
            Processor.EmitWord(Processor.SegmentData.Word, (ushort) ((scratch << 1) + 28890), 0);
        }
        round.Index = 4;
    }

    /// <summary>
    /// Tries to keep the tiles already marked as worked. Returns true while some worker slots are
    /// still neither on a tile nor reserved as specialists.
    /// </summary>
    bool KeepWorkers(short townIndex, short marker)
    {
        City town = Owner.World.Towns[townIndex];
        short owner = (short) CityTurn.Owner;
        round.WorkersHigh = 0;
        round.WorkersLow = 0;
        // A computer city skips keeping its old tiles one round in four. The round is picked by
        // (townIndex + RoundTally) & 3, so cities are staggered. The skip happens only when
        // ConditionMarker bit 0 is clear and no human-owned tile is in range.
        if (!Owner.World.IsHuman(owner) && (townIndex + Owner.World.RoundTally & 3) == 0 &&
            (town.ConditionMarker & 1) == 0 && CityTurn.HumanTileNear == 0)
        {
            return true;
        }
        ushort tile = 0;
        for (; (short) tile < (short) CityTurn.Tiles; tile++)
        {
            round.Index = tile;
            // Subtracts one slot for each marked tile. A size 3 city has 4 slots, so 5 marked
            // tiles drive Workers to -1 and reach the population decrease branch.
            if (TestWorker(townIndex, tile)) round.Workers = (ushort) (round.Workers - 1);
        }
        round.Index = tile;
        if ((short) round.Workers >= 0)
        {
            round.Workers = (ushort) (town.TrueExtent + 1);
            tile = 0;
            for (; (short) tile < (short) CityTurn.Tiles; tile++)
            {
                round.Index = tile;
                // Re-walks the tiles with a fresh slot count and claims each still-marked tile
                // while slots remain. Each claim sets its occupied frame, draws it and records its
                // bit in WorkersLow/High.
                if (round.Workers != 0 && TestWorker(townIndex, tile))
                {
                    round.SetFrame(62 - (tile << 1), 1);
                    DrawCityTile(townIndex, tile, marker);
                    round.Workers = (ushort) (round.Workers - 1);
                    uint bit = 1u << (tile & 0xFF);
                    round.WorkersLow = (ushort) (round.WorkersLow | (ushort) bit);
                    round.WorkersHigh = (ushort) (round.WorkersHigh | (ushort) (bit >> 16));
                }
            }
            round.Index = tile;
        }
        else
        {
            if (marker == 0 && owner == Owner.World.PersonParticipantIndex)
            {
                GameMessage note = Message("Population decrease\nin ");
                note = note.City(townIndex);
                note = note.Text(".\n");
                note = note.Style(4);
                note.Dialog(100, 80);
                CityTurn.Again = 1;
            }
            // When the old assignment no longer fits, no tile is kept and all TrueExtent + 1 slots
            // are left for PickWorkers to place.
            round.Workers = (ushort) (town.TrueExtent + 1);
        }
        return round.Workers != CityTurn.Specialists && round.Workers != 0;
    }

    /// <summary>
    /// Tests the tile's bit in the two 16-bit halves. Tile 5 tests bit 32 of the low word, and tile
    /// 17 tests bit 2 of the high word.
    /// </summary>
    bool TestWorker(short townIndex, ushort tile)
    {
        City town = Owner.World.Towns[townIndex];
        uint bit = 1u << (tile & 0xFF);
        return ((bit & town.LaborerMarkersLow) | ((bit >> 16) & town.LaborerMarkersHigh)) != 0;
    }

    /// <summary>
    /// Places the remaining worker slots and stores the result in the town. When pick is false, it
    /// only stores the tiles KeepWorkers already claimed.
    /// </summary>
    void PickWorkers(short townIndex, short marker, bool pick)
    {
        City town = Owner.World.Towns[townIndex];
        if (pick)
        {
            // The first free slot goes to the center tile 20, bit 20 of the mask, which is the 16
            // in WorkersHigh. CityTileTaken ensures this happens once.
            if ((short) round.Workers > 0 && round.CityTileTaken == 0)
            {
                round.CityTileTaken = 1;
                DrawCityTile(townIndex, 20, marker);
                round.WorkersHigh = (ushort) (round.WorkersHigh | 16);
                round.Workers = (ushort) (round.Workers - 1);
            }
            while (true)
            {
                // Food-first phase: needed food is 2 per citizen plus SettlerFood per Settler,
                // compared with Food plus half the free slots. It keeps taking the best food tile
                // while needs exceed supply or the city is below size 3. It stops when no slots
                // above Specialists remain, or when round.Found holds 65535 on entry or after a
                // search.
                int extraFood = town.TrueExtent * 2 + (short) round.SettlerFood * (short) CityTurn.Settlers;
                int available = (short) round.Workers / 2 + CityTurn.Food;
                if (!((extraFood > available || town.TrueExtent < 3) && (short) round.Workers > (short) CityTurn.Specialists && round.Found != 65535))
                {
                    break;
                }
                round.Found = 65535;
                round.BestValue = 0;
                round.BestFood = 0;
                ushort tile = 0;
                for (; (short) tile < (short) CityTurn.Tiles; tile++)
                {
                    round.Index = tile;
                    if (FindFreeTile(townIndex, tile))
                    {
                        short tileX = (short) round.TileHorizontal;
                        short tileY = (short) round.TileVertical;
                        round.Amount = MayCityWorkTile(tileX, tileY, 0);
                        round.TileValue = (ushort) (MayCityWorkTile(tileX, tileY, 1) << 1);
                        // The last free slot is not spent on a tile that yields no shields while
                        // the city has no shields either.
                        if (round.Workers != 1 || CityTurn.Shields != 0 || round.TileValue != 0)
                        {
                            round.TileValue = (ushort) (round.TileValue + MayCityWorkTile(tileX, tileY, 2));
                            short newFood = (short) round.Amount;
                            short oldFood = (short) round.BestFood;
                            // Highest food wins, and ties go to the higher value of 2 * shields +
                            // trade.
                            if (newFood > oldFood || (newFood == oldFood && (short) round.TileValue > (short) round.BestValue))
                            {
                                round.BestFood = (ushort) newFood;
                                round.BestValue = round.TileValue;
                                round.Found = round.Index;
                            }
                        }
                    }
                }
                round.Index = tile;
                if (round.Found == 65535) break;
                TakeWorker(townIndex, marker);
            }
            // A computer city with ConditionMarker bit 0 set holds one more citizen back from the
            // tiles.
            if (CityTurn.Owner != (ushort) Owner.World.PersonParticipantIndex && (town.ConditionMarker & 1) != 0)
            {
                CityTurn.Specialists = (ushort) (CityTurn.Specialists + 1);
            }
            while ((short) round.Workers > (short) CityTurn.Specialists)
            {
                round.Found = 65535;
                round.BestWeighted = 0;
                round.BestValue = 0;
                round.BestFood = 0;
                ushort tile = 0;
                for (; (short) tile < (short) CityTurn.Tiles; tile++)
                {
                    round.Index = tile;
                    if (!FindFreeTile(townIndex, tile)) continue;
                    short tileX = (short) round.TileHorizontal;
                    short tileY = (short) round.TileVertical;
                    // Balanced phase: each output is weighted inversely to the city's current
                    // supply, using integer division before multiplying. With a food surplus of 2,
                    // net shields of 3, trade of 8 and size 4, weights are 16/2 = 8, 12/3 = 4 and
                    // 8/8 = 1. A tile yielding 2/1/1 scores 16 + 4 + 1 = 21.
                    short adjustedFood = (short) Owner.Helpers.ClampValue((short) CityTurn.Food - town.TrueExtent * 2 - (short) round.SettlerFood * (short) CityTurn.Settlers, 1, 99);
                    short foodDistribution = (short) (16 / adjustedFood);
                    short tileFood = (short) MayCityWorkTile(tileX, tileY, 0);
                    round.TileFood = (ushort) tileFood;
                    round.TileValue = (ushort) (tileFood * foodDistribution);
                    short shields = (short) MayCityWorkTile(tileX, tileY, 1);
                    round.TileShields = (ushort) shields;
                    short shieldDivisor = (short) Owner.Helpers.ClampValue((short) CityTurn.Shields - (short) CityTurn.UnitUpkeep, 1, 99);
                    round.TileValue = (ushort) (round.TileValue + (short) (3 * town.TrueExtent) / shieldDivisor * shields);
                    short trade = (short) MayCityWorkTile(tileX, tileY, 2);
                    round.TileTrade = (ushort) trade;
                    short tradeDivisor = (short) Owner.Helpers.ClampValue((int) (short) CityTurn.Trade, 1, 99);
                    int tradeValue = (short) (town.TrueExtent * 2) / tradeDivisor * trade;
                    round.TileValue = (ushort) (round.TileValue + (ushort) tradeValue);
                    // Only a strictly higher score replaces the best, so ties keep the earlier
                    // tile.
                    if ((short) round.TileValue <= (short) round.BestValue) continue;
                    round.BestValue = round.TileValue;
                    round.Found = round.Index;
                    round.BestWeighted = (ushort) ((round.TileFood + round.TileShields) * 2 + round.TileTrade);
                }
                round.Index = tile;
                if (round.Found == 65535) break;
                TakeWorker(townIndex, marker);
            }
        }
        // Packs the chosen tile bits into the low bits and the count of unplaced slots from bit 26
        // up. WorkersGained receives the negated count.
        uint markers = ((uint) ((short) round.Workers << 26)) + ((uint) round.WorkersHigh << 16 | round.WorkersLow);
        town.LaborerMarkersLow = (ushort) markers;
        town.LaborerMarkersHigh = (ushort) (markers >> 16);
        round.WorkersGained = (ushort) (-(short) round.Workers);
    }

    /// <summary>
    /// Returns false for a tile whose occupied frame is set. Otherwise it stores the tile's map
    /// coordinates in round.TileHorizontal/Vertical for MayCityWorkTile.
    /// </summary>
    bool FindFreeTile(short townIndex, ushort tile)
    {
        City town = Owner.World.Towns[townIndex];
        if (round.Frame(62 - (tile << 1)) != 0) return false;
        round.TileHorizontal = (ushort) (short) (town.Place.X + Owner.TownDeltas[tile].X);
        round.TileVertical = (ushort) (short) (town.Place.Y + Owner.TownDeltas[tile].Y);
        return true;
    }

    /// <summary>
    /// Claims the tile in round.Found: it marks the frame, draws it, sets its mask bit and uses up
    /// one slot.
    /// </summary>
    void TakeWorker(short townIndex, short marker)
    {
        ushort foundTile = round.Found;
        round.SetFrame(62 - (foundTile << 1), 1);
        DrawCityTile(townIndex, foundTile, marker);
        uint bit = 1u << (foundTile & 0xFF);
        round.WorkersLow = (ushort) (round.WorkersLow | (ushort) bit);
        round.WorkersHigh = (ushort) (round.WorkersHigh | (ushort) (bit >> 16));
        round.Workers = (ushort) (round.Workers - 1);
    }

    /// <summary>
    /// Records the city position for later drawing and repainting, and sets citizen types. Slots
    /// below the unplaced count that hold type 0 become type 3; the rest up to 8 are cleared. It
    /// then applies production buildings to CityTurn.Shields and sets the pollution factor.
    /// </summary>
    void PrepareCitizensAndFactories(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        round.Horizontal = (ushort) town.Place.X;
        round.Vertical = (ushort) town.Place.Y;
        round.Specialists = round.Workers;
        ushort citizen = 0;
        for (; (short) citizen < (short) round.Specialists; citizen++)
        {
            round.Index = citizen;
            if (ObtainCitizenType(citizen) == 0)
            {
                AssignCitizenType(citizen, 3);
            }
        }
        citizen = round.Specialists;
        for (; (short) citizen < 8; citizen++)
        {
            round.Index = citizen;
            AssignCitizenType(citizen, 0);
        }
        round.Index = citizen;
        round.FactoryPower = 0;
        round.FactoryBonus = 0;
        Turn.PollutionFactor = 1;
        // Manufacturing Plant replaces the Factory bonus of 2 with 4. Power Plant, Hydro Plant,
        // Nuclear Plant and wonder 15 on the same continent as its town each set power to 2.
        if (town.Has(CityStructure.Factory)) round.FactoryBonus = 2;
        if (town.Has(CityStructure.ManufacturingPlant)) round.FactoryBonus = 4;
        if (town.Has(CityStructure.PowerPlant)) round.FactoryPower = 2;
        if (town.Has(CityStructure.HydroPlant))
        {
            Turn.PollutionFactor = 2;
            round.FactoryPower = 2;
        }
        if (town.Has(CityStructure.NuclearPlant))
        {
            Turn.PollutionFactor = 2;
            round.FactoryPower = 2;
        }
        if (PlayerEnjoysWonderEffect((short) CityTurn.Owner, 15) != 0)
        {
            short hiredTown = Owner.World.MarvelTownIndex[15];
            round.Continent = Owner.MapOperations.ObtainContinentIdentifier(Owner.World.Towns[hiredTown].Place.X, Owner.World.Towns[hiredTown].Place.Y);
            if (Owner.MapOperations.ObtainContinentIdentifier(town.Place.X, town.Place.Y) == round.Continent)
            {
                Turn.PollutionFactor = 2;
                round.FactoryPower = 2;
            }
        }
        if (town.Has(CityStructure.RecyclingCenter)) Turn.PollutionFactor = 3;
        // Power is clamped to the factory bonus, so it adds nothing without a Factory or
        // Manufacturing Plant.
        round.FactoryPower = (ushort) Owner.Helpers.ClampValue((short) round.FactoryPower, 0, (short) round.FactoryBonus);
        round.ShieldsKept = CityTurn.Shields;
        round.TradeKept = CityTurn.Trade;
        short shields = (short) CityTurn.Shields;
        short factoryPowerBonus = (short) ((short) ((short) round.FactoryPower * shields) / 4);
        short factoryBonus = (short) ((short) round.FactoryBonus * shields);
        // Each bonus is rounded down separately. With 12 shields, Factory plus power gives 24/4 +
        // 24/4 = 12 extra. With Manufacturing Plant plus power it gives 48/4 + 6 = 18 extra.
        CityTurn.Shields = (ushort) (CityTurn.Shields + (ushort) (factoryBonus / 4 + factoryPowerBonus));
    }

    /// <summary>
    /// Adds this turn's food and shields to the town's stores and builds a unit when enough shields
    /// are stored. The returned step tells the caller what happened.
    /// </summary>
    ProductionStep ProduceInCity(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        short owner = (short) CityTurn.Owner;
        // Surplus food is Food minus settler feed minus 2 per citizen. A deficit wraps as ushort
        // and becomes negative again in the short addition, so GrainTally can fall below zero for
        // FeedCity.
        ushort excessFood = (ushort) (CityTurn.Food - (ushort) ((short) round.SettlerFood * (short) CityTurn.Settlers) - (ushort) (town.TrueExtent * 2));
        town.GrainTally += (short) excessFood;
        round.Value = (ushort) (CityTurn.Shields - CityTurn.UnitUpkeep);
        // With ConditionMarker bit 0 set, no shields are added.
        if ((town.ConditionMarker & 1) != 0) round.Value = 0;
        // Special projects return before the shields are stored, and negative indexes are reported
        // as improvements.
        if (SpecialProjects.IsSpecialProject(town.PresentMakingIndex)) return ProductionStep.NotEnough;
        town.MaterialsTally += (short) round.Value;
        if (town.PresentMakingIndex < 0)
        {
            return ProductionStep.Improvement;
        }
        // Cost is the kind's word 24 times CostFactor. For settlers it is adjusted through
        // SettlerCatchUp when the computer owner is catching up.
        short cost = (short) ((short) Tables.UnitKindWord(town.PresentMakingIndex, 24) * (short) round.CostFactor);
        if (town.PresentMakingIndex == 0)
        {
            cost = (short) (SettlerCatchUp.Cost(cost, ComputerExpansion.CatchesUp(Owner, owner)));
        }
        if (cost > town.MaterialsTally) return ProductionStep.NotEnough;
        // Settlers are held back in a size 1 city on hardness tier 0, and the stored shields are
        // kept.
        if (town.PresentMakingIndex == 0 && town.TrueExtent == 1 && Owner.World.HardnessTier == 0)
        {
            return ProductionStep.SettlersWait;
        }
        town.MaterialsTally -= cost;
        round.NewUnit = 65535;
        // A computer city building kind 26 pays the cost but gets no unit here; SendDiplomat
        // handles placement later.
        if (owner == Owner.World.PersonParticipantIndex || town.PresentMakingIndex != 26)
        {
            round.NewUnit = Owner.UnitOperations.CreateUnit(owner, town.PresentMakingIndex, town.Place.X, town.Place.Y);
        }
        // Bit 8 of ScienceLeadingFoundVia records the first time a kind is built, so the replay
        // entry is written only once per kind.
        if ((Owner.World.ScienceLeadingFoundVia[town.PresentMakingIndex] & 8) == 0)
        {
            Owner.UnitOperations.AttachReplayContent(6, (byte) CityTurn.Owner, (byte) town.PresentMakingIndex);
            Owner.World.ScienceLeadingFoundVia[town.PresentMakingIndex] |= 8;
        }
        if (town.Has(CityStructure.Barracks) && round.NewUnit != 65535)
        {
            short livingUnit = (short) round.NewUnit;
            // Barracks set bit 32 in field 0 of the new unit.
            troops.Assign(owner, livingUnit, 0, (byte) (troops.Pull(owner, livingUnit, 0) | 32));
        }
        if (round.NewUnit == 65535) return ProductionStep.UnitBuilt;
        if (town.PresentMakingIndex != 0) return ProductionStep.UnitBuilt;
        // Settlers shrink the city by one, except when the city has size 1 or less and its owner
        // has at most one town, or when the owner is catching up.
        if (town.TrueExtent <= 1 && Owner.World.Participants[owner].TownTally <= 1) return ProductionStep.UnitBuilt;
        if (ComputerExpansion.CatchesUp(Owner, owner)) return ProductionStep.UnitBuilt;
        sbyte originalExtent = town.TrueExtent;
        town.TrueExtent--;
        // A city that was size 1 is removed. A second unit of the same kind is created at its
        // place before DestroyCivilization runs.
        if (originalExtent != 1) return ProductionStep.UnitBuilt;
        Owner.Advisors.FinalizeProduction(townIndex, (ushort) town.Place.X, (ushort) town.Place.Y);
        round.NewUnit = Owner.UnitOperations.CreateUnit(owner, town.PresentMakingIndex, town.Place.X, town.Place.Y);
        Owner.NewGameWizard.DestroyCivilization((short) CityTurn.Owner, 0);
        Owner.Startup.ShowMouseCursor();
        return ProductionStep.CityLost;
    }

    /// <summary>
    /// Finishes a build after ProduceInCity. For the human participant, or a computer build that
    /// created no unit and is not kind 26, it clears the shield store and may show a dialog. Other
    /// computer builds get kind-specific follow-up and a new production choice.
    /// </summary>
    void FinishUnitOfCity(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        short owner = (short) CityTurn.Owner;
        short personIndex = Owner.World.PersonParticipantIndex;
        if (owner == personIndex || (round.NewUnit == 65535 && town.PresentMakingIndex != 26))
        {
            town.MaterialsTally = 0;
            short unitChoice = town.PresentMakingIndex;
            // The queue advances only for a human build that produced a unit. If it does,
            // CityTurn.Again is set to 0, and to 1 otherwise.
            bool again = owner == personIndex && round.NewUnit != 65535 && AdvanceProductionQueue(townIndex);
            // No dialog appears when no unit was made or when the kind is from 1 to 25. Settlers
            // and kinds 26 and above are announced.
            if (round.NewUnit == 65535 || (unitChoice != 0 && unitChoice < 26))
            {
                return;
            }
            CityTurn.Again = (ushort) (!again ? 1 : 0);
            GameMessage line = EmptyMessage();
            line = line.City(townIndex);
            line.Text(" builds ");
            Owner.Words.Append((ushort) (unitChoice * 34 + 4394));
            Owner.Words.Append(".\n");
            if (again)
            {
                Owner.Words.Append("Next: " + ProductionName(town.PresentMakingIndex) + ".\n");
            }
            Screen.DialogStyle = 3;
            Owner.TurnHooks.ShowDialog(47622, 80, 80);
            return;
        }
        if (town.PresentMakingIndex == 27)
        {
            round.Found = 65535;
            round.Best = 65535;
            // For kind 27, it picks the live city with the highest RootCommerce owned by neither
            // this owner nor the human, and passes it to FoundTradeRoute.
            for (ushort otherCity = 0; otherCity < 128; otherCity++)
            {
                round.OtherCity = otherCity;
                City candidate = Owner.World.Towns[otherCity];
                if (candidate.ParticipantIndex != owner && candidate.ConditionMarker != 255 &&
                    candidate.ParticipantIndex != personIndex &&
                    candidate.RootCommerce > (short) round.Best)
                {
                    round.Best = (ushort) candidate.RootCommerce;
                    round.Found = round.OtherCity;
                }
            }
            round.OtherCity = 128;
            Owner.Conquest.FoundTradeRoute(owner, (short) round.NewUnit, (short) round.Found);
        }
        if (town.PresentMakingIndex == 26)
        {
            SendDiplomat(townIndex);
        }
        if (town.PresentMakingIndex == 25 &&
            Owner.World.Participants[owner].LiveTroops[25] == 1)
        {
            Owner.World.Participants[personIndex].TouchParticipantTimeLeft = -1;
        }
        Owner.Computer.PickNewCityProduction(townIndex);
    }

    /// <summary>
    /// Picks a target among the human participant's live cities by running FindNearestUnit toward
    /// each from round.NewUnit. It places kind 26 at the found unit when the best score is at most
    /// 3 and relation bit 2 with the human is clear.
    /// </summary>
    void SendDiplomat(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        short owner = (short) CityTurn.Owner;
        round.Found = 65535;
        round.Best = 32767;
        round.Selected = 0;
        for (ushort otherCity = 0; otherCity < 128; otherCity++)
        {
            round.OtherCity = otherCity;
            City target = Owner.World.Towns[otherCity];
            if (target.ParticipantIndex != Owner.World.PersonParticipantIndex || target.ConditionMarker == 255) continue;
            round.Value = Owner.Helpers.FindNearestUnit(owner, (short) round.NewUnit, target.Place.X, target.Place.Y);
            // The score is the distance's gap from 3, so distances 1 and 5 both score 2. A target
            // with ConditionMarker bit 32 set always scores 3.
            Search.FoundDistance = (ushort) Owner.Runtime.AbsoluteValue((short) (ushort) (Search.FoundDistance - 3));
            if ((target.ConditionMarker & 32) != 0) Search.FoundDistance = 3;
            short currentBest = (short) round.Best;
            short foundDistance = (short) Search.FoundDistance;
            if (currentBest < foundDistance) continue;
            if (currentBest == foundDistance)
            {
                round.Selected = (ushort) (round.Selected + 1);
                // On a tie, the candidate is taken with chance 1 in Selected, using the dice.
                if (Owner.Runtime.Dice.DrawInteger(round.Selected) != 0) continue;
            }
            short source = (short) round.Value;
            // Skips sources on terrain type 10 and sources on a different continent from the
            // target.
            if (Owner.MapOperations.ObtainTerrainType(troops.PullSigned(owner, source, 1), troops.PullSigned(owner, source, 2)) == 10) continue;
            round.Continent = Owner.MapOperations.ObtainContinentIdentifier(troops.PullSigned(owner, source, 1), troops.PullSigned(owner, source, 2));
            if (Owner.MapOperations.ObtainContinentIdentifier(target.Place.X, target.Place.Y) != round.Continent) continue;
            if (round.Best == Search.FoundDistance)
            {
                round.Selected = 1;
            }
            else
            {
                round.Best = Search.FoundDistance;
            }
            round.Found = round.Value;
            round.Target = round.OtherCity;
        }
        round.OtherCity = 128;
        if ((short) round.Best <= 3 && (Owner.World.Participants[owner].Relations[Owner.World.PersonParticipantIndex] & 2) == 0)
        {
            short source = (short) round.Found;
            round.NewUnit = Owner.UnitOperations.CreateUnit(owner, 26, troops.PullSigned(owner, source, 1), troops.PullSigned(owner, source, 2));
            if (round.NewUnit != 65535)
            {
                short newUnit = (short) round.NewUnit;
                City target = Owner.World.Towns[round.Target];
                // Fields 6 and 7 of the new unit receive the target city's coordinates.
                troops.Assign(owner, newUnit, 6, (byte) (sbyte) target.Place.X);
                troops.Assign(owner, newUnit, 7, (byte) (sbyte) target.Place.Y);
            }
            return;
        }
        // When no diplomat is placed, MaterialsTally gets back the kind's cost word from the data
        // segment times CostFactor.
        ushort unitIndex = (ushort) (town.PresentMakingIndex * 34);
        town.MaterialsTally += (short) ((short) Processor.PullWord(Processor.SegmentData.Word, (ushort) (unitIndex + 4394 + 24)) * (short) round.CostFactor);
    }
}
