/*
 * Runs the computer and barbarian opponents. OperateComputerTurn first rebuilds one participant's
 * tallies: units, cities, a grid of 4 by 4 tile blocks and an approach code for each continent.
 * For computer participants other than 0 it then picks a government, upgrades units and sends them
 * to strategic locations. ShiftComputerUnit decides a single unit's move: participant 0 goes
 * through the barbarian routines, and everyone else goes through DecideComputerUnitMove, a chain
 * of planners where any stage may return a result and end the move. Unit records are read and
 * written in place by byte offset, requests sit in 32-slot location tables in processor memory and
 * in 16 tactical sites per participant, and all planners share one UnitLook scratch object that
 * SurveyComputerUnit must fill before any of them reads it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.Game.Opponents;

/// <summary>
/// Game component for non-human participants. Its only fields are the unit accessor and the
/// per-unit scratch object, so each decision is rebuilt from world data and unit records on every
/// call.
/// </summary>
public class ComputerPlayer : GameComponent, IComputerPlayer
{
    /// <summary>
    /// Accessor over unit records, addressed by participant, troop index and a byte offset within
    /// the record. The barbarian code uses Troops with a precomputed address instead.
    /// </summary>
    readonly UnitMemory troops;

    /// <summary>
    /// Entry point for one barbarian unit. A unit outside rows 2..47 is disbanded and 65535
    /// returned. A unit whose kind row has word 30 equal to 5 goes to the sea-transport routine,
    /// and every other unit goes to the field-unit routine. The result is a direction or another
    /// code that the caller acts on.
    /// </summary>
    public ushort ManageBarbarianUnit(short participantIndex, short troopIndex)
    {
        using var journalScope = Processor.Journal.Scope($"ManageBarbarianUnit({participantIndex}, {troopIndex})");
        var segment = Processor.SegmentData.Word;
        // Each participant owns 128 records of 12 bytes, 1536 bytes in all, so participant 0,
        // troop 5 starts at offset 60. Byte 1 holds the unit's horizontal place, byte 2 its
        // vertical place and byte 3 its kind.
        ushort pos = (ushort)((participantIndex * 1536) + (troopIndex * 12));

        byte vertical = Troops.PullAt(pos, 2);
        if (vertical is < 2 or >= 48)
        {
            Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
            return 65535;
        }
        // MayOccupyTile is evaluated at the current place before branching. The result is passed
        // to the field-unit routine, which uses it to screen empty neighbouring tiles.
        var may = Owner.UnitOperations.MayOccupyTile(participantIndex, (sbyte)Troops.PullAt(pos, 1), (sbyte)Troops.PullAt(pos, 2));
        var ax = Troops.PullAt(pos, 1);
        var bx = Troops.PullAt(pos, 2);
        var troopKind = Troops.PullAt(pos, 3);
        // Unit-kind table rows are 34 bytes wide, so kind 3 starts at 102. Word 30 of a row is the
        // role value that the code tests throughout.
        var kindBase = (ushort)(34 * (sbyte)troopKind);
        if (Tables.UnitKindWordAt(kindBase, 30) == 5)
            return ManageBarbarianSeaTransport(participantIndex, troopIndex, pos, ax, bx);

        return ManageBarbarianFieldUnit(participantIndex, troopIndex, pos, ax, bx, may);
    }

    /// <summary>
    /// Moves a barbarian ship. It is disbanded when byte 10 is 255. It unloads beside a free land
    /// tile while within 8 tiles of a city, and steers toward any neighbouring tile owned by a
    /// participant above 0. Otherwise it picks a raid target city once and keeps it in bytes 6 and
    /// 7.
    /// </summary>
    ushort ManageBarbarianSeaTransport(short participantIndex, short troopIndex, ushort unitAddress, ushort unitHorizontal, ushort unitVertical)
    {
        if (Troops.PullAt(unitAddress, 10) == 255)
        {
            Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
            return 32;
        }

        // FindNearestCity leaves its distance in Search.FoundDistance, which the landing test
        // below reads on every pass of the loop.
        var nearestCity = Owner.Helpers.FindNearestCity((short)unitHorizontal, (short)unitVertical);
        for (ushort direction = 1; (short)direction <= 8; direction++)
        {
            // The direction tables are indexed by direction times two, so direction 3 reads entry
            // 6.
            var direction2 = (ushort)(direction << 1);
            var horizontal2 = (ushort)Owner.Routing.TunePosition((short)Tables.DirectionHorizontalAt(direction2) + (short)unitHorizontal);
            var vertical = (ushort)(Tables.DirectionVerticalAt(direction2) + unitVertical);

            // A landing tile must be land (terrain other than 10), lack improvement bit 1, have no
            // owner and lie in rows 2..47. No owner means ObtainTileOwner returned 65535, so
            // adding 1 wraps to 0.
            if ((short)Search.FoundDistance <= 8 &&
                Owner.MapOperations.ObtainTerrainType((short)horizontal2, (short)vertical) != 10 &&
                ((byte)Owner.MapOperations.ObtainTileImprovements((short)horizontal2, (short)vertical) & 1) == 0 &&
                (ushort)(Owner.MapOperations.ObtainTileOwner((short)horizontal2, (short)vertical) + 1) == 0 &&
                (short)vertical > 1 && (short)vertical < 48)
            {
                var sight = (sbyte)(byte)Owner.World.ChartSight[horizontal2, vertical];
                // Bit for the human participant in the sight mask. The warning appears only when
                // the human has seen the landing tile and the nearest city belongs to the human.
                var playerBit = (ushort)(1 << (byte)(Owner.World.PersonParticipantIndex & 255));
                if ((sight & (short)playerBit) != 0 && Owner.World.Towns[nearestCity].ParticipantIndex == Owner.World.PersonParticipantIndex)
                {
                    var continentIdentifier = Owner.MapOperations.ObtainContinentIdentifier(Owner.World.Towns[nearestCity].Place.X, Owner.World.Towns[nearestCity].Place.Y);
                    // The warning is further limited to landings on the same continent as that
                    // city.
                    if (Owner.MapOperations.ObtainContinentIdentifier((short)horizontal2, (short)vertical) == continentIdentifier)
                    {
                        var onlyOurPlayer = (byte)(1 << (byte)(Owner.World.PersonParticipantIndex & 255));
                        // Sets the human's bit in byte 9 of the ship before the dialog is shown.
                        Troops.AssignAt(unitAddress, 9, (byte)(Troops.PullAt(unitAddress, 9) | onlyOurPlayer));

                        // Panning the map
                        Owner.UnitOperations.PanMapToPosition(Owner.World.PersonParticipantIndex, (short)horizontal2, (short)vertical);

                        // Warn the human player of the raiders
                        Screen.DialogStyle = 3;
                        Owner.Words.Set("Barbarian raiding party\nlands near ");
                        // The nearest city is looked up again from the landing tile rather than
                        // from the ship, so the dialog names the city closest to the landing.
                        nearestCity = Owner.Helpers.FindNearestCity((short)horizontal2, (short)vertical);
                        Owner.Conquest.ObtainCityLabel((short)nearestCity);
                        Owner.Words.Append("!\nCitizens are alarmed.\n");
                        Owner.TurnHooks.ShowDialog(47622, 100, 32);
                    }
                }

                // Every landing, seen or not, merges the tile's sight mask into byte 9. Byte 4 is
                // then zeroed and 117 returned.
                var blockExtra = (byte)Owner.World.ChartSight[horizontal2, vertical];
                Troops.AssignAt(unitAddress, 9, (byte)(Troops.PullAt(unitAddress, 9) | blockExtra));
                Troops.AssignAt(unitAddress, 4, 0);
                return 117;
            }

            // Read as signed, an owner of 65535 is -1 and the barbarians' 0 is not above 0. So
            // only tiles held by participants 1 and up draw the ship, tried in direction order
            // 1..8.
            if ((short)Owner.MapOperations.ObtainTileOwner((short)horizontal2, (short)vertical) > 0)
                return direction;
        }

        // A raid target is chosen only when the ship has none (byte 6 is 255). All 128 city slots
        // are scanned, and slots marked 255 are skipped.
        if (Troops.PullAt(unitAddress, 6) == 255)
        {
            short bestScore = 0;
            ushort winningEntry = 0;
            for (ushort entry = 0; entry < 128; entry++)
            {
                var cityMarker = Owner.World.Towns[entry].ConditionMarker;
                if (cityMarker is not 255)
                {
                    // The distance already has 1 added. A city with 150 plunder 9 tiles away
                    // therefore scores (150 + 50) / 10 = 20. The strict comparison keeps the
                    // lowest slot index on ties.
                    var distance = (ushort)(Owner.Helpers.ObtainDistance((short)unitHorizontal, Owner.World.Towns[entry].Place.X, (short)unitVertical, Owner.World.Towns[entry].Place.Y) + 1);
                    // raidProfitabilityScore = (plunder + 50) / (distance + 1)
                    var profit = (short)Owner.Conquest.ComputeCityPlunder((short)entry);
                    var raidProfitabilityScore = CentralProcessor.SignedQuotient((short)(profit + 50), (short)distance);
                    if (raidProfitabilityScore > bestScore)
                    {
                        bestScore = raidProfitabilityScore;
                        winningEntry = entry;
                    }
                }
            }

            // A best score of 0 means no city scored at least 1, which includes the case where no
            // city exists at all.
            if (bestScore is 0)
            {
                // Nothing worth raiding
                Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
                return 32;
            }

            // Bytes 6 and 7 hold the destination; 255 in byte 6 means no destination.
            Troops.AssignAt(unitAddress, 6, (byte)(sbyte)Owner.World.Towns[winningEntry].Place.X);
            Troops.AssignAt(unitAddress, 7, (byte)(sbyte)Owner.World.Towns[winningEntry].Place.Y);
        }

        return 0;
    }

    /// <summary>
    /// Moves a barbarian land or sea unit by scoring its eight neighbours. Before scoring it may
    /// hold in a city, disband far from any city, route toward a rich nearby city, or apply the
    /// special handling for kind 26.
    /// </summary>
    ushort ManageBarbarianFieldUnit(short participantIndex, short troopIndex, ushort unitAddress, ushort unitHorizontal, ushort unitVertical, ushort mayOccupyCurrent)
    {
        var nearestCity = Owner.Helpers.FindNearestCity((short)unitHorizontal, (short)unitVertical);
        // FoundDistance 0 means the unit stands on the nearest city. It stays there (102) if byte
        // 10 is 255 or its role word is 2.
        if (Search.FoundDistance == 0)
        {
            if (Troops.PullAt(unitAddress, 10) == 255)
                return 102;

            var occupier = Troops.PullAt(unitAddress, 3);
            var unitBase = (ushort)(34 * (sbyte)occupier);
            if (Tables.UnitKindWordAt(unitBase, 30) == 2)
                // Defenders hold the city
                return 102;
        }

        // 0xFFFE marks "no preferred sign". Math.Sign yields only -1, 0 or 1 (65535, 0 or 1 as
        // ushort), so it cannot equal any value Math.Sign produces.
        ushort roleV = 0xFFFE;
        ushort roleH = 0xFFFE;
        // Runs one turn in four per unit, offset by troop index; for troop 6 it fires on rounds 2,
        // 6, 10 and so on. It disbands units that are off the nearest city's continent or more
        // than 8 tiles from it.
        if (((byte)((byte)(sbyte)troopIndex + (byte)(Owner.World.RoundTally & 0xFF)) & 3) == 0)
        {
            var continentIdentifier = Owner.MapOperations.ObtainContinentIdentifier(Owner.World.Towns[nearestCity].Place.X, Owner.World.Towns[nearestCity].Place.Y);
            if (Owner.MapOperations.ObtainContinentIdentifier((short)unitHorizontal, (short)unitVertical) != continentIdentifier || (short)Search.FoundDistance > 8)
            {
                // Peace and quiet
                Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
                return 32;
            }
        }

        // 65535 means FindNearestCity found no city.
        if (nearestCity != 65535)
        {
            var continentIdentifier = Owner.MapOperations.ObtainContinentIdentifier(Owner.World.Towns[nearestCity].Place.X, Owner.World.Towns[nearestCity].Place.Y);
            var unitContinent = Owner.MapOperations.ObtainContinentIdentifier((short)unitHorizontal, (short)unitVertical);
            // Preferred signs are set only when the city's owner has its bit in ParticipantMarkers
            // and shares the unit's continent. For example, a city at (20, 10) seen from (23, 10)
            // gives roleH 65535 (-1) and roleV 0.
            var cityBit = ((ushort)(1 << (byte)Owner.World.Towns[nearestCity].ParticipantIndex) & (ushort)Owner.World.ParticipantMarkers);
            if (unitContinent == continentIdentifier && cityBit != 0)
            {
                roleH = (ushort)Math.Sign((short)((short)Owner.World.Towns[nearestCity].Place.X - (short)unitHorizontal));
                roleV = (ushort)Math.Sign((short)((short)Owner.World.Towns[nearestCity].Place.Y - (short)unitVertical));
            }
        }

        ushort targetParticipant = (ushort)Owner.World.Towns[nearestCity].ParticipantIndex;
        // The preference is dropped when the nearest city belongs to this same participant, or
        // when its owner has fewer than 2 towns and under 100 gold.
        if ((ushort)participantIndex == targetParticipant ||
            Owner.World.Participants[targetParticipant].TownTally < 2 && Owner.World.Participants[targetParticipant].Gold < 100)
        {
            roleH = 0xFFFE;
            roleV = 0xFFFE;
        }

        // With a preference set, the unit routes to that city through CarryOutGoto. The low byte
        // of the route is kept in byte 8, which the scoring below rewards as the previous heading.
        if (roleH != 0xFFFE)
        {
            Troops.AssignAt(unitAddress, 6, (byte)(sbyte)Owner.World.Towns[nearestCity].Place.X);
            Troops.AssignAt(unitAddress, 7, (byte)(sbyte)Owner.World.Towns[nearestCity].Place.Y);
            var route = Owner.Routing.CarryOutGoto(participantIndex, troopIndex);
            Troops.AssignAt(unitAddress, 8, (byte)(route & 0xFF));
        }

        // The destination is cleared whatever happened above, so the goto target never outlives
        // this call.
        Troops.AssignAt(unitAddress, 6, 255);
        // Kind 26 units follow separate rules. On land, if byte 10 names another record whose kind
        // is not 26, the unit returns 32.
        if (Troops.PullAt(unitAddress, 3) == 26)
        {
            var troopTerrain = Owner.MapOperations.ObtainTerrainType((sbyte)Troops.PullAt(unitAddress, 1), (sbyte)Troops.PullAt(unitAddress, 2));
            var sentry = Troops.PullAt(unitAddress, 10);
            if (sentry is not 255 && troopTerrain is not 10)
            {
                // Byte 10 holds another troop index, and that record is found at the same 12-byte
                // stride.
                var sentryBase = (ushort)(12 * (sbyte)sentry);
                var strategicBase = (ushort)(participantIndex * 1536 + sentryBase);
                if (Troops.PullAt(strategicBase, 3) is not 26)
                    // Hands off.
                    return 32;
            }

            var distance = (short)Search.FoundDistance;
            // On terrain 10, a kind-26 unit within 2 tiles of the nearest city is disbanded.
            if (troopTerrain is 10)
            {
                if (distance < 3)
                {
                    Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
                    return 32;
                }
            }
            else
            {
                // FindNearestUnit overwrites Search.FoundDistance, so the city distance was copied
                // into distance beforehand.
                var nearestUnit = Owner.Helpers.FindNearestUnit(participantIndex, troopIndex, (sbyte)Troops.PullAt(unitAddress, 1), (sbyte)Troops.PullAt(unitAddress, 2));
                if ((short)Search.FoundDistance <= 3)
                {
                    // A unit of another kind within 3 tiles becomes the destination, taken from
                    // its bytes 1 and 2.
                    var paired = (ushort)((ushort)participantIndex * 1536 + nearestUnit * 12);
                    if (Troops.PullAt(paired, 3) != 26)
                    {
                        Troops.AssignAt(unitAddress, 6, Troops.PullAt(paired, 1));
                        Troops.AssignAt(unitAddress, 7, Troops.PullAt(paired, 2));
                        return 0;
                    }
                }

                // The leash changes with the round. On round 13 it is (13 & 7) + 4 = 9, so a unit
                // 10 tiles from the nearest city is disbanded; on round 8 the leash shrinks to 4.
                if ((short)(((ushort)Owner.World.RoundTally & 7) + 4) <= distance)
                {
                    Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
                    return 32;
                }
            }
        }

        ushort headingDirection = 0;
        short bestTotal = -999;
        // Scores every neighbour the unit may enter and keeps the first highest. bestTotal starts
        // at -999 so that even negative scores can win.
        for (ushort direction = 1; (short)direction < 9; direction++)
        {
            var unitBase = (ushort)(direction << 1);
            var tileHorizontal = (ushort)Owner.Routing.TunePosition((sbyte)Troops.PullAt(unitAddress, 1) + (short)Tables.DirectionHorizontalAt(unitBase));
            var tileVertical = (ushort)(Troops.PullAt(unitAddress, 2) + Tables.DirectionVerticalAt(unitBase));
            var terrain = Owner.MapOperations.ObtainTerrainType((short)tileHorizontal, (short)tileVertical);

            // Sea units move on water only, all others on land only
            var tileTerrain = (ushort)(terrain == 10 ? 1 : 0);
            var unitKind2 = Troops.PullAt(unitAddress, 3);
            var unitKindReference = (ushort)(34 * (sbyte)unitKind2);
            // Word 14 equal to 2 marks a sea unit. A tile counts only when its water flag matches
            // the unit and CheckMapLimits accepts it.
            if ((ushort)(Tables.UnitKindWordAt(unitKindReference, 14) == 2 ? 1 : 0) == tileTerrain &&
                Owner.MapOperations.CheckMapLimits((short)tileHorizontal, (short)tileVertical) != 0)
            {
                var tileUnit = Owner.MapOperations.ObtainUnitAtTile((short)tileHorizontal, (short)tileVertical);
                short tileScore = 0;
                // A kind-26 unit gains 99 next to its own units and loses 99 next to anyone
                // else's. It then adds a DrawInteger(4) roll, terrain field 12 and four times the
                // tile's distance to its nearest city.
                if (Troops.PullAt(unitAddress, 3) == 26)
                {
                    if (tileUnit != 65535)
                    {
                        // Search.FoundPlayer is read as the owner of the unit that
                        // ObtainUnitAtTile just found.
                        var player = Search.FoundPlayer;
                        tileScore = (short)(tileScore + ((ushort)participantIndex == player ? 99 : -99));
                    }

                    // Called only to set FoundDistance, which the score reads next.
                    Owner.Helpers.FindNearestCity((short)tileHorizontal, (short)tileVertical);
                    var random = (short)Owner.Runtime.Dice.DrawInteger(4);
                    var terrainByte = (sbyte)Tables.TerrainField(terrain, 12);
                    var distanceDouble = (short)(Search.FoundDistance << 2);
                    // tileScore += terrain[12] + dice + 4 * city distance
                    tileScore += (short)(random + (short)terrainByte + distanceDouble);
                }
                else
                {
                    // A neighbouring city tile (improvement bit 1) owned by another participant is
                    // attacked at once by returning its direction, unless the unit itself is at
                    // sea.
                    if (((byte)Owner.MapOperations.ObtainTileImprovements((short)tileHorizontal, (short)tileVertical) & 1) != 0 &&
                        Owner.MapOperations.ObtainTileOwnerBits((short)tileHorizontal, (short)tileVertical) != (ushort)participantIndex)
                    {
                        // No attack on a city from the sea
                        if (Owner.MapOperations.ObtainTerrainType((short)unitHorizontal, (short)unitVertical) == 10)
                            continue;

                        // Attack the foreign city
                        return direction;
                    }

                    // Example: a foreign, improved tile with a roll of 3 scores 4 + 6 + 3 = 13
                    // before the unit checks below.
                    var random = (ushort)Owner.Runtime.Dice.DrawInteger(6);
                    var terrainByte = ((byte)Owner.MapOperations.ObtainTileImprovements((short)tileHorizontal, (short)tileVertical) & 6) != 0 ? (ushort)6 : (ushort)0;
                    // tileScore = (foreign tile ? 4 : 0) + (improved tile ? 6 : 0) + dice
                    tileScore = (short)((Owner.MapOperations.ObtainTileOwnerBits((short)tileHorizontal, (short)tileVertical) == (ushort)participantIndex ? 0 : 4) + terrainByte + random);
                    if (tileUnit != 65535)
                    {
                        var player = Search.FoundPlayer;
                        // Moving onto an own unit is allowed only from the sea, and it costs 20.
                        if ((ushort)participantIndex == player)
                        {
                            // We see one of our units: only join it from the sea
                            if (Owner.MapOperations.ObtainTerrainType((short)unitHorizontal, (short)unitVertical) != 10)
                                continue;

                            tileScore -= 20;
                        }
                        else
                        {
                            // We see a hostile unit: no attack from the sea
                            if (Owner.MapOperations.ObtainTerrainType((short)unitHorizontal, (short)unitVertical) == 10)
                                continue;

                            // The foreign unit's kind is read from its own record. Any kind other
                            // than 26 adds 99, which outweighs every other bonus in this branch.
                            var enemyStrategicBase = (ushort)(player * 1536 + tileUnit * 12);
                            var enemyKind = Troops.PullAt(enemyStrategicBase, 3);
                            if (enemyKind != 26)
                                tileScore += 99;
                        }
                    }

                    // When the current tile passed MayOccupyTile, a land unit (word 14 equal to 0)
                    // skips empty tiles that pass it too.
                    if (mayOccupyCurrent != 0)
                    {
                        var kind2 = Troops.PullAt(unitAddress, 3);
                        var kindReference = (ushort)(34 * (sbyte)kind2);
                        if (Tables.UnitKindWordAt(kindReference, 14) == 0 && tileUnit == 65535 &&
                            Owner.UnitOperations.MayOccupyTile(participantIndex, (short)tileHorizontal, (short)tileVertical) != 0)
                            continue;
                    }

                    // Keeping the heading stored in byte 8 adds 6. Each sign that matches the city
                    // preference adds 2.
                    if ((ushort)(sbyte)Troops.PullAt(unitAddress, 8) == direction)
                        tileScore += 6;

                    if (Tables.DirectionHorizontalAt(unitBase) == roleH)
                        tileScore += 2;

                    if (Tables.DirectionVerticalAt(unitBase) == roleV)
                        tileScore += 2;
                }

                if (tileScore > bestTotal)
                {
                    bestTotal = tileScore;
                    headingDirection = direction;
                }
            }
        }

        // A unit in a city with byte 10 at 255 stays (32) unless the best move scored 99 or more.
        if (((byte)Owner.MapOperations.ObtainTileImprovements((short)unitHorizontal, (short)unitVertical) & 1) != 0 &&
            Troops.PullAt(unitAddress, 10) == 255 && bestTotal < 99)
            // Don't walk out of a town unless we want to attack.
            return 32;

        // The chosen direction is stored in byte 8 for next turn's heading bonus. It is 0 if no
        // neighbour qualified.
        Troops.AssignAt(unitAddress, 8, (byte)(headingDirection & 0xFF));
        return headingDirection;
    }

    /// <summary>
    /// Builds the unit accessor on the owner's processor.
    /// </summary>
    public ComputerPlayer(IGameEngine owner) : base(owner)
    {
        troops = new(owner.Processor);
    }

    /// <summary>
    /// Runs one participant's turn. The counting steps run for every participant; the rest runs
    /// only for computer participants other than 0.
    /// </summary>
    public void OperateComputerTurn(short participantIndex)
    {
        using var journalScope = Processor.Journal.Scope($"OperateAITurn({participantIndex})");
        // CountUnits must come first. It clears the block grid and the continent forces that
        // CountOwnCity later adds to, and it updates the TroopTally that CountCities turns into
        // its ratio.
        CountUnits(participantIndex);
        var unitCitiesCount = CountCities(participantIndex);
        CountUsedBlocks(participantIndex);
        ChooseContinentApproaches(participantIndex);
        if (participantIndex is not 0 && !Owner.World.IsHuman(participantIndex))
        {
            var player = Owner.World.Participants[participantIndex];
            // A participant with neither colonists nor towns is destroyed. The human participant
            // is never destroyed here.
            if (player.ColonistTally is 0 && player.TownTally is 0 && participantIndex != Owner.World.PersonParticipantIndex)
            {
                Owner.NewGameWizard.DestroyCivilization(participantIndex, 0);
            }
            // Government is reconsidered one round in eight, offset by the participant index.
            if (((byte)participantIndex + (byte)Owner.World.RoundTally & 7) is 0)
            {
                ChooseGovernment(participantIndex);
            }

            // The ratio from CountCities becomes the starting send count for every location slot
            // in DirectUnits.
            UpgradeUnits(participantIndex);
            DirectUnits(participantIndex, unitCitiesCount);
        }
    }

    /// <summary>
    /// Returns an index into the 20 by 13 grid of 4 by 4 tile blocks in segment 14194. Tile (37,
    /// 22) falls in block (9, 5), at 9272 + 9 * 13 + 5 = 9394.
    /// </summary>
    static ushort Block(int horizontalLocation, int verticalLocation) =>
        (ushort)((9272 + (horizontalLocation >> 2) * 13) + (verticalLocation >> 2));

    /// <summary>
    /// The strategic location table is four parallel byte arrays with 32 slots per participant,
    /// indexed by participant * 32 + slot; participant 3, slot 4 uses offset 100 in each array.
    /// This array holds the slot's role, 255 when the slot is free.
    /// </summary>
    static ushort LocationRole(int participantIndex, int locationIndex) =>
        (ushort)(58050 + (participantIndex << 5) + locationIndex);

    /// <summary>
    /// Horizontal place of each slot.
    /// </summary>
    static ushort LocationHorizontal(int participantIndex, int locationIndex) =>
        (ushort)(58776 + (participantIndex << 5) + locationIndex);

    /// <summary>
    /// Vertical place of each slot.
    /// </summary>
    static ushort LocationVertical(int participantIndex, int locationIndex) =>
        (ushort)(59288 + (participantIndex << 5) + locationIndex);

    /// <summary>
    /// Priority of each slot, read as signed; new requests are inserted ahead of the first
    /// lower-priority slot.
    /// </summary>
    static ushort LocationPriority(int participantIndex, int locationIndex) =>
        (ushort)(45758 + (participantIndex << 5) + locationIndex);

    /// <summary>
    /// Rebuilds the participant's unit totals. It clears the town, guard and assault sums of all 16
    /// continents, the block grid, martial might and both unit tallies, then counts every live unit
    /// except kind 25.
    /// </summary>
    void CountUnits(short participantIndex)
    {
        var player = Owner.World.Participants[participantIndex];
        for (ushort landmassIndex = 0; landmassIndex < 16; landmassIndex++)
        {
            player.Landmasses[landmassIndex].TownTally = 0;
            player.Landmasses[landmassIndex].Guard = 0;
            player.Landmasses[landmassIndex].Assault = 0;
        }

        // Clears all 260 grid bytes; every participant's turn starts from an empty grid.
        for (ushort row = 0; row < 20; row++)
        {
            for (ushort column = 0; column < 13; column++)
                Processor.EmitByte(14194, (ushort)(9272 + (row * 13) + column), 0);
        }

        player.MartialMight = 0;
        player.ColonistTally = 0;
        player.TroopTally = 0;
        for (short troopIndex = 0; troopIndex < 128; troopIndex++)
        {
            var unitOccupier = troops.Pull(participantIndex, troopIndex, 3);
            // 255 marks an empty record. Kind 25 is left out of the tallies and out of CountUnit,
            // and kind 0 counts as a colonist.
            if (unitOccupier is not 255 && unitOccupier is not 25)
            {
                if (unitOccupier is 0)
                    player.ColonistTally++;
                else
                    player.TroopTally++;

                CountUnit(participantIndex, troopIndex);
            }
        }
    }

    /// <summary>
    /// Adds one unit to martial might and its continent's sums, refreshes bit 0x10 of its byte 0,
    /// and marks its block in the grid.
    /// </summary>
    void CountUnit(short participantIndex, short troopIndex)
    {
        var player = Owner.World.Participants[participantIndex];
        var troopRole = troops.TroopKind(participantIndex, troopIndex);
        // martialMight = unitOffense + unitDefense
        player.MartialMight += (short)(Tables.UnitKindWord(troopRole, 20) + Tables.UnitKindWord(troopRole, 22));
        // Bit 0x10 is cleared, then set again when CheckTileOccupation reports something or when a
        // land unit is at sea. DirectUnits skips units with this bit.
        var someMask = troops.Pull(participantIndex, troopIndex, 0);
        troops.Assign(participantIndex, troopIndex, 0, (byte)(someMask & ~0x10));
        if (Owner.UnitOperations.CheckTileOccupation(participantIndex, troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2)) is not 0)
        {
            someMask = troops.Pull(participantIndex, troopIndex, 0);
            troops.Assign(participantIndex, troopIndex, 0, (byte)(someMask | 0x10));
        }

        // Only units on land add to a continent's assault (word 22) and guard (word 20).
        if (Owner.MapOperations.ObtainTerrainType(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2)) is not 10)
        {
            // Count forces on land
            var continentIdentifier = Owner.MapOperations.ObtainContinentIdentifier(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2));
            troopRole = troops.TroopKind(participantIndex, troopIndex);
            player.Landmasses[continentIdentifier].Assault += (short)Tables.UnitKindWord(troopRole, 22);
            player.Landmasses[continentIdentifier].Guard += (short)Tables.UnitKindWord(troopRole, 20);
        }
        else if (Tables.UnitKindWord(troops.TroopKind(participantIndex, troopIndex), 14) is 0)
        {
            // Land unit at sea: it is aboard a ship
            someMask = troops.Pull(participantIndex, troopIndex, 0);
            troops.Assign(participantIndex, troopIndex, 0, (byte)(someMask | 0x10));
        }

        // Grid byte bits: bit 0 marks an own city (set by CountOwnCity), and bit role + 1 marks a
        // unit of that role. Role 0 therefore sets 0x02 and role 2 sets 0x08.
        var unitOccupier = (byte)Tables.UnitKindWord(troops.TroopKind(participantIndex, troopIndex), 30);
        var unitMask = (byte)(2 << unitOccupier);
        var unitTile = Block(troops.Pull(participantIndex, troopIndex, 1), troops.Pull(participantIndex, troopIndex, 2));
        Processor.EmitByte(14194, unitTile, (byte)(Processor.PullByte(14194, unitTile) | unitMask));
    }

    /// <summary>
    /// Counts cities, files strategic location requests, and returns the ratio passed to
    /// DirectUnits. With 50 troops the ratio is 50 / 8 = 6; with 10 troops it is 1, raised to the
    /// floor of 3.
    /// </summary>
    ushort CountCities(short participantIndex)
    {
        var player = Owner.World.Participants[participantIndex];
        // unitToCityRatio = PlayerTroopTally / 8 clamped 3…99
        var unitToCityRatio = (ushort)Owner.Helpers.ClampValue(player.TroopTally / 8, 3, 99);
        player.GrandTownExtent = 0;
        player.TownTally = 0;
        // Clears the 28 production counters, which CountOwnCity refills through StartMaking.
        for (var township = 0; township < 28; township++)
            player.TroopsInsideMaking[township] = 0;

        for (short townIndex = 0; townIndex < 128; townIndex++)
        {
            var city = Owner.World.Towns[townIndex];
            if (city.ConditionMarker is not 255)
            {
                // Foreign cities that pass MayAimAtCity are requested as role-1 locations, at
                // priority 3 if walled and 5 otherwise.
                if (city.ParticipantIndex == participantIndex)
                    CountOwnCity(participantIndex, townIndex);
                else if (MayAimAtCity(participantIndex, townIndex))
                    SendUnitToStrategicLocation(participantIndex, (short)city.Place.X, (short)city.Place.Y, 1, (short)(city.Has(CityStructure.Walls) ? 3 : 5));

                // Any city, own or foreign, with no unit on its tile and a first Unfamiliar byte
                // of 255 is requested as a role-2 location, at priority 4 if own and 2 if foreign.
                if (Owner.MapOperations.ObtainUnitAtTile(city.Place.X, city.Place.Y) == 65535 && (byte)city.Unfamiliar[0] == 255)
                    SendUnitToStrategicLocation(participantIndex, (short)city.Place.X, (short)city.Place.Y, 2, (short)(city.ParticipantIndex == participantIndex ? 4 : 2));
            }
        }

        return unitToCityRatio;
    }

    /// <summary>
    /// Adds an own city to the town tallies, its size to GrandTownExtent, its production to the
    /// counters and bit 0 to its grid block. Each kind held in its two Unfamiliar bytes (low 6
    /// bits, skipping 255) is added to might and to the continent's forces.
    /// </summary>
    void CountOwnCity(short participantIndex, short townIndex)
    {
        var player = Owner.World.Participants[participantIndex];
        var city = Owner.World.Towns[townIndex];
        player.TownTally++;
        player.Landmasses[Owner.MapOperations.ObtainContinentIdentifier(city.Place.X, city.Place.Y)].TownTally++;
        player.GrandTownExtent += city.TrueExtent;
        player.StartMaking(city.PresentMakingIndex);
        var unitTile = Block(city.Place.X, city.Place.Y);
        Processor.EmitByte(14194, unitTile, (byte)(Processor.PullByte(14194, unitTile) | 1));
        for (ushort whichFamiliarity = 0; whichFamiliarity < 2; whichFamiliarity++)
        {
            if ((byte)city.Unfamiliar[whichFamiliarity] is not 255)
            {
                var troopKind = (sbyte)((byte)city.Unfamiliar[whichFamiliarity] & 63);
                // martialMight = unitOffense + unitDefense
                player.MartialMight += (short)(Tables.UnitKindWord(troopKind, 20) + Tables.UnitKindWord(troopKind, 22));
                // Count forces in city
                var familiarityContinentIdentifier = Owner.MapOperations.ObtainContinentIdentifier(city.Place.X, city.Place.Y);
                troopKind = (sbyte)((byte)city.Unfamiliar[whichFamiliarity] & 63);
                player.Landmasses[familiarityContinentIdentifier].Assault += (short)Tables.UnitKindWord(troopKind, 22);
                player.Landmasses[familiarityContinentIdentifier].Guard += (short)Tables.UnitKindWord(troopKind, 20);
            }
        }
    }

    /// <summary>
    /// Decides whether a foreign city may be requested as a target. While RoundTally times
    /// HardnessTier is at most 200 (until round 100 at tier 2), human cities this participant has
    /// not seen are skipped. Treaty partners are always skipped, and each round one city index in
    /// four is skipped in rotation.
    /// </summary>
    bool MayAimAtCity(short participantIndex, short townIndex)
    {
        var city = Owner.World.Towns[townIndex];
        if ((short)(Owner.World.RoundTally * Owner.World.HardnessTier) <= 200)
        {
            if ((Owner.World.ChartSight[city.Place.X, city.Place.Y] & (1 << participantIndex)) == 0 && Owner.World.PersonParticipantIndex == city.ParticipantIndex)
                return false;
        }

        // Relations & 258 equal to 2 means bit 2 set and bit 256 clear, which the code treats as a
        // treaty.
        if ((Owner.World.Participants[participantIndex].Relations[city.ParticipantIndex] & 258) is 2)
            // Under treaty
            return false;
        // The skip rotation: city 5 on round 3 gives (5 + 3) & 3 = 0, so that city is skipped that
        // round.
        return ((byte)townIndex + (byte)Owner.World.RoundTally & 3) is not 0;
    }

    /// <summary>
    /// SoilTally becomes the number of non-empty grid blocks, from 0 to 260.
    /// </summary>
    void CountUsedBlocks(short participantIndex)
    {
        var player = Owner.World.Participants[participantIndex];
        player.SoilTally = 0;
        // Count the occupied blocks of 4 by 4 tiles
        for (ushort tableColumn = 0; tableColumn < 20; tableColumn++)
        {
            for (ushort tableRow = 0; tableRow < 13; tableRow++)
            {
                if (Processor.PullByte(14194, (ushort)(9272 + (tableColumn * 13) + tableRow)) != 0)
                    player.SoilTally++;
            }
        }
    }

    /// <summary>
    /// Resets this participant's per-turn continent state and the war flag, then reviews continents
    /// 1..14. Continent 0 is left at approach 0.
    /// </summary>
    void ChooseContinentApproaches(short participantIndex)
    {
        var player = Owner.World.Participants[participantIndex];
        player.Landmasses[0].Approach = 0;
        // Clears this participant's word in the table at 59062, whose entries are 32 bytes apart.
        Processor.EmitWord((ushort)Processor.SegmentData.Word, (ushort)((ushort)(participantIndex << 5) + 59062), 0);
        Turn.HumanContinentAttackers &= (ushort)~(1 << participantIndex);
        Turn.PlayerAtWar = 0;
        // Turn.PlayerAtWar becomes 1 if relations & 3 equals 1 with any participant from 1 to 7.
        for (ushort whichPlayer = 1; whichPlayer < 8; whichPlayer++)
        {
            if ((player.Relations[whichPlayer] & 3) is 1)
                Turn.PlayerAtWar = 1;
        }

        for (ushort continentIndex = 1; continentIndex < 15; continentIndex++)
            ChooseContinentApproach(participantIndex, continentIndex);
    }

    /// <summary>
    /// Chooses one continent's approach from the forces of participants 1..7 and the towns of
    /// participant 0 there. Later rules override earlier ones: first 5 or 0 from crowding, then 1
    /// for a threat, then 2 for lurking forces. Last, 1 applies when this participant has neither
    /// assault nor towns there, unless only peaceful participants have assault on it.
    /// </summary>
    void ChooseContinentApproach(short participantIndex, ushort continentIndex)
    {
        var player = Owner.World.Participants[participantIndex];
        var landmass = player.Landmasses[continentIndex];
        short townthreatForces = 0;
        short oland = 0;
        ushort friendlyAssaultForces = 0;
        short friendlyTownTally = 0;
        short allForceForces = 0;
        // The previous approach is kept so a change can be detected at the end.
        var landingGrounds = landmass.Approach;

        for (ushort whichPlayer = 1; whichPlayer < 8; whichPlayer++)
        {
            var playerLandmass = Owner.World.Participants[whichPlayer].Landmasses[continentIndex];
            if (playerLandmass.Assault is not 0)
            {
                // Another participant's assault matters only if its guard exceeds a quarter of
                // ours or it has towns there, and it is at war (relations & 3 is 1) or has
                // relation bit 256.
                if ((short)(landmass.Guard / 4) < playerLandmass.Guard || playerLandmass.TownTally is not 0)
                {
                    if ((player.Relations[whichPlayer] & 3) is 1 || (player.Relations[whichPlayer] & 256) is not 0)
                    {
                        // Such forces count as a town threat when their assault is below our
                        // guard, their guard is below our assault, or we have no towns there;
                        // otherwise they count as lurkers. The loop does not skip this
                        // participant's own index.
                        if (playerLandmass.Assault < landmass.Guard || playerLandmass.Guard < landmass.Assault || landmass.TownTally is 0)
                        {
                            // Town threat
                            townthreatForces++;
                        }
                        else
                        {
                            // Lurkers
                            oland++;
                        }
                    }
                }
            }

            // A human at peace with us who outguards half our guard plus our assault also counts
            if (playerLandmass.Assault is not 0 && whichPlayer == Owner.World.PersonParticipantIndex &&
                (player.Relations[whichPlayer] & 2) is not 0 &&
                (short)(CentralProcessor.SignedQuotient(landmass.Guard, (short)2) + landmass.Assault) < playerLandmass.Guard)
            {
                oland++;
            }

            // The totals include every participant 1..7, whatever the relations.
            allForceForces += playerLandmass.Assault;
            friendlyTownTally += playerLandmass.TownTally;

            if (playerLandmass.Assault is not 0)
            {
                // Bit 1 records assault by a participant at peace (relations bit 2); bit 2 records
                // assault by any other participant.
                friendlyAssaultForces |= (ushort)((player.Relations[whichPlayer] & 2) != 0 ? 1 : 2);
            }
        }

        // Towns of participant 0 always count as a threat.
        if (Owner.World.Participants[0].Landmasses[continentIndex].TownTally is not 0)
            // Barbarian positions are threats
            townthreatForces++;

        // Doubled assault forces exceed the continent's stored capacity,
        // or the cities need more room than the continent offers
        var weekassaulting = (short)(landmass.Assault + allForceForces << 1) > (short)Processor.PullGlobalWord((ushort)((continentIndex << 1) + 56574)) ||
                             (short)(((landmass.TownTally + friendlyTownTally) * 6) + 2) > Owner.World.Landmasses[continentIndex].ConstructionSpotTally;

        // Crowding example: own assault 10 plus total assault 30 gives (10 + 30) * 2 = 80,
        // compared with the stored word for this continent. Approach 5 also requires technology 7.
        landmass.Approach =
            (short)(weekassaulting && Owner.Advisors.PlayerKnowsTechnology(participantIndex, 7) is not 0 ? 5 : 0);

        if (townthreatForces is not 0)
            landmass.Approach = 1;

        if (oland is not 0)
            landmass.Approach = 2;

        // This last rule overrides all the others.
        if (landmass.Assault is 0 && landmass.TownTally is 0 && friendlyAssaultForces is not 1)
        {
            landmass.Approach = 1;
        }

        // When the approach changes, a computer participant re-picks production in every city on
        // that continent.
        if (landmass.Approach != landingGrounds && !Owner.World.IsHuman(participantIndex))
        {
            // Redo production
            RefreshCityProduction(participantIndex, continentIndex);
        }

        // This participant's bit is set in HumanContinentAttackers when it has assault on a
        // continent where the human holds more than one town.
        if (landmass.Assault is not 0 && Owner.World.Participants[Owner.World.PersonParticipantIndex].Landmasses[continentIndex].TownTally > 1)
        {
            Turn.HumanContinentAttackers |= (ushort)(1 << participantIndex);
        }
    }

    /// <summary>
    /// Picks a government by the first rule that holds: code 1 when AnarchyPressure is positive, 4
    /// with technology 44 and non-negative DemocracyPressure, 3 with technology 43 and more than 10
    /// towns, 2 with technology 5. If none holds, nothing changes.
    /// </summary>
    void ChooseGovernment(short participantIndex)
    {
        if ((short)Turn.AnarchyPressure > 0)
            Owner.Politics.SwitchGovernment(participantIndex, 1);
        else if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, 44) is not 0 &&
                 (short)Turn.DemocracyPressure >= 0)
            Owner.Politics.SwitchGovernment(participantIndex, 4);
        else if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, 43) is not 0 &&
                 Owner.World.Participants[participantIndex].TownTally > 10)
            Owner.Politics.SwitchGovernment(participantIndex, 3);
        else if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, 5) is not 0)
            Owner.Politics.SwitchGovernment(participantIndex, 2);
    }

    /// <summary>
    /// Gives every directable unit a chance to be disbanded or sent to a strategic location.
    /// sentBase is the ratio returned by CountCities.
    /// </summary>
    void DirectUnits(short participantIndex, ushort sentBase)
    {
        // Each slot's send count starts at sentBase rather than 0. The first unit weighs a slot's
        // distance by sentBase, and each later unit by one more.
        ushort[] locationSent = new ushort[32];
        for (int index = 0; index < 32; index++)
            locationSent[index] = sentBase;

        for (short troopIndex = 0; troopIndex < 128; troopIndex++)
        {
            var unitOccupier = troops.Pull(participantIndex, troopIndex, 3);
            // Units with bit 16 in byte 0 are skipped; CountUnit or an earlier assignment sets it.
            // Kind 25 units are not directed here.
            if (unitOccupier is not 255 && (troops.Pull(participantIndex, troopIndex, 0) & 16) is 0)
            {
                // Unit is not inside a ship.
                var mayBeDirected = unitOccupier is not 25;
                if (mayBeDirected && !GiveUpObsoleteUnit(participantIndex, troopIndex,
                        out var horizontalLocation, out var verticalLocation, out var continentIndex))
                {
                    SendUnitToBestLocation(participantIndex, troopIndex, horizontalLocation, verticalLocation,
                        continentIndex, sentBase, locationSent);
                }
            }
        }
    }

    /// <summary>
    /// Returns true after disbanding a unit judged obsolete and idle. The out values are set first,
    /// so the caller can use them when the method returns false.
    /// </summary>
    bool GiveUpObsoleteUnit(short participantIndex, short troopIndex, out short horizontalLocation,
        out short verticalLocation, out ushort continentIndex)
    {
        var player = Owner.World.Participants[participantIndex];
        horizontalLocation = troops.Pull(participantIndex, troopIndex, 1);
        verticalLocation = troops.Pull(participantIndex, troopIndex, 2);
        continentIndex = Owner.MapOperations.ObtainContinentIdentifier(horizontalLocation, verticalLocation);
        // Each unit is checked only one round in 16, offset by its index.
        if (((byte)troopIndex + (byte)Owner.World.RoundTally & 15) is not 0)
            return false;
        var unitKind = troops.TroopKind(participantIndex, troopIndex);
        // Word 12 names a technology. If the participant lacks it, the unit goes on only if it is
        // kind 1 and either the regime kind is above 1 or the continent approach is 5.
        if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, (short)Tables.UnitKindWord(unitKind, 12)) is 0)
        {
            if (player.RegimeKind <= 1 && player.Landmasses[continentIndex].Approach != 5)
                return false;

            if (troops.Pull(participantIndex, troopIndex, 3) != 1)
                return false;
        }

        // Kept: units on a tile CheckTileOccupation flags, units in a city with byte 10 at 255,
        // units at sea, and units on approach-2 continents.
        if (Owner.UnitOperations.CheckTileOccupation(participantIndex, horizontalLocation, verticalLocation) is not 0)
            return false;

        if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0 &&
            troops.Pull(participantIndex, troopIndex, 10) is 255)
            return false;

        if (Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) == 10 ||
            player.Landmasses[continentIndex].Approach is 2)
            return false;

        // Obsolete and idle: disband
        Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
        return true;
    }

    /// <summary>
    /// Picks the slot with the lowest weighted score for one unit, writes that slot's place into
    /// bytes 6 and 7, and counts the send. If no slot qualifies, the unit is left unchanged.
    /// </summary>
    void SendUnitToBestLocation(short participantIndex, short troopIndex, short horizontalLocation,
        short verticalLocation, ushort continentIndex, ushort sentBase, ushort[] locationSent)
    {
        short bestScore = 9999;
        short bestLocation = -1;
        for (short locationIndex = 0; locationIndex < 32; locationIndex++)
        {
            if (LocationFits(participantIndex, troopIndex, locationIndex, continentIndex))
            {
                var score = WeighLocation(participantIndex, troopIndex, locationIndex, horizontalLocation, verticalLocation, locationSent);
                if (score != null)
                {
                    var pairedScore = score.Value;
                    // Lower scores are better, and a slot is taken only when its priority times 4
                    // is at least score / sentBase. With sentBase 3 and priority 2, a weighted
                    // score of 6 passes (8 >= 2) but a score of 30 fails (8 < 10).
                    if (MayTakeLocation(participantIndex, troopIndex, locationIndex, pairedScore, sentBase, locationSent) &&
                        pairedScore < bestScore && (short)((sbyte)Processor.PullByte(Processor.SegmentData.Word, LocationPriority(participantIndex, (ushort)locationIndex)) << 2) >=
                        CentralProcessor.SignedQuotient(pairedScore, (short)sentBase))
                    {
                        bestScore = pairedScore;
                        bestLocation = locationIndex;
                    }
                }
            }
        }

        if (bestLocation == -1)
            // No result anyway
            return;

        troops.Assign(participantIndex, troopIndex, 6, Processor.PullByte(Processor.SegmentData.Word, LocationHorizontal(participantIndex, bestLocation)));
        troops.Assign(participantIndex, troopIndex, 7, Processor.PullByte(Processor.SegmentData.Word, LocationVertical(participantIndex, bestLocation)));
        // Net effect on byte 0: bit 0x10 is set and the low four bits are cleared.
        var someMask = troops.Pull(participantIndex, troopIndex, 0);
        troops.Assign(participantIndex, troopIndex, 0, (byte)(someMask | 0x10));
        someMask = troops.Pull(participantIndex, troopIndex, 0);
        troops.Assign(participantIndex, troopIndex, 0, (byte)(someMask & 0xF0));
        // Raising the count makes this slot score worse for the next unit this turn.
        locationSent[bestLocation]++;
    }

    /// <summary>
    /// A slot fits a unit whose role (word 30) equals the slot's role on the unit's own continent.
    /// Kind 15 units also fit a slot of their role on any continent, and any role-3 slot.
    /// </summary>
    bool LocationFits(short participantIndex, short troopIndex, short locationIndex, ushort continentIndex)
    {
        var scoutRole = Processor.PullByte(Processor.SegmentData.Word, LocationRole(participantIndex, locationIndex));
        var align = (sbyte)scoutRole;
        if (scoutRole == 255)
            return false;
        var unitKind = troops.TroopKind(participantIndex, troopIndex);
        if (Tables.UnitKindWord(unitKind, 30) == (ushort)align)
        {
            // Same addresses as LocationHorizontal and LocationVertical.
            if (Owner.MapOperations.ObtainContinentIdentifier(Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(58776 + (ushort)((ushort)participantIndex << 5) + (ushort)locationIndex)),
                    Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(59288 + (ushort)((ushort)participantIndex << 5) + (ushort)locationIndex))) == continentIndex)
            {
                return true;
            }
        }

        var unitOccupier = troops.Pull(participantIndex, troopIndex, 3);
        if (unitOccupier is not 15)
        {
            return false;
        }

        var colonyRole = (sbyte)Processor.PullByte(Processor.SegmentData.Word, LocationRole(participantIndex, locationIndex));
        return Tables.UnitKindWord((sbyte)unitOccupier, 30) == (ushort)colonyRole || colonyRole is 3;
    }

    /// <summary>
    /// Returns the weighted score of a slot, or null to exclude the slot this round.
    /// </summary>
    short? WeighLocation(short participantIndex, short troopIndex, short locationIndex,
        short horizontalLocation, short verticalLocation, ushort[] locationSent)
    {
        short score;
        sbyte align;
        var unitOccupier = troops.Pull(participantIndex, troopIndex, 3);
        if (unitOccupier is 15)
        {
            // Kind 15 units see only slots whose priority has bit 0 set, and each such slot only
            // in every other pair of rounds, alternating with the slot index.
            if ((Processor.PullByte(Processor.SegmentData.Word, LocationPriority(participantIndex, (ushort)locationIndex)) & 1) == 0 ||
                ((byte)((byte)locationIndex + (byte)(Owner.World.RoundTally >> 1)) & 1) == 0)
                return null;
            var distance = (short)Owner.Helpers.ObtainDistance(horizontalLocation, Processor.PullSignedByte(Processor.SegmentData.Word, LocationHorizontal(participantIndex, locationIndex)), verticalLocation, Processor.PullSignedByte(Processor.SegmentData.Word, LocationVertical(participantIndex, locationIndex)));
            // Kind 15 score: the distance doubled when within the word-16 range, else quadrupled.
            // With range 6, 5 tiles gives 10 and 8 tiles gives 32.
            score = (short)(((short)Tables.UnitKindWord(troops.TroopKind(participantIndex, troopIndex), 16) >= distance ? 2 : 4) * distance);
        }
        else
        {
            var distance = (short)Owner.Helpers.ObtainDistance(horizontalLocation, Processor.PullSignedByte(Processor.SegmentData.Word, LocationHorizontal(participantIndex, locationIndex)), verticalLocation, Processor.PullSignedByte(Processor.SegmentData.Word, LocationVertical(participantIndex, locationIndex)));
            // Other kinds score send count times distance: a count of 3 and 6 tiles gives 18.
            score = (short)(locationSent[locationIndex] * distance);
        }

        align = (sbyte)Processor.PullByte(Processor.SegmentData.Word, LocationPriority(participantIndex, (ushort)locationIndex));
        // The score is divided by priority + 1, so 18 at priority 2 becomes 6.
        return CentralProcessor.SignedQuotient(score, (short)(align + 1));
    }

    /// <summary>
    /// A unit without the values 4 and 8 in byte 0 may take any slot. Others need priority 2 or
    /// more and must not stand in a city. For a far slot (score above priority times sentBase), the
    /// unit must also be the first sent there this turn.
    /// </summary>
    bool MayTakeLocation(short participantIndex, short troopIndex, short locationIndex,
        short distance, ushort sentBase, ushort[] locationSent)
    {
        if ((troops.Pull(participantIndex, troopIndex, 0) & 12) is 0)
            return true;

        sbyte align = (sbyte)Processor.PullByte(Processor.SegmentData.Word, LocationPriority(participantIndex, (ushort)locationIndex));
        if (align < 2)
            return false;

        if ((short)(align * (short)sentBase) < distance)
        {
            if (locationSent[locationIndex] != sentBase)
                return false;
        }

        var unitImprovements = Owner.MapOperations.ObtainTileImprovements(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2));
        return ((byte)unitImprovements & 1) is 0;
    }

    // Expansion, new city or bought?
    ushort? PlanSettlerExpansion(short participantIndex, short troopIndex)
    {
        // Plans a settler's expansion move through ComputerExpansion and CitySitePlanner. Null
        // means expansion has nothing to offer, and DirectSettlers goes on with other work.
        // Otherwise it returns 98, 32, a direction, or 0 once Travel has set a destination.
        if (!ComputerExpansion.Controls(Owner, participantIndex))
        {
            return null;
        }

        var player = Owner.World.Participants[participantIndex];
        // The place comes from the scratch record, so SurveyComputerUnit must already have run.
        var here = new Point((short)look.Horizontal, (short)look.Vertical);
        var citySiteMap = new GameCitySiteMap(Owner);
        if (citySiteMap.Terrain(here.X, here.Y) == 10)
        {
            // On a ship: settlers leave the hold for city sites.
            return LandFromShip(citySiteMap, here);
        }

        // With no towns yet, the settler founds only on a city row, walking to the nearest
        // city-row land within 4 tiles when not already on one.
        if (player.TownTally == 0)
        {
            if (CitySitePlanner.IsCityRow(here.Y))
            {
                return 98;
            }

            var row = CitySitePlanner.NearestCityRowLand(citySiteMap, here, 4);
            if (row != null)
            {
                return Travel(participantIndex, troopIndex, row.Value);
            }

            return null;
        }

        // A site equal to the current place returns 98, matching the code's own "Found the city
        // here" result.
        var landSite = ComputerExpansion.SiteFrom(Owner, troops, participantIndex, troopIndex, here);
        if (landSite == here)
        {
            return 98;
        }

        if (landSite != null)
        {
            var site = landSite.Value;
            return StepOutOfZoneOfControl(participantIndex, citySiteMap, here, site)
                   ?? Travel(participantIndex, troopIndex, site);
        }

        // Without a land site, overseas expansion needs Expands, a colony ship kind, a harbour on
        // this continent and an overseas site reachable from it.
        if (!ComputerExpansion.Expands(Owner, participantIndex))
        {
            return null;
        }

        if (ComputerExpansion.ColonyShipKind(Owner, participantIndex) < 0)
        {
            // No colony ship available
            return null;
        }

        var harbour = ComputerExpansion.NearestHarbour(Owner, participantIndex, here,
            citySiteMap.Continent(here.X, here.Y));
        if (harbour < 0)
        {
            return null;
        }

        var harbourPoint = Owner.World.Towns[harbour].Place;
        var overseas = ComputerExpansion.OverseasSiteFrom(Owner, troops, participantIndex, troopIndex, harbourPoint,
            citySiteMap.Continent(here.X, here.Y));
        if (overseas == null)
        {
            return null;
        }

        // At the harbour the settler clears the values 4 and 8 of byte 0 and returns 32.
        if (harbourPoint == here)
        {
            // Already at the harbour
            troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & ~12));
            return 32;
        }

        return Travel(participantIndex, troopIndex, harbourPoint);
    }

    /// <summary>
    /// Used only when MayOccupyTile passes at the current place. Each land neighbour on the map
    /// goes to CitySitePlanner.StepTowards, flagged if an own unit holds it or it is empty but
    /// fails MayOccupyTile, and the chosen direction is returned. If none is chosen, the result is
    /// 98 when the current place is a valid site, otherwise null.
    /// </summary>
    ushort? StepOutOfZoneOfControl(short participantIndex, GameCitySiteMap map, Point here, Point site)
    {
        if (Owner.UnitOperations.MayOccupyTile(participantIndex, here.X, here.Y) == 0)
            return null;
        var earth = EuropeMap.Played(Owner.World.Extras.World);
        var list = new List<(int, Point, bool)>();
        for (ushort direction = 1; direction <= 8; direction++)
        {
            var x = here.X + (short)Tables.DirectionHorizontal(direction);
            var route = new Point(Owner.Routing.TunePosition(x), here.Y + (short)Tables.DirectionVertical(direction));
            if (route.Y < 0 || route.Y >= 50)
                continue;
            // On the Earth map, steps that cross the map edge are left out.
            if (earth && EuropeMap.CrossesEdge(here.X, route.X))
                continue;
            var stepTerrain = map.Terrain(route.X, route.Y);
            if (stepTerrain == 10)
                // Land steps only
                continue;
            var unitAtStep = Owner.MapOperations.ObtainUnitAtTile(route.X, route.Y);
            // The flag is set when an own unit is there, or when the tile is empty but fails
            // MayOccupyTile.
            var occupied = unitAtStep != 65535 && Search.FoundPlayer == (ushort)participantIndex
                           || unitAtStep == 65535 &&
                           Owner.UnitOperations.MayOccupyTile(participantIndex, route.X, route.Y) == 0;
            list.Add(((int)direction, route, occupied));
        }

        var stepped = CitySitePlanner.StepTowards(list, site);
        if (stepped != 0)
            return (ushort)stepped;
        if (!CitySitePlanner.IsValidSite(map, here, ComputerExpansion.Cities(Owner)))
            return null;
        // Found the city here
        return 98;
    }

    /// <summary>
    /// For a settler at sea: returns the first direction, in order 1..8, to a land tile that is a
    /// valid city site. Failing that it returns the last land direction seen, or 32 when every
    /// neighbour is water or off the map.
    /// </summary>
    ushort LandFromShip(GameCitySiteMap map, Point here)
    {
        var active = ComputerExpansion.Cities(Owner);
        ushort innerTerrain = 32;
        for (ushort direction = 1; direction <= 8; direction++)
        {
            var route = new Point(Owner.Routing.TunePosition(here.X + (short)Tables.DirectionHorizontal(direction)),
                here.Y + (short)Tables.DirectionVertical(direction));
            if (route.Y < 0 || route.Y >= 50)
                continue;
            if (map.Terrain(route.X, route.Y) == 10)
                continue;
            if (CitySitePlanner.IsValidSite(map, route, active))
                return direction;
            innerTerrain = direction;
        }

        // The last land neighbour, or 32 if there is no neighbour land at all.
        return innerTerrain;
    }

    /// <summary>
    /// Steers a civilian ship for expansion and returns null unless expanding with a civilian ship
    /// kind. At sea with units it releases them beside a free site (32), keeps an existing course
    /// (0), or heads for landing water near an overseas site; at sea with no units it seeks a
    /// harbour with colonists. On land with units it sets out for an overseas site, and in a city
    /// with no land site but an overseas one it returns 32.
    /// </summary>
    ushort? DirectColonyShip(short participantIndex, short troopIndex)
    {
        if (!ComputerExpansion.Expands(Owner, participantIndex) ||
            !ShipRules.IsCivilianShip(look.Kind))
        {
            return null;
        }

        var map = new GameCitySiteMap(Owner);
        var here = new Point((short)look.Horizontal, (short)look.Vertical);
        // Units that UnitsAt reports at the ship's place for argument 0.
        var holdTroops = ComputerExpansion.UnitsAt(troops, participantIndex, here, 0);
        var wet = map.Terrain(here.X, here.Y) == 10;
        var hasDestination = troops.Pull(participantIndex, troopIndex, 6) != 255;
        if (wet && holdTroops.Count > 0)
        {
            if (NextToFreeSite(map, here))
            {
                // Bit 1 of byte 0 is cleared in each of those units before 32 is returned.
                foreach (var troop in holdTroops)
                    troops.Assign(participantIndex, troop, 0,
                        (byte)(troops.Pull(participantIndex, troop, 0) & ~1));
                return 32;
            }

            if (hasDestination)
            {
                // Already under way
                return 0;
            }

            var overseas = ComputerExpansion.OverseasSiteFrom(Owner, troops, participantIndex, troopIndex, here, -1);
            var water = overseas == null
                ? null
                : CitySitePlanner.LandingWater(map, overseas.Value, here);
            if (water != null)
                return Travel(participantIndex, troopIndex, water.Value);
            return null;
        }

        // A ship at sea with none of those units returns 0 if it has a course, else heads for the
        // nearest harbour that has them.
        if (wet)
        {
            if (hasDestination)
                // Already under way
                return 0;
            var harbour = HarbourWithColonists(participantIndex, here);
            if (harbour != null)
                return Travel(participantIndex, troopIndex, harbour.Value);
            return null;
        }

        // On land, the overseas search excludes sites on the ship's current continent.
        var continent = map.Continent(here.X, here.Y);
        if (holdTroops.Count > 0)
        {
            var overseas = ComputerExpansion.OverseasSiteFrom(Owner, troops, participantIndex, troopIndex, here,
                continent);
            var water = overseas == null
                ? null
                : CitySitePlanner.LandingWater(map, overseas.Value, here);
            if (water != null)
                return Travel(participantIndex, troopIndex, water.Value);
        }

        // Improvement bit 1 marks a city tile.
        if ((Owner.MapOperations.ObtainTileImprovements(here.X, here.Y) & 1) != 0)
        {
            // In a city without a site on this continent, but with one overseas
            var landSite = ComputerExpansion.SiteFrom(Owner, troops, participantIndex, -1, here);
            var overseas = landSite == null
                ? ComputerExpansion.OverseasSiteFrom(Owner, troops, participantIndex, troopIndex, here, continent)
                : null;
            if (overseas != null)
                return 32;
        }

        return null;
    }

    /// <summary>
    /// Returns the nearest live own town with ConditionMarker bit 2 and units reported there, or
    /// null when none qualifies. Ties keep the earlier town.
    /// </summary>
    Point? HarbourWithColonists(short participantIndex, Point from)
    {
        Point? outcome = null;
        foreach (var township in Owner.World.Towns)
        {
            // Harbour
            if (township.ConditionMarker is not 255 && township.ParticipantIndex == participantIndex &&
                (township.ConditionMarker & 2) is not 0 &&
                ComputerExpansion.UnitsAt(troops, participantIndex, township.Place, 0).Count is not 0 &&
                (outcome == null || CitySitePlanner.Distance(from, township.Place) < CitySitePlanner.Distance(from, outcome.Value)))
            {
                outcome = township.Place;
            }
        }

        return outcome;
    }

    /// <summary>
    /// True when any land tile within radius 1 is a valid city site.
    /// </summary>
    bool NextToFreeSite(GameCitySiteMap map, Point here)
    {
        var active = ComputerExpansion.Cities(Owner);
        foreach (var around in CitySitePlanner.Around(here, 1))
        {
            if (map.Terrain(around.X, around.Y) != 10 &&
                CitySitePlanner.IsValidSite(map, around, active))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stores the target in bytes 6 and 7, truncated to bytes, and returns 0.
    /// </summary>
    ushort Travel(short participantIndex, short troopIndex, Point target)
    {
        troops.Assign(participantIndex, troopIndex, 6, (byte)target.X);
        troops.Assign(participantIndex, troopIndex, 7, (byte)target.Y);
        return 0;
    }

    /// <summary>
    /// Called for a city. Each computer participant 1..7 not at peace with the human (relations bit
    /// 2 clear) redirects its units that are at sea, have kind word 28 set and a stack link, toward
    /// the city when it lies within three times their word-16 value.
    /// </summary>
    public void PostCityDefenders(short townIndex)
    {
        using var journalScope = Processor.Journal.Scope($"PostCityDefenders({townIndex})");
        var cityHorizontal = (short)Owner.World.Towns[townIndex].Place.X;
        var cityVertical = (short)Owner.World.Towns[townIndex].Place.Y;
        for (short partIdx = 1; partIdx < 8; partIdx++)
        {
            if (partIdx != Owner.World.PersonParticipantIndex &&
                (Owner.World.Participants[partIdx].Relations[Owner.World.PersonParticipantIndex] & 2) is 0)
            {
                for (var troopIdx = 0; troopIdx < 128; troopIdx++)
                {
                    if (troops.Exists(partIdx, troopIdx) && troops.KindField(partIdx, troopIdx, 28) is not 0 &&
                        troops.Following(partIdx, troopIdx) is not -1)
                    {
                        var unitHorizontal = troops.PullSigned(partIdx, troopIdx, 1);
                        var unitVertical = troops.PullSigned(partIdx, troopIdx, 2);
                        if (Owner.MapOperations.ObtainTerrainType(unitHorizontal, unitVertical) is 10)
                        {
                            // Unit is on a ship
                            var distance = Owner.Helpers.ObtainDistance(unitHorizontal, cityHorizontal, unitVertical, cityVertical);
                            // Example: word 16 of 4 reaches cities under 12 tiles away.
                            if ((short)(3 * troops.KindField(partIdx, troopIdx, 16)) > distance)
                            {
                                troops.Assign(partIdx, troopIdx, 6, (byte)cityHorizontal);
                                troops.Assign(partIdx, troopIdx, 7, (byte)cityVertical);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decides whether a unit in a city stays as a defender. Outside a city it goes on; with a role
    /// other than 2 it is NotDefender; with byte 10 at 255 it stays. Otherwise it stays while the
    /// city needs more defenders than the stack holds, and is released when the stack holds more
    /// than enough.
    /// </summary>
    CityGuard GuardCity(short participantIndex, short troopIndex)
    {
        var unitHorizontal = (short)look.Horizontal;
        var unitVertical = (short)look.Vertical;
        if ((Owner.MapOperations.ObtainTileImprovements(unitHorizontal, unitVertical) & 1) is 0)
            return CityGuard.GoesOn;
        if (look.Role is not 2)
        {
            return CityGuard.NotDefender;
        }

        if (troops.Pull(participantIndex, troopIndex, 10) is 255)
            return CityGuard.Stays;
        // The unit's kind is parked in look.Round while its record is temporarily set to kind 26
        // for FindStackLeader; the kind is restored right after.
        look.Round = (ushort)troops.TroopKind(participantIndex, troopIndex);
        troops.Assign(participantIndex, troopIndex, 3, 26);
        look.TileOwner = Owner.UnitOperations.FindStackLeader(participantIndex, troopIndex);
        troops.Assign(participantIndex, troopIndex, 3, (byte)look.Round);
        // If the stack leader's word 22 is below this unit's, this unit stays.
        if (look.TileOwner is not 65535)
        {
            var upperWord = (short)Tables.UnitKindWord((sbyte)(byte)look.Round, 22);
            var bottomWord = (short)look.TileOwner;
            var bottomKind = troops.TroopKind(participantIndex, bottomWord);
            var lowerWord = Tables.UnitKindWord(bottomKind, 22);
            if ((short)lowerWord < upperWord)
            {
                return CityGuard.Stays;
            }
        }

        // Guard share is 4 when CheckTileOccupation reports nothing, else 3. It drops by one in a
        // city with a Palace and rises by one on an approach-0 continent.
        look.GuardShare = (ushort)(Owner.UnitOperations.CheckTileOccupation(participantIndex, unitHorizontal, unitVertical) is 0 ? 4 : 3);
        var unitCity = Owner.World.Towns[look.NearestCity];
        if (unitCity.Has(CityStructure.Palace))
            // Capital
            look.GuardShare = Processor.DecrementWord(look.GuardShare);
        else if (look.Approach is 0)
            look.GuardShare = Processor.IncrementWord(look.GuardShare);

        look.Round = Owner.UnitOperations.CountUnitsWithFlagInStack(participantIndex, troopIndex, 2);
        // Needed defenders = size / share + 1, so a size-8 city with share 4 needs 3.
        short newNeededGuard = (short)(CentralProcessor.SignedQuotient((short)unitCity.TrueExtent, (short)look.GuardShare) + 1);

        // When short of defenders, the city is also requested as a role-2 location at priority 2.
        if (newNeededGuard > (short)look.Round)
        {
            SendUnitToStrategicLocation(participantIndex, unitHorizontal, unitVertical, 2, 2);
        }

        // Exactly the needed number still keeps the unit.
        if (newNeededGuard >= (short)look.Round)
        {
            return CityGuard.Stays;
        }

        // Byte 0 is saved in look.Round and bit 8 set while the stack is counted; the saved byte
        // is written back on both paths below.
        var unitStrategicOffset = UnitMemory.Address(participantIndex, troopIndex);
        look.Round = (ushort)(sbyte)Processor.PullByte(Processor.SegmentData.Word, unitStrategicOffset);
        // Sentried defender
        Processor.EmitByte(Processor.SegmentData.Word, unitStrategicOffset, (byte)(Processor.PullByte(Processor.SegmentData.Word, unitStrategicOffset) | 8));
        // Only for bottom unit in stack
        if (Owner.UnitOperations.FindStackLeader(participantIndex, troopIndex) == (ushort)troopIndex)
        {
            // Only the stack leader recounts, and it stays if domain-4 units fall short of the
            // need.
            short atLand = (short)Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, troopIndex, 4);
            newNeededGuard = (short)(CentralProcessor.SignedQuotient((short)unitCity.TrueExtent, (short)look.GuardShare) + 1);
            if (newNeededGuard > atLand)
            {
                Processor.EmitByte(Processor.SegmentData.Word, unitStrategicOffset, (byte)look.Round);
                return CityGuard.Stays;
            }
        }

        Processor.EmitByte(Processor.SegmentData.Word, unitStrategicOffset, (byte)look.Round);
        // One round in eight per unit, mask 242 clears bits 1, 4 and 8 of byte 0.
        if (((byte)troopIndex + (byte)Owner.World.RoundTally & 7) is 0)
        {
            Processor.EmitByte(Processor.SegmentData.Word, unitStrategicOffset, (byte)(Processor.PullByte(Processor.SegmentData.Word, unitStrategicOffset) & 242));
        }

        return CityGuard.GoesOn;
    }

    /// <summary>
    /// Handles exploration and early settling using values read through VideoCard.ObtainDot on
    /// plane 2 at horizontal + 80. Returns a direction, 98, or null.
    /// </summary>
    ushort? ExploreAround(short participantIndex)
    {
        var unitHorizontal = (short)look.Horizontal;
        var unitVertical = (short)look.Vertical;
        if (look.Role is 0)
        {
            // For settlers it drops role-0 tactical sites at exactly this place. If
            // ComputerExpansion controls the participant, the method returns null at this point.
            DisableStrategicLocation(participantIndex, 0, unitHorizontal, unitVertical, 0);
            if (ComputerExpansion.Controls(Owner, participantIndex))
            {
                return null;
            }
        }

        look.BestScore = Owner.VideoCard.ObtainDot(2, (unitHorizontal + 80), unitVertical);
        // Runs only for roles below 3 and a nonzero value at the unit's own tile.
        if (look.BestScore is not 0 && (short)look.Role < 3)
        {
            look.BestDirection = 0;
            look.Direction = 1;
            while ((short)look.Direction <= 8)
            {
                var unitBase = look.Direction;
                look.TileHorizontal = (ushort)Owner.Routing.TunePosition((short)Tables.DirectionHorizontal(unitBase) + unitHorizontal);
                look.TileVertical = (ushort)(Tables.DirectionVertical(unitBase) + look.Vertical);
                var tileHorizontalShort = (short)look.TileHorizontal;
                var tileVerticalShort = (short)look.TileVertical;
                look.Score = Owner.VideoCard.ObtainDot(2, tileHorizontalShort + 80, tileVerticalShort);
                if ((short)look.Score > (short)look.BestScore)
                {
                    look.BestScore = look.Score;
                    look.BestDirection = look.Direction;
                }

                // A neighbouring hut draws any unit except settlers immediately.
                if (Owner.MapOperations.ContainsHut(Owner.MapOperations.ObtainTerrainType(tileHorizontalShort, tileVerticalShort), tileHorizontalShort, tileVerticalShort) is not 0 &&
                    look.Role is not 0)
                {
                    return look.Direction;
                }

                look.Direction++;
            }

            // On the first round of an Earth game, the unit's own tile is treated as best with a
            // value of 15.
            if (Owner.World.RoundTally is 0 && NewWorld.EarthGame is not 0)
            {
                // First round on the Earth map
                look.BestScore = 15;
                look.BestDirection = 0;
            }

            // The required value falls as city distance grows: 5 tiles away needs at least 15 - 5
            // = 10, and at least 8 always. MayStay must also be 0.
            if ((short)look.BestScore >= 8 && (short)(15 - look.CityDistance) <= (short)look.BestScore && look.MayStay is 0)
            {
                if (look.Role is 0)
                {
                    return look.BestDirection is 0 ? (ushort)98 : look.BestDirection;
                }

                // Other roles record this place as a role-0 tactical site with strategy 2.
                AttachStrategicLocation(participantIndex, look.Horizontal, look.Vertical, 0, 2);
            }
        }

        if (!VisitAsAmbassador(participantIndex))
            return null;

        return 98;
    }

    // Settlers may found a city near a more advanced human player's city.
    bool VisitAsAmbassador(short participantIndex)
    {
        // Only for settlers, and only when HardnessTier is nonzero.
        if (look.Role is not 0 || Owner.World.HardnessTier is 0)
            return false;

        // Who owns the nearest city?
        var participant = look.NearestCity;
        // Towns has 128 slots, so an index of 128 or more gives owner 65535.
        var tilePlayer = participant < 128 ? (ushort)Owner.World.Towns[participant].ParticipantIndex : (ushort)65535;
        var human = Owner.World.PersonParticipantIndex;
        if ((ushort)human != tilePlayer || look.MayStay is not 0 || (short)look.CityDistance <= 1 ||
            (ushort)participantIndex == tilePlayer ||
            Owner.World.Participants[participantIndex].FoundScienceTally >= Owner.World.Participants[human].FoundScienceTally)
        {
            return false;
        }

        // Reads plane 2 at vertical + 50 this time. The value must be at least 9 and at least 14
        // minus the city distance.
        look.Round = Owner.VideoCard.ObtainDot(2, (short)look.Horizontal + 80, (short)look.Vertical + 50);
        return (short)look.Round >= 9 && (short)(14 - look.CityDistance) <= (short)look.Round;
    }

    /// <summary>
    /// Chooses a city for a kind-25 unit, moves the unit onto a free tile beside it, and returns a
    /// value derived from that direction. Returns 32 if the best score is under 10, LiveTroops[25]
    /// is at most 1, or no neighbour is free.
    /// </summary>
    ushort AimNuclearWeapon(short participantIndex, short troopIndex)
    {
        var participant = Owner.World.Participants[participantIndex];
        look.BestScore = 65535;
        // look.Harbour is the city loop index. look.Round starts as the city's owner, which
        // IsNuclearTarget reads, and becomes the score if ScoreNuclearTarget runs.
        for (look.Harbour = 0; (short)look.Harbour < 128; look.Harbour++)
        {
            var township = Owner.World.Towns[look.Harbour];
            look.Round = (ushort)township.ParticipantIndex;
            if (township.ConditionMarker is not 255 &&
                // No SDI defence
                !township.Has(CityStructure.SdiDefense) && IsNuclearTarget(participantIndex, township))
            {
                ScoreNuclearTarget(participantIndex, township);
            }

            // BestScore starts at 65535, which is -1 as signed. Only cities with an own city
            // within 16 tiles can win.
            if ((short)look.Round > (short)look.BestScore && HasCityNear(participantIndex, township))
            {
                look.BestScore = look.Round;
                look.NearestCity = look.Harbour;
            }
        }

        if ((short)look.BestScore < 10 || participant.LiveTroops[25] <= 1)
        {
            return 32;
        }

        look.Harbour = look.NearestCity;
        var city = Owner.World.Towns[look.Harbour];
        troops.Assign(participantIndex, troopIndex, 6, (byte)(sbyte)city.Place.X);
        troops.Assign(participantIndex, troopIndex, 7, (byte)(sbyte)city.Place.Y);
        // Tries directions 1..8 around the target and uses the first neighbour with no owner.
        for (look.Direction = 1; (short)look.Direction <= 8; look.Direction++)
        {
            var unitBase = look.Direction;
            look.TileHorizontal = (ushort)(troops.Pull(participantIndex, troopIndex, 6) + Tables.DirectionHorizontal(unitBase));
            look.TileVertical = (ushort)(troops.Pull(participantIndex, troopIndex, 7) + Tables.DirectionVertical(unitBase));
            if (Owner.MapOperations.ObtainTileOwner((short)look.TileHorizontal, (short)look.TileVertical) is 65535)
            {
                // Found a tile to launch from
                Owner.MapOperations.RemoveUnitFromTile(participantIndex, troopIndex, (short)look.Horizontal, (short)look.Vertical);
                // The unit is removed from its tile before its coordinates change, then placed
                // again, keeping the map and the record in step.
                troops.Assign(participantIndex, troopIndex, 1, (byte)look.TileHorizontal);
                troops.Assign(participantIndex, troopIndex, 2, (byte)look.TileVertical);
                Owner.MapOperations.PlaceUnitOnTile(participantIndex, troopIndex, (short)look.TileHorizontal,
                    (short)look.TileVertical);
                // Targeting a human city sets TouchParticipantTimeLeft to -2.
                if (Owner.World.Towns[look.NearestCity].ParticipantIndex == Owner.World.PersonParticipantIndex)
                {
                    participant.TouchParticipantTimeLeft = -2;
                }

                // XOR 4 maps direction 1 to 5, 2 to 6, 3 to 7 and 4 to 0.
                return (ushort)(look.Direction ^ 4);
            }
        }

        // No direction to launch from
        return 32;
    }

    /// <summary>
    /// A city qualifies only if relations with its owner have bit 128 and not bit 2, and its size
    /// is above 4. One of these must also hold: 3 times own might is below twice the owner's might,
    /// relation bit 8 is set, or the owner has no LiveTroops[25] and own might is below twice the
    /// owner's. With might 90 against 100, 270 is not below 200, so the result falls to
    /// LiveTroops[25].
    /// </summary>
    bool IsNuclearTarget(short participantIndex, City town)
    {
        var participant = Owner.World.Participants[participantIndex];
        var otherPlayer = (ushort)town.ParticipantIndex;
        var tileDoubleMight = (short)(Owner.World.Participants[otherPlayer].MartialMight << 1);
        look.Heading = (ushort)participant.MartialMight;
        if (!((short)(3 * (short)look.Heading) < tileDoubleMight || (participant.Relations[otherPlayer] & 8) is not 0))
        {
            if (Owner.World.Participants[look.Round].LiveTroops[25] is not 0 || (short)look.Heading >= tileDoubleMight)
            {
                return false;
            }
        }

        return (participant.Relations[look.Round] & 130) is 128 && town.TrueExtent > 4;
    }

    /// <summary>
    /// Sums over the city tile and its eight neighbours: +1 per tile owned by a participant with
    /// relation bit 128 and not bit 2, else -2 per own tile, else -99. Half the city's size is then
    /// added; a size-12 city with two qualifying neighbours scores 2 + 6 = 8, under the threshold
    /// of 10.
    /// </summary>
    void ScoreNuclearTarget(short participantIndex, City town)
    {
        var participant = Owner.World.Participants[participantIndex];
        look.Round = 0;
        for (look.Direction = 0; (short)look.Direction <= 8; look.Direction++)
        {
            var unitBase = look.Direction;
            look.TileHorizontal = (ushort)(town.Place.X + Tables.DirectionHorizontal(unitBase));
            look.TileVertical = (ushort)(town.Place.Y + Tables.DirectionVertical(unitBase));
            look.TileOwner = Owner.MapOperations.ObtainTileOwner((short)look.TileHorizontal, (short)look.TileVertical);
            var tileOwner = look.TileOwner;
            if (tileOwner is not 65535)
            {
                var relationPlus = (participant.Relations[tileOwner] & 130) is 128 ? (short)1 : tileOwner == (ushort)participantIndex ? (short)(-2) : (short)(-99);
                look.Round = (ushort)(look.Round + relationPlus);
            }
        }

        look.Round = (ushort)(look.Round + town.TrueExtent / 2);
    }

    /// <summary>
    /// True when this participant has a live city within 16 tiles; the result also stays in
    /// look.CityNear.
    /// </summary>
    bool HasCityNear(short participantIndex, City target)
    {
        look.CityNear = 0;
        for (look.CityLoop = 0; (short)look.CityLoop < 128; look.CityLoop++)
        {
            var other = Owner.World.Towns[look.CityLoop];
            if (other.ConditionMarker is not 255 && other.ParticipantIndex == participantIndex)
            {
                if ((short)Owner.Helpers.ObtainDistance(target.Place.X, other.Place.X, target.Place.Y, other.Place.Y) <= 16)
                {
                    look.CityNear = 1;
                    break;
                }
            }
        }

        return look.CityNear is not 0;
    }

    /// <summary>
    /// Air rules applied before the survey. Kind 15 with byte 5 at or below 0 returns 104. Kind 14
    /// without a destination returns 104 when three times half its word 16 covers byte 4 (word 16
    /// of 10 covers up to 15); otherwise it hunts. Null passes the unit on.
    /// </summary>
    ushort? PlanAirUnit(short participantIndex, short troopIndex)
    {
        if (troops.Pull(participantIndex, troopIndex, 3) is 15 && troops.PullSigned(participantIndex, troopIndex, 5) <= 0)
        {
            return 104;
        }

        if (troops.Pull(participantIndex, troopIndex, 3) is 14 && troops.Pull(participantIndex, troopIndex, 6) is 255)
        {
            var troopKind = troops.TroopKind(participantIndex, troopIndex);
            var halfRangeTripled = (short)(CentralProcessor.SignedQuotient((short)Tables.UnitKindWord(troopKind, 16), (short)2) * 3);
            if (halfRangeTripled >= troops.PullSigned(participantIndex, troopIndex, 4))
            {
                return 104;
            }

            return SendFighter(participantIndex, troopIndex);
        }

        return null;
    }

    /// <summary>
    /// Targets the nearest human kind-15 unit whose byte 9 has this participant's bit. If word 16
    /// exceeds that distance, the fighter aims straight at the unit. Otherwise it flies to the own
    /// city in range that lies closest to that unit, or returns 32 when no city is in range.
    /// </summary>
    ushort? SendFighter(short participantIndex, short troopIndex)
    {
        var humanParticipant = Owner.World.PersonParticipantIndex;
        look.BestDistance = 999;
        look.NearestUnit = 65535;
        look.Direction = 0;
        do
        {
            short candidateFighter = (short)look.Direction;
            if (troops.Pull(humanParticipant, candidateFighter, 3) is 15 &&
                (1 << (byte)participantIndex & troops.PullSigned(humanParticipant, candidateFighter, 9)) is not 0)
            {
                var unitDistance = (short)Owner.Helpers.ObtainDistance(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(humanParticipant, candidateFighter, 1),
                    troops.PullSigned(participantIndex, troopIndex, 2), troops.PullSigned(humanParticipant, candidateFighter, 2));
                look.HarbourDistance = (ushort)unitDistance;
                if ((short)look.HarbourDistance < (short)look.BestDistance)
                {
                    look.BestDistance = look.HarbourDistance;
                    look.NearestUnit = look.Direction;
                }
            }

            look.Direction++;
        } while ((short)look.Direction < 128);

        if (look.NearestUnit is 65535 || (short)look.HarbourDistance <= 1)
        {
            return null;
        }

        var nearestUnit = (short)look.NearestUnit;
        // In range: the destination is the human unit's current place.
        if ((short)Tables.UnitKindWord(troops.TroopKind(participantIndex, troopIndex), 16) > (short)look.BestDistance)
        {
            troops.Assign(participantIndex, troopIndex, 6, troops.Pull(humanParticipant, nearestUnit, 1));
            troops.Assign(participantIndex, troopIndex, 7, troops.Pull(humanParticipant, nearestUnit, 2));
            return null;
        }

        // Out of range: only own cities the fighter can reach are candidates.
        look.BestDistance = 999;
        look.NearestCity = 65535;
        for (look.Direction = 0; (short)look.Direction < 128; look.Direction++)
        {
            var city = Owner.World.Towns[look.Direction];
            if (city.ConditionMarker is not 255 && city.ParticipantIndex == participantIndex)
            {
                short unitDistance = (short)Owner.Helpers.ObtainDistance(troops.PullSigned(participantIndex, troopIndex, 1), city.Place.X, troops.PullSigned(participantIndex, troopIndex, 2), city.Place.Y);
                if ((short)Tables.UnitKindWord(troops.TroopKind(participantIndex, troopIndex), 16) >= unitDistance)
                {
                    short candidateDistance = (short)Owner.Helpers.ObtainDistance(troops.PullSigned(humanParticipant, (short)look.NearestUnit, 1), city.Place.X,
                        troops.PullSigned(humanParticipant, (short)look.NearestUnit, 2), city.Place.Y);
                    look.HarbourDistance = (ushort)candidateDistance;
                    if ((short)look.HarbourDistance < (short)look.BestDistance)
                    {
                        look.BestDistance = look.HarbourDistance;
                        look.NearestCity = look.Direction;
                    }
                }
            }
        }

        if (look.NearestCity is 65535)
        {
            return 32;
        }

        var nearestCity = Owner.World.Towns[look.NearestCity];
        troops.Assign(participantIndex, troopIndex, 6, (byte)(sbyte)nearestCity.Place.X);
        troops.Assign(participantIndex, troopIndex, 7, (byte)(sbyte)nearestCity.Place.Y);
        return null;
    }

    // Gather what the decisions about a computer unit need: its place,
    // the nearest city and unit, terrain, role and continent approach.
    void SurveyComputerUnit(short participantIndex, short troopIndex)
    {
        // Fills the scratch record that every later planner reads. The city and unit distances
        // each come from Search.FoundDistance, read right after their own search.
        look.MayStay = Owner.UnitOperations.MayOccupyTile(participantIndex, troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2));
        look.BestDirection = 0;
        look.Horizontal = troops.Pull(participantIndex, troopIndex, 1);
        look.Vertical = troops.Pull(participantIndex, troopIndex, 2);
        look.Kind = (ushort)troops.TroopKind(participantIndex, troopIndex);
        var horizontal = (short)look.Horizontal;
        var vertical = (short)look.Vertical;
        look.NearestCity = Owner.Helpers.FindNearestCity(horizontal, vertical);
        look.CityDistance = Search.FoundDistance;
        // Kind 255, the empty-record marker, is written during FindNearestUnit and then restored
        // from look.Kind.
        troops.Assign(participantIndex, troopIndex, 3, 255);
        look.NearestUnit = Owner.Helpers.FindNearestUnit(participantIndex, troopIndex, horizontal, vertical);
        look.UnitDistance = Search.FoundDistance;
        troops.Assign(participantIndex, troopIndex, 3, (byte)look.Kind);
        look.Terrain = Owner.MapOperations.ObtainTerrainType(horizontal, vertical);
        look.Role = Tables.UnitKindWord(troops.TroopKind(participantIndex, troopIndex), 30);
        look.Continent = Owner.MapOperations.ObtainContinentIdentifier(horizontal, vertical);
        look.Approach = (ushort)Owner.World.Participants[participantIndex].Landmasses[look.Continent].Approach;
        // This participant's bit in sight masks.
        look.PlayerBit = (ushort)(1 << (byte)participantIndex);
    }

    /// <summary>
    /// Settler work in order: expansion planning first; then, on land, tile improvement, roads and
    /// local tile choice; then a random nearby block. Null leaves the unit to the general movement
    /// code.
    /// </summary>
    ushort? DirectSettlers(short participantIndex, short troopIndex)
    {
        var expansionMove = PlanSettlerExpansion(participantIndex, troopIndex);
        if (expansionMove != null)
        {
            // City found, join, buy or expansion travel.
            return expansionMove;
        }

        var player = Owner.World.Participants[participantIndex];
        var unitHorizontal = (short)look.Horizontal;
        var unitVertical = (short)look.Vertical;
        if (look.Terrain != 10)
        {
            // A settler 2 or more tiles from any other unit requests a role-2 location at its
            // place.
            if ((short)look.UnitDistance >= 2)
            {
                SendUnitToStrategicLocation(participantIndex, unitHorizontal, unitVertical, 2, 2);
            }

            var tileResult = ImproveSettlersTile(participantIndex, troopIndex);
            if (tileResult != null)
                return tileResult;
            // Improvement bit 64 on the tile returns 112.
            if ((Owner.MapOperations.ObtainTileImprovements(unitHorizontal, unitVertical) & 64) is not 0)
            {
                return 112;
            }

            // An existing destination is kept (0) while the continent has room: (leader word 50 +
            // 1) times build spots must exceed 16 times own towns there. With word 50 at 2 and 40
            // spots, 120 beats 16 * 7 = 112 but not 16 * 8.
            if (troops.Pull(participantIndex, troopIndex, 6) is not 255)
            {
                var continentIdentifier = look.Continent;
                var leaderExtra3 = (short)(Tables.LeaderWord(player.ChiefVisuals, 50) + 1);
                var numerator = (short)MultiplyWords((ushort)leaderExtra3, (ushort)Owner.World.Landmasses[continentIdentifier].ConstructionSpotTally);
                var townCount = (short)(player.Landmasses[continentIdentifier].TownTally << 4);
                if (numerator > townCount)
                {
                    return 0;
                }
            }

            // Next to an own city with DiagonalMarkers bit 2, a settler may walk onto a workable
            // tile.
            if ((short)look.CityDistance <= 1 && Owner.World.Towns[look.NearestCity].ParticipantIndex == participantIndex && (Owner.World.DiagonalMarkers & 2) is not 0 &&
                ChooseSettlersTile(participantIndex, troopIndex))
            {
                return 0;
            }

            var roadResult = BuildSettlersRoad(participantIndex);
            if (roadResult != null)
                return roadResult;
        }

        // Any destination still set at this point is kept.
        if (troops.Pull(participantIndex, troopIndex, 6) is not 255)
        {
            return 0;
        }

        // A dice roll plus one, doubled, indexes an offset from the unit's block. If the target
        // block has an own city or a role-0 unit mark (bits 0 and 1), no destination is chosen.
        look.Round = (ushort)(Owner.Runtime.Dice.DrawInteger(20) + 1);
        var roundDouble = (ushort)(look.Round << 1);
        look.TileHorizontal = (ushort)((troops.Pull(participantIndex, troopIndex, 1) >> 2) + Tables.DirectionHorizontalAt(roundDouble));
        look.TileVertical = (ushort)((troops.Pull(participantIndex, troopIndex, 2) >> 2) + Tables.DirectionVerticalAt(roundDouble));
        Processor.SegmentExtra.Word = 14194;
        if ((Processor.PullByte(Processor.SegmentExtra.Word, (ushort)(13 * look.TileHorizontal + look.TileVertical + 9272)) & 3) is not 0)
            return null;

        // The destination is the unit's place plus four times the bytes from the tables at 6274
        // and 6372, so each step is one block.
        troops.Assign(participantIndex, troopIndex, 6, (byte)((Processor.PullByte(Processor.SegmentData.Word, (ushort)(roundDouble + 6274)) << 2) + troops.Pull(participantIndex, troopIndex, 1)));
        troops.Assign(participantIndex, troopIndex, 7, (byte)((Processor.PullByte(Processor.SegmentData.Word, (ushort)(roundDouble + 6372)) << 2) + troops.Pull(participantIndex, troopIndex, 2)));
        var checkHorizontal = troops.PullSigned(participantIndex, troopIndex, 6);
        var checkVertical = troops.PullSigned(participantIndex, troopIndex, 7);
        if (Owner.MapOperations.CheckMapLimits(checkHorizontal, checkVertical) is not 0)
        {
            var checkTerrain = Owner.MapOperations.ObtainTerrainType(checkHorizontal, checkVertical);
            // Terrain rows are 19 bytes wide. A nonzero byte at offset 657 of the row, on the same
            // continent, keeps the destination (0).
            var bottomByte = Processor.PullByte(Processor.SegmentData.Word, (ushort)(checkTerrain * 19 + 657));
            if (bottomByte is not 0 && Owner.MapOperations.ObtainContinentIdentifier((int)checkHorizontal, (int)checkVertical) == look.Continent)
            {
                return 0;
            }
        }

        // Otherwise the destination is cleared and null returned.
        troops.Assign(participantIndex, troopIndex, 6, 255);
        return null;
    }

    /// <summary>
    /// Column of the terrain improvement table used for settlers: 8 without technology 5, 10 with
    /// it.
    /// </summary>
    ushort SettlersTerrainColumn(short participantIndex)
    {
        return (ushort)((Owner.Advisors.PlayerKnowsTechnology(participantIndex, 5) is 0 ? 4 : 5) << 1);
    }

    /// <summary>
    /// Chooses work on the settler's own tile: 105 or 109 for move cost 1 or 2, 114 for the other
    /// improvement cases, or null. It acts only 1 to 2 tiles from an own city with DiagonalMarkers
    /// bit 2, and only when the table allows work or the approach is 5. Terrain 4 near a city under
    /// size 3 needs a special resource. Every non-null result clears the destination.
    /// </summary>
    ushort? ImproveSettlersTile(short participantIndex, short troopIndex)
    {
        var unitHorizontal = (short)look.Horizontal;
        var unitVertical = (short)look.Vertical;
        var tileTerrain = look.Terrain;
        if (Tables.TerrainImprovementWord((int)tileTerrain, SettlersTerrainColumn(participantIndex)) is 0 &&
            look.Approach is not 5)
        {
            return null;
        }

        var cityDistance = (short)look.CityDistance;
        var nearestCityResult = Owner.World.Towns[look.NearestCity];
        if (cityDistance <= 0 || cityDistance > 2 || nearestCityResult.ParticipantIndex != participantIndex)
        {
            return null;
        }

        if (nearestCityResult.TrueExtent < 3 &&
            tileTerrain == 4 && Owner.MapOperations.ContainsSpecialResource(unitHorizontal, unitVertical) is 0)
        {
            return null;
        }

        if ((Owner.World.DiagonalMarkers & 2) is 0)
        {
            return null;
        }

        var tileMove = Owner.TurnLogic.ObtainTileMoveCost(unitHorizontal, unitVertical);
        if (tileMove == 1 || tileMove == 2)
        {
            troops.Assign(participantIndex, troopIndex, 6, 255);
            return tileMove == 1 ? (ushort)105 : (ushort)109;
        }

        look.Round = Owner.MapOperations.ObtainTileImprovements(unitHorizontal, unitVertical);
        var improvements = (byte)look.Round;
        // Improvement bits 2 or 4 without bit 8, on terrain 2 or lower, return 114.
        if ((improvements & 6) is not 0 && (improvements & 8) is 0 && (short)tileTerrain <= 2)
        {
            troops.Assign(participantIndex, troopIndex, 6, 255);
            return 114;
        }

        // Stops here when bits 8 and 16 are both set or technology 49 is unknown.
        if ((improvements & 24) == 24 || Owner.Advisors.PlayerKnowsTechnology(participantIndex, 49) is 0)
            return null;

        var newTileYield = (short)Owner.CityOperations.MayCityWorkTile(unitHorizontal, unitVertical, 1);
        // Needs a MayCityWorkTile result of at least 1 when bit 8 is set, otherwise at least 2.
        var wantedImprovements = (short)((improvements & 8) is not 0 ? 1 : 2);
        if (wantedImprovements > newTileYield)
        {
            return null;
        }

        troops.Assign(participantIndex, troopIndex, 6, 255);
        return 114;
    }

    /// <summary>
    /// Tries the eight neighbours in an order rotated by the round, and sends the settler to the
    /// first acceptable tile within 2 of the nearest city.
    /// </summary>
    bool ChooseSettlersTile(short participantIndex, short troopIndex)
    {
        for (look.Direction = 1; (short)look.Direction <= 8; look.Direction++)
        {
            // Round 5, direction 1 gives ((1 + 5) & 7) + 1 = 7, and each call still covers all
            // directions 1..8.
            look.Round = (ushort)((((look.Direction + (ushort)Owner.World.RoundTally) & 7) + 1));
            var roundDouble = (ushort)(look.Round << 1);
            look.TileHorizontal = (ushort)(Tables.DirectionHorizontalAt(roundDouble) + look.Horizontal);
            look.TileVertical = (ushort)(Tables.DirectionVerticalAt(roundDouble) + look.Vertical);
            var unitHorizontal = (short)look.TileHorizontal;
            var unitVertical = (short)look.TileVertical;
            look.TileOwner = Owner.MapOperations.ObtainUnitAtTile(unitHorizontal, unitVertical);
            var searched = look.TileOwner;
            var searchedOwner = Search.FoundPlayer;
            // A tile is acceptable when empty or held by an own stack without type-0 units. The
            // table must also allow work there and the move cost must be nonzero.
            if (searched is 65535 || (ushort)participantIndex == searchedOwner &&
                Owner.UnitOperations.CountUnitsOfTypeInStack(participantIndex, (short)look.TileOwner, 0) is 0)
            {
                var tileTerrain = Owner.MapOperations.ObtainTerrainType(unitHorizontal, unitVertical);
                if (Tables.TerrainImprovementWord((int)tileTerrain, SettlersTerrainColumn(participantIndex)) is not 0 &&
                    Owner.TurnLogic.ObtainTileMoveCost(unitHorizontal, unitVertical) is not 0)
                {
                    var nearestCityResult = Owner.World.Towns[look.NearestCity];
                    if (nearestCityResult.TrueExtent >= 3 ||
                        Owner.MapOperations.ObtainTerrainType(unitHorizontal, unitVertical) is not 4 ||
                        Owner.MapOperations.ContainsSpecialResource(unitHorizontal, unitVertical) is not 0)
                    {
                        // MergeCoordinates of the offset from the city must be at most 2.
                        if ((short)(ushort)Owner.Helpers.MergeCoordinates((short)(unitHorizontal - nearestCityResult.Place.X), (short)(unitVertical - nearestCityResult.Place.Y)) <= 2)
                        {
                            troops.Assign(participantIndex, troopIndex, 6, (byte)look.TileHorizontal);
                            troops.Assign(participantIndex, troopIndex, 7, (byte)look.TileVertical);
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Road choice for a settler off a road near an own city; returns 114 or null.
    /// </summary>
    ushort? BuildSettlersRoad(short participantIndex)
    {
        var unitHorizontal = (short)look.Horizontal;
        var unitVertical = (short)look.Vertical;
        if ((Owner.MapOperations.ObtainTileImprovements(unitHorizontal, unitVertical) & 8) is not 0)
            // road
            return null;

        // Terrain 11 needs technology 19.
        if (look.Terrain is 11 && Owner.Advisors.PlayerKnowsTechnology(participantIndex, 19) is 0)
        {
            return null;
        }

        var lookNearestCity = look.NearestCity;
        var nearestCityParticipant = lookNearestCity < 128 ? (ushort)Owner.World.Towns[lookNearestCity].ParticipantIndex : (ushort)65535;
        if (nearestCityParticipant != (ushort)participantIndex)
        {
            return null;
        }

        // Within 2 tiles of the city, terrain 1 or 2 returns 114 at once.
        if ((short)look.CityDistance <= 2)
        {
            if (look.Terrain is 1 || look.Terrain is 2)
            {
                return 114;
            }
        }

        look.Round = 0;
        look.LandUnits = 0;
        look.Score = 0;
        // Score gets bit d - 1 for each direction d with a road, LandUnits counts those roads, and
        // Round becomes 1 if some road continues two tiles out.
        for (look.Direction = 1; (short)look.Direction <= 8; look.Direction++)
        {
            var directionIndex = (ushort)(look.Direction << 1);
            var directionHorizontal = (short)Tables.DirectionHorizontalAt(directionIndex);
            var directionVertical = (short)Tables.DirectionVerticalAt(directionIndex);
            if ((Owner.MapOperations.ObtainTileImprovements(directionHorizontal + unitHorizontal,
                    directionVertical + unitVertical) & 8) is not 0)
            {
                look.Score = (ushort)(look.Score | (ushort)(1 << (byte)((byte)look.Direction - 1)));
                look.LandUnits = Processor.IncrementWord(look.LandUnits);
                if ((Owner.MapOperations.ObtainTileImprovements(directionHorizontal * 2 + unitHorizontal,
                        directionVertical * 2 + unitVertical) & 8) is not 0)
                {
                    look.Round = 1;
                }
            }
        }

        // Roads on opposite sides
        look.Score = (ushort)(look.Score & (ushort)((short)look.Score >> 4));
        // Roads in directions 2 and 6 set 0x22, and 0x22 & (0x22 >> 4) = 0x02 is nonzero. With
        // fewer than 4 neighbouring roads, such a pair, or a city next door on terrain 2 or lower,
        // returns 114.
        if ((short)look.LandUnits < 4)
        {
            if (look.Score is not 0)
            {
                return 114;
            }

            if (look.CityDistance is 1 && (short)look.Terrain <= 2)
            {
                return 114;
            }
        }

        // Exactly one neighbouring road that continues, on terrain whose field 12 is 1, also
        // returns 114.
        if (look.LandUnits is 1 && look.Round is not 0 && Tables.TerrainField(look.Terrain, 12) is 1)
        {
            // One neighbour to build road
            return 114;
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the 32-slot location table from the tactical sites. Every slot is freed (role 255,
    /// priority 0); then each site with Live not -1 and at most 2 is re-requested, in site order.
    /// </summary>
    public void ReimposeStrategicLocations(short participantIndex)
    {
        using var journalScope = Processor.Journal.Scope($"ReimposeStrategicLocations({participantIndex})");
        for (int locationIndex = 0; locationIndex < 32; locationIndex++)
        {
            var storeSlot = (ushort)((participantIndex << 5) + locationIndex);
            Processor.EmitGlobalByte((ushort)(storeSlot + 58050), 255);
            Processor.EmitGlobalByte((ushort)(storeSlot + 45758), 0);
        }

        for (int siteIndex = 0; siteIndex < 16; siteIndex++)
        {
            var site = Owner.World.Participants[participantIndex].TacticalSites[siteIndex];
            if (site.Live is not -1 && site.Live <= 2)
            {
                SendUnitToStrategicLocation(participantIndex, (short)site.Place.X, (short)site.Place.Y, site.Live, site.Strategy);
            }
        }
    }

    /// <summary>
    /// Adds a request to the 32-slot table. The request is dropped if a slot with the same place
    /// and role already has priority at or below the new one. For the computer participant whose
    /// turn it is, roles 3 and 4 also send a unit at once.
    /// </summary>
    public void SendUnitToStrategicLocation(short participantIndex, short horizontalLocation, short verticalLocation, short live, short strategy)
    {
        using var journalScope = Processor.Journal.Scope($"SendUnitToStrategicLocation({participantIndex}, {horizontalLocation}, {verticalLocation}, {live}, {strategy})");
        for (int i = 0; i < 32; i++)
        {
            var k1 = (ushort)((participantIndex << 5) + i);
            if (Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(k1 + 58776)) == horizontalLocation &&
                Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(k1 + 59288)) == verticalLocation &&
                Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(k1 + 58050)) == live &&
                Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(k1 + 45758)) <= strategy)
                return;
        }

        if (participantIndex == (short)Turn.Player && participantIndex != Owner.World.PersonParticipantIndex)
        {
            // computer but not the player
            if (live is 3 || live is 4)
            {
                SendUnitOfRole(participantIndex, horizontalLocation, verticalLocation, live);
            }
        }

        // Inserts at the first slot that is free or has lower priority: FreeStrategicLocation
        // moves that slot and the ones after it up by one, then the entry is written. If no slot
        // qualifies, the request is dropped.
        for (int i = 0; i < 32; i++)
        {
            var k1 = (ushort)((participantIndex << 5) + i);
            if (Processor.PullByte(Processor.SegmentData.Word, (ushort)(k1 + 58050)) == 255 ||
                Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(k1 + 45758)) < strategy)
            {
                // Writing the four arrays after the shift keeps the slot's role, place and
                // priority together.
                FreeStrategicLocation(participantIndex, (ushort)i);
                Processor.EmitByte(Processor.SegmentData.Word, (ushort)(k1 + 58776), (byte)horizontalLocation);
                Processor.EmitByte(Processor.SegmentData.Word, (ushort)(k1 + 59288), (byte)verticalLocation);
                Processor.EmitByte(Processor.SegmentData.Word, (ushort)(k1 + 58050), (byte)live);
                Processor.EmitByte(Processor.SegmentData.Word, (ushort)(k1 + 45758), (byte)strategy);
                break;
            }
        }
    }

    /// <summary>
    /// Opens slot place by copying entries 30 down to place each into the next slot. Copying
    /// last-first means no entry is overwritten before it is copied. Slot 31 is overwritten, and
    /// only entries with nonzero priority move.
    /// </summary>
    public void FreeStrategicLocation(short participantIndex, ushort place)
    {
        using var journalScope = Processor.Journal.Scope($"FreeStrategicLocation({participantIndex}, {place})");
        for (short index = 30; index >= (short)place; index--)
        {
            var k1 = (participantIndex << 5) + index;
            if (Processor.PullGlobalByte((ushort)(45758 + k1)) is not 0)
            {
                MoveListEntryOn(58776, k1);
                MoveListEntryOn(59288, k1);
                MoveListEntryOn(58050, k1);
                MoveListEntryOn(45758, k1);
            }
        }
    }

    /// <summary>
    /// Marks all 16 tactical sites free (Live -1, Strategy 0).
    /// </summary>
    public void ClearStrategicLocations(short participantIndex)
    {
        for (var locationIndex = 0; locationIndex < 16; locationIndex++)
        {
            Owner.World.Participants[participantIndex].TacticalSites[locationIndex].Live = -1;
            Owner.World.Participants[participantIndex].TacticalSites[locationIndex].Strategy = 0;
        }
    }

    /// <summary>
    /// Adds a tactical site to the participant's 16, following the same rules as
    /// SendUnitToStrategicLocation. The site is skipped if one with the same place and role already
    /// has strategy at or below the new one; otherwise it goes before the first free or weaker
    /// site.
    /// </summary>
    public void AttachStrategicLocation(short participantIndex, ushort horizontalLocation, ushort verticalLocation,
        ushort live, ushort strategy)
    {
        using var journalScope = Processor.Journal.Scope($"AttachStrategicLocation({participantIndex}, {horizontalLocation}, {verticalLocation}, {live}, {strategy})");
        var sites = Owner.World.Participants[participantIndex].TacticalSites;
        if (!sites.Take(16).Any(site =>
            {
                if ((ushort)(sbyte)site.Place.X == horizontalLocation)
                {
                    if ((ushort)(sbyte)site.Place.Y == verticalLocation && (ushort)site.Live == live)
                        return (sbyte)site.Strategy <= (short)strategy;
                }

                return false;
            }))
        {
            for (ushort index = 0; index < 16; index++)
            {
                if (sites[index].Live is -1 || (sbyte)sites[index].Strategy < (short)strategy)
                {
                    AffixStrategicLocation(participantIndex, index);
                    // Place is written as two Points: X first, then Y, keeping the new X.
                    sites[index].Place = new Point((sbyte)horizontalLocation, sites[index].Place.Y);
                    sites[index].Place = new Point(sites[index].Place.X, (sbyte)verticalLocation);
                    sites[index].Live = (sbyte)live;
                    sites[index].Strategy = (byte)strategy;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Shifts sites 14 down to place up by one, last first, copying only sites with nonzero
    /// strategy; site 15 is overwritten.
    /// </summary>
    public void AffixStrategicLocation(short participantIndex, ushort place)
    {
        using var journalScope = Processor.Journal.Scope($"AffixStrategicLocation({participantIndex}, {place})");
        var sites = Owner.World.Participants[participantIndex].TacticalSites;
        for (int siteIndex = 14; siteIndex >= (short)place; siteIndex--)
        {
            if (sites[siteIndex].Strategy is not 0)
            {
                sites[siteIndex + 1].Place = new Point(sites[siteIndex].Place.X, sites[siteIndex + 1].Place.Y);
                sites[siteIndex + 1].Place = new Point(sites[siteIndex + 1].Place.X, sites[siteIndex].Place.Y);
                sites[siteIndex + 1].Live = sites[siteIndex].Live;
                sites[siteIndex + 1].Strategy = sites[siteIndex].Strategy;
            }
        }
    }

    /// <summary>
    /// Frees every tactical site with this role within reach of the place; reach 0 affects only the
    /// exact tile.
    /// </summary>
    public void DisableStrategicLocation(short participantIndex, ushort role, int horizontalLocation,
        int verticalLocation, ushort reach)
    {
        using var journalScope = Processor.Journal.Scope($"DisableStrategicLocation({participantIndex}, {role}, {horizontalLocation}, {verticalLocation}, {reach})");
        var sites = Owner.World.Participants[participantIndex].TacticalSites;
        for (int locationIndex = 0; locationIndex < 16; locationIndex++)
        {
            if ((ushort)sites[locationIndex].Live == role && (short)Owner.Helpers.ObtainDistance(horizontalLocation, sites[locationIndex].Place.X, verticalLocation, sites[locationIndex].Place.Y) <= (short)reach)
                sites[locationIndex].Live = -1;
        }
    }

    /// <summary>
    /// Re-picks production in every live own city, limited to the given continent unless it is
    /// 65535.
    /// </summary>
    public void RefreshCityProduction(short participantIndex, ushort continent)
    {
        using var journalScope = Processor.Journal.Scope($"RefreshCityProduction({participantIndex}, {continent})");
        for (short townIndex = 0; townIndex < 128; townIndex++)
        {
            var city = Owner.World.Towns[townIndex];
            if ((byte)city.ParticipantIndex == (ushort)participantIndex && city.ConditionMarker is not 255)
            {
                if (continent is not 65535 && Owner.MapOperations.ObtainContinentIdentifier(city.Place.X, city.Place.Y) != continent)
                    continue;

                PickNewCityProduction(townIndex);
            }
        }
    }

    /// <summary>
    /// StopMaking for the old item and StartMaking for the new one keep the participant's
    /// production counters in step with the change.
    /// </summary>
    public void PickNewCityProduction(short townIndex)
    {
        using var journalScope = Processor.Journal.Scope($"PickNewCityProduction({townIndex})");
        var city = Owner.World.Towns[townIndex];
        var participant = (byte)city.ParticipantIndex;
        Owner.World.Participants[participant].StopMaking(city.PresentMakingIndex);
        city.PresentMakingIndex = (sbyte)Owner.Advisors.PickCityProduction((short)participant, townIndex);
        Owner.World.Participants[participant].StartMaking(city.PresentMakingIndex);
    }

    /// <summary>
    /// Picks a landing tile among the center (direction 0) and its eight neighbours: the sea tile
    /// with the most ownerless land around it. Occupied sea neighbours are skipped, but the center
    /// is not. Returns the direction, or 65535 when no sea tile qualifies; ties keep the lower
    /// direction.
    /// </summary>
    public ushort MayComputerEnterTile(short participantIndex, ushort horizontalLocation, ushort verticalLocation)
    {
        using var journalScope = Processor.Journal.Scope($"MayAIEnterTile({participantIndex}, {horizontalLocation}, {verticalLocation})");
        short final = -1;
        short bestScore = -1;
        IMapPlanes chart = Owner.MapOperations.Chart;
        for (short direction = 0; direction <= 8; direction++)
        {
            var tileHorizontal = (short)(chart.DirectionHorizontal(direction) + horizontalLocation);
            var tileVertical = (short)(chart.DirectionVertical(direction) + verticalLocation);
            if (Owner.MapOperations.ObtainTerrainType(tileHorizontal, tileVertical) == 10)
            {
                if (direction is not 0 && Owner.MapOperations.ObtainTileOwner(tileHorizontal, tileVertical) is not 65535)
                    continue;

                short freeNeighbours = 0;
                for (var neighbor = 1; neighbor <= 8; neighbor++)
                {
                    var neighborHorizontal = (short)(chart.DirectionHorizontal(neighbor) + tileHorizontal);
                    var neighborVertical = (short)(chart.DirectionVertical(neighbor) + tileVertical);
                    if (Owner.MapOperations.ObtainTerrainType(neighborHorizontal, neighborVertical) != 10 &&
                        Owner.MapOperations.ObtainTileOwner(neighborHorizontal, neighborVertical) == 65535)
                    {
                        freeNeighbours++;
                        // At peace with the human, land whose plane-2 value at horizontal + 80
                        // equals the human's index is taken back off the count.
                        if ((Owner.World.Participants[participantIndex].Relations[Owner.World.PersonParticipantIndex] & 2) != 0)
                        {
                            if (Owner.VideoCard.ObtainDot(2, neighborHorizontal + 80, neighborVertical) ==
                                (ushort)Owner.World.PersonParticipantIndex)
                                // Human territory while at peace
                                freeNeighbours--;
                        }
                    }
                }

                if (freeNeighbours > bestScore)
                {
                    bestScore = freeNeighbours;
                    final = direction;
                }
            }
        }

        return (ushort)final;
    }

    /// <summary>
    /// Sends the first unit, by index, that shares the location's continent, has role equal to
    /// live, and whose byte 4 is nonzero and at least twice the distance. The unit gets the
    /// destination, and its byte 0 becomes (old | 16) &amp; 0xF0.
    /// </summary>
    void SendUnitOfRole(short participantIndex, short horizontalLocation, short verticalLocation, short live)
    {
        for (int troopIndex = 0; troopIndex < 128; troopIndex++)
        {
            if (troops.Pull(participantIndex, troopIndex, 3) is not 255)
            {
                if (troops.Pull(participantIndex, troopIndex, 4) is not 0)
                {
                    if (troops.KindField(participantIndex, troopIndex, 30) == (ushort)live)
                    {
                        sbyte troopHorizontal = troops.PullSigned(participantIndex, troopIndex, 1);
                        sbyte troopVertical = troops.PullSigned(participantIndex, troopIndex, 2);
                        ushort troopContinent = Owner.MapOperations.ObtainContinentIdentifier(troopHorizontal, troopVertical);
                        if (Owner.MapOperations.ObtainContinentIdentifier(horizontalLocation, verticalLocation) == troopContinent)
                        {
                            int distance = Owner.Helpers.ObtainDistance((int)troopHorizontal, horizontalLocation, (int)troopVertical, verticalLocation);
                            if (troops.PullSigned(participantIndex, troopIndex, 4) >= (short)(distance << 1))
                            {
                                troops.Assign(participantIndex, troopIndex, 6, (byte)horizontalLocation);
                                troops.Assign(participantIndex, troopIndex, 7, (byte)verticalLocation);
                                troops.Assign(participantIndex, troopIndex, 0, (byte)((troops.Pull(participantIndex, troopIndex, 0) | 16) & 0xF0));
                                return;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Copies one table byte one slot forward.
    /// </summary>
    void MoveListEntryOn(ushort origin, int entry)
    {
        Processor.EmitGlobalByte((ushort)(origin + entry + 1), Processor.PullGlobalByte((ushort)(origin + entry)));
    }

    /// <summary>
    /// Gives a transport a destination in three stages, each run only if the previous left byte 6
    /// at 255: the nearest attackable foreign city, then a distant own city on another continent,
    /// then random land without own towns.
    /// </summary>
    void ChooseTransportDestination(short participantIndex, short troopIndex)
    {
        if (look.MayStay is not 0 && look.Role is not 5)
            return;

        var player = Owner.World.Participants[participantIndex];
        var stackRoles = (byte)look.StackRoles;
        // Stage one runs when the stack carries role 1 or lacks role 0, and the unit is not kind
        // 16.
        if (troops.Pull(participantIndex, troopIndex, 6) is 255 && ((stackRoles & 2) is not 0 || (stackRoles & 1) is 0))
        {
            if (troops.Pull(participantIndex, troopIndex, 3) is not 16)
            {
                look.BestDistance = 999;
                // Only every eighth city slot is scanned, starting at RoundTally & 7, so 16 of the
                // 128 slots per call; round 10 scans 2, 10, 18 and so on.
                for (look.Direction = (ushort)(Owner.World.RoundTally & 7); (short)look.Direction < 128;
                     look.Direction += 8)
                {
                    var city = Owner.World.Towns[look.Direction];
                    look.Round = (ushort)city.ParticipantIndex;
                    if (city.ConditionMarker is not 255 && look.Round != (ushort)participantIndex &&
                        (player.Relations[look.Round] & 258) != 2)
                    {
                        // Treaty partners are excluded, and non-human cities count only while the
                        // human's Standing is under 7.
                        if (Owner.World.Participants[Owner.World.PersonParticipantIndex].Standing < 7 ||
                            look.Round == (ushort)Owner.World.PersonParticipantIndex)
                        {
                            look.HarbourDistance =
                                (ushort)Owner.Helpers.ObtainDistance(
                                    (short)look.Horizontal, city.Place.X, (short)look.Vertical, city.Place.Y);
                            if ((short)look.HarbourDistance < (short)look.BestDistance)
                            {
                                look.BestDistance = look.HarbourDistance;
                                troops.Assign(participantIndex, troopIndex, 6,
                                    (byte)(sbyte)city.Place.X);
                                troops.Assign(participantIndex, troopIndex, 7,
                                    (byte)(sbyte)city.Place.Y);
                            }
                        }
                    }
                }
            }
        }

        if (troops.Pull(participantIndex, troopIndex, 6) is 255 &&
            troops.Pull(participantIndex, troopIndex, 3) is not 16)
        {
            // Seek another friendly city where to unload generally
            look.BestDistance = 999;
            look.Score = 0xFFFF;
            // On land, cities on the current continent are excluded; at sea the 0xFFFF value
            // excludes none.
            if (Owner.MapOperations.ObtainTerrainType((short)look.Horizontal, (short)look.Vertical) is not 10)
            {
                look.Score = look.Continent;
            }

            for (look.Direction = 0; (short)look.Direction < 128; look.Direction++)
            {
                var city = Owner.World.Towns[look.Direction];
                look.Round = (ushort)city.ParticipantIndex;
                if (city.ConditionMarker is not 255 && look.Round == (ushort)participantIndex)
                {
                    look.HarbourDistance =
                        (ushort)Owner.Helpers.ObtainDistance(
                            (short)look.Horizontal, city.Place.X, (short)look.Vertical, city.Place.Y);
                    if ((short)look.HarbourDistance >= 8)
                    {
                        look.TileContinent =
                            Owner.MapOperations.ObtainContinentIdentifier(city.Place.X, city.Place.Y);
                        if (look.TileContinent != look.Score)
                        {
                            var continent = player.Landmasses[look.TileContinent];
                            if (continent.Approach is not 5)
                            {
                                // A continent whose approach bit (1 << approach, within bits 0..2)
                                // is missing from the stack's roles has its distance doubled, so a
                                // 10-tile city counts as 20.
                                if ((byte)(Processor.ShiftLeftByte(1, (byte)continent.Approach) &
                                           (byte)look.StackRoles & 7) is 0)
                                    look.HarbourDistance = (ushort)(look.HarbourDistance << 1);

                                if ((short)look.HarbourDistance < (short)look.BestDistance)
                                {
                                    look.BestDistance = look.HarbourDistance;
                                    troops.Assign(participantIndex, troopIndex, 6,
                                        (byte)(sbyte)city.Place.X);
                                    troops.Assign(participantIndex, troopIndex, 7,
                                        (byte)(sbyte)city.Place.Y);
                                }
                            }
                        }
                    }
                }
            }
        }

        if (troops.Pull(participantIndex, troopIndex, 6) is not 255)
            return;

        // Otherwise look at random for land without our cities
        look.Direction = 2;
        // For each distance from 2 to 23, one random direction from DrawInteger(9) is tried. The
        // first land tile in rows 3..46 on a continent without own towns becomes the destination.
        while ((short)look.Direction < 24)
        {
            look.Round = (ushort)Owner.Runtime.Dice.DrawInteger(9);
            var roundDouble = (ushort)(look.Round << 1);
            look.TileHorizontal = (ushort)(Owner.Routing.TunePosition((short)Tables.DirectionHorizontalAt(roundDouble) * (short)look.Direction + troops.PullSigned(participantIndex, troopIndex, 1)));
            ushort arcDistance = MultiplyWords(Tables.DirectionVerticalAt(roundDouble), look.Direction);
            look.TileVertical = (ushort)(arcDistance + troops.Pull(participantIndex, troopIndex, 2));
            var tileHorizontal = (short)look.TileHorizontal;
            var tileVertical = (short)look.TileVertical;
            if (tileVertical > 2 && tileVertical < 47 &&
                Owner.MapOperations.ObtainTerrainType(tileHorizontal, tileVertical) != 10 &&
                player.Landmasses[Owner.MapOperations.ObtainContinentIdentifier(tileHorizontal, tileVertical)].TownTally == 0)
            {
                troops.Assign(participantIndex, troopIndex, 6, (byte)look.TileHorizontal);
                troops.Assign(participantIndex, troopIndex, 7, (byte)look.TileVertical);
                break;
            }

            look.Direction++;
        }
    }

    /// <summary>
    /// For a role-5 transport, looks for neighbouring land where a landing is wanted and returns a
    /// direction from MayComputerEnterTile or 117. Otherwise it may drop an impossible destination
    /// and request a role-3 location halfway to it.
    /// </summary>
    ushort? PlanTransportLanding(short participantIndex, short troopIndex)
    {
        if (look.Role is not 5)
            return null;

        var participant = Owner.World.Participants[participantIndex];
        var humanParticipant = Owner.World.PersonParticipantIndex;
        var impossibleUnload = false;
        for (look.Direction = 1; (short)look.Direction <= 8; look.Direction++)
        {
            var unitBase = look.Direction;
            look.TileHorizontal = (ushort)Owner.Routing.TunePosition((short)Tables.DirectionHorizontal(unitBase) + (short)look.Horizontal);
            look.TileVertical = (ushort)(Tables.DirectionVertical(unitBase) + look.Vertical);
            var tileHorizontal = (short)look.TileHorizontal;
            var tileVertical = (short)look.TileVertical;
            look.TileOwner = Owner.MapOperations.ObtainTileOwner(tileHorizontal, tileVertical);
            if (Owner.MapOperations.ObtainTerrainType(tileHorizontal, tileVertical) != 10 &&
                Owner.MapOperations.CheckMapLimits(tileHorizontal, tileVertical) is not 0)
            {
                var tileOwner = look.TileOwner;
                // Candidate land must be empty, or own with fewer than 2 domain-2 units, and must
                // not be improved human land while at peace with the human.
                if (tileOwner is 65535 || tileOwner == (ushort)participantIndex)
                {
                    if (tileOwner != (ushort)participantIndex || (short)Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex,
                            (short)Owner.MapOperations.ObtainUnitAtTile(tileHorizontal, tileVertical), 2) < 2)
                    {
                        if ((participant.Relations[humanParticipant] & 2) is 0 ||
                            Owner.MapOperations.ObtainTileOwnerBits(tileHorizontal, tileVertical) !=
                            (ushort)humanParticipant ||
                            (Owner.MapOperations.ObtainTileImprovements(tileHorizontal, tileVertical) & 15) is 0)
                        {
                            look.TileContinent = Owner.MapOperations.ObtainContinentIdentifier(tileHorizontal, tileVertical);
                            look.LoadWanted = 0;
                            var continent = participant.Landmasses[look.TileContinent];
                            // A landing is wanted on a weak continent (assault under 16 and
                            // approach not 5), where the approach bit matches role 1 or 2 in the
                            // stack, or on the destination's continent.
                            if (continent.Assault < 16 && continent.Approach is not 5 ||
                                (Processor.ShiftLeftByte(1, (byte)continent.Approach) &
                                 (byte)look.StackRoles & 6) is not 0)
                                look.LoadWanted = 1;

                            if (troops.Pull(participantIndex, troopIndex, 6) is not 255 &&
                                Owner.MapOperations.ObtainContinentIdentifier((int)troops.PullSigned(participantIndex, troopIndex, 6),
                                    (int)troops.PullSigned(participantIndex, troopIndex, 7)) == look.TileContinent)
                                look.LoadWanted = 1;

                            // The first candidate that is unwanted, on a continent with under 5
                            // build spots, or in rows 0..1 or 48 and up, ends the search as
                            // impossible.
                            if (look.LoadWanted is 0 || Owner.World.Landmasses[look.TileContinent].ConstructionSpotTally < 5 ||
                                (short)look.TileVertical <= 1 || (short)look.TileVertical >= 48)
                            {
                                impossibleUnload = true;
                                break;
                            }
                            else
                            {
                                // With byte 4 above 3, the ship first tries MayComputerEnterTile.
                                // Only a positive result is used, so 0 and 65535 are not returned.
                                if (troops.PullSigned(participantIndex, troopIndex, 4) > 3)
                                {
                                    look.Round = MayComputerEnterTile(participantIndex, look.Horizontal, look.Vertical);
                                    if ((short)look.Round > 0)
                                        return look.Round;
                                }

                                // A landing on an approach-1 continent requests a role-3 location
                                // at the ship, priority 5.
                                if (participant.Landmasses[look.TileContinent].Approach is 1)
                                {
                                    // Ask for forces at the landing point
                                    SendUnitToStrategicLocation(participantIndex, (short)look.Horizontal, (short)look.Vertical, 3, 5);
                                }

                                // On landing, byte 4 and the destination are cleared and 117
                                // returned.
                                troops.Assign(participantIndex, troopIndex, 4, 0);
                                troops.Assign(participantIndex, troopIndex, 6, 255);
                                return 117;
                            }
                        }
                    }
                }
            }
        }

        // An impossible destination is dropped only one round in four.
        if (impossibleUnload && (Owner.World.RoundTally & 3) == 0)
            // Now and then drop a destination that cannot be unloaded at
            troops.Assign(participantIndex, troopIndex, 6, 255);

        if (troops.PullSigned(participantIndex, troopIndex, 4) > 3)
            return null;

        // Midpoint of place and destination: (10, 20) and (30, 24) give (20, 22). It is computed
        // before byte 6 is checked, but used only when byte 6 is not 255.
        look.TileHorizontal = (ushort)((troops.Pull(participantIndex, troopIndex, 1) + troops.Pull(participantIndex, troopIndex, 6)) >> 1);
        look.TileVertical = (ushort)((troops.Pull(participantIndex, troopIndex, 2) + troops.Pull(participantIndex, troopIndex, 7)) >> 1);
        if (troops.Pull(participantIndex, troopIndex, 6) is 255)
        {
            return null;
        }

        // A sea midpoint becomes a role-3 request with priority 3.
        if (Owner.MapOperations.ObtainTerrainType((short)look.TileHorizontal, (short)look.TileVertical) == 10)
        {
            SendUnitToStrategicLocation(participantIndex, (short)look.TileHorizontal, (short)look.TileVertical, 3, 3);
        }

        return null;
    }

    /// <summary>
    /// For a role-5 transport without enough land units, picks an own harbour city on a continent
    /// with assault of 16 or more and requests units there. Enough means 1 outside a city or 3 in
    /// one, but a stack holding only role 0 always proceeds. Returns false when skipped and true
    /// otherwise.
    /// </summary>
    bool ChooseStagingCity(short participantIndex, short troopIndex)
    {
        if ((short)(look.CityDistance != 0 ? 1 : 3) <= (short)look.LandUnits && look.StackRoles != 1 ||
            look.Role is not 5)
        {
            return false;
        }

        var player = Owner.World.Participants[participantIndex];
        look.BestDistance = 999;
        for (look.Harbour = 0; (short)look.Harbour < 128; look.Harbour++)
        {
            var harbourCity = Owner.World.Towns[look.Harbour];
            if (harbourCity.ConditionMarker is not 255 && harbourCity.ParticipantIndex == participantIndex &&
                (harbourCity.ConditionMarker & 2) is not 0)
            {
                look.HarbourDistance =
                    (ushort)Owner.Helpers.ObtainDistance(
                        (short)look.Horizontal, harbourCity.Place.X, (short)look.Vertical, harbourCity.Place.Y);
                look.TileContinent =
                    Owner.MapOperations.ObtainContinentIdentifier(harbourCity.Place.X, harbourCity.Place.Y);
                if (player.Landmasses[look.TileContinent].Assault >= 16)
                {
                    look.TileUnit = Owner.MapOperations.ObtainUnitAtTile(harbourCity.Place.X, harbourCity.Place.Y);
                    if (look.TileUnit is not 65535)
                    {
                        short unitsInStack = (short)Owner.UnitOperations.CountUnitsWithFlagInStack(participantIndex, (short)look.TileUnit, 5);
                        if ((short)(look.HarbourDistance is 0 ? 1 : 0) < unitsInStack)
                            look.HarbourDistance += 16; // no attraction
                    }

                    // Approach 5 pulls the harbour closer by a quarter of the continent's guard;
                    // any other approach pushes it 16 further.
                    if (player.Landmasses[look.TileContinent].Approach is 5)
                    {
                        short landmassGuard = CentralProcessor.SignedQuotient(player.Landmasses[look.TileContinent].Guard, (short)4);
                        look.HarbourDistance = (ushort)(look.HarbourDistance - landmassGuard);
                    }
                    else
                    {
                        look.HarbourDistance += 16;
                    }

                    if ((short)look.HarbourDistance < (short)look.BestDistance)
                    {
                        look.BestDistance = look.HarbourDistance;
                        troops.Assign(participantIndex, troopIndex, 6,
                            (byte)(sbyte)harbourCity.Place.X);
                        troops.Assign(participantIndex, troopIndex, 7,
                            (byte)(sbyte)harbourCity.Place.Y);
                        // The best city's approach is kept in look.Round.
                        look.Round = (ushort)player.Landmasses[look.TileContinent].Approach;
                    }
                }
            }
        }

        // HarbourDistance is reused as the request priority: 4 for approach 5, else 2. If the best
        // distance exceeds three times that (12 or 6), nothing is requested; when no harbour was
        // found, the starting 999 always exceeds it.
        look.HarbourDistance = (ushort)(look.Round is 5 ? 4 : 2);
        if ((short)(3 * (short)look.HarbourDistance) < (short)look.BestDistance)
            return true;
        var candidateApproach = look.Round;
        short stagingHorizontal = troops.PullSigned(participantIndex, troopIndex, 6);
        short stagingVertical = troops.PullSigned(participantIndex, troopIndex, 7);
        // Requests at the staging city: role 0 unless its approach is 0, role 2 unless the
        // approach is 2, and role 1 unless it is 1.
        if (candidateApproach is not 0)
            SendUnitToStrategicLocation(participantIndex, stagingHorizontal, stagingVertical, 0, (short)look.HarbourDistance);

        if (look.Round is not 2)
        {
            SendUnitToStrategicLocation(participantIndex, troops.PullSigned(participantIndex, troopIndex, 6),
                troops.PullSigned(participantIndex, troopIndex, 7), 2, (short)look.HarbourDistance);
        }

        if (look.Round is not 1)
        {
            SendUnitToStrategicLocation(participantIndex, troops.PullSigned(participantIndex, troopIndex, 6),
                troops.PullSigned(participantIndex, troopIndex, 7), 1, (short)look.HarbourDistance);
        }

        return true;
    }

    /// <summary>
    /// Walks the stack by Following links until 65535 or back to the start, building StackRoles
    /// (one bit per role) and LandUnits from units without bit 8 in byte 0. On approach-5
    /// continents, sentried units past TrueExtent / 5 of the city at look.Harbour lose bit 8 and
    /// count as land units. Size 12 gives a limit of 2, so the fourth such unit and later ones are
    /// released.
    /// </summary>
    void SurveyStack(short participantIndex, short troopIndex)
    {
        look.BestDirection = 0;
        look.StackRoles = 0;
        look.LandUnits = 0;
        var stackUnit = troopIndex;
        while (true)
        {
            look.TileOwner = (ushort)troops.Following(participantIndex, stackUnit);
            if (look.TileOwner is 65535 || (short)look.TileOwner == troopIndex)
            {
                break;
            }

            var nextUnit = (short)look.TileOwner;
            var strategicBase = UnitMemory.Address(participantIndex, nextUnit);
            if ((Processor.PullByte(Processor.SegmentData.Word, strategicBase) & 8) is 0)
            {
                var nextKind = troops.TroopKind(participantIndex, nextUnit);
                var nextDomain = (byte)Tables.UnitKindWord(nextKind, 30);
                look.StackRoles = (ushort)(look.StackRoles | (ushort)(1 << nextDomain));
                if (Tables.UnitKindWord(nextKind, 14) is 0)
                {
                    look.LandUnits = (ushort)(look.LandUnits + 1);
                }
            }
            else
            {
                if (look.Approach is 5)
                {
                    short cityLimit = (short)(Owner.World.Towns[look.Harbour].TrueExtent / 5);
                    short landing = (short)look.BestDirection;
                    // BestDirection serves as the counter of sentried units seen so far.
                    look.BestDirection = Processor.IncrementWord(look.BestDirection);
                    if (cityLimit < landing)
                    {
                        Processor.EmitByte(Processor.SegmentData.Word, strategicBase, (byte)(Processor.PullByte(Processor.SegmentData.Word, strategicBase) & 247));
                        look.LandUnits = (ushort)(look.LandUnits + 1);
                    }
                }
            }

            stackUnit = nextUnit;
        }
    }

    /// <summary>
    /// Public entry for one unit's move. Participant 0 takes the barbarian path; others get a fresh
    /// scratch record, and the previous record is restored even if the decision throws.
    /// </summary>
    public ushort ShiftComputerUnit(short participantIndex, short troopIndex)
    {
        using var journalScope = Processor.Journal.Scope($"ShiftAIUnit({participantIndex}, {troopIndex})");
        ushort result;
        if (participantIndex is 0)
        {
            result = ManageBarbarianUnit(participantIndex, troopIndex);
        }
        else
        {
            var saveLook = look;
            look = new();
            try
            {
                result = DecideComputerUnitMove(participantIndex, troopIndex);
            }
            finally
            {
                look = saveLook;
            }
        }

        return result;
    }

    /// <summary>
    /// The planner chain, where each stage may return a result and end the move. PlanAirUnit runs
    /// before SurveyComputerUnit, and every stage after the survey reads look.
    /// </summary>
    ushort DecideComputerUnitMove(short participantIndex, short troopIndex)
    {
        var result = PlanAirUnit(participantIndex, troopIndex);
        if (result != null)
            return result.Value;

        SurveyComputerUnit(participantIndex, troopIndex);
        var shipOutcome = DirectColonyShip(participantIndex, troopIndex);
        if (shipOutcome != null)
        {
            return shipOutcome.Value;
        }

        if (look.Kind is 25)
            return AimNuclearWeapon(participantIndex, troopIndex);

        // Without a destination, a kind-26 unit heads for the nearest city if it is foreign, and
        // is disbanded when that city is its own.
        if (look.Kind is 26)
        {
            if (troops.Pull(participantIndex, troopIndex, 6) is not 255)
            {
                return 0;
            }

            var cityResult = Owner.World.Towns[look.NearestCity];
            if (cityResult.ParticipantIndex != participantIndex)
            {
                troops.Assign(participantIndex, troopIndex, 6,
                    (byte)(sbyte)cityResult.Place.X);
                troops.Assign(participantIndex, troopIndex, 7,
                    (byte)(sbyte)cityResult.Place.Y);
                return 0;
            }

            Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
            return 32;
        }

        var exploreOutcome = ExploreAround(participantIndex);
        if (exploreOutcome != null)
            return exploreOutcome.Value;

        // NotDefender, with another unit nearby and a role other than 0, requests a role-2
        // location at priority 4 and returns 32. Stays returns 102, and GoesOn falls through.
        switch (GuardCity(participantIndex, troopIndex))
        {
            case CityGuard.NotDefender:
                if ((short)look.UnitDistance > 0 && look.Role is not 0)
                {
                    // Ask for a defender for this city
                    SendUnitToStrategicLocation(participantIndex, (short)look.Horizontal, (short)look.Vertical, 2, 4);
                    return 32;
                }
                break;
            case CityGuard.Stays:
                return 102;
        }

        // Roles 5 and 3 plan transport: staging first, then landing, then a destination.
        if (look.Role is 5 || look.Role is 3)
        {
            SurveyStack(participantIndex, troopIndex);
            if (!ChooseStagingCity(participantIndex, troopIndex))
            {
                var landingOutcome = PlanTransportLanding(participantIndex, troopIndex);
                if (landingOutcome != null)
                {
                    return landingOutcome.Value;
                }

                ChooseTransportDestination(participantIndex, troopIndex);
            }
        }

        // Returns 80 on improved human land near a human city when the human is not at peace with
        // this participant.
        if (StandsOnHumanFields(participantIndex, troopIndex))
        {
            return 80;
        }

        if (look.Role is 0)
        {
            var settlersOutcome = DirectSettlers(participantIndex, troopIndex);
            if (settlersOutcome != null)
                return (ushort)settlersOutcome;
        }

        result = DecideBeforeFight(participantIndex, troopIndex);
        if (result != null)
            return (ushort)result;

        // A direction is scored only if MayAimAtDirection, ScoreTile and WeighUnitAtTile all pass,
        // in that order, since each reads fields the previous one set.
        look.Direction = 1;
        while ((short)look.Direction <= 8)
        {
            if (MayAimAtDirection(participantIndex, troopIndex) && ScoreTile(participantIndex, troopIndex) && WeighUnitAtTile(participantIndex, troopIndex))
            {
                ScoreSurroundings(participantIndex, troopIndex);
            }

            look.Direction++;
        }

        return ChooseHeading(participantIndex, troopIndex);
    }

    /// <summary>
    /// Fills the tile fields for look.Direction and reports whether the unit may consider that
    /// tile. Kind-26 units on the tile are passed over along the byte-10 chain, and own stacks with
    /// 2 or more domain-2 units are refused.
    /// </summary>
    bool MayAimAtDirection(short participantIndex, short troopIndex)
    {
        var unitBase = (ushort)(look.Direction << 1);
        look.TileHorizontal = (ushort)Owner.Routing.TunePosition((short)Tables.DirectionHorizontalAt(unitBase) + (short)look.Horizontal);
        look.TileVertical = (ushort)(Tables.DirectionVerticalAt(unitBase) + look.Vertical);
        var tileHorizontalIndirect = (short)look.TileHorizontal;
        var tileVerticalIndirect = (short)look.TileVertical;
        if (Owner.MapOperations.CheckMapLimits(tileHorizontalIndirect, tileVerticalIndirect) is 0)
        {
            return false;
        }

        look.TileUnitOwner = Owner.MapOperations.ObtainTileOwnerBits(tileHorizontalIndirect, tileVerticalIndirect);
        look.TileTerrain = Owner.MapOperations.ObtainTerrainType(tileHorizontalIndirect, tileVerticalIndirect);
        // Word 14 equal to 0 marks a land unit.
        if (look.TileTerrain is 10 && troops.KindField(participantIndex, troopIndex, 14) is 0)
            // Land unit over the sea
            return false;

        look.TileUnit = Owner.MapOperations.ObtainUnitAtTile(tileHorizontalIndirect, tileVerticalIndirect);

        // The chain stops at 65535, at the first unit not of kind 26, or on returning to the
        // start. TileUnit is replaced only when the chain ended on a unit.
        if (look.TileUnit is not 65535)
        {
            var player = Search.FoundPlayer;
            if (troops.Pull(player, look.TileUnit, 3) is 26)
            {
                look.TileOwner = look.TileUnit;
                do
                {
                    look.TileOwner = (ushort)troops.PullSigned(player, (int)look.TileOwner, 10);
                } while (look.TileOwner is not 65535 &&
                         (look.TileOwner != look.TileUnit && troops.Pull(player, look.TileOwner, 3) is 26));

                if (look.TileOwner is not 65535)
                {
                    look.TileUnit = look.TileOwner;
                }
            }
        }

        var tileIsEmpty = look.TileUnit == 65535;

        // A land unit of kind under 26, off the sea, whose current tile passes MayOccupyTile will
        // not step to an empty tile that passes it too.
        if (look.MayStay is not 0 && troops.KindField(participantIndex, troopIndex, 14) is 0 && tileIsEmpty &&
            Owner.UnitOperations.MayOccupyTile(participantIndex, tileHorizontalIndirect,
                tileVerticalIndirect) is not 0 && troops.TroopKind(participantIndex, troopIndex) < 26 && look.Terrain is not 10)
        {
            return false;
        }

        // A land unit at sea moves only onto occupied tiles it owns.
        if (look.Terrain is 10 && troops.KindField(participantIndex, troopIndex, 14) is 0 && !tileIsEmpty &&
            look.TileUnitOwner != (ushort)participantIndex)
            return false;

        // A sea unit considers a land tile only when a foreign unit holds it, the sea unit is
        // itself at sea, and it is not kind 22.
        if (troops.KindField(participantIndex, troopIndex, 14) is 2 && look.TileTerrain is not 10 &&
            (tileIsEmpty || look.TileUnitOwner == (ushort)participantIndex || look.Kind is 22 || look.Terrain is not 10))
        {
            return false;
        }

        return tileIsEmpty || look.TileUnitOwner != (ushort)participantIndex ||
               (short)Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, (short)look.TileUnit, 2) < 2;
    }

    /// <summary>
    /// Sets the tile's base score. Settlers start at 0 and refuse sea moves onto flagged tiles;
    /// others mix a dice roll with terrain bytes or stack makeup, and units with word 14 equal to 1
    /// use a plain roll. Every score then loses twice the square of the turn away from the stored
    /// heading.
    /// </summary>
    bool ScoreTile(short participantIndex, short troopIndex)
    {
        var role = look.Role;
        if (role is 0)
        {
            look.Score = 0;
            if (look.Terrain is 10 && Owner.UnitOperations.CheckTileOccupation(participantIndex, (short)look.TileHorizontal, (short)look.TileVertical) is not 0)
                return false;
        }
        else
        {
            // With byte 9 at 0 and on land, the score is a roll minus the terrain byte at 655, or
            // minus twice the byte at 654 for role 1.
            if (troops.Pull(participantIndex, troopIndex, 9) is 0 && look.Terrain is not 10)
            {
                short diceOne = (short)Owner.Runtime.Dice.DrawInteger(3);
                short diceTwo = role is 1 ? (short)(TerrainByte(654) << 1) : TerrainByte(655);
                look.Score = (ushort)(diceOne - diceTwo);
            }
            else
            {
                look.Score = (ushort)Owner.Runtime.Dice.DrawInteger(5);
                if (look.TileUnit is not 65535 && look.TileUnitOwner == (ushort)participantIndex)
                {
                    // Assess the stack of our unit
                    short tileUnit = (short)look.TileUnit;
                    // Role 1 adds 4 times the stack's domain-1 count, divided by its domain-2
                    // count plus 1. Role 2 adds twice its domain-3 count, divided by its domain-1
                    // count plus 1.
                    if (role is 1)
                    {
                        ushort unitsInStack = (ushort)(Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, tileUnit, 2) + 1);
                        ushort cs = (ushort)(Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, tileUnit, 1) << 2);
                        ushort dd = DivideWords(cs, unitsInStack);
                        look.Score = (ushort)(look.Score + dd);
                    }

                    if (role is 2)
                    {
                        ushort unitsInStack = (ushort)(Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, tileUnit, 1) + 1);
                        ushort o = (ushort)(Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, tileUnit, 3) << 1);
                        ushort dd = DivideWords(o, unitsInStack);
                        look.Score = (ushort)(look.Score + dd);
                    }
                }
                else
                {
                    look.Score = (ushort)(look.Score + (TerrainByte(655) << 2));
                }
            }

            if (troops.KindField(participantIndex, troopIndex, 14) is 1)
            {
                look.Score = (ushort)(Owner.Runtime.Dice.DrawInteger(3));
            }
        }

        // Avoid going back where we're coming from.
        byte heading = troops.Pull(participantIndex, troopIndex, 8);
        look.HeadingLow = heading;
        if (heading is not 255)
        {
            // The turn is folded to 0..4 steps: heading 2 and direction 7 differ by 5, folded to
            // 3, which costs 2 * 9 = 18.
            var angle = Owner.Runtime.AbsoluteValue((short)((sbyte)heading - (short)look.Direction));
            if (angle > 4)
                angle = (short)(8 - angle);

            look.Away = (ushort)angle;
            look.Score = (ushort)(look.Score - (angle * angle << 1));
        }

        return true;
    }

    /// <summary>
    /// Signed byte from the 19-byte row of the tile's terrain kind.
    /// </summary>
    short TerrainByte(ushort offset)
    {
        return (sbyte)Processor.PullByte(Processor.SegmentData.Word, (ushort)((ushort)(look.TileTerrain * 19) + offset));
    }

    /// <summary>
    /// Adjusts the score for whatever is on the tile. Returns false to skip foreign units for
    /// settlers, peaceful owners (after a possible purchase) and unreachable guardians. Against
    /// enemies it estimates odds through SettleBattle, then either adds four times the odds or
    /// subtracts 999.
    /// </summary>
    bool WeighUnitAtTile(short participantIndex, short troopIndex)
    {
        var unitTileHorizontal = (short)look.TileHorizontal;
        var unitTileVertical = (short)look.TileVertical;
        look.Foreign = 0;
        if (look.TileUnit is 65535)
        {
            // An empty foreign city sets the score to 999 outright; a hut adds 20.
            if ((Owner.MapOperations.ObtainTileImprovements(unitTileHorizontal, unitTileVertical) & 1) is not 0 &&
                look.TileUnitOwner != (ushort)participantIndex)
            {
                // Undefended foreign city
                look.Score = 999;
            }

            if (Owner.MapOperations.ContainsHut(look.TileTerrain, unitTileHorizontal, unitTileVertical) is not 0)
            {
                look.Score = (ushort)(look.Score + 20);
            }

            return true;
        }

        // Joining an own stack costs this unit's word 22.
        if (look.TileUnitOwner == (ushort)participantIndex)
        {
            look.Score = (ushort)(look.Score - troops.KindField(participantIndex, troopIndex, 22));
            return true;
        }

        /* Foreign unit */
        look.Foreign = 1;
        ushort role = look.Role;
        if (role is 0)
            return false;
        if ((Owner.World.Participants[participantIndex].Relations[(short)look.TileUnitOwner] & 2) is not 0)
        {
            BuyUnitAtPeace(participantIndex, troopIndex,
                unitTileHorizontal, unitTileVertical);
            return false;
        }

        short tileUnitOwner = (short)look.TileUnitOwner;
        // Consider the defender in the stack
        look.TileUnit = Owner.UnitOperations.FindBestGuardianInStack(tileUnitOwner, (short)look.TileUnit);
        // Outside a city, a guardian with word 14 equal to 1 can only be reached by kind 14.
        if (troops.KindField(tileUnitOwner, (short)look.TileUnit, 14) is 1
            && troops.TroopKind(participantIndex, troopIndex) is not 14
            && (Owner.MapOperations.ObtainTileImprovements(unitTileHorizontal, unitTileVertical) & 1) is 0 /* not a city */)
        {
            return false; // We can't reach it
        }

        // Odds = SettleBattle result times (enemy stack size + 1), divided by this unit's word 24;
        // for example 4 * 3 / 2 = 6.
        look.BattleScore = Owner.Combat.SettleBattle(participantIndex, troopIndex,
            (short)look.TileUnitOwner, (short)look.TileUnit, 0);
        // Account for the units in the enemy stack
        ushort enemyGangUp = MultiplyWords((ushort)(Owner.UnitOperations.CountUnitsByDomainInStack((short)look.TileUnitOwner,
            (short)look.TileUnit, 0) + 1), look.BattleScore);
        look.BattleScore = enemyGangUp;
        look.BattleScore = DivideWords(enemyGangUp, troops.KindField(participantIndex, troopIndex, 24));
        // The odds triple in a city and triple again for role 1 on an approach-1 continent. They
        // double for role 1 when twice word 20 is below its stack's domain-3 count.
        if ((Owner.MapOperations.ObtainTileImprovements(unitTileHorizontal, unitTileVertical) & 1) is not 0)
        {
            // Beware of city benefit
            look.BattleScore = (ushort)(look.BattleScore * 3);
        }

        if (role is 1 && look.Approach is 1)
        {
            look.BattleScore = (ushort)(look.BattleScore * 3);
        }

        if (role is 1)
        {
            short unitsInStack = (short)Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, troopIndex, 3);
            if ((short)(troops.KindField(participantIndex, troopIndex, 20) << 1) < unitsInStack)
            {
                look.BattleScore = (ushort)(look.BattleScore << 1);
            }
        }

        // The threshold is 6, or 12 for participant 0. Odds of 6 add 24 to the score.
        if ((short)(participantIndex is 0 ? 12 : 6) <= (short)look.BattleScore)
        {
            // Favourable odds
            look.Score = (ushort)(look.Score + (look.BattleScore << 2));
            return true;
        }

        // Losing odds cost 999. A land role-1 unit on an approach-1 continent may still buy a
        // small stack outside a city when DrawInteger(4) gives 0, the target's byte 0 has the
        // value 8 or 32, and terrain byte 655 is 4 or more.
        look.Score = (ushort)(look.Score - 999);
        // Try buying the unit instead
        if (role is 1 && look.Approach is 1 && troops.KindField(participantIndex, troopIndex, 14) is 0 &&
            (troops.Pull(look.TileUnitOwner, look.TileUnit, 0) & 40) is not 0 &&
            TerrainByte(655) >= 4)
        {
            if ((short)Owner.UnitOperations.CountUnitsByDomainInStack(
                    (short)look.TileUnitOwner, (short)look.TileUnit, 2) < 2 && Owner.Runtime.Dice.DrawInteger(4) is 0 && (Owner.MapOperations.ObtainTileImprovements(
                    unitTileHorizontal,
                    unitTileVertical) & 1) is 0)
            {
                Owner.Diplomats.BuyUnit(
                    (short)look.TileUnitOwner, (short)look.TileUnit, participantIndex);
            }
        }

        return true;
    }

    /// <summary>
    /// Purchase attempt against a peaceful owner's unit, for land role-1 units on approach-1
    /// continents. It needs the target's byte-0 bit 8, this participant at war with the human but
    /// the owner not, human towns on this continent, a target stack under 2 domain-2 units, and the
    /// target outside a city. It also needs either a 0 from DrawInteger(8) or the nearest city
    /// being the human's.
    /// </summary>
    void BuyUnitAtPeace(short participantIndex, short troopIndex,
        short horizontalLocation, short verticalLocation)
    {
        if (look.Role is not 1 || look.Approach is not 1)
            return;

        if (troops.KindField(participantIndex, troopIndex, 14) is not 0)
        {
            // Land units only
            return;
        }

        short participant = (short)look.TileUnitOwner;
        short unit = (short)look.TileUnit;
        short humanParticipant = Owner.World.PersonParticipantIndex;
        if ((troops.Pull(participant, unit, 0) & 8) is 0 ||
            (Owner.World.Participants[participantIndex].Relations[humanParticipant] & 3) != 1 ||
            (Owner.World.Participants[participant].Relations[humanParticipant] & 3) is 1
            || Owner.World.Participants[humanParticipant].Landmasses[look.Continent].TownTally is 0
            || (short)Owner.UnitOperations.CountUnitsByDomainInStack(participant,
                unit, 2) >= 2)
        {
            return;
        }

        if (Owner.Runtime.Dice.DrawInteger(8) is not 0 &&
            Owner.World.Towns[look.NearestCity].ParticipantIndex != humanParticipant)
            return;

        if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) is not 0)
            // Not inside a city
            return;

        Owner.Diplomats.BuyUnit(
            (short)look.TileUnitOwner, (short)look.TileUnit, participantIndex);
    }

    /// <summary>
    /// Adds context to the current direction's score and records the best. When no occupation was
    /// flagged at the start tile, it looks four tiles ahead: +8 for an empty block on land, then
    /// around that tile +2 per unseen usable tile, -2 per occupied tile and, for settlers, terrain
    /// field 14. Next to an enemy with byte 4 under 3, the score is scaled by the stack's domain-1
    /// count over its domain-3 count.
    /// </summary>
    void ScoreSurroundings(short participantIndex, short troopIndex)
    {
        if (look.NoEnemyNear is not 0)
        {
            var unitBase = (ushort)(look.Direction << 1);
            look.TileHorizontal = (ushort)((Tables.DirectionHorizontalAt(unitBase) << 2) + look.Horizontal);
            look.TileVertical = (ushort)((Tables.DirectionVerticalAt(unitBase) << 2) + look.Vertical);
            // Block of the far tile in the grid, with the same layout Block uses.
            var chartOffset = (short)((short)look.TileHorizontal / 4 * 13) + (short)look.TileVertical / 4;
            Processor.SegmentExtra.Word = 14194;
            short twodhorizontal = (short)look.TileHorizontal;
            short twodvertical = (short)look.TileVertical;
            if (Processor.PullByte(Processor.SegmentExtra.Word, (ushort)(chartOffset + 9272)) is 0 &&
                Owner.MapOperations.ObtainTerrainType(twodhorizontal, twodvertical) is not 10 &&
                Owner.MapOperations.CheckMapLimits(twodhorizontal, twodvertical) is not 0)
            {
                look.Score = (ushort)(look.Score + 8);
            }

            // TileHorizontal and TileVertical now hold the far tile, so no later step reads the
            // neighbour from them.
            look.Around = 1;
            while ((short)look.Around <= 8)
            {
                var aroundDirection = look.Around;
                var aroundIndex = (ushort)(aroundDirection << 1);
                look.AroundHorizontal = (ushort)Owner.Routing.TunePosition((short)Tables.DirectionHorizontalAt(aroundIndex) + (short)look.TileHorizontal);
                look.AroundVertical = (ushort)(Tables.DirectionVerticalAt(aroundIndex) + look.TileVertical);
                var aroundHorizontal = (short)look.AroundHorizontal;
                var aroundVertical = (short)look.AroundVertical;
                if (Owner.MapOperations.CheckMapLimits(aroundHorizontal, aroundVertical) is not 0)
                {
                    if ((Owner.World.ChartSight[look.AroundHorizontal, look.AroundVertical] &
                         (short)look.PlayerBit) is 0)
                    {
                        // Unexplored
                        if (Owner.MapOperations.ObtainTerrainType(aroundHorizontal, aroundVertical) is not 10 ||
                            Tables.UnitKindWord(troops.TroopKind(participantIndex, troopIndex), 14) is 2)
                        {
                            look.Score = (ushort)(look.Score + 2);
                        }
                    }

                    if (Owner.MapOperations.ObtainUnitAtTile(aroundHorizontal, aroundVertical) is not 65535)
                    {
                        // Occupied tile
                        look.Score = (ushort)(look.Score - 2);
                    }

                    if (look.Role is 0)
                    {
                        var aroundTerrain = Owner.MapOperations.ObtainTerrainType(aroundHorizontal, aroundVertical);
                        look.Score = (ushort)(look.Score + (sbyte)Tables.TerrainField(aroundTerrain, 14));
                    }
                }

                look.Around++;
            }
        }

        if (look.Foreign is not 0 &&
            troops.PullSigned(participantIndex, troopIndex, 4) < 3)
        {
            var stackCount = (ushort)Owner.Helpers.ClampValue((int)(short)Owner.UnitOperations.CountUnitsByDomainInStack(
                participantIndex, troopIndex, 3), 1, 99);

            ushort txs = MultiplyWords(
                Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, troopIndex, 1), look.Score);

            // Example: score 20 with 3 domain-1 and 4 domain-3 units gives 60 / 4 = 15.
            look.Score = DivideWords(txs, stackCount);
        }

        // Compared as signed, so BestScore's starting 64537 acts as -999.
        if ((short)look.Score > (short)look.BestScore)
        {
            look.BestScore = look.Score;
            look.BestDirection = look.Direction;
            look.BestNextToEnemy = look.Foreign;
        }
    }

    /// <summary>
    /// A best move next to an enemy with byte 4 under 3 becomes 0. The result is stored in byte 8
    /// and returned.
    /// </summary>
    ushort ChooseHeading(short participantIndex, short troopIndex)
    {
        if (look.BestNextToEnemy is not 0 && troops.PullSigned(participantIndex, troopIndex, 4) < 3)
        {
            look.BestDirection = 0;
        }

        troops.Assign(participantIndex, troopIndex, 8, (byte)look.BestDirection);
        return look.BestDirection;
    }

    /// <summary>
    /// Last checks before scoring. A unit with a destination keeps it (0) unless it is role 3 with
    /// foreign units adjacent, and role 2 may hold (102). Settlers on crowded continents return 98
    /// in a city under size 10, or head for an own city under size 10. Otherwise it resets the best
    /// score, sets NoEnemyNear, and returns null so scoring runs.
    /// </summary>
    ushort? DecideBeforeFight(short participantIndex, short troopIndex)
    {
        var role = look.Role;
        var unitHorizontal = (short)look.Horizontal;
        var unitVertical = (short)look.Vertical;
        if (troops.Pull(participantIndex, troopIndex, 6) is not 255)
        {
            // Computer preplanned destination
            if (role is not 3 || Owner.UnitOperations.ContainsAdjacentForeignUnit(participantIndex, unitHorizontal, unitVertical) is 0)
            {
                return 0;
            }
        }

        if (role is 2 && look.Terrain is not 10)
        {
            if ((short)look.UnitDistance > 1 && (short)look.CityDistance <= 3 &&
                Owner.World.Towns[look.NearestCity].ParticipantIndex == participantIndex)
            {
                return 102;
            }

            if (look.MayStay is not 0 && look.UnitDistance is not 0)
            {
                return 102;
            }
        }

        if (role is 0)
        {
            ushort continentIdentifier = look.Continent;
            // Crowded means more own towns than build spots / 8, so 40 spots allow 5.
            int landmmassTownFile = Owner.World.Landmasses[continentIdentifier].ConstructionSpotTally / 8;
            if (Owner.World.Participants[participantIndex].Landmasses[continentIdentifier].TownTally > landmmassTownFile)
            {
                // Many towns
                var nearestCityResult = Owner.World.Towns[look.NearestCity];
                if (look.CityDistance is 0 && nearestCityResult.TrueExtent < 10)
                {
                    return 98;
                }

                if (nearestCityResult.ParticipantIndex == participantIndex && nearestCityResult.TrueExtent < 10)
                {
                    troops.Assign(participantIndex, troopIndex, 6,
                        (byte)(sbyte)nearestCityResult.Place.X);
                    troops.Assign(participantIndex, troopIndex, 7,
                        (byte)(sbyte)nearestCityResult.Place.Y);
                    return 0;
                }
            }
        }

        look.BestScore = 64537; // -999
        look.BestDirection = 0;
        look.NoEnemyNear = 0;
        // Occupation at the start tile sets byte 8 to 255, so ScoreTile applies no heading
        // penalty.
        if (Owner.UnitOperations.CheckTileOccupation(participantIndex, unitHorizontal, unitVertical) is not 0)
        {
            troops.Assign(participantIndex, troopIndex, 8, 255);
        }
        else
        {
            look.NoEnemyNear = 1;
        }

        // Kind 1 acts as role 1 on approach-1 continents for the rest of this decision.
        if (look.Kind is 1 && look.Approach is 1)
            look.Role = 1;

        return null;
    }

    /// <summary>
    /// True for a slow unit (word 16 under 2) within 3 tiles of a human city it does not own, when
    /// the human is not at peace with it (relations bit 2 clear) and the tile has improvement bits
    /// 2 or 4.
    /// </summary>
    bool StandsOnHumanFields(short participantIndex, short troopIndex)
    {
        var occupierKind = troops.TroopKind(participantIndex, troopIndex);
        if ((short)Tables.UnitKindWord(occupierKind, 16) >= 2 || (short)look.CityDistance >= 4)
        {
            return false;
        }

        var humanParticipant = Owner.World.PersonParticipantIndex;
        if (Owner.World.Towns[look.NearestCity].ParticipantIndex != humanParticipant)
        {
            // Nearest city is not the human's
            return false;
        }

        if ((Owner.World.Participants[humanParticipant].Relations[participantIndex] & 2) is not 0 ||
            // Tile not improved
            (Owner.MapOperations.ObtainTileImprovements((short)look.Horizontal, (short)look.Vertical) & 6) is 0)
        {
            return false;
        }

        return Owner.World.Towns[look.NearestCity].ParticipantIndex != participantIndex;
    }

    /// <summary>
    /// Upgrades each unit that has an upgrade kind whenever UnitUpgradeRules.ComputerUpgrades
    /// accepts the current gold and the cost.
    /// </summary>
    void UpgradeUnits(short participantIndex)
    {
        var player = Owner.World.Participants[participantIndex];
        for (short troopIndex = 0; troopIndex < 128; troopIndex++)
        {
            if (Owner.UnitOperations.UpgradeKind(participantIndex, troopIndex) is not -1)
            {
                short upgradeCost = Owner.UnitOperations.UpgradeCost(participantIndex, troopIndex);
                if (UnitUpgradeRules.ComputerUpgrades(player.Gold, upgradeCost))
                {
                    Owner.UnitOperations.UpgradeUnit(participantIndex, troopIndex);
                }
            }
        }
    }

    /// <summary>
    /// Outcomes of GuardCity, acted on by DecideComputerUnitMove.
    /// </summary>
    enum CityGuard
    {
        GoesOn,
        NotDefender,
        Stays
    }

    /// <summary>
    /// Scratch state for the unit being decided; ShiftComputerUnit swaps in a fresh one for each
    /// unit.
    /// </summary>
    private UnitLook look = new();

    /// <summary>
    /// Word-sized fields shared by the planners, several reused as temporaries: Round holds kinds,
    /// owners, scores and byte 0; Direction is a loop index; HarbourDistance is a distance and a
    /// request priority; BestDirection is a counter in SurveyStack. Values are ushort and cast to
    /// short where read as signed.
    /// </summary>
    private sealed class UnitLook
    {
        ushort away;

        public ushort Approach { get; set; }

        public ushort NearestUnit { get; set; }

        public ushort GuardShare { get; set; }

        public ushort Kind { get; set; }

        public ushort Away
        {
            set => away = value;
        }

        public ushort Harbour { get; set; }

        public ushort AroundHorizontal { get; set; }

        public ushort Score { get; set; }

        public ushort HarbourDistance { get; set; }

        public ushort BestDistance { get; set; }

        public ushort AroundVertical { get; set; }

        public ushort Continent { get; set; }

        public ushort Foreign { get; set; }

        public ushort StackRoles { get; set; }

        public ushort TileOwner { get; set; }

        public ushort CityLoop { get; set; }

        public ushort TileUnit { get; set; }

        /// <summary>
        /// Replaces only the low byte of Heading; the high byte is kept.
        /// </summary>
        public byte HeadingLow
        {
            set => Heading = (ushort)((Heading & 0xFF00) | value);
        }

        public ushort TileHorizontal { get; set; }

        public ushort BestScore { get; set; }

        public ushort CityDistance { get; set; }

        public ushort BestDirection { get; set; }

        public ushort TileVertical { get; set; }

        public ushort Horizontal { get; set; }

        public ushort UnitDistance { get; set; }

        public ushort NearestCity { get; set; }

        public ushort Vertical { get; set; }

        public ushort TileTerrain { get; set; }

        /// <summary>
        /// General temporary; see the class comment for its uses.
        /// </summary>
        public ushort Round { get; set; }

        public ushort LoadWanted { get; set; }

        public ushort CityNear { get; set; }

        public ushort Direction { get; set; }

        public ushort Terrain { get; set; }

        public ushort Around { get; set; }

        public ushort TileContinent { get; set; }

        public ushort MayStay { get; set; }

        public ushort PlayerBit { get; set; }

        public ushort BestNextToEnemy { get; set; }

        public ushort LandUnits { get; set; }

        public ushort Role { get; set; }

        public ushort TileUnitOwner { get; set; }

        public ushort BattleScore { get; set; }

        public ushort NoEnemyNear { get; set; }

        /// <summary>
        /// Also holds the participant's martial might during IsNuclearTarget.
        /// </summary>
        public ushort Heading { get; set; }
    }
}
