/*
 * Picks the next step for a troop on a goto order and keeps the shared scratch tables used to plan
 * it. CarryOutGoto is the entry point. For the person's troops it first tries a one-tile step and
 * then a whole-route search through GotoPathfinder; otherwise it falls to StepTowardsGoal.
 * StepTowardsGoal combines a cost-flood over a 16 by 16 window (ShiftToward), a coarse
 * breadth-first search over 4 by 4 blocks (ChartRoute), and a greedy neighbour choice
 * (ChooseGotoStep). These methods pass the current target through Search.GoalHorizontal and
 * Search.GoalVertical. They also share the byte queue and the window and block tables held in
 * processor memory.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel;
using Civ_1_5_Remastered.GameModel.Rules;
using System.Drawing;

namespace Civ_1_5_Remastered.Core.Game.Map;

/// <summary>
/// Plans where each troop moves next and keeps the scratch tables that the planner shares.
/// </summary>
public class RoutePlanner : GameComponent, IRoutePlanner
{
    // Troop counters used by the planner: the unit cell, the unit type, the goto target and
    // the direction last stepped towards.
    private const byte headUnitLocH = 1;
    private const byte headUnitLocV = 2;
    private const byte headUnitIndex = 3;
    private const byte headSignedBack = 4;
    /// <summary>
    /// Writing 255 here ends the goto; FastestGotoStep then sees a destination column of 80 or more
    /// and returns false.
    /// </summary>
    private const byte headGotoLocH = 6;
    private const byte headGotoLocV = 7;
    /// <summary>
    /// Holds the direction (1 to 8) of the last step, or 255 when there is none. ChooseGotoStep
    /// adds a turning penalty from it.
    /// </summary>
    private const byte sbyteDirection = 8;

    // Unit domains and tile improvements.
    private const ushort AIR = 1;
    /// <summary>
    /// Values of unit kind word 14, the troop's domain; 0 is taken as land by FastestGotoStep.
    /// </summary>
    private const ushort BOAT = 2;
    /// <summary>
    /// Bit of the tile improvements word marking a city. A city tile lets a troop of either domain
    /// pass in the window search and in the step choices.
    /// </summary>
    private const ushort IMP_CITY = 1;

    /// <summary>
    /// Map width in tiles. Horizontal coordinates wrap by this amount, and the 20 block columns
    /// each span four tiles.
    /// </summary>
    private const short BorderWidth = 80;

    /// <summary>
    /// Used only to write and hide the scratch troop at participant 0, slot 127 in
    /// ComputeRouteCost.
    /// </summary>
    private readonly UnitMemory troops;

    public RoutePlanner(IGameEngine owner)
        : base(owner)
    {
        troops = new UnitMemory(owner.Processor);
    }

    /// <summary>
    /// Returns a direction 1 to 8, or 65535 when no step is taken. A stepper that cannot act falls
    /// through to the next one, ending at StepTowardsGoal.
    /// </summary>
    public ushort CarryOutGoto(short participantIndex, short troopIndex)
    {
        using var scope = Processor.Journal.Scope($"CarryOutGoto({participantIndex}, {troopIndex})");
        // Troop records are 12 bytes each and 128 per participant (1536 bytes). For example,
        // participant 1, troop 3 sits at 1536 + 36 = 1572.
        ushort troop = (ushort)(1536 * participantIndex + 12 * troopIndex);
        ushort computer;
        // Only the person's troops get the one-tile shortcut and the full route search; other
        // participants go straight to StepTowardsGoal.
        if (participantIndex == Owner.World.PersonParticipantIndex && StepToNearGoal(troop, troopIndex, out computer))
        {
            return computer;
        }
        if (participantIndex == Owner.World.PersonParticipantIndex &&
            FastestGotoStep(participantIndex, troopIndex, troop, out computer))
        {
            return computer;
        }
        return StepTowardsGoal(participantIndex, troopIndex, troop);
    }

    /// <summary>
    /// Coarse route check over 4 by 4 blocks. It finds a block touching the unit and a block
    /// touching the goal, then runs SearchRouteBlocks between them. It returns 1 when the unit
    /// block is reached, and leaves Search.Goal aimed at a tile one block along that route.
    /// </summary>
    public ushort ChartRoute(short participantIndex, short troopIndex)
    {
        using var scope = Processor.Journal.Scope($"ChartRoute({participantIndex}, {troopIndex})");
        ushort troop = (ushort)(1536 * participantIndex + 12 * troopIndex);
        ushort unitHorizontal = Troops.PullAt(troop, headUnitLocH);
        ushort unitVertical = Troops.PullAt(troop, headUnitLocV);
        Search.GoalHorizontal = Troops.PullAt(troop, headGotoLocH);
        Search.GoalVertical = Troops.PullAt(troop, headGotoLocV);
        // 1 selects the sea block table, 0 the land one.
        ushort routeType = (ushort)(UnitMovesBySea(troop) ? 1 : 0);
        // On success Search.Goal holds the block coordinates (not tile coordinates) of a marked
        // block at or beside the unit's block.
        if (FindRouteStep((short)unitHorizontal, (short)unitVertical, routeType) == 0)
        {
            Search.GoalHorizontal = Troops.PullAt(troop, headGotoLocH);
            Search.GoalVertical = Troops.PullAt(troop, headGotoLocV);
            // No usable block near the unit: the goal is reset to the goto tile and the stored
            // goto row is returned, which StepTowardsGoal reads as nonzero unless the row is 0.
            return Troops.PullAt(troop, headGotoLocV);
        }
        // Keep the unit-side block before the second call overwrites Search.Goal with the
        // goal-side block, where the breadth-first search starts.
        short goalHorizontal = (short)Search.GoalHorizontal;
        short goalVertical = (short)Search.GoalVertical;
        FindRouteStep(Troops.PullAt(troop, headGotoLocH),
                      Troops.PullAt(troop, headGotoLocV),
                      (ushort)(UnitMovesBySea(troop) ? 1 : 0));
        return (ushort)(SearchRouteBlocks(troop, goalHorizontal, goalVertical) ? 1 : 0);
    }

    /// <summary>
    /// Finds a marked block at or around the block holding a tile and writes its block coordinates
    /// to Search.Goal. It returns 1 if one is found, else 0. A neighbour counts only if one of its
    /// four centre tiles has the wanted terrain and is reachable within cost 18 of the tile.
    /// </summary>
    public ushort FindRouteStep(int horizontalLocation, int verticalLocation, ushort marker)
    {
        using var scope = Processor.Journal.Scope($"LocateRouteStep({horizontalLocation}, {verticalLocation}, {marker})");
        // Block of the tile, e.g. tile (13, 6) lies in block (3, 1).
        short blockHorizontal = DivideByFour((short)horizontalLocation);
        short blockVertical = DivideByFour((short)verticalLocation);
        // Do we traffic land or ocean?
        ushort blocks = marker != 0 ? (ushort)32568 : (ushort)56132;
        int stepDirectionFound = -1;
        // The tile's own block is taken at once, with direction 0.
        if (BlockMarked(blocks, blockHorizontal, blockVertical))
        {
            stepDirectionFound = 0;
        }
        else
        {
            // 99 is a ceiling above any offset distance met here, so the first qualifying
            // neighbour always wins.
            short smallestGoalDistance = 99;
            for (int dirLoc = 1; dirLoc <= 8; dirLoc++)
            {
                short neighborBlockHorizontal = (short)(Tables.DirectionHorizontal(dirLoc) + blockHorizontal);
                short neighborBlockVertical = (short)(Tables.DirectionVertical(dirLoc) + blockVertical);
                if (BlockMarked(blocks, neighborBlockHorizontal, neighborBlockVertical))
                {
                    // Offset from the neighbour block's first centre tile, reduced by
                    // MergeCoordinates and compared as a distance.
                    short neighborGoalDistance = (short)Owner.Helpers.MergeCoordinates(horizontalLocation - (neighborBlockHorizontal * 4) - 1,
                                                                   verticalLocation - (neighborBlockVertical * 4) - 1);
                    if (neighborGoalDistance < smallestGoalDistance)
                    {
                        // + 1 to snap to the center of the 4x4 block.
                        short goalHorizontal = (short)((neighborBlockHorizontal << 2) + 1);
                        short goalVertical = (short)((neighborBlockVertical << 2) + 1);
                        // The short-circuit increments walk the four centre tiles (4b+1, 4b+1),
                        // (4b+2, 4b+1), (4b+2, 4b+2), (4b+1, 4b+2) and stop at the first whose
                        // terrain matches the marker. The goal keeps that tile for the cost check.
                        bool cornerHasMarker = CornerMatches(goalHorizontal, goalVertical, marker) ||
                            CornerMatches(++goalHorizontal, goalVertical, marker) ||
                            CornerMatches(goalHorizontal, ++goalVertical, marker) ||
                            CornerMatches(--goalHorizontal, goalVertical, marker);
                        // 65535 means the tile is more than 7 away or ShiftToward found no step
                        // within the limit.
                        if (cornerHasMarker && ComputeRouteCost(goalHorizontal, goalVertical, horizontalLocation, verticalLocation, marker, 18) != 65535)
                        {
                            smallestGoalDistance = neighborGoalDistance;
                            stepDirectionFound = dirLoc;
                        }
                    }
                }
            }
        }
        ushort result = 0;
        if (stepDirectionFound != -1)
        {
            // Writes block coordinates: the chosen direction added to the tile's block.
            Search.GoalHorizontal = (ushort)(Tables.DirectionHorizontal(stepDirectionFound) + blockHorizontal);
            Search.GoalVertical = (ushort)(Tables.DirectionVertical(stepDirectionFound) + blockVertical);
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Returns the direction of the cheapest step from the troop toward Search.Goal, or 65535. The
    /// window costs are reused when the goal is unchanged and the unit's cell is already costed.
    /// Otherwise they are recomputed. On failure Search.Goal is reset to the troop's stored goto.
    /// </summary>
    public ushort ShiftToward(short participantIndex, short troopIndex, ushort costLimit)
    {
        using var scope = Processor.Journal.Scope($"ShiftToward({participantIndex}, {troopIndex}, {costLimit})");
        ushort troop = (ushort)(1536 * participantIndex + 12 * troopIndex);
        short unitHorizontal = Troops.PullAt(troop, headUnitLocH);
        short unitVertical = Troops.PullAt(troop, headUnitLocV);
        // The window covers goal-8 to goal+7 on each axis, so the goal sits at window offset (8,
        // 8).
        short windowHorizontal = (short)(Search.GoalHorizontal - 8);
        short windowVertical = (short)(Search.GoalVertical - 8);
        Search.GotoCost = 0;
        // Recompute when the goal moved or the unit's tile has no cost yet (0 means unreached).
        if (Search.GoalHorizontal != Search.RoutePlaceHorizontal ||
            Search.GoalVertical != Search.RoutePlaceVertical ||
            Processor.PullGlobalByte(WindowCell(windowHorizontal, windowVertical,
                                                unitHorizontal, unitVertical)) == 0)
        {
            ChartWindowCosts(participantIndex, troopIndex, costLimit, unitHorizontal, unitVertical, windowHorizontal, windowVertical);
        }
        short directionFound = -1;
        // After a fresh chart GotoCost is the unit tile's cost, or costLimit if the unit was never
        // reached, which fails this test. On reuse GotoCost stays 0, so any positive limit passes.
        if ((short)costLimit > (short)Search.GotoCost)
        {
            directionFound = ChooseCheapestStep(participantIndex, troopIndex, unitHorizontal, unitVertical, windowHorizontal, windowVertical);
        }
        if (directionFound == -1)
        {
            Search.GoalHorizontal = Troops.PullAt(troop, headGotoLocH);
            Search.GoalVertical = Troops.PullAt(troop, headGotoLocV);
        }
        // -1 becomes 65535 here.
        return (ushort)directionFound;
    }

    /// <summary>
    /// Cost of the cheapest route from a spot to the first spot, using a scratch troop whose domain
    /// follows the marker. Returns 65535 when the spots are more than 7 apart on either axis, since
    /// the spot would then fall outside the cost window, or when no step fits the limit.
    /// </summary>
    public ushort ComputeRouteCost(int horizontalLocation, int verticalLocation, int firstHorizontalSpot, int firstVerticalSpot, ushort marker, ushort costLimit)
    {
        using var scope = Processor.Journal.Scope(
            $"ComputeRouteCost({horizontalLocation}, {verticalLocation}, {firstHorizontalSpot}, {firstVerticalSpot}, {marker}, {costLimit})");
        ushort cheapestCost;
        if (System.Math.Abs(horizontalLocation - firstHorizontalSpot) > 7 ||
            System.Math.Abs(verticalLocation - firstVerticalSpot) > 7)
        {
            cheapestCost = 65535;
        }
        else
        {
            // Place a stand-in troop on the spot so ShiftToward can chart the cheapest step
            // from it towards the first spot.
            troops.Assign(0, 127, headUnitLocH, (byte)horizontalLocation);
            troops.Assign(0, 127, headUnitLocV, (byte)verticalLocation);
            // Offset 3 is the unit type index: 1 for a land marker, 16 for sea.
            troops.Assign(0, 127, 3, (byte)(marker == 0 ? 1 : 16));
            Search.GoalHorizontal = (ushort)firstHorizontalSpot;
            Search.GoalVertical = (ushort)firstVerticalSpot;
            ushort step = ShiftToward(0, 127, costLimit);
            // Hide the troop again.
            troops.Assign(0, 127, 3, (byte)255);
            // GotoCost was set by ShiftToward's chart to the cost at the spot.
            cheapestCost = step == 65535 ? (ushort)65535 : Search.GotoCost;
        }
        return cheapestCost;
    }

    /// <summary>
    /// Wraps a horizontal coordinate once across the map edge. For example, -1 gives 79 and 80
    /// gives 0. Values below -80 or at 160 and above are not fully wrapped.
    /// </summary>
    public int TunePosition(int horizontalLocation)
    {
        int result = horizontalLocation;
        if (horizontalLocation < 0)
        {
            result = horizontalLocation + BorderWidth;
        }
        else if (horizontalLocation >= BorderWidth)
        {
            result = horizontalLocation - BorderWidth;
        }
        return result;
    }

    /// <summary>
    /// The distance between spots: the longer offset counted twice, plus the shorter one.
    /// </summary>
    private static short GotoDistance(short shiftHorizontal, short shiftVertical)
    {
        short magnitudeHorizontal = System.Math.Abs(shiftHorizontal);
        short magnitudeVertical = System.Math.Abs(shiftVertical);
        // For example, the offset (3, -1) gives 3 + 3 + 1 = 7.
        return (short)((magnitudeHorizontal > magnitudeVertical
                ? magnitudeHorizontal : magnitudeVertical) +
                       magnitudeHorizontal + magnitudeVertical);
    }

    /// <summary>
    /// Address of the hop count kept for a block.
    /// </summary>
    private static ushort BlockStepsCell(int column, int row)
    {
        // 13 rows per column; 20 columns fill the 260 bytes that SearchRouteBlocks clears. For
        // example, block (2, 5) is at 55318 + 26 + 5 = 55349.
        return (ushort)((ushort)(13 * column) + row + 55318);
    }

    /// <summary>
    /// Divides a signed coordinate by four, rounding towards zero: gets the block that
    /// contains a map location.
    /// </summary>
    private static short DivideByFour(short amount)
    {
        // Rounds toward zero: -5 gives -1, not -2, so tiles -3 to 3 all fall in block 0.
        short halvedMagnitude = (short)((short)System.Math.Abs((int)amount) >> 2);
        return amount >= 0 ? halvedMagnitude : (short)-halvedMagnitude;
    }

    /// <summary>
    /// Address of the cost kept for a spot inside the 16 by 16 cost window.
    /// </summary>
    private static ushort WindowCell(short windowHorizontal, short windowVertical, short horizontalLocation, short verticalLocation)
    {
        // 16 bytes per window column. For example, window origin (10, 20) and spot (12, 23) give 2
        // × 16 + 3 = 35, i.e. 47011.
        return (ushort)((ushort)(horizontalLocation - windowHorizontal << 4) + verticalLocation - windowVertical + 46976);
    }

    /// <summary>
    /// Reports whether a spot may be entered by a troop, and the terrain of the spot.
    /// </summary>
    private bool MayGotoTile(short participantIndex, ushort troop, short horizontalLocation, short verticalLocation, ushort occupied, out ushort terrain)
    {
        // Terrain type 10 is treated as sea throughout this class.
        terrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
        ushort tileOwner = Owner.MapOperations.ObtainTileOwner(horizontalLocation, verticalLocation);
        bool eligible = false;
        // 65535 means the tile has no owner.
        if (tileOwner == 65535 || tileOwner == participantIndex)
        {
            ushort unitAt = (ushort)(34 * (sbyte)Troops.PullAt(troop, headUnitIndex));
            // Passes when the unit's seagoing flag equals the tile's sea flag. The occupied check
            // is skipped when occupied is 0; otherwise the target tile must also give 0 from
            // MayOccupyTile.
            if (Tables.UnitKindWordAt(unitAt, 14) == BOAT == (terrain == 10) &&
                (occupied == 0 || Owner.UnitOperations.MayOccupyTile(participantIndex, horizontalLocation, verticalLocation) == 0))
            {
                eligible = true;
            }
            else if (Tables.UnitKindWord((sbyte)Troops.PullAt(troop, headUnitIndex), 14) == AIR)
            {
                eligible = true;
            }
        }
        if (!eligible)
        {
            // A failed check is rescued only by a city whose owner bits name this participant.
            if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & IMP_CITY) == 0 ||
                Owner.MapOperations.ObtainTileOwnerBits(horizontalLocation, verticalLocation) != participantIndex)
            {
                return false;
            }
        }
        // Sea tiles are accepted only where ObtainLandMassSize reports 5 or more, whatever the
        // domain.
        return (terrain != 10 || (short)Owner.MapOperations.ObtainLandMassSize(horizontalLocation, verticalLocation) >= 5);
    }

    private bool UnitMovesBySea(ushort troop)
    {
        return Tables.UnitKindWord((sbyte)Troops.PullAt(troop, headUnitIndex), 14) == BOAT;
    }

    /// <summary>
    /// Reads the link bits of a block from the sea or the land table.
    /// </summary>
    private short RouteBlockLinks(bool sea, short column, short row)
    {
        // One byte per block, same layout as BlockStepsCell. Bit n-1 set means the block links to
        // its neighbour in direction n; read signed so bit 7 yields a negative value.
        return (sbyte)Processor.PullGlobalByte(
            (ushort)(13 * column + row + (sea ? 32568 : 56132)));
    }

    /// <summary>
    /// The block column one direction away, wrapping around the map edges.
    /// </summary>
    private short RouteNeighbourColumn(short direction, short column)
    {
        short neighbourColumn = (short)(Tables.DirectionHorizontal(direction) + column);
        // 20 block columns: column 20 wraps to 0 and -1 wraps to 19. Rows are not wrapped.
        if (neighbourColumn == 20)
        {
            neighbourColumn = 0;
        }
        if (neighbourColumn == -1)
        {
            neighbourColumn = 19;
        }
        return neighbourColumn;
    }

    /// <summary>
    /// Two parallel 256-byte queues, columns at 26004 and rows at 26260, indexed by a byte that
    /// wraps at 256. Both breadth-first searches reuse them, and coordinates are read back as
    /// signed bytes.
    /// </summary>
    private void Enqueue(byte tail, int horizontalLocation, int verticalLocation)
    {
        Processor.EmitGlobalByte((ushort)(tail + 26004), (byte)horizontalLocation);
        Processor.EmitGlobalByte((ushort)(tail + 26260), (byte)verticalLocation);
    }

    private short QueuedHorizontal(byte head)
    {
        return (sbyte)Processor.PullGlobalByte((ushort)(head + 26004));
    }

    private short QueuedVertical(byte head)
    {
        return (sbyte)Processor.PullGlobalByte((ushort)(head + 26260));
    }

    /// <summary>
    /// Breadth-first search over linked blocks starting at the goal block in Search.Goal, until the
    /// unit's block is dequeued or the queue empties. Hop counts start at 1 at the goal, so 0 marks
    /// a block not yet reached. When the unit block is found, Search.Goal is aimed at a tile in its
    /// best neighbour; otherwise it falls back to the troop's goto.
    /// </summary>
    private bool SearchRouteBlocks(ushort troop, short unitColumn, short unitRow)
    {
        // Clear the hop counts of every block.
        Owner.Runtime.FillBytes(55318, 0, 13 * 20);
        byte tail = 0;
        byte head = 0;
        Enqueue(tail, Search.GoalHorizontal, Search.GoalVertical);
        tail++;
        // Mark from goal
        Processor.EmitGlobalByte(BlockStepsCell(Search.GoalHorizontal, Search.GoalVertical), 1);
        bool sea = UnitMovesBySea(troop);
        bool unitFound = false;
        bool queued = false;
        short hopsFromGoal = 0;
        short tacticalDirection, ownBlock, neighbourColumn, neighbourRow;
        short linkMask;
        do
        {
            // Despite their names, tacticalDirection and ownBlock hold the column and row of the
            // dequeued block.
            tacticalDirection = QueuedHorizontal(head);
            ownBlock = QueuedVertical(head);
            // Stops before expanding the unit block, so its own neighbours keep the counts already
            // given.
            if (tacticalDirection == unitColumn && ownBlock == unitRow)
            {
                unitFound = true;
                break;
            }
            // Keeps the dequeued block's count; after the loop this is the count of the last block
            // expanded.
            hopsFromGoal = (sbyte)Processor.PullGlobalByte(BlockStepsCell(tacticalDirection, ownBlock));
            queued = true;
            head++;
            // Claim every linked neighbouring block.
            linkMask = RouteBlockLinks(sea, tacticalDirection, ownBlock);
            for (short linkBit = 1; linkBit <= 8; linkBit++)
            {
                if ((1 << (byte)(linkBit - 1) & linkMask) != 0)
                {
                    neighbourColumn = RouteNeighbourColumn(linkBit, tacticalDirection);
                    neighbourRow = (short)(Tables.DirectionVertical(linkBit) + ownBlock);
                    // Don't remark blocks that already state their hop counts.
                    ushort neighbourCell = BlockStepsCell(neighbourColumn, neighbourRow);
                    if (Processor.PullGlobalByte(neighbourCell) == 0)
                    {
                        Processor.EmitGlobalByte(neighbourCell, (byte)(hopsFromGoal + 1));
                        Enqueue(tail, neighbourColumn, neighbourRow);
                        tail++;
                    }
                }
            }
        } while (head != tail);
        // 65535 marks "no aim chosen" until AimRouteStep writes a tile.
        Search.GoalHorizontal = 65535;
        if (unitFound)
        {
            // Aim at the linked neighbour block with the fewest hops, the nearer to the goal on a tie.
            short nearestHopCount = 99;
            short nearestDirection = -1;
            linkMask = RouteBlockLinks(UnitMovesBySea(troop), unitColumn, unitRow);
            for (short linkBit = 1; linkBit <= 8; linkBit++)
            {
                if ((1 << (byte)(linkBit - 1) & linkMask) != 0)
                {
                    neighbourColumn = RouteNeighbourColumn(linkBit, unitColumn);
                    neighbourRow = (short)(Tables.DirectionVertical(linkBit) + unitRow);
                    short neighbourHops = (sbyte)Processor.PullGlobalByte(BlockStepsCell(neighbourColumn, neighbourRow));
                    // Only reached blocks (nonzero count) qualify, and a lower count always wins.
                    if (neighbourHops != 0 && neighbourHops <= nearestHopCount)
                    {
                        short neighbourGoalDistance = (short)(ushort)Owner.Helpers.ObtainDistance(
                            (sbyte)Troops.PullAt(troop, headGotoLocH),
                            neighbourColumn * 4 + 1,
                            (sbyte)Troops.PullAt(troop, headGotoLocV),
                            neighbourRow * 4 + 1);
                        if (neighbourHops < nearestHopCount)
                        {
                            nearestHopCount = neighbourHops;
                            nearestDirection = linkBit;
                        }
                        else
                        {
                            // On a tie the neighbour replaces the choice only if its distance is
                            // below the best distance so far, held in hopsFromGoal. Before any
                            // candidate, queued is false only when the unit block was the first
                            // one dequeued, and then 0 is the bar.
                            if (neighbourGoalDistance >= (queued ? hopsFromGoal : 0))
                            {
                                continue;
                            }
                            nearestDirection = linkBit;
                        }
                        // hopsFromGoal now holds the chosen neighbour's distance to the goto, not
                        // a hop count.
                        hopsFromGoal = neighbourGoalDistance;
                        queued = true;
                    }
                }
            }
            if (nearestDirection != -1)
            {
                AimRouteStep(nearestDirection, unitColumn, unitRow, sea);
            }
        }
        if (Search.GoalHorizontal == 65535)
        {
            Search.GoalHorizontal = Troops.PullAt(troop, headGotoLocH);
            Search.GoalVertical = Troops.PullAt(troop, headGotoLocV);
        }
        return unitFound;
    }

    /// <summary>
    /// Points the goal at a tile of the neighbouring block in the given direction, moving on to
    /// the next tile while its terrain does not suit the troop.
    /// </summary>
    private void AimRouteStep(short direction, short unitColumn, short unitRow, bool sea)
    {
        // Tile (4c+1, 4r+1) of the neighbour block, wrapped horizontally. For example, unit column
        // 19 stepping +1 gives 81, which becomes 1.
        Search.GoalHorizontal = (ushort)((Tables.DirectionHorizontal(direction) + unitColumn << 2) + 1);
        Search.GoalHorizontal = (ushort)TunePosition((short)Search.GoalHorizontal);
        Search.GoalVertical = (ushort)((Tables.DirectionVertical(direction) + unitRow << 2) + 1);

        if ((Owner.MapOperations.ObtainTerrainType((short)Search.GoalHorizontal,
                                                      (short)Search.GoalVertical) == 10) == sea)
        {
            return;
        }
        // If the first tile's terrain does not fit the domain, try one to the right. Failing that,
        // take the diagonal tile without checking its terrain.
        Search.GoalHorizontal = (ushort)(Search.GoalHorizontal + 1);
        if ((Owner.MapOperations.ObtainTerrainType((short)Search.GoalHorizontal,
                                                      (short)Search.GoalVertical) == 10) == sea)
        {
            return;
        }
        Search.GoalVertical = (ushort)(Search.GoalVertical + 1);
    }

    /// <summary>
    /// A block counts as marked when any link bit is set in the chosen table.
    /// </summary>
    private bool BlockMarked(ushort blocks, short blockHorizontal, short blockVertical)
    {
        return Processor.PullGlobalByte((ushort)(blockVertical + 13 * blockHorizontal + blocks)) != 0;
    }

    /// <summary>
    /// Tells whether a spot is sea or land as the marker asks.
    /// </summary>
    private bool CornerMatches(short horizontalLocation, short verticalLocation, ushort marker)
    {
        // The marker is 1 for sea and 0 for land, matched against terrain 10.
        return (Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) == 10 ? 1 : 0) == marker;
    }

    /// <summary>
    /// Floods costs outward from the goal over the 16 by 16 window, stopping at cells dearer than
    /// the best cost found so far. A cell can be queued again when a cheaper cost reaches it. When
    /// the unit's tile is dequeued within the bound, its cost becomes GotoCost and prunes the rest.
    /// </summary>
    private void ChartWindowCosts(short participantIndex, short troopIndex, ushort costLimit,
        short unitHorizontal, short unitVertical, short windowHorizontal, short windowVertical)
    {
        // Remembers the goal so ShiftToward can reuse these costs on its next call.
        Search.RoutePlaceHorizontal = Search.GoalHorizontal;
        Search.RoutePlaceVertical = Search.GoalVertical;
        Owner.Runtime.FillBytes(46976, 0, 16 * 16);
        byte tail = 0;
        byte head = 0;
        Enqueue(tail, Search.GoalHorizontal, Search.GoalVertical);
        tail++;
        // The goal costs 1 so that 0 can keep meaning unreached; each step then adds at least 1.
        Processor.EmitGlobalByte(unchecked(WindowCell(windowHorizontal, windowVertical,
                                                      (short)Search.GoalHorizontal,
                                                      (short)Search.GoalVertical)),
                                 1);
        // The limit bounds the flood until the unit's tile supplies a lower bound.
        Search.GotoCost = costLimit;
        ushort typeIndex = (ushort)(34 *
                                    (sbyte)Troops.PullAt((ushort)(12 * troopIndex + 1536 * participantIndex),
                                                         headUnitIndex));
        bool movesBySea = Tables.UnitKindWordAt(typeIndex, 14) == BOAT;
        bool flies = Tables.UnitKindWordAt(typeIndex, 16) == 1;
        // The loop ends when the queue drains or after 225 dequeues, whichever comes first.
        do
        {
            short tacticalDirection = QueuedHorizontal(head);
            short ownBlock = QueuedVertical(head);
            head++;
            short cost = (sbyte)Processor.PullGlobalByte(
                WindowCell(windowHorizontal, windowVertical, tacticalDirection, ownBlock));
            // Costs are stored in one byte each and read back signed.
            if (cost <= (short)Search.GotoCost)
            {
                // Window coordinates can run past the map edge, so they are wrapped only for
                // comparison with the unit's tile.
                if ((short)TunePosition(tacticalDirection) == unitHorizontal && ownBlock == unitVertical)
                {
                    Search.GotoCost = (ushort)cost;
                }
                else
                {
                    tail = ExpandWindowCell(tacticalDirection, ownBlock, cost, tail,
                        movesBySea, flies, windowHorizontal, windowVertical);
                }
            }
        } while (head != tail && head < 15 * 15);
    }

    /// <summary>
    /// Queues the eight neighbours of a window spot whose costs are still unmarked or higher.
    /// </summary>
    private byte ExpandWindowCell(short horizontalLocation, short verticalLocation, short cost,
        byte tail, bool sea, bool air, short windowHorizontal, short windowVertical)
    {
        // The road test on the source tile allows a cost of 1 only for road-to-road steps.
        ushort sameRoad = Owner.MapOperations.ContainsRoad(TunePosition(horizontalLocation), verticalLocation);
        for (short directionIndex = 1; directionIndex <= 8; directionIndex++)
        {
            short neighbourHorizontal = (short)(Tables.DirectionHorizontal(directionIndex)
                           + horizontalLocation);
            // Neighbours must stay within 7 of the goal on each axis, which keeps window offsets
            // in 1 to 15.
            if (Owner.Runtime.AbsoluteValue((short)(neighbourHorizontal - (short)Search.GoalHorizontal)) >= 8)
            {
                continue;
            }
            short neighbourTuned = (short)TunePosition(neighbourHorizontal);
            short neighbourVertical = (short)(Tables.DirectionVertical(directionIndex) + verticalLocation);
            // The vertical bound and the map limits are checked on the wrapped column.
            if (Owner.Runtime.AbsoluteValue((short)(neighbourVertical - (short)Search.GoalVertical)) >= 8 ||
                Owner.MapOperations.CheckMapLimits(neighbourTuned, neighbourVertical) == 0)
            {
                continue;
            }
            ushort neighbourTerrain = Owner.MapOperations.ObtainTerrainType(neighbourTuned, neighbourVertical);
            bool neighbourSea = neighbourTerrain == 10;
            bool neighbourCity = (Owner.MapOperations.ObtainTileImprovements(neighbourTuned, neighbourVertical) & IMP_CITY) != 0;
            // A troop may only enter tiles of its own domain, except cities.
            if (neighbourSea != sea && !neighbourCity)
            {
                continue;
            }
            ushort neighbourRoad = Owner.MapOperations.ContainsRoad(neighbourTuned, neighbourVertical);
            short stepCost;
            // Road to road costs 1. Air costs 3. Otherwise the cost is 3 × terrain field 12, e.g.
            // a field of 2 turns cost 1 into 7.
            if (sameRoad != 0 && neighbourRoad != 0)
            {
                stepCost = (short)(cost + 1);
            }
            else if (air)
            {
                stepCost = (short)(cost + 3);
            }
            else
            {
                stepCost = (short)(3 * (sbyte)Tables.TerrainField(neighbourTerrain, 12) + cost);
            }
            ushort neighbourCell = unchecked(WindowCell(windowHorizontal, windowVertical,
                                                        neighbourHorizontal, neighbourVertical));
            short neighbourCost = (sbyte)Processor.PullGlobalByte(neighbourCell);
            // Write and queue when unreached or now cheaper. The unwrapped column is stored so the
            // window cell stays continuous across the map edge.
            if (neighbourCost == 0 || neighbourCost > stepCost)
            {
                Processor.EmitGlobalByte(neighbourCell, (byte)stepCost);
                Enqueue(tail, neighbourHorizontal, neighbourVertical);
                tail++;
            }
        }
        return tail;
    }

    /// <summary>
    /// Chooses the direction of the cheapest step within the costed window, breaking ties by
    /// the crowd on the spot and its distance to the goal.
    /// </summary>
    private short ChooseCheapestStep(short participantIndex, short troopIndex, short unitHorizontal, short unitVertical,
        short windowHorizontal, short windowVertical)
    {
        // 99 exceeds any cost read here, so the first costed neighbour is taken.
        short lowestCost = 99;
        short choice = -1;
        short crowdDistance = 0;
        for (short directionIndex = 1; directionIndex <= 8; directionIndex++)
        {
            short neighbourHorizontal = (short)(Tables.DirectionHorizontal(directionIndex) + unitHorizontal);
            short goalHorizontal = (short)Search.GoalHorizontal;
            // A gap of 72 or more means the neighbour is on the other side of the wrap from the
            // goal. It is shifted by 80 to match the window. For example, neighbour 80 with goal 2
            // becomes 0.
            if (Owner.Runtime.AbsoluteValue((short)(neighbourHorizontal - goalHorizontal)) >= 72)
            {
                neighbourHorizontal = (neighbourHorizontal > goalHorizontal ? (short)(neighbourHorizontal - BorderWidth) : (short)(neighbourHorizontal + BorderWidth));
            }
            if (Owner.Runtime.AbsoluteValue((short)(neighbourHorizontal - (short)Search.GoalHorizontal)) >= 8)
            {
                continue;
            }
            short neighbourTuned = (short)TunePosition((short)neighbourHorizontal);
            short neighbourVertical = (short)(Tables.DirectionVertical(directionIndex) + unitVertical);
            if (Owner.Runtime.AbsoluteValue((short)(neighbourVertical - (short)Search.GoalVertical)) >= 8)
            {
                continue;
            }
            bool neighbourSea = Owner.MapOperations.ObtainTerrainType(neighbourTuned, neighbourVertical) == 10;
            ushort typeIndex = (ushort)(34 *
                                        (sbyte)Troops.PullAt((ushort)(12 * troopIndex + 1536 * participantIndex),
                                                             headUnitIndex));
            // Same domain rule as the flood: a mismatching terrain is skipped unless it is a city.
            if (Tables.UnitKindWordAt(typeIndex, 14) == BOAT != neighbourSea &&
                (Owner.MapOperations.ObtainTileImprovements(neighbourTuned, neighbourVertical) & IMP_CITY) == 0)
            {
                continue;
            }
            short windowCost = (sbyte)Processor.PullGlobalByte(unchecked(WindowCell(windowHorizontal, windowVertical,
                                                                                  (short)neighbourHorizontal,
                                                                                  (short)neighbourVertical)));
            // Unreached cells cannot lie on a costed route.
            if (windowCost == 0)
            {
                continue;
            }
            if (windowCost < lowestCost)
            {
                lowestCost = windowCost;
                choice = directionIndex;
                crowdDistance = CrowdAndDistance(participantIndex, neighbourTuned, neighbourVertical);
            }
            // After a new minimum this compares the neighbour with itself and changes nothing. A
            // later neighbour of equal cost wins only with a smaller crowd-and-distance score.
            if (windowCost == lowestCost)
            {
                short neighbourCrowd = CrowdAndDistance(participantIndex, neighbourTuned, neighbourVertical);
                if (neighbourCrowd < crowdDistance)
                {
                    choice = directionIndex;
                    crowdDistance = neighbourCrowd;
                }
            }
        }
        return choice;
    }

    /// <summary>
    /// Tie-break score: 4 × the stack count for domain 2 at the tile, plus ObtainDistance to
    /// Search.Goal. For example, 2 units and a distance of 3 give 11.
    /// </summary>
    private short CrowdAndDistance(short participantIndex, short horizontalLocation, short verticalLocation)
    {
        ushort unitIndex = Owner.MapOperations.ObtainUnitAtTile(horizontalLocation, verticalLocation);
        int crowd;
        if (unitIndex == 65535)
        {
            crowd = 0;
        }
        else
        {
            crowd = (short)(Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, (short)unitIndex, (ushort)2) << 2);
        }
        return (short)(crowd + Owner.Helpers.ObtainDistance((short)Search.GoalHorizontal,
                                                 horizontalLocation,
                                                 (short)Search.GoalVertical,
                                                 verticalLocation));
    }

    /// <summary>
    /// Whole-route search for land or sea troops through GotoPathfinder.FindRoute, using the local
    /// cost function. Returns true with a direction, or with 65535 after cancelling the goto of a
    /// coast-bound ship that has no route. Returns false to let StepTowardsGoal try instead.
    /// </summary>
    private bool FastestGotoStep(short participantIndex, short troopIndex, ushort troop, out ushort direction)
    {
        direction = 0;
        // Slots 128 and above have no goto handled here.
        if (troopIndex >= 128)
        {
            return false;
        }
        sbyte typeIndex = (sbyte)Troops.PullAt(troop, headUnitIndex);
        ushort terrainType = Tables.UnitKindWord(typeIndex, 14);
        // Only land (0) and sea (2) domains are routed; air and other kinds return false.
        if (terrainType != 0 && terrainType != 2)
        {
            return false;
        }
        bool sea = terrainType == 2;
        bool knowsRailroad = Owner.Advisors.PlayerKnowsTechnology(participantIndex, (short)49) != 0;
        Point position = new Point((sbyte)Troops.PullAt(troop, headUnitLocH),
                                   (sbyte)Troops.PullAt(troop, headUnitLocV));
        Point destination = new Point(Troops.PullAt(troop, headGotoLocH), Troops.PullAt(troop, headGotoLocV));
        // An arrived troop, or a cleared or out-of-map goto (80 by 50 map), is left to the other
        // steppers.
        if (position == destination || destination.X >= 80 || destination.Y >= 50)
        {
            return false;
        }
        IMapPlanes plans = Owner.MapOperations.Chart;
        bool coastal = ShipRules.MustHugCoast(typeIndex);
        bool europe = EuropeMap.Played(Owner.World.Extras.World);
        // A tile is surveyed when the map is revealed or this participant's bit is set in
        // ChartSight.
        bool IsSurveyed(Point tile) => (MapView.Revealed != 0 || (Owner.World.ChartSight[tile.X, tile.Y] & 1 << participantIndex) != 0);
        bool NextTileIsSurveyed(Point tile) => IsSurveyed(tile) && !(plans.Terrain(tile.X, tile.Y) == 10);
        // Step cost function: -1 forbids the step. Unknown tiles cost 30, otherwise land costs
        // come from LandStepCost.
        int DistanceEstimation(Point from, Point to)
        {
            if (europe && EuropeMap.CrossesEdge(from.X, to.X))
            {
                return -1;
            }
            bool known = MapView.Revealed != 0 || (Owner.World.ChartSight[to.X, to.Y] & 1 << participantIndex) != 0;
            ushort toImprovements = Owner.MapOperations.ObtainTileImprovements(to.X, to.Y);
            bool isEnterableCity = ((toImprovements & IMP_CITY) != 0);
            ushort toOwner = Owner.MapOperations.ObtainTileOwner(to.X, to.Y);
            // Foreign-owned tiles block the route except at the destination; this is checked even
            // before visibility.
            if (to != destination && toOwner != 65535 && toOwner != participantIndex)
            {
                return -1;
            }
            // A coast-bound ship may not enter unknown tiles other than its destination.
            if (!known)
            {
                return coastal && to != destination ? (short)-1 : (short)30;
            }
            // Foreign cities block the route except at the destination, so cities that pass this
            // check are this participant's own.
            if (isEnterableCity && to != destination &&
                Owner.MapOperations.ObtainTileOwnerBits(to.X, to.Y) != participantIndex)
            {
                return -1;
            }
            int toTerrain = plans.Terrain(to.X, to.Y);
            if (sea)
            {
                if (toTerrain != 10 && !isEnterableCity)
                {
                    return -1;
                }
                // A coast-bound ship must stay next to a tile that is surveyed and not sea, except
                // in cities.
                return coastal && !isEnterableCity && !GotoPathfinder.NextToLand(to, NextTileIsSurveyed)
                    ? (short)-1 : (short)30;
            }
            if (toTerrain == 10 && !isEnterableCity)
            {
                return -1;
            }
            ushort fromImprovements = Owner.MapOperations.ObtainTileImprovements(from.X, from.Y);
            // The railroad test on the source tile applies only when technology 49 is known.
            return GotoPathfinder.LandStepCost(fromImprovements, toImprovements,
                RailroadRules.HasRailroad(fromImprovements, knowsRailroad), (sbyte)Tables.TerrainField(toTerrain, 12));
        }
        var path = GotoPathfinder.FindRoute(position, destination, DistanceEstimation);
        // A coast-bound ship with no route drops its goto and last direction, and 65535 tells the
        // caller no step is taken.
        if (path.Count == 0 && coastal)
        {
            Troops.AssignAt(troop, sbyteDirection, 255);
            Troops.AssignAt(troop, headGotoLocH, 255);
            direction = 65535;
            return true;
        }
        if (path.Count == 0)
        {
            return false;
        }
        Point firstStep = path[0];
        int horizontalDelta = firstStep.X - position.X;
        // A column gap above 1 means the step crosses the map edge. For example, going from 0 to
        // 79 gives 79 - 80 = -1.
        if (horizontalDelta > 1) horizontalDelta -= BorderWidth;
        else if (horizontalDelta < -1) horizontalDelta += BorderWidth;
        int verticalDelta = firstStep.Y - position.Y;
        for (ushort candidate = 1; candidate <= 8; candidate++)
        {
            if ((short)Tables.DirectionHorizontal(candidate) != horizontalDelta ||
                (short)Tables.DirectionVertical(candidate) != verticalDelta)
            {
                continue;
            }
            // Occupancy is read for the current tile and passed to MayGotoTile for the first step.
            ushort occupied = Owner.UnitOperations.MayOccupyTile(participantIndex,
                                                                 (sbyte)position.X,
                                                                 (sbyte)position.Y);
            if (!MayGotoTile(participantIndex, troop, (short)(position.X + horizontalDelta), (short)firstStep.Y,
                             occupied, out _))
            {
                return false;
            }
            // Records the direction for the turning penalty in ChooseGotoStep.
            Troops.AssignAt(troop, sbyteDirection, (byte)candidate);
            direction = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Handles a goal within one tile: it clears the goto and picks the direction whose offsets
    /// equal the signs of the gap. Returns true even when no direction matches, leaving direction
    /// 0. For slots 128 and above the gap is taken as zero and the goto is left alone.
    /// </summary>
    private bool StepToNearGoal(ushort troop, short troopIndex, out ushort direction)
    {
        short deltaHorizontal = troopIndex < 128 ? (short)(Troops.PullAt(troop, headGotoLocH) - Troops.PullAt(troop, headUnitLocH)) : (short)0;
        short deltaVertical = troopIndex < 128 ? (short)(Troops.PullAt(troop, headGotoLocV) - Troops.PullAt(troop, headUnitLocV)) : (short)0;
        direction = 0;
        if (System.Math.Abs(deltaHorizontal) > 1 || System.Math.Abs(deltaVertical) > 1)
        {
            return false;
        }
        deltaHorizontal = (short)System.Math.Sign(deltaHorizontal);
        deltaVertical = (short)System.Math.Sign(deltaVertical);
        // The goto ends now because this step reaches it.
        if (troopIndex < 128)
        {
            Troops.AssignAt(troop, headGotoLocH, 255);
        }
        for (ushort candidate = 1; candidate <= 8; candidate++)
        {
            if ((short)Tables.DirectionHorizontal(candidate) == deltaHorizontal &&
                (short)Tables.DirectionVertical(candidate) == deltaVertical)
            {
                direction = candidate;
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// Step choice used by every participant when the earlier steppers decline. Air troops aim
    /// straight at the goto with the greedy step. Other troops first try the window flood when the
    /// goto is within 7 tiles on both axes. Otherwise, or after that fails, the block search picks
    /// an intermediate aim and the flood is tried again before the greedy step.
    /// </summary>
    private ushort StepTowardsGoal(short participantIndex, short troopIndex, ushort troop)
    {
        ushort typeIndex = (ushort)(34 * (sbyte)Troops.PullAt(troop, headUnitIndex));
        // Domain 1 is AIR.
        if (Tables.UnitKindWordAt(typeIndex, 14) == 1)
        {
            Search.GoalHorizontal = Troops.PullAt(troop, headGotoLocH);
            Search.GoalVertical = Troops.PullAt(troop, headGotoLocV);
        }
        else
        {
            const int nearDistance = 7;
            const int wrappedNearDistance = 73;

            bool hugCoastline = false;
            short tolerance = System.Math.Abs((short)(Troops.PullAt(troop, headGotoLocH) -
                            Troops.PullAt(troop, headUnitLocH)));
            // A column gap above 73 is within 7 across the wrap, since 80 - 73 = 7.
            if (tolerance < nearDistance || tolerance > wrappedNearDistance)
            {

                if (System.Math.Abs((short)(Troops.PullAt(troop, headGotoLocV) -
                    Troops.PullAt(troop, headUnitLocV))) < nearDistance)
                {
                    Search.GoalHorizontal = Troops.PullAt(troop, headGotoLocH);
                    Search.GoalVertical = Troops.PullAt(troop, headGotoLocV);
                    ushort stepHeOrAir;
                    if (TryShiftToward(participantIndex, troopIndex, out stepHeOrAir))
                    {
                        return stepHeOrAir;
                    }
                    // The goto was near but unreachable in the window; the second flood is then
                    // tried only if ChartRoute returns nonzero.
                    hugCoastline = true;
                }
            }
            // ChartRoute runs in every case, since it is evaluated first, so Search.Goal may move
            // to a tile in a neighbouring block before the flood or the greedy step.
            if (ChartRoute(participantIndex, troopIndex) != 0 || !hugCoastline)
            {
                ushort stepShifted;
                if (TryShiftToward(participantIndex, troopIndex, out stepShifted))
                {
                    return stepShifted;
                }
            }
        }
        // Aims at whatever Search.Goal holds at this point.
        return ChooseGotoStep(participantIndex, troop);
    }

    /// <summary>
    /// Shifts toward the current goal with a generous cost limit; fails when no step was found.
    /// </summary>
    private bool TryShiftToward(short participantIndex, short troopIndex, out ushort step)
    {
        // 999 is far above any one-byte cost, so only an unreachable unit tile makes ShiftToward
        // fail.
        const ushort goToEasierSet = 999;
        const ushort noStepFound = 65535;

        step = ShiftToward(participantIndex, troopIndex, goToEasierSet);
        return step != noStepFound;
    }

    /// <summary>
    /// Greedy step toward Search.Goal. Each passable neighbour gets a score of move cost + 4 ×
    /// GotoDistance + the offset lengths left + a squared turning penalty, and the lowest score
    /// wins. Returns the direction, or 65535 after clearing the goto when already there or when no
    /// step qualifies.
    /// </summary>
    private ushort ChooseGotoStep(short participantIndex, ushort troop)
    {
        short unitHorizontal = Troops.PullAt(troop, headUnitLocH);
        short unitVertical = Troops.PullAt(troop, headUnitLocV);
        short shiftHorizontal = (short)(Search.GoalHorizontal - unitHorizontal);
        short shiftVertical = (short)(Search.GoalVertical - unitVertical);
        short impatience = GotoDistance(shiftHorizontal, shiftVertical);
        // Standing on the goal clears the last direction, the goto and offset 4.
        if (shiftHorizontal == 0 && shiftVertical == 0)
        {
            Troops.AssignAt(troop, 8, 255);
            Troops.AssignAt(troop, 6, 255);
            Troops.AssignAt(troop, 4, 0);
            return 65535;
        }
        short shortestStepDistance = 9999;
        short chosenDirection = 0;
        // Improvement bit 8 on both the current tile and the neighbour makes the move cost 1.
        ushort unitTileImprovements = (ushort)(Owner.MapOperations.ObtainTileImprovements((sbyte)unitHorizontal, (sbyte)unitVertical) & 8);
        ushort unitTileOccupation = Owner.UnitOperations.MayOccupyTile(participantIndex, (sbyte)unitHorizontal, (sbyte)unitVertical);
        ushort directionIndex;
        byte notCameFrom;
        for (directionIndex = 1; directionIndex < 9; directionIndex++)
        {
            short unitHorizontalDelta = (short)Tables.DirectionHorizontal(directionIndex);
            short unitVerticalDelta = (short)Tables.DirectionVertical(directionIndex);
            short neighbourHorizontal = ((short)(Troops.PullAt(troop, headUnitLocH) + unitHorizontalDelta));
            short neighbourVertical = ((short)(Troops.PullAt(troop, headUnitLocV) + unitVerticalDelta));
            short neighbourHorizontalShift = ((short)(shiftHorizontal - unitHorizontalDelta));
            short neighbourVerticalShift = ((short)(shiftVertical - unitVerticalDelta));
            short neighbourDistance = GotoDistance(neighbourHorizontalShift, neighbourVerticalShift);
            // The person's troops never take a step that increases GotoDistance; other
            // participants may.
            if (participantIndex != Owner.World.PersonParticipantIndex || !(neighbourDistance > impatience))
            {
                ushort terrain;
                if (MayGotoTile(participantIndex, troop, neighbourHorizontal,
                            neighbourVertical, unitTileOccupation, out terrain))
                {
                    short stepDistance;
                    if (unitTileImprovements != 0 &&
                        (Owner.MapOperations.ObtainTileImprovements(neighbourHorizontal, neighbourVertical) & 8) != 0)
                    {
                        stepDistance = 1;
                    }
                    else
                    {
                        ushort technologyType = (ushort)(34 * (sbyte)Troops.PullAt(troop, 3));
                        // Kinds whose word 16 is 1 or less pay a flat 3; others pay 3 × terrain
                        // field 12.
                        stepDistance = ((short)Tables.UnitKindWordAt(technologyType, 16) <= 1 ? (short)3 : (short)(3 * (sbyte)Tables.TerrainField(terrain, 12)));
                    }
                    stepDistance += (short)((neighbourDistance << 2) + System.Math.Abs(neighbourHorizontalShift) + System.Math.Abs(neighbourVerticalShift));
                    notCameFrom = Troops.PullAt(troop, sbyteDirection);
                    if (notCameFrom != 255)
                    {
                        // Directions are compared around a circle of 8, so the gap folds above 4.
                        // For example, last 1 against candidate 7 gives 6, then 2, adding 4.
                        short directionDistance = System.Math.Abs((short)((sbyte)notCameFrom - directionIndex));
                        if (directionDistance > 4)
                        {
                            directionDistance = (short)(8 - directionDistance);
                        }
                        stepDistance += ((short)(directionDistance * directionDistance));
                    }
                    if (stepDistance < shortestStepDistance)
                    {
                        chosenDirection = (short)directionIndex;
                        shortestStepDistance = stepDistance;
                    }
                }
            }
        }
        notCameFrom = Troops.PullAt(troop, sbyteDirection);
        // A choice equal to the last direction XOR 4 (e.g. last 1 against 5) resets offset 4 and
        // cancels the step.
        if (notCameFrom != 255 && (ushort)(((ushort)(sbyte)notCameFrom) ^ 4) == (ushort)chosenDirection)
        {
            Troops.AssignAt(troop, headSignedBack, 0);
            chosenDirection = 0;
        }
        // With no step, the last direction and the goto are cleared, so the troop stops going.
        if (chosenDirection == 0)
        {
            Troops.AssignAt(troop, sbyteDirection, 255);
            Troops.AssignAt(troop, 6, 255);
            return 65535;
        }
        Troops.AssignAt(troop, sbyteDirection, (byte)chosenDirection);
        return (ushort)chosenDirection;
    }
}
