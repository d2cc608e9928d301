/*
 * Runs one player's turn of unit moves. HandlePlayerTurn swaps in fresh TurnLocals, PrepareTurn
 * refills every unit's move points, and MoveUnits sweeps the 128 unit slots, passing each unit
 * that still needs orders to LookAtUnit. LookAtUnit's loop of LookStep values takes an order from
 * the computer, a standing order, an automated settler plan or the human's keys and clicks, and
 * routes it to unit orders (CarryOutOrder), moves and attacks (MoveTheUnit), or screen and menu
 * keys (CarryOutKey). Slot 128 stands for the end-of-turn screen, where only keys, clicks and the
 * marked tile act. Unit records are read and written as numbered byte fields through UnitMemory,
 * and in a few places by direct offset into the processor's data segment; per-round tallies for
 * automated settlers and free rail rides persist across turns and reset when the round count
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;

namespace Civ_1_5_Remastered.Core.Game.Turns;

/// <summary>
/// Implements ITurnController. Besides the turn loop it offers repaint, coastal, on-screen,
/// guardian and help helpers to other components. The per-round collections below outlive any
/// single HandlePlayerTurn call, while turn is replaced on each call.
/// </summary>
public class TurnController : GameComponent, ITurnController
{
    /// <summary>
    /// Scratch state for one HandlePlayerTurn call, shared by all the step methods instead of being
    /// passed as arguments. Every field is a ushort, so 0xFFFF (65535) serves as the none marker
    /// for cursor, unit and city values, and the code casts to short where it needs a signed
    /// compare such as Troop &lt; 128.
    /// </summary>
    private sealed class TurnLocals
    {
        /// <summary>
        /// Territory owner read by EnterTerritory from video card dot layer 2 at column + 80. Only
        /// values 1 to 7 are acted on, and MoveUnit clears the dot when it belongs to another
        /// player.
        /// </summary>
        public ushort Dot { get; set; }
        /// <summary>
        /// Nonzero while the keyboard marked tile is in use. Direction keys then move the cursor
        /// through MoveMarkedTile rather than the unit, and Enter acts on the cursor tile as if it
        /// had been clicked.
        /// </summary>
        public ushort MarkedTileMode { get; set; }
        /// <summary>
        /// Set by TakeHumanOrder when the human is asked about a real unit, and cleared by
        /// BackToTheMap. MoveUnits ends the turn without the end-of-turn screen when this is set
        /// and preference bit 0x4 is clear.
        /// </summary>
        public ushort HumanTookKey { get; set; }
        /// <summary>
        /// Starts at 0. MoveUnits sets it to 1 before the end-of-turn screen, and TakeHumanOrder
        /// sets it after its one-time help. While it is 0, StartUnitMove calls ShiftUnit for each
        /// unit it visits and TakeHumanOrder may show help.
        /// </summary>
        public ushort LaterPass { get; set; }
        /// <summary>
        /// Counts the orders the computer has given the current unit without a completed move.
        /// LookAtUnit and FinishMove reset it, and ObtainComputerOrder forces a skip once the count
        /// passes 4.
        /// </summary>
        public ushort ComputerTries { get; set; }
        /// <summary>
        /// When nonzero, TakeClick clears it instead of calling WaitForKey.
        /// </summary>
        public ushort Clicked { get; set; }
        /// <summary>
        /// Column of the marked tile, or 0xFFFF when there is none; CursorVertical holds its row.
        /// </summary>
        public ushort CursorHorizontal { get; set; }
        /// <summary>
        /// City index from the most recent city lookup by a step; 0xFFFF when none was found.
        /// </summary>
        public ushort City { get; set; }
        public ushort CursorVertical { get; set; }
        /// <summary>
        /// Next link in the chain of carried units being walked. It is read from field 10 as a
        /// signed value, so an end byte of 255 becomes 0xFFFF.
        /// </summary>
        public ushort Cargo { get; set; }
        public ushort OtherUnit { get; set; }
        public ushort TargetHorizontal { get; set; }
        /// <summary>
        /// Set to 1 at the start of each sweep and cleared whenever a unit is deferred or still has
        /// moves. MoveUnits sweeps again while it stays 0.
        /// </summary>
        public ushort AllMoved { get; set; }
        /// <summary>
        /// Receives ParticipantMarkers as it stood before PrepareTurn narrows that value to the
        /// human's bit.
        /// </summary>
        public ushort HumanMarkers { set; private get; }
        public ushort CarrierHorizontal { get; set; }
        /// <summary>
        /// Move direction from 1 to 8, used to index the direction tables after a left shift by
        /// one; 0 when there is no direction.
        /// </summary>
        public ushort Direction { get; set; }
        public ushort TargetVertical { get; set; }
        /// <summary>
        /// Set by the wait order and by UnloadUnit. ContinueOrFinishUnit then ends the look even
        /// when the unit has moves left, and marks the sweep unfinished.
        /// </summary>
        public ushort Ordered { get; set; }
        public ushort CarrierVertical { get; set; }
        public ushort UnitHorizontal { get; set; }
        /// <summary>
        /// Set when the sweep reaches WaitingTroop. Until then, FocusOnUnit passes over units
        /// outside the view instead of moving the view to them.
        /// </summary>
        public ushort PastWaiting { get; set; }
        public ushort UnitVertical { get; set; }
        public ushort Troop { get; set; }
        public ushort StartTerrain { get; set; }
        /// <summary>
        /// Nonzero while the goto cursor is showing. ToggleGoTo flips it, and TakeClick turns the
        /// next click into a goto target.
        /// </summary>
        public ushort MouseCursorSet { get; set; }
        public ushort Found { get; set; }
        /// <summary>
        /// General scratch that many steps reuse for the last call's answer: a dialog choice, a
        /// city index, a distance, a battle outcome or a terrain word.
        /// </summary>
        public ushort Result { get; set; }
        public ushort Count { get; set; }
        public ushort TargetTerrain { get; set; }
        public ushort TargetImprovements { get; set; }
        public ushort Order { get; set; }
        /// <summary>
        /// One slot before the last unit FocusOnUnit centred on, computed as (Troop - 1) &amp;
        /// 0x7F; PrepareTurn starts it at 127. Example: after centring on slot 40 it becomes 39, so
        /// off-view units in slots 41 to 127 and 0 to 38 wait until the sweep wraps round to slot
        /// 39.
        /// </summary>
        public ushort WaitingTroop { get; set; }
        public ushort TileOwner { get; set; }
        public ushort CargoTally { get; set; }
        public ushort NextCargo { get; set; }
        /// <summary>
        /// Its low byte receives a unit's flag byte or kind byte, depending on the caller; its high
        /// byte is kept as is.
        /// </summary>
        public ushort UnitDetail { get; set; }
        /// <summary>
        /// Kind byte of the carrier while TakeCargoAlong walks its cargo; it is read again after
        /// each unit is carried.
        /// </summary>
        public ushort CarrierKind { get; set; }
    }

    /// <summary>
    /// What TakeHumanOrder got from the human. ObtainOrder maps Order to LookStep.OrderOrKey,
    /// MenuOrder to Order and MenuWithoutUnit to Key, and passes NextLook and EndOfTurn through.
    /// </summary>
    private enum HumanOrder
    {
        Order,
        MenuOrder,
        MenuWithoutUnit,
        NextLook,
        EndOfTurn,
    }

    /// <summary>
    /// Outcome of CarryOutKey. MenuOrder means a menu choice was copied into turn.Order and must
    /// run through LookStep.OrderOrKey.
    /// </summary>
    private enum KeyStep
    {
        NextLook,
        MenuOrder,
        EndOfTurn,
    }

    /// <summary>
    /// States of LookAtUnit's inner loop. Order, Direction, Move and Key each return the next
    /// state. The loop ends on NextLook, which lets ContinueOrFinishUnit decide whether the unit
    /// gets another order, or on EndOfTurn, which ends the player's turn.
    /// </summary>
    private enum LookStep
    {
        Order,
        OrderOrKey,
        Direction,
        Move,
        Key,
        NextLook,
        EndOfTurn,
    }

    /// <summary>
    /// Verdict of CheckMoveTile: Moves lets the move go on to payment, Done stops it, and Attacks
    /// goes to ConfirmAttack and FightAt.
    /// </summary>
    private enum MoveCheck
    {
        Moves,
        Done,
        Attacks,
    }

    /// <summary>
    /// Result of EnterCityAsDiplomatOrCaravan: GoesOn continues the normal move checks, NoCity also
    /// runs the bribe check, and Done ends the move.
    /// </summary>
    private enum MoveStep
    {
        GoesOn,
        NoCity,
        Done,
    }

    /// <summary>
    /// Reads and writes unit records by player, slot and field number. Throughout this class, field
    /// 3 is the kind (255 for an empty slot), field 4 the move points in thirds, fields 1 and 2 the
    /// column and row, and fields 6 and 7 the goto target (255 for none).
    /// </summary>
    private readonly UnitMemory troops;
    /// <summary>
    /// Scratch written by several steps. HandlePlayerTurn saves it on entry and restores the saved
    /// value on exit.
    /// </summary>
    private ushort indexDestination;
    // Per-player, per-round tally of attempts to direct an automated settler;
    // past a few in one round the settler skips its turn.
    private readonly Dictionary<(short, short), int> automationTries = new();
    // The connect-cities path, computed once per round for each player,
    // continent and chosen city.
    // Key packing: (player << 16) | (continent << 8) | chosen city.
    private readonly Dictionary<int, List<Point>> connectionPaths = new();
    /// <summary>
    /// Round for which automationTries and connectionPaths were filled. The starting value of -1
    /// makes the first DirectAutomatedSettler call clear them.
    /// </summary>
    private int automationRound = -1;

    /// <summary>
    /// Locals of the turn now running. HandlePlayerTurn swaps in a new instance and restores the
    /// previous one when it returns.
    /// </summary>
    private TurnLocals turn = new();

    // Free railroad rides used this round, keyed by (player, troop).
    private (
        int Round,
        Dictionary<(short Player, short Troop), int> Used
    ) freeRides = (-1, new Dictionary<(short, short), int>());

    /// <summary>
    /// Builds the unit-record accessor over the owner's processor.
    /// </summary>
    public TurnController(IGameEngine owner)
        : base(owner)
    {
        troops = new UnitMemory(owner.Processor);
    }

    /// <summary>
    /// True for a live slot of kind 0, the only kind the terrain-work orders accept, that also has
    /// a nonzero automation mode. Slots of 128 and above are rejected first, so the end-of-turn
    /// slot never counts.
    /// </summary>
    private bool IsAutomatedSettler(short participantIndex, short troopIndex)
    {
        return troopIndex < 128
            && troops.Pull(participantIndex, troopIndex, 3) == 0
            && Owner.World.Extras.AutomationMode(participantIndex, troopIndex, 0) != 0;
    }

    /// <summary>
    /// Handles the 'a' order: lets the human pick a mode and an area, then repaints the main
    /// screen.
    /// </summary>
    private void AutomateSettler(short participantIndex)
    {
        ChooseSettlerAutomation(participantIndex);
        Owner.TurnHooks.RepaintMainScreen();
    }

    /// <summary>
    /// Asks for a mode and, when one of the player's cities shares the unit's continent, whether to
    /// work around that nearest city or around all cities; then stores the choice. Units of other
    /// kinds return at once. Cancelling either menu leaves any earlier automation unchanged.
    /// </summary>
    private void ChooseSettlerAutomation(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        if (troops.Pull(participantIndex, troopIndex, 3) != 0)
            return;

        var modes = "Automate Settlers:\n Build roads only\n Improve everything\n Improve, keep existing work\n Clean up pollution\n Connect cities (roads, railroads)\n";
        Menu.DisabledLines = 0;
        var mode = Owner.Dialogs.ShowMenu(modes, 72, 40, 1);
        if (mode == 65535 || mode > 4)
            return;

        // A town of -1 stands for all cities. With no own city on this continent, the second menu
        // is skipped and -1 is kept.
        var town = -1;
        var nearest = NearestOwnTown(participantIndex, troopIndex);
        if (nearest >= 0)
        {
            // The label text is cut at its first NUL and trimmed before it goes into the menu.
            var name = Owner.World.TownLabels[Owner.World.Towns[nearest].LabelIndex].Split('\0')[0].Trim();
            var places = "Where should they work?\n Around all our cities\n Only around " + name + "\n";
            Menu.DisabledLines = 0;
            var place = Owner.Dialogs.ShowMenu(places, 72, 40, 1);
            if (place == 65535)
                return;

            town = place == 1 ? nearest : -1;
        }

        Owner.World.Extras.AssignAutomation(participantIndex, troopIndex, 0, (SettlerAutomation)(mode + 1), town);
        // Dropping the try count lets the new assignment start fresh this round.
        automationTries.Remove((participantIndex, troopIndex));
    }

    /// <summary>
    /// Turns an automated settler's plan into this look's order. If the settler already stands on
    /// its target, the order is a work letter; otherwise the target becomes a goto, with a space
    /// order that PrepareOrder then replaces through CarryOutGoto. Returns false, after clearing
    /// automation and telling the player, when the chosen city is lost or no work is left, so
    /// TakeHumanOrder asks the player instead.
    /// </summary>
    private bool DirectAutomatedSettler(short participantIndex, short troopIndex)
    {
        var mode = Owner.World.Extras.AutomationMode(participantIndex, troopIndex, 0);
        // The first call in a new round clears the per-round tries and the cached connect-cities
        // paths.
        if (automationRound != Owner.World.RoundTally)
        {
            automationRound = Owner.World.RoundTally;
            automationTries.Clear();
            connectionPaths.Clear();
        }

        // Counts the looks at this settler this round. Example: a settler looked at for the
        // seventh time reaches 7, passes the limit of 6 and just skips.
        var tries = automationTries.GetValueOrDefault((participantIndex, troopIndex)) + 1;
        automationTries[(participantIndex, troopIndex)] = tries;
        var position = new Point(
            troops.PullSigned(participantIndex, troopIndex, 1),
            troops.PullSigned(participantIndex, troopIndex, 2)
        );
        // Past six tries, or while on ocean (terrain 10), the space order makes CarryOutOrder skip
        // the unit. Field 6 is 255 on this path, so PrepareOrder keeps the space.
        if (tries > 6 || Owner.MapOperations.ObtainTerrainType(position.X, position.Y) == 10)
        {
            turn.Order = 32;
            return true;
        }

        var map = new GameSettlerMap(Owner, Tables);
        var cities = new List<Point>();
        // Only the player's live cities, those with ConditionMarker other than 255, go into the
        // list.
        foreach (var city in Owner.World.Towns)
        {
            if (city.ConditionMarker != 255 && city.ParticipantIndex == participantIndex)
                cities.Add(city.Place);
        }

        // A city index of -1 means all cities. Any other city must still exist and belong to the
        // player, or automation ends.
        var townIndex = Owner.World.Extras.AutomationTown(participantIndex, troopIndex, 0);
        Point? home = null;
        if (townIndex != -1)
        {
            var town = Owner.World.Towns[townIndex];
            if (town.ConditionMarker == 255 || town.ParticipantIndex != participantIndex)
            {
                Owner.World.Extras.ClearAutomation(participantIndex, troopIndex);
                var lost = Message("Automated Settlers lost\ntheir city. Awaiting orders.\n");
                lost = lost.Style(1);
                lost.Dialog(100, 80);
                return false;
            }

            home = town.Place;
        }

        // Technologies 19 and 49 are passed to the planner as the bridge and railroad knowledge
        // flags.
        var knowsBridges = Owner.Advisors.PlayerKnowsTechnology(participantIndex, 19) != 0;
        var knowsRailroad = Owner.Advisors.PlayerKnowsTechnology(participantIndex, 49) != 0;
        List<Point> connection = null;
        if (mode == SettlerAutomation.ConnectCities)
        {
            var continent = map.Continent(position.X, position.Y);
            // Example: player 2, continent 5 and city 17 pack to (2<<16)|(5<<8)|17 = 132369. A
            // city of -1 packs as 255 through the & 255.
            var key = (participantIndex << 16) | (continent << 8) | (townIndex & 255);
            if (!connectionPaths.TryGetValue(key, out connection))
            {
                // With a chosen city, only that city and its nearest neighbour on the same
                // continent are joined. Without one, every own city goes to the path planner.
                connection = home.HasValue
                    ? SettlerPlanner.ConnectionPath(map, NearestPair(home.Value, cities, map, continent), continent, knowsBridges, knowsRailroad)
                    : SettlerPlanner.ConnectionPath(map, cities, continent, knowsBridges, knowsRailroad);
                connectionPaths[key] = connection;
            }
        }
        else if (home.HasValue)
        {
            // In the other modes, a chosen city limits the planner to that one city.
            cities = new List<Point> { home.Value };
        }

        // Tiles taken by other automated settlers come from ReservedSettlerTiles. The cached path
        // is passed only in connect-cities mode and is null otherwise.
        var plan = SettlerPlanner.Plan(mode, map, position, cities, ReservedSettlerTiles(participantIndex, troopIndex), knowsBridges, knowsRailroad, connection);
        if (!plan.HasValue)
        {
            Owner.World.Extras.ClearAutomation(participantIndex, troopIndex);
            Owner.UnitOperations.PanMapToPosition(participantIndex, position.X, position.Y);
            var idle = Message("Automated Settlers\nhave no more work.\nAwaiting orders.\n");
            idle = idle.Style(1);
            idle.Dialog(100, 80);
            return false;
        }

        var (target, work) = plan.Value;
        // Already on the target tile: the kind of work picks the order letter, with the road order
        // as the fallback for any other work.
        if (target == position)
        {
            turn.Order = work switch
            {
                SettlerWork.Irrigate => 'i',
                SettlerWork.Mine => 'm',
                SettlerWork.CleanPollution => 'p',
                _ => 'r',
            };
            return true;
        }

        // Otherwise the target becomes the goto (fields 6 and 7, cut to bytes), which PrepareOrder
        // turns into CarryOutGoto's order on this same look.
        troops.Assign(participantIndex, troopIndex, 6, (byte)target.X);
        troops.Assign(participantIndex, troopIndex, 7, (byte)target.Y);
        turn.Order = 32;
        return true;
    }

    /// <summary>
    /// Returns the home city alone, or home plus the closest other city on the same continent by
    /// SettlerPlanner.Distance. On a tie the first city in list order is kept, because the compare
    /// is strict.
    /// </summary>
    private List<Point> NearestPair(Point home, List<Point> cities, GameSettlerMap map, int continent)
    {
        var pair = new List<Point> { home };
        Point? nearest = null;
        foreach (var city in cities)
        {
            if (city != home
                && map.Continent(city.X, city.Y) == continent
                && (!nearest.HasValue || SettlerPlanner.Distance(home, city) < SettlerPlanner.Distance(home, nearest.Value)))
                nearest = city;
        }

        if (nearest.HasValue)
            pair.Add(nearest.Value);

        return pair;
    }

    /// <summary>
    /// Scans all 128 city slots for the player's live city on the unit's continent that is nearest
    /// by SettlerPlanner.Distance. Returns -1 when there is none; on a tie the lowest index wins.
    /// The continent here comes from MapOperations, not from GameSettlerMap.
    /// </summary>
    private short NearestOwnTown(short participantIndex, short troopIndex)
    {
        var position = new Point(
            troops.PullSigned(participantIndex, troopIndex, 1),
            troops.PullSigned(participantIndex, troopIndex, 2)
        );
        int continent = Owner.MapOperations.ObtainContinentIdentifier(position.X, position.Y);
        short nearest = -1;
        var best = int.MaxValue;
        for (short city = 0; city < 128; city++)
        {
            var town = Owner.World.Towns[city];
            if (town.ConditionMarker != 255
                && town.ParticipantIndex == participantIndex
                && Owner.MapOperations.ObtainContinentIdentifier(town.Place.X, town.Place.Y) == continent)
            {
                var distance = SettlerPlanner.Distance(position, town.Place);
                if (distance < best)
                {
                    best = distance;
                    nearest = city;
                }
            }
        }

        return nearest;
    }

    /// <summary>
    /// For every other automated settler of the player, collects its goto target when one is set,
    /// or else its current tile; a tile shared by two settlers is added once. The asking settler's
    /// own slot is excluded.
    /// </summary>
    private HashSet<Point> ReservedSettlerTiles(short participantIndex, short troopIndex)
    {
        var reserved = new HashSet<Point>();
        for (short troop = 0; troop < 128; troop++)
        {
            if (troop != troopIndex && IsAutomatedSettler(participantIndex, troop))
            {
                var goal = troops.Pull(participantIndex, troop, 6);
                reserved.Add(goal != 255
                    ? new Point(goal, troops.Pull(participantIndex, troop, 7))
                    : new Point(troops.PullSigned(participantIndex, troop, 1), troops.PullSigned(participantIndex, troop, 2)));
            }
        }

        return reserved;
    }

    /// <summary>
    /// Entry point for one player's turn. The caller's turn locals and indexDestination are set
    /// aside first, so a turn started while another is in progress leaves the outer turn's state as
    /// it was.
    /// </summary>
    public void HandlePlayerTurn(short participantIndex)
    {
        using var method = Processor.Journal.Scope(
            $"HandlePlayerTurn({participantIndex})"
        );

        var parentLocals = turn;
        turn = new TurnLocals();
        var destination = indexDestination;
        PrepareTurn(participantIndex);

        // A human who chooses to go back to the map in the civil disorder warning (WarnOfDisorder
        // returns true) gets another MoveUnits pass; a game end request stops the repeat.
        do
        {
            MoveUnits(participantIndex);
        } while (
            Turn.GameEndRequest == 0
            && participantIndex == Owner.World.PersonParticipantIndex
            && Owner.World.IsHuman(participantIndex)
            && WarnOfDisorder(participantIndex)
        );

        // Blanks the unit panel box, the same box DrawUnitInformation fills, with the mouse cursor
        // hidden while it draws.
        if (participantIndex == Owner.World.PersonParticipantIndex)
        {
            Owner.Startup.HideMouseCursor();
            Owner.TurnHooks.FillBoxWithShadow(0, 97, 80, Viewport.Bottom - 97);
            Owner.Startup.ShowMouseCursor();
        }

        indexDestination = destination;
        turn = parentLocals;
    }

    /// <summary>
    /// Sweeps slots 0 to 127, then sweeps again while any unit was deferred or still has moves
    /// (AllMoved is 0). When every unit is done, it either ends the turn or, for a human, shows
    /// slot 128, the end-of-turn screen, through LookAtUnit. It stops at once when a look reports
    /// the end of the turn.
    /// </summary>
    private void MoveUnits(short participantIndex)
    {
        var restart = true;
        while (true)
        {
            if (restart)
            {
                turn.AllMoved = 1;
                turn.Troop = 0;
            }

            var reading = false;
            // VisitUnit returns false only when the end of the turn has been chosen.
            while ((short)turn.Troop < 128)
            {
                if (!VisitUnit(participantIndex))
                {
                    reading = true;
                    break;
                }

                turn.Troop++;
            }

            if (reading)
                break;

            restart = true;
            // Some unit still needs attention, so the sweep starts again from slot 0.
            if (turn.AllMoved == 0 && Turn.GameEndRequest == 0)
                continue;

            // The end-of-turn screen is skipped for computer players, on a game end request, and
            // for a human who already gave orders this turn unless preference bit 0x4 asks for it.
            if (
                Turn.GameEndRequest != 0
                || !Owner.World.IsHuman(participantIndex)
                || (
                    turn.HumanTookKey != 0
                    && (Owner.World.SessionPreferenceMarkers & 0x4) == 0
                )
            )
                break;

            // AllMoved is cleared so that after the screen the loop sweeps again from slot 0.
            // Another end-of-turn screen follows, until the human confirms with Enter or space.
            turn.Troop = 128;
            turn.AllMoved = 0;
            turn.LaterPass = 1;
            if (!LookAtUnit(participantIndex))
                break;

            turn.Troop++;
            // restart stays false, so a unit picked on the end-of-turn screen (which leaves Troop
            // on that unit) is followed by the slots after it rather than by a new sweep from 0.
            restart = false;
        }
    }

    /// <summary>
    /// Handles one slot of the sweep. Returns true to go on to the next slot, also when the unit is
    /// skipped, and false only when LookAtUnit reports the end of the turn.
    /// </summary>
    private bool VisitUnit(short participantIndex)
    {
        if (Screen.RepaintRequest != 0)
            Owner.TurnHooks.RepaintMainScreen();

        // On a game end request, Troop jumps to 128 so the sweep loop stops after this slot.
        if (Turn.GameEndRequest != 0)
        {
            turn.Troop = 128;
            return true;
        }

        // Reaching WaitingTroop lets FocusOnUnit move the view again for units outside it.
        if (turn.Troop == turn.WaitingTroop)
            turn.PastWaiting = 1;

        // Empty slots, units with no moves, sentried or fortified units, and units just converted
        // from fortifying to fortified are passed over.
        if (!StartUnitMove(participantIndex))
            return true;

        // Human units outside the view are deferred until the sweep has passed WaitingTroop.
        if (!FocusOnUnit(participantIndex))
            return true;

        return LookAtUnit(participantIndex);
    }

    /// <summary>
    /// Gets orders for the current slot and carries them out until the unit is finished. Returns
    /// false only when the player ends the turn, which makes VisitUnit and MoveUnits stop.
    /// </summary>
    private bool LookAtUnit(short participantIndex)
    {
        // Reads away waiting keys and waits for the mouse buttons to be released, so input left
        // over from the previous unit is not read as this one's order.
        if (Owner.World.IsHuman(participantIndex))
            WaitForKey();

        turn.ComputerTries = 0;
        // A goto cursor left showing from the previous look is set back to the plain mouse
        // picture.
        if (turn.MouseCursorSet != 0)
            Owner.Services.AssignMouseCursorImage(0, 0, Mouse.Picture);

        turn.Clicked = 0;
        turn.MouseCursorSet = 0;
        turn.Ordered = 0;

        // Each pass gets one order; ContinueOrFinishUnit decides whether the same unit gets
        // another.
        do
        {
            var step = ObtainOrder(participantIndex);
            while (step != LookStep.NextLook && step != LookStep.EndOfTurn)
            {
                switch (step)
                {
                    // A real unit first takes the order as a unit order. At slot 128 there is no
                    // unit, so the order goes straight to direction handling.
                    case LookStep.OrderOrKey:
                        step = (short)turn.Troop < 128
                            ? LookStep.Order
                            : LookStep.Direction;
                        break;
                    // CarryOutOrder returns true only when the home order found a direction, which
                    // goes straight to Move. Any other order is then tried as a direction key.
                    case LookStep.Order:
                        step = CarryOutOrder(participantIndex)
                            ? LookStep.Move
                            : LookStep.Direction;
                        break;
                    case LookStep.Direction:
                        step = ChooseDirection(participantIndex);
                        break;
                    case LookStep.Move:
                        step = MoveTheUnit(participantIndex);
                        break;
                    default:
                        step = CarryOutKey(participantIndex) switch
                        {
                            // At slot 128 a menu code goes to the keys, since PrepareOrder would
                            // replace it there.
                            KeyStep.MenuOrder => LookStep.OrderOrKey,
                            KeyStep.EndOfTurn => LookStep.EndOfTurn,
                            _ => LookStep.NextLook,
                        };
                        break;
                }
            }

            if (step == LookStep.EndOfTurn)
                return false;
        } while (ContinueOrFinishUnit(participantIndex));

        return true;
    }

    /// <summary>
    /// Picks the first LookStep for this order. Computer units go straight to Order, a human unit
    /// with a standing order goes to OrderOrKey, and otherwise the human is asked.
    /// </summary>
    private LookStep ObtainOrder(short participantIndex)
    {
        if (!Owner.World.IsHuman(participantIndex))
        {
            ObtainComputerOrder(participantIndex);
            return LookStep.Order;
        }

        if (ObtainStandingOrder(participantIndex))
        {
            return LookStep.OrderOrKey;
        }

        return TakeHumanOrder(participantIndex) switch
        {
            HumanOrder.MenuOrder => LookStep.Order,
            HumanOrder.MenuWithoutUnit => LookStep.Key,
            HumanOrder.NextLook => LookStep.NextLook,
            HumanOrder.EndOfTurn => LookStep.EndOfTurn,
            _ => LookStep.OrderOrKey,
        };
    }

    /// <summary>
    /// Turns turn.Order into a move direction. At slot 128, direction keys act only while the
    /// marked tile is on; 'c' centres the view; any code that is not a direction goes on to
    /// CarryOutKey.
    /// </summary>
    private LookStep ChooseDirection(short participantIndex)
    {
        if ((short)turn.Troop >= 128
            && turn.MarkedTileMode == 0)
            return LookStep.Key;

        if (turn.Order == 'c')
        {
            CenterView(participantIndex);
            return LookStep.Key;
        }

        if (KeyDirection(turn.Order) == 0)
            return LookStep.Key;

        turn.Direction = KeyDirection(turn.Order);
        return LookStep.Move;
    }

    /// <summary>
    /// Runs a move through a fixed chain of checks. Any check that stops the move returns Key,
    /// which sends the same order code through CarryOutKey, where codes without a case do nothing.
    /// Only a battle in which the attacker is destroyed returns NextLook.
    /// </summary>
    private LookStep MoveTheUnit(short participantIndex)
    {
        // While the marked tile is on, the direction moves the cursor instead of the unit.
        if (turn.MarkedTileMode != 0)
        {
            MoveMarkedTile(participantIndex);
            return LookStep.Key;
        }

        if (BarbarianPillages(participantIndex))
            return LookStep.Key;

        // FindMoveTarget fills the target tile fields that every later check uses, and reports
        // whether the unit has KindField 14 of 0, the value TakeClick lets target non-ocean tiles.
        var moveLikely = FindMoveTarget(participantIndex);
        if (StoppedAtTheEdge(participantIndex))
            return LookStep.Key;

        // Zone of control, city entry by kinds 26 and above, and bribing apply only to those
        // KindField 14 value 0 units.
        if (moveLikely)
        {
            if (StoppedByZoneOfControl(participantIndex))
                return LookStep.Key;

            // A result of Done ends the move; GoesOn falls through to the tile check without the
            // bribe attempt.
            var entry = EnterCityAsDiplomatOrCaravan(participantIndex);
            if (entry != MoveStep.NoCity)
            {
                if (entry == MoveStep.Done)
                    return LookStep.Key;
            }
            else
            {
                BribeUnitOnTheWay(participantIndex);
            }
        }

        switch (CheckMoveTile(participantIndex))
        {
            case MoveCheck.Done:
                return LookStep.Key;
            case MoveCheck.Attacks:
            {
                if (!ConfirmAttack(participantIndex))
                    return LookStep.Key;

                // FightAt returns true only when the attacker died, so no unit is left and the
                // look moves on.
                if (!FightAt(participantIndex))
                    return LookStep.Key;

                return LookStep.NextLook;
            }
        }

        // Each gate returns false to cancel the move: PayForMove spends move points,
        // ComputerMayMove applies the computer's stacking and back-and-forth limits, and
        // EnterTerritory handles treaties with the tile's owner.
        if (
            !PayForMove(participantIndex)
            || !ComputerMayMove(participantIndex)
            || !EnterTerritory(participantIndex)
        )
            return LookStep.Key;

        // The move itself runs in this order: animation, relocation, cargo, effects of the new
        // tile, then the final redraw. MoveUnit reads the head of the cargo chain that
        // TakeCargoAlong then walks.
        ShowMove(participantIndex);
        MoveUnit(participantIndex);
        TakeCargoAlong(participantIndex);
        ArriveAtTile(participantIndex);
        FinishMove(participantIndex);
        return LookStep.Key;
    }

    /// <summary>
    /// Starts a turn: records the player in Turn.Player (ShowHelpForHuman tests it), shows
    /// round-based help to the human, refills move points and resets the sweep state.
    /// </summary>
    private void PrepareTurn(short participantIndex)
    {
        Turn.Player = (ushort)participantIndex;
        turn.HumanMarkers = (ushort)Owner.World.ParticipantMarkers;
        turn.CursorHorizontal = 0xFFFF;
        turn.MarkedTileMode = 0;
        var humanIndex = Owner.World.PersonParticipantIndex;
        if (participantIndex == humanIndex)
        {
            // Narrows ParticipantMarkers to the human's own bit. Example: human player 3 gives 1
            // << 3 = 8.
            Owner.World.ParticipantMarkers = (short)(1 << (humanIndex & 0xFF));
            // Help popups appear on rounds 20 and 60 (first topic) and on rounds 40 and 80 (second
            // topic).
            if (Owner.World.RoundTally == 20 || Owner.World.RoundTally == 60)
                Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicHelpOne, false);

            if (Owner.World.RoundTally == 40 || Owner.World.RoundTally == 80)
                Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicHelpTwo, false);
        }

        turn.Troop = 0;
        while ((short)turn.Troop < 128)
        {
            var troopIndex = (short)turn.Troop;
            // Live units get full move points unless a game saved mid-turn is being resumed
            // (MidTurnSave is 1), in which case the saved points are kept.
            if (troops.Pull(participantIndex, troopIndex, 3) != 255 && Files.MidTurnSave != 1)
            {
                // Move points are kept in thirds: KindField 16 times 3. A kind with 1 move gets 3,
                // which DrawUnitPanel shows as 'Moves: 1'.
                troops.Assign(participantIndex, troopIndex, 4, (byte)(3 * troops.KindField(participantIndex, troopIndex, 16)));
                // Units with KindField 14 of 2 get 3 more thirds for each move SeaWonderMoves
                // grants from the two wonder effects tested with 4 and 8.
                if (troops.KindField(participantIndex, troopIndex, 14) == 2)
                {
                    var wingField = Owner.CityOperations.PlayerEnjoysWonderEffect(participantIndex, 4) != 0;
                    var subsField = Owner.CityOperations.PlayerEnjoysWonderEffect(participantIndex, 8) != 0;
                    troops.Assign(participantIndex, troopIndex, 4, (byte)(troops.Pull(participantIndex, troopIndex, 4) + 3 * MovementRules.SeaWonderMoves(wingField, subsField)));
                }
            }

            turn.Troop++;
        }

        turn.HumanTookKey = 0;
        turn.LaterPass = 0;
        turn.Ordered = 0;
        turn.PastWaiting = 0;
        // Set to 127 so that in the first sweep, off-view units are deferred until slot 127 is
        // reached.
        turn.WaitingTroop = 127;
    }

    /// <summary>
    /// Decides whether the current slot needs orders in this look. Returns true only for a live
    /// unit that has move points and none of the sentry (bit 1), fortified (bit 8) or fortify (bit
    /// 4) flags. A unit still carrying bit 4 is turned into a fortified one here and passed over.
    /// </summary>
    private bool StartUnitMove(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        if (troops.Pull(participantIndex, troopIndex, 3) == 255)
            return false;

        if (troops.TroopKind(participantIndex, troopIndex) >= 28)
            troops.Assign(participantIndex, troopIndex, 3, 1);

        // ShiftUnit with mode 0 runs only while LaterPass is 0.
        if (turn.LaterPass == 0)
            Owner.UnitOperations.ShiftUnit(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2), participantIndex, troopIndex, 0);

        // Bit 1 is set by SentryUnit and when cargo is loaded, and bit 8 by the fortify conversion
        // below; either one keeps the unit out of the sweep.
        if ((troops.Pull(participantIndex, troopIndex, 0) & 9) != 0)
            return false;

        if (troops.Pull(participantIndex, troopIndex, 4) == 0)
            return false;

        if ((troops.Pull(participantIndex, troopIndex, 0) & 4) == 0)
            return true;

        // Bit 4 becomes bit 8 and the unit loses its moves, so from the next turn on the mask 9
        // test above skips it.
        troops.Assign(participantIndex, troopIndex, 0, (byte)((troops.Pull(participantIndex, troopIndex, 0) & 0xFB) | 8));
        troops.Assign(participantIndex, troopIndex, 4, 0);
        RepaintUnitIfVisible(participantIndex, troopIndex);
        var horizontal = troops.PullSigned(participantIndex, troopIndex, 1);
        var vertical = troops.PullSigned(participantIndex, troopIndex, 2);
        // A computer unit fortifying in a city (improvement bit 1, on which the code elsewhere
        // looks up a city) of size 3 or more takes that city as its home in field 11.
        if (participantIndex != Owner.World.PersonParticipantIndex
            && (Owner.MapOperations.ObtainTileImprovements(horizontal, vertical) & 1) != 0)
        {
            turn.Result = Owner.Helpers.FindCityAtPosition(horizontal, vertical);
            if (Owner.World.Towns[turn.Result].TrueExtent >= 3)
                troops.Assign(participantIndex, troopIndex, 11, (byte)turn.Result);
        }

        // When the unit's home is this city and no foreign unit stands next to it,
        // KeepUnitsInCityList is called for the city.
        if ((Owner.MapOperations.ObtainTileImprovements(horizontal, vertical) & 1) != 0)
        {
            turn.Result = Owner.Helpers.FindCityAtPosition(horizontal, vertical);
            var garrison = (ushort)troops.PullSigned(participantIndex, troopIndex, 11);
            if (garrison == turn.Result && Owner.UnitOperations.ContainsAdjacentForeignUnit(participantIndex, horizontal, vertical) == 0)
                Owner.UnitOperations.KeepUnitsInCityList((short)turn.Result);
        }

        return false;
    }

    /// <summary>
    /// Moves the human's view to the current unit when needed. Returns false to defer an off-view
    /// unit, and also clears AllMoved so the sweep comes back to it. Computer units, units with
    /// standing orders and units already in view return true without moving the view.
    /// </summary>
    private bool FocusOnUnit(short participantIndex)
    {
        if (participantIndex != Owner.World.PersonParticipantIndex)
            return true;

        var troopIndex = (short)turn.Troop;
        // Mask 194 is 0xC2, the work bits set by the road (0x02), irrigation (0x40) and mine
        // (0x80) orders. Units with these bits, and automated settlers, run their standing orders
        // without recentring.
        if ((troops.Pull(participantIndex, troopIndex, 0) & 194) != 0
            || IsAutomatedSettler(participantIndex, troopIndex))
            return true;

        var horizontal = troops.Pull(participantIndex, troopIndex, 1);
        indexDestination = horizontal;
        var viewHorizontal = MapView.Horizontal;
        if (viewHorizontal < horizontal)
        {
            turn.UnitDetail = troops.Pull(participantIndex, troopIndex, 2);
            var vertical = MapView.Vertical;
            // In-view test with strict edges on three sides. Example: with the view at (10, 5) and
            // the unit at (20, 9), 10 < 20, 9 > 5, 24 >= 20 and 15 > 9 all hold, so there is no
            // recentring.
            if (turn.UnitDetail > vertical
                && (ushort)(viewHorizontal + 14) >= horizontal
                && (ushort)(vertical + 10) > turn.UnitDetail)
                return true;
        }

        // The unit is outside the view and WaitingTroop has not been passed yet, so it is
        // deferred.
        if (turn.PastWaiting == 0)
        {
            turn.AllMoved = 0;
            return false;
        }

        // A short pause before recentring, left out on the world map view.
        if (MapView.WorldMapView != 1)
            Owner.TextPainter.WaitForTime(30);

        // Places the unit 7 columns and 6 rows in from the view's top-left corner.
        Owner.MapOperations.FocusMapView(participantIndex, troops.PullSigned(participantIndex, troopIndex, 1) - 7, troops.PullSigned(participantIndex, troopIndex, 2) - 6);
        // Slots before this one now wait for the next wrap of the sweep. Example: centring on slot
        // 0 gives (0 - 1) & 0x7F = 127.
        turn.WaitingTroop = (ushort)((turn.Troop - 1) & 0x7F);
        turn.PastWaiting = 0;
        // On the first round the unit panel is drawn right away.
        if (Owner.World.RoundTally == 0)
            DrawUnitInformation(participantIndex, turn.Troop);

        return true;
    }

    /// <summary>
    /// Gets the computer's order for the unit from ShiftComputerUnit; a nonzero order drops any
    /// goto target. After the fifth order in a row without a completed move, the unit is made to
    /// skip and its last direction and goto are cleared, which stops a unit that keeps failing to
    /// move.
    /// </summary>
    private void ObtainComputerOrder(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        turn.Order = Owner.Computer.ShiftComputerUnit(participantIndex, troopIndex);
        if (turn.Order != 0)
            troops.Assign(participantIndex, troopIndex, 6, 255);

        turn.ComputerTries++;
        if ((short)turn.ComputerTries > 4)
        {
            turn.Order = 32;
            troops.Assign(participantIndex, troopIndex, 8, 255);
            troops.Assign(participantIndex, troopIndex, 6, 255);
        }
    }

    // Work in progress, goto targets and automated settlers go on without
    // asking the player.
    private bool ObtainStandingOrder(short participantIndex)
    {
        // Returns true with an order letter chosen from the work flags, or, when there is neither
        // work nor goto, with the automated settler's answer. Example flags: 0xC0 gives 'f', 0x82
        // gives 'p', 0x40 gives 'i' for kind 0 and 'm' otherwise, and no work bits give 'r'.
        if ((short)turn.Troop >= 128)
            return false;

        var troopIndex = (short)turn.Troop;
        if ((troops.Pull(participantIndex, troopIndex, 0) & 194) == 0
            && troops.Pull(participantIndex, troopIndex, 6) == 255)
            return IsAutomatedSettler(participantIndex, troopIndex)
                && DirectAutomatedSettler(participantIndex, troopIndex);

        turn.Order = 'r';
        if ((troops.Pull(participantIndex, troopIndex, 0) & 0x40) != 0)
            turn.Order = troops.Pull(participantIndex, troopIndex, 3) != 0 ? 'm' : 'i';

        turn.UnitDetail = (ushort)((turn.UnitDetail & 0xFF00) | troops.Pull(participantIndex, troopIndex, 0));
        if (((byte)turn.UnitDetail & 0x80) != 0)
        {
            turn.Order = 'm';
            if (((byte)turn.UnitDetail & 0x40) != 0)
                turn.Order = 'f';

            if ((troops.Pull(participantIndex, troopIndex, 0) & 2) != 0)
                turn.Order = 'p';
        }

        // Units with KindField 14 of 1 get the home order here whatever their flags. With a goto
        // target set, PrepareOrder replaces whichever letter is chosen with CarryOutGoto's order.
        if (troops.KindField(participantIndex, troopIndex, 14) == 1)
            turn.Order = 'h';

        return true;
    }

    /// <summary>
    /// Warns the human of cities in civil disorder before the turn ends. Returns true to send the
    /// player back to the map for another MoveUnits pass, and false to end the turn; with no
    /// rioting cities it returns false at once.
    /// </summary>
    private bool WarnOfDisorder(short participantIndex)
    {
        var rioters = RiotingCities(participantIndex);
        if (rioters.Count == 0)
            return false;

        var warning = Message("CIVIL DISORDER next turn in:\n");
        // Lists up to five city names, separated by commas. Example: seven cities list five names
        // followed by ' and 2 more'.
        for (var i = 0; i < rioters.Count && i < 5; i++)
            warning = warning.City(rioters[i]).Text(i + 1 < rioters.Count && i + 1 < 5 ? ", " : string.Empty);

        if (rioters.Count > 5)
            warning = warning.Text(" and ").Number((short)(rioters.Count - 5)).Text(" more");

        warning = warning.Text(".\n Assign entertainers\n End turn anyway\n Back to the map\n")
            .Style(4);
        var choice = warning.Dialog(60, 60);

        if (choice == 2)
            return BackToTheMap();

        if (choice != 0)
            return false;

        var stubborn = new List<short>();
        foreach (var city in rioters)
        {
            // CalmCity returns false for cities entertainers cannot calm; only those cities are
            // reported again.
            if (!Owner.CityOperations.CalmCity(city))
                stubborn.Add(city);
        }

        if (stubborn.Count == 0)
            return false;

        var refusal = Message("Entertainers cannot\ncalm ");
        for (var i = 0; i < stubborn.Count && i < 5; i++)
            refusal = refusal.City(stubborn[i]).Text(i + 1 < stubborn.Count && i + 1 < 5 ? ", " : string.Empty);

        refusal = refusal.Text(".\n End turn anyway\n Back to the map\n")
            .Style(4);
        choice = refusal.Dialog(60, 60);
        return choice == 1 && BackToTheMap();
    }

    /// <summary>
    /// Requests a repaint and clears HumanTookKey, so after the next pass MoveUnits shows the
    /// end-of-turn screen rather than ending the turn by itself.
    /// </summary>
    private bool BackToTheMap()
    {
        Screen.RepaintRequest = 1;
        turn.HumanTookKey = 0;
        return true;
    }

    /// <summary>
    /// Lists the player's live cities for which HandleCity with -1 gives a negative signed result;
    /// these are the cities named in the disorder warning.
    /// </summary>
    private List<short> RiotingCities(short participantIndex)
    {
        var cities = new List<short>();
        for (short city = 0; city < Owner.World.Towns.Length; city++)
        {
            var town = Owner.World.Towns[city];
            if (town.ConditionMarker != 255
                && town.ParticipantIndex == participantIndex
                && (short)Owner.CityOperations.HandleCity(city, -1) < 0)
                cities.Add(city);
        }

        return cities;
    }

    /// <summary>
    /// Maps seven of the eight codes CarryOutKey pans with to directions 1 to 7. Every other value,
    /// including 18231, gives 8.
    /// </summary>
    private static ushort ShiftedKeyDirection(ushort key) => key switch
    {
        18488 => 1,
        18745 => 2,
        19766 => 3,
        20787 => 4,
        20530 => 5,
        20273 => 6,
        19252 => 7,
        _ => 8,
    };

    /// <summary>
    /// Acts on codes that are not unit orders: reports, map panning, view toggles, rates, help,
    /// quitting and the menu bar. Returns EndOfTurn for Enter or space at slot 128, MenuOrder when
    /// a menu choice must be carried out, and NextLook otherwise, including for codes with no case.
    /// </summary>
    private KeyStep CarryOutKey(short participantIndex)
    {
        var order = turn.Order;
        var person = Owner.World.PersonParticipantIndex;
        // MapView.Revealed switches several report keys to other screens.
        var revealed = MapView.Revealed != 0;

        switch (order)
        {
            case 0x3B00:
            {
                if (revealed)
                    Owner.ArmyPicker.ShowWhichArmy();
                else
                    Owner.Briefings.ShowCityStatusReport(person);
                break;
            }
            case 0x3C00:
                Owner.Briefings.DrawUnitCountsChart(person);
                break;
            case 0x3D00:
            {
                if (revealed)
                {
                    Owner.Startup.HideMouseCursor();
                    Owner.Services.ShowScreen(2);
                    Owner.Runtime.ReadKey();
                    Owner.Services.ShowScreen(0);
                    Owner.Startup.ShowMouseCursor();
                }
                else
                {
                    Owner.Briefings.ShowMilitaryReport();
                }
                break;
            }
            case 0x3E00:
                Owner.Briefings.ShowAttitudeReport(person);
                break;
            case 0x3F00:
                Owner.Briefings.ShowTradeReport(person);
                break;
            case 0x4000:
                Owner.Briefings.ShowScienceReport(person);
                break;
            case 0x4100:
            {
                if (revealed)
                {
                    // Shows the overview for slots 1 to 7 in turn; Count follows the slot and ends
                    // at 8.
                    for (short slot = 1; slot < 8; slot++)
                    {
                        turn.Count = (ushort)slot;
                        Owner.RealmInformation.ShowCivilizationOverview(slot);
                    }

                    turn.Count = 8;
                }
                else
                {
                    Owner.Atlas.ShowWondersOfTheWorld();
                }
                break;
            }
            case 0x4200:
            {
                if (revealed)
                {
                    Owner.Atlas.ShowCivilizationGraph();
                    Owner.Replayer.ShowReplay();
                }
                else
                {
                    Owner.Legends.ShowTopCities();
                }
                break;
            }
            case 0x4300:
            {
                if (revealed)
                {
                    Owner.Atlas.ShowGameFigures();
                }
                else
                {
                    Owner.Founding.ShowFinalScore(person, true);
                }
                break;
            }
            case 0x4400:
                Owner.Atlas.ShowWorldMap((ushort)1);
                break;
            case 0x8600:
                Owner.Briefings.ShowWarReport(person);
                break;
            case 18231:
            case 18488:
            case 18745:
            case 19252:
            case 19766:
            case 20273:
            case 20530:
            case 20787:
                // Pans the view by the shifted direction without moving any unit.
                turn.Direction = ShiftedKeyDirection(order);
                PanViewByDirection();
                break;
            case 0x2000:
            {
                // Flipping every bit makes Revealed alternate between 0 and 0xFFFF; setting
                // direction 0 then refocuses the view.
                MapView.Revealed = (ushort)~MapView.Revealed;
                turn.Direction = 0;
                PanViewByDirection();
                break;
            }
            case '\r':
            case ' ':
            {
                // At a real unit these keys do nothing here; at slot 128 they end the turn.
                if (turn.Troop == 128)
                    return KeyStep.EndOfTurn;
                break;
            }
            case '/':
            case '?':
            {
                Owner.CityNaming.ShowNewCityLocation();
                break;
            }
            case 'S':
            {
                // Saving is not offered on round 0.
                if (Owner.World.RoundTally != 0)
                    Owner.SaveLoad.ShowStoreGameDialog((ushort)65535);
                break;
            }
            case 65534:
            {
                StartRevolution(participantIndex);
                break;
            }
            case 0x3200:
            {
                Owner.Services.PrepareMouse();
                break;
            }
            case '+':
            case '=':
            {
                SelectTaxRate(participantIndex);
                break;
            }
            case '-':
            case '_':
            {
                SelectLuxuriesRate(participantIndex);
                break;
            }
            case 't':
            {
                MapView.UnitsHidden = 1;
                Owner.MapOperations.FocusMapView(participantIndex, (short)MapView.Horizontal, (short)MapView.Vertical);
                Owner.Conquest.WaitForKeyPressOrMouseClick();
                MapView.UnitsHidden = 0;
                Owner.MapOperations.FocusMapView(participantIndex, (short)MapView.Horizontal, (short)MapView.Vertical);
                break;
            }
            case 0x1300:
            {
                // Each of 16 records, 58 bytes apart, gets three words, each set to DrawInteger(3)
                // - 1; Result ends at 16.
                for (ushort leader = 0; leader < 16; leader++)
                {
                    turn.Result = leader;
                    for (ushort offset = 0; offset < 6; offset += 2)
                        Processor.EmitWord(Processor.SegmentData.Word, (ushort)(58 * leader + 5394 + offset), (ushort)(Owner.Runtime.Dice.DrawInteger(3) - 1));
                }

                turn.Result = 16;
                Owner.TurnHooks.ShowDialog((ushort)GameTexts.TextLeadersRandomized, 100, 80);
                break;
            }
            case 0x2F00:
            {
                // Toggles preference bit 0x10 and shows the matching text after 'Sounds '.
                Owner.World.SessionPreferenceMarkers ^= 0x10;
                var soundToggle = Message("Sounds ");
                soundToggle = soundToggle.Text((ushort)((Owner.World.SessionPreferenceMarkers & 0x10) != 0 ? 8224 : 8228));
                soundToggle.Dialog(100, 80);
                break;
            }
            case 0x2300:
            {
                Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicHelpOneSecond, true);
                Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicHelpTwoSecond, true);
                Owner.HelpSystem.ShowNotePopup(
                    "--- Remastered Keys ---",
                    "F12  War Advisor: 1-6 details,\n"
                        + "     T talks to a ruler (embassy)\n"
                        + "a    Automate Settlers (5 modes,\n"
                        + "     all cities or one city)\n"
                        + "e    Upgrade unit (costs gold)\n"
                        + "Q    City screen: production queue\n"
                        + "     (also the QUE button)\n"
                        + "F11  Full screen on/off\n"
                        + "GoTo now follows railroads and\n"
                        + "     the fastest route."
                );
                Owner.HelpSystem.ShowNotePopup(
                    "--- New Civilopedia Entries ---",
                    "Civilopedia, Miscellaneous:\n"
                        + "DIPLOMACY  attitude, tribute,\n"
                        + "     vendetta, reparations, peace\n"
                        + "WAR  sneak attacks, stacks,\n"
                        + "     computer wars, advice\n"
                        + "AUTOMATION  production queue,\n"
                        + "     automated Settlers, jungle\n"
                        + "     and swamp, GoTo routes"
                );
                break;
            }
            case 0x1000:
            {
                ConfirmQuit();
                break;
            }
            case 27:
            {
                // Escape clears the marked tile only when no mouse is present.
                if (Mouse.Present == 0 && turn.MarkedTileMode != 0)
                {
                    turn.MarkedTileMode = 0;
                    ForgetMarkedTileOnScreen(participantIndex);
                }
                break;
            }
            case '\t':
            {
                if (Mouse.Present == 0)
                    ToggleMarkedTile(participantIndex);
                break;
            }
            case 0x2200:
            {
                // Codes 0x2200, 0x1800, 0x1E00, 0x1100 and 0x2E00 open menus 0 to 4 of the menu
                // bar.
                return ManageMenu(participantIndex, 0);
            }
            case 0x1800:
            {
                return ManageMenu(participantIndex, 1);
            }
            case 0x1E00:
            {
                return ManageMenu(participantIndex, 2);
            }
            case 0x1100:
            {
                return ManageMenu(participantIndex, 3);
            }
            case 0x2E00:
            {
                return ManageMenu(participantIndex, 4);
            }
        }

        return KeyStep.NextLook;
    }

    /// <summary>
    /// Shifts the view four tiles for each step in the direction tables. The addition to a ushort
    /// wraps, so a table value of -1 moves the view 4 back. Only the human's view is refocused.
    /// </summary>
    private void PanViewByDirection()
    {
        var horizontal = (ushort)(Tables.DirectionHorizontalAt(turn.Direction << 1) << 2);
        MapView.Horizontal = (ushort)(MapView.Horizontal + horizontal);
        var vertical = (ushort)(Tables.DirectionVerticalAt(turn.Direction << 1) << 2);
        MapView.Vertical = (ushort)(MapView.Vertical + vertical);
        Owner.MapOperations.FocusMapView(Owner.World.PersonParticipantIndex, (short)MapView.Horizontal, (short)MapView.Vertical);
    }

    private void StartRevolution(short participantIndex)
    {
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(GameTexts.TopicRevolution);
        if (Owner.TurnHooks.ShowDialog((ushort)47622, 64, 80) != 1)
            return;

        // Regime kind 0 is set before the headline and the government graphics are loaded.
        Owner.World.Participants[participantIndex].RegimeKind = 0;
        var revolution = Message("The ");
        revolution = revolution.Text(Tables.CivilizationPluralAt((ushort)(participantIndex << 1)));
        revolution.Text(" are\nrevolting! Citizens\ndemand new govt.\n");

        Owner.Paper.ShowNewspaper((short)-1);
        Owner.NewGameWizard.LoadGovernmentGraphics();
        Owner.TurnHooks.RepaintMainScreen();
    }

    private void SelectTaxRate(short participantIndex)
    {
        ref var player = ref Owner.World.Participants[participantIndex];
        Owner.Words.Set("Select new Tax rate:\n ");
        short step = 0;
        while ((short)(player.LevyRatio + player.ResearchLevyRatio) >= step)
        {
            Owner.Words.Append(Owner.Runtime.IntegerToText((short)(10 * step), 10));
            Owner.Words.Append("% Tax, (");
            Owner.Words.Append(Owner.Runtime.IntegerToText((short)((player.LevyRatio + player.ResearchLevyRatio - step) * 10), 10));
            Owner.Words.Append("% Science)\n ");
            step++;
        }

        turn.Result = (ushort)step;
        // The current tax rate is the preselected line.
        Menu.DefaultLine = (ushort)player.LevyRatio;
        turn.Result = Owner.TurnHooks.ShowDialog((ushort)47622, 100, 80);
        // 0xFFFF means a cancel and changes nothing.
        if (turn.Result == 0xFFFF)
            return;

        player.ResearchLevyRatio = (short)(player.ResearchLevyRatio + (player.LevyRatio - (short)turn.Result));
        player.LevyRatio = (short)turn.Result;
        Owner.TurnHooks.DrawStatusBar();
    }

    /// <summary>
    /// Offers luxury rates from 0 up to 10 minus the tax rate, with science taking what is left, so
    /// the tax rate never changes. Example: tax 4 gives seven lines, and picking 2 sets science to
    /// 10 - 4 - 2 = 4.
    /// </summary>
    private void SelectLuxuriesRate(short participantIndex)
    {
        ref var player = ref Owner.World.Participants[participantIndex];
        Owner.Words.Set("Select new Luxuries rate:\n ");
        short step = 0;
        while ((short)(10 - player.LevyRatio) >= step)
        {
            Owner.Words.Append(Owner.Runtime.IntegerToText((short)(10 * step), 10));
            Owner.Words.Append("% Luxuries, (");
            Owner.Words.Append(Owner.Runtime.IntegerToText((short)(-(step + player.LevyRatio - 10) * 10), 10));
            Owner.Words.Append("% Science)\n ");
            step++;
        }

        turn.Result = (ushort)step;
        // Preselects the current luxury rate, 10 - tax - science.
        Menu.DefaultLine = (ushort)(-(player.LevyRatio + player.ResearchLevyRatio - 10));
        turn.Result = Owner.TurnHooks.ShowDialog((ushort)47622, 100, 80);
        if (turn.Result == 0xFFFF)
            return;

        player.ResearchLevyRatio = (short)(-(player.LevyRatio + (short)turn.Result - 10));
        Owner.TurnHooks.DrawStatusBar();
    }

    /// <summary>
    /// Asks before quitting unless GameEndRequest is already 3. Yes sets request 1 when none is
    /// pending; Keep Playing clears any pending request and returns. After a yes, or when the
    /// dialog was skipped, Troop moves to 128 so the sweep ends.
    /// </summary>
    private void ConfirmQuit()
    {
        if (Turn.GameEndRequest != 3)
        {
            var message = Message("Are you sure you\nwant to Quit?\n Keep Playing\n Yes, Quit\n");
            if (message.Dialog(100, 80) == 1)
            {
                if (Turn.GameEndRequest == 0)
                    Turn.GameEndRequest = 1;
            }
            else
            {
                Turn.GameEndRequest = 0;
                return;
            }
        }

        turn.Troop = 128;
    }

    /// <summary>
    /// Repaints the marked tile, when the player can see it, to remove the cursor, and forgets the
    /// cursor position. MarkedTileMode is left for the caller to change.
    /// </summary>
    private void ForgetMarkedTileOnScreen(short participantIndex)
    {
        if ((Owner.World.ChartSight[turn.CursorHorizontal, turn.CursorVertical] & (1 << (participantIndex & 0xFF))) != 0)
            Owner.MapOperations.RepaintMapTile((short)turn.CursorHorizontal, (short)turn.CursorVertical);

        turn.CursorHorizontal = 65535;
    }

    /// <summary>
    /// Turns the keyboard marked tile on or off. When turned on, the cursor starts on the current
    /// unit if that unit's tile is on screen, otherwise at the middle of the view. When turned off,
    /// the cursor tile is repainted and forgotten.
    /// </summary>
    private void ToggleMarkedTile(short participantIndex)
    {
        if (turn.MarkedTileMode != 0)
        {
            ForgetMarkedTileOnScreen(participantIndex);
        }
        else
        {
            var relocated = false;
            if (turn.Troop != 128)
            {
                // Unit records are 12 bytes each, 1536 bytes (128 x 12) per player, starting at
                // data offset 33236; bytes 1 and 2 hold the column and row.
                var troopOffset = (ushort)(participantIndex * 1536 + turn.Troop * 12 + 33236);
                if (CheckPositionOnScreen(Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(troopOffset + 1)), Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(troopOffset + 2))) != 0)
                {
                    turn.CursorHorizontal = Processor.PullByte(Processor.SegmentData.Word, (ushort)(troopOffset + 1));
                    turn.CursorVertical = Processor.PullByte(Processor.SegmentData.Word, (ushort)(troopOffset + 2));
                    relocated = true;
                }
            }

            if (!relocated)
            {
                turn.CursorHorizontal = (ushort)(MapView.Horizontal + Viewport.MiddleColumn);
                turn.CursorVertical = (ushort)(MapView.Vertical + Viewport.MiddleRow);
            }

            if ((Owner.World.ChartSight[turn.CursorHorizontal, turn.CursorVertical] & (1 << (participantIndex & 0xFF))) != 0)
                Owner.MapOperations.RepaintMapTile((short)turn.CursorHorizontal, (short)turn.CursorVertical);
        }

        turn.MarkedTileMode ^= 1;
    }

    /// <summary>
    /// Runs the menu bar with the given menu open; a choice of 65535 means nothing was picked.
    /// </summary>
    private KeyStep ManageMenu(short participantIndex, short menu)
    {
        Owner.MenuSystem.ManageMenuBar(participantIndex, (short)turn.Troop, menu);
        if (Turn.ChosenOrder == 65535)
            return KeyStep.NextLook;

        turn.Order = Turn.ChosenOrder;
        return KeyStep.MenuOrder;
    }

    /// <summary>
    /// Decides whether a step from this tile costs nothing. The tile must have a railroad according
    /// to RailroadRules.HasRailroad, given whether the player knows technology 49.
    /// RailroadRules.IsFreeStep then decides from whether the unit is the human's and under direct
    /// control (no goto), and from how many free steps it has used this round. Only steps by units
    /// not under direct control are counted.
    /// </summary>
    public bool RideForFree(short participantIndex, short troopIndex, short horizontalLocation, short verticalLocation)
    {
        var railroaded =
            Owner.Advisors.PlayerKnowsTechnology(participantIndex, 49) != 0;

        if (!RailroadRules.HasRailroad(
                Owner.MapOperations.ObtainTileImprovements(
                    horizontalLocation,
                    verticalLocation
                ),
                railroaded
            ))
            return false;

        var selected = participantIndex == Owner.World.PersonParticipantIndex
            && troops.Pull(participantIndex, troopIndex, 6) == 255;

        // The allowance is per round; a stale tally from the previous round is
        // dropped on first use.
        if (freeRides.Round != Owner.World.RoundTally)
            freeRides = (Owner.World.RoundTally, new Dictionary<(short, short), int>());

        var used = freeRides.Used.GetValueOrDefault(
            (participantIndex, troopIndex)
        );

        if (!RailroadRules.IsFreeStep(selected, used))
            return false;

        if (!selected)
            freeRides.Used[(participantIndex, troopIndex)] = used + 1;

        return true;
    }

    // Which way a movement key moves, 0 for keys that do not move.
    private static ushort KeyDirection(ushort key)
    {
        // Read as signed so that 1 to 8 pass through as direction numbers. Example: 0x4D00 gives
        // 3, while codes from 0x8000 up are negative and give 0.
        var k = (short)key;
        return k switch
        {
            >= 1 and <= 8 => key,
            0x4700 => 8,
            0x4800 => 1,
            0x4900 => 2,
            0x4B00 => 7,
            0x4D00 => 3,
            0x4F00 => 6,
            0x5000 => 5,
            0x5100 => 4,
            _ => 0,
        };
    }

    /// <summary>
    /// Centres the view on the marked tile when it is on; otherwise on the unit's tile as
    /// PrepareOrder stored it.
    /// </summary>
    private void CenterView(short participantIndex)
    {
        if (turn.MarkedTileMode != 0)
        {
            Owner.MapOperations.FocusMapView(participantIndex, (short)turn.CursorHorizontal - Viewport.MiddleColumn, (short)turn.CursorVertical - Viewport.MiddleRow);
            return;
        }

        Owner.MapOperations.FocusMapView(participantIndex, (short)turn.UnitHorizontal - Viewport.MiddleColumn, (short)turn.UnitVertical - Viewport.MiddleRow);
    }

    /// <summary>
    /// Moves the marked tile one step. The old tile is repainted first to erase the cursor; columns
    /// wrap through TunePosition, rows are clamped to 0..49, and the view follows when the cursor
    /// leaves it.
    /// </summary>
    private void MoveMarkedTile(short participantIndex)
    {
        if ((Owner.World.ChartSight[turn.CursorHorizontal, turn.CursorVertical] & (1 << (byte)participantIndex)) != 0)
            Owner.MapOperations.RepaintMapTile((short)turn.CursorHorizontal, (short)turn.CursorVertical);

        turn.CursorHorizontal = (ushort)Owner.Routing.TunePosition((short)Tables.DirectionHorizontalAt(turn.Direction << 1) + (short)turn.CursorHorizontal);
        turn.CursorVertical = (ushort)Owner.Helpers.ClampValue((short)Tables.DirectionVerticalAt(turn.Direction << 1) + (short)turn.CursorVertical, 0, 49);
        if (CheckPositionOnScreen((short)turn.CursorHorizontal, (short)turn.CursorVertical) == 0)
            Owner.MapOperations.FocusMapView(participantIndex, (short)turn.CursorHorizontal - Viewport.MiddleColumn - 1, (short)turn.CursorVertical - Viewport.MiddleRow - 1);
    }

    /// <summary>
    /// Player 0 only: a unit standing on farmland near the human's cities destroys it and loses its
    /// moves. The check uses the unit's current tile, not the target. Improvement mask 6 holds bits
    /// 2 and 4, the bits IrrigateTile and MineTile set; city tiles and kinds 3, 7 and 26 are left
    /// alone.
    /// </summary>
    private bool BarbarianPillages(short participantIndex)
    {
        if (participantIndex != 0)
            return false;

        var troopIndex = (short)turn.Troop;
        var unitKind = troops.Pull(participantIndex, troopIndex, 3);
        if (unitKind == 26)
            return false;

        var horizontalLocation = (short)turn.UnitHorizontal;
        var verticalLocation = (short)turn.UnitVertical;
        turn.TargetImprovements = Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation);
        if ((turn.TargetImprovements & 1) != 0
            || (turn.TargetImprovements & 6) == 0
            || unitKind == 3
            || unitKind == 7)
            return false;

        // Only tiles whose nearest city belongs to the human are stripped.
        if (Owner.World.Towns[Owner.Helpers.FindNearestCity(horizontalLocation, verticalLocation)].ParticipantIndex != Owner.World.PersonParticipantIndex)
            return false;

        Owner.MapOperations.RemoveTileImprovements(6, horizontalLocation, verticalLocation);
        // The human's record of the tile is updated only when the human can see it.
        if ((Owner.World.ChartSight[turn.UnitHorizontal, turn.UnitVertical] & (1 << (Owner.World.PersonParticipantIndex & 0xFF))) != 0)
        {
            Owner.MapOperations.KeepKnownTileImprovements(horizontalLocation, verticalLocation);
            Owner.MapOperations.RepaintMapTile(horizontalLocation, verticalLocation);
        }

        troops.Assign(participantIndex, troopIndex, 4, 0);
        return true;
    }

    /// <summary>
    /// Computes the target tile from Direction (the column wraps, the row is clamped to 0..49) and
    /// caches the start and target terrain, the target's improvements and the unit standing there
    /// (0xFFFF for none). Returns true for a unit with KindField 14 of 0.
    /// </summary>
    private bool FindMoveTarget(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        turn.TargetHorizontal = (ushort)Owner.Routing.TunePosition((short)Tables.DirectionHorizontalAt(turn.Direction << 1) + (short)turn.UnitHorizontal);
        turn.TargetVertical = (ushort)Owner.Helpers.ClampValue((short)Tables.DirectionVerticalAt(turn.Direction << 1) + (short)turn.UnitVertical, 0, 49);
        turn.StartTerrain = Owner.MapOperations.ObtainTerrainType((short)turn.UnitHorizontal, (short)turn.UnitVertical);
        turn.TargetTerrain = Owner.MapOperations.ObtainTerrainType((short)turn.TargetHorizontal, (short)turn.TargetVertical);
        turn.TargetImprovements = Owner.MapOperations.ObtainTileImprovements((short)turn.TargetHorizontal, (short)turn.TargetVertical);
        turn.OtherUnit = Owner.MapOperations.ObtainUnitAtTile((short)turn.TargetHorizontal, (short)turn.TargetVertical);
        indexDestination = (ushort)(participantIndex * 0x600);
        return troops.KindField(participantIndex, troopIndex, 14) == 0;
    }

    /// <summary>
    /// Returns true to stop the move. The goto is dropped; a computer unit also loses its moves,
    /// and the human hears sound 37.
    /// </summary>
    private bool StoppedAtTheEdge(short participantIndex)
    {
        // On the Europe map a unit may not cross the map edge.
        if (
            !EuropeMap.Played(Owner.World.Extras.World)
            || !EuropeMap.CrossesEdge((short)turn.UnitHorizontal, (short)turn.TargetHorizontal)
        )
            return false;

        var troopIndex = (short)turn.Troop;
        troops.Assign(participantIndex, troopIndex, 6, 255);
        if (participantIndex != Owner.World.PersonParticipantIndex)
        {
            troops.Assign(participantIndex, troopIndex, 4, 0);
        }
        else
        {
            Owner.Services.PerformSound(37, 0);
        }

        return true;
    }

    /// <summary>
    /// Returns true to stop the move; the goto target is dropped but move points are kept. A unit
    /// moving onto an occupied tile is never stopped here.
    /// </summary>
    private bool StoppedByZoneOfControl(short participantIndex)
    {
        // Moving from one tile next to foreign units to another onto an
        // empty tile stops the unit; diplomats, caravans and the like and
        // units at sea are exempt.
        if (
            turn.OtherUnit != 65535
            || Owner.UnitOperations.MayOccupyTile(participantIndex, (short)turn.UnitHorizontal, (short)turn.UnitVertical) == 0
            || Owner.UnitOperations.MayOccupyTile(participantIndex, (short)turn.TargetHorizontal, (short)turn.TargetVertical) == 0
        )
            return false;

        var troopIndex = (short)turn.Troop;
        if (
            troops.TroopKind(participantIndex, troopIndex) >= 26
            || turn.StartTerrain == 10
        )
            return false;

        if (participantIndex == Owner.World.PersonParticipantIndex)
            Owner.Services.PerformSound(37, 0);

        if ((Owner.World.SessionPreferenceMarkers & 0x0001) != 0)
            ShowHelpForHuman(GameTexts.TopicZoneOfControl);

        troops.Assign(participantIndex, troopIndex, 6, 255);
        return true;
    }

    /// <summary>
    /// Handles kinds 26 and 27 moving into a city. Kind 26 entering another player's city triggers
    /// DiplomatArrivesAtCity; kind 27 may found a trade route or add to a wonder. Kinds below 26
    /// return GoesOn at once.
    /// </summary>
    private MoveStep EnterCityAsDiplomatOrCaravan(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        if (troops.TroopKind(participantIndex, troopIndex) < 26)
            return MoveStep.GoesOn;

        turn.City = Owner.Helpers.FindCityAtPosition((short)turn.TargetHorizontal, (short)turn.TargetVertical);
        // With no city on the target, NoCity lets MoveTheUnit try a bribe.
        if (turn.City == 65535)
            return MoveStep.NoCity;

        var town = Owner.World.Towns[turn.City];
        // A foreign city cannot be entered from ocean.
        if (town.ParticipantIndex != participantIndex && turn.StartTerrain == 10)
            return MoveStep.Done;

        if (
            troops.Pull(participantIndex, troopIndex, 3) == 26
        )
        {
            indexDestination = (ushort)town.ParticipantIndex;
            if (participantIndex != town.ParticipantIndex)
            {
                var humanIndex = Owner.World.PersonParticipantIndex;
                // When the human owns the city, the unit is made visible to the human and its
                // approach is shown.
                if (humanIndex == town.ParticipantIndex)
                {
                    troops.Assign(
                        participantIndex,
                        troopIndex,
                        9,
                        (byte)(
                            troops.Pull(
                                participantIndex,
                                troopIndex,
                                9
                            ) | (1 << (humanIndex & 0xFF))
                        )
                    );
                    Owner.UnitOperations.PanMapToPosition(
                        humanIndex,
                        troops.PullSigned(participantIndex, troopIndex, 1),
                        troops.PullSigned(participantIndex, troopIndex, 2)
                    );
                    Owner.TextPainter.WaitForTime(30);
                    Owner.UnitOperations.ChoreographUnitCombat(
                        participantIndex,
                        (short)turn.Troop,
                        turn.Direction
                    );
                }

                Owner.Diplomats.DiplomatArrivesAtCity((short)turn.City, participantIndex, (short)turn.Troop);
                return MoveStep.Done;
            }
        }

        if (
            troops.Pull(participantIndex, troopIndex, 3) != 27
        )
            return MoveStep.GoesOn;

        // Result becomes the distance from the target to the unit's home city (field 11).
        var home = troops.PullSigned(participantIndex, troopIndex, 11);
        indexDestination = (ushort)(home * 0x1C);
        var homeCity = troops.Pull(participantIndex, troopIndex, 11);
        turn.Result = (ushort)Owner.Helpers.ObtainDistance(
            (short)turn.TargetHorizontal,
            Owner.World.Towns[homeCity].Place.X,
            (short)turn.TargetVertical,
            Owner.World.Towns[homeCity].Place.Y
        );
        if (town.ParticipantIndex == participantIndex)
        {
            // PresentMakingIndex values from -48 to -25 are the range for which the menu offers
            // help to build a wonder.
            if (
                town.PresentMakingIndex >= -24
                || town.PresentMakingIndex < -48
            )
            {
                // Example: an own city 6 tiles from home on the home continent, not building in
                // that range, is simply entered without a menu.
                if ((short)turn.Result < 10)
                {
                    var homeContinent =
                        Owner.MapOperations.ObtainContinentIdentifier(
                            Owner.World.Towns[homeCity].Place.X,
                            Owner.World.Towns[homeCity].Place.Y
                        );
                    indexDestination = homeContinent;
                    if (
                        Owner.MapOperations.ObtainContinentIdentifier(
                            (short)turn.TargetHorizontal,
                            (short)turn.TargetVertical
                        ) == homeContinent
                    )
                        return MoveStep.GoesOn;
                }
            }
        }

        // Choices: 0 keeps moving, 1 establishes a trade route, 2 helps build the wonder.
        Owner.Words.Set("Will you?\n Keep moving\n Establish trade route\n");
        if (
            town.ParticipantIndex == participantIndex
            && town.PresentMakingIndex < -24
            && town.PresentMakingIndex >= -48
        )
        {
            Owner.Words.Append(" Help build WONDER.\n");
            // Near home (a distance under 10), Menu.DisabledLines is set to 2 before the dialog.
            if ((short)turn.Result < 10)
                Menu.DisabledLines = 2;
        }

        if (town.ParticipantIndex == participantIndex)
        {
            turn.Result = Owner.TurnHooks.ShowDialog((ushort)47622, 100, 80);
        }
        else
        {
            // In a foreign city a trade route is tried without asking.
            turn.Result = 1;
        }

        // A trade route that FoundTradeRoute accepts ends the move; a refused one lets the unit
        // keep moving.
        if (
            turn.Result == 1
            && Owner.Conquest.FoundTradeRoute(participantIndex, (short)turn.Troop, (short)turn.City) != 0
        )
            return MoveStep.Done;

        if (turn.Result != 2)
            return MoveStep.GoesOn;

        // Helping a wonder adds 10 times KindField 24 to the city's materials and uses up the
        // unit. Example: a value of 5 adds 50.
        var cargoMaterials = (short)(10 * troops.KindField(participantIndex, troopIndex, 24));
        Owner.World.Towns[turn.City].MaterialsTally += cargoMaterials;
        Owner.UnitOperations.DestroyUnit(participantIndex, (short)turn.Troop);
        return MoveStep.Done;
    }

    /// <summary>
    /// A kind 26 unit moving onto another player's unit buys it through BuyUnit and drops its own
    /// goto, writing byte 6 of its record directly.
    /// </summary>
    private void BribeUnitOnTheWay(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var memoryOffset = UnitMemory.Offset(participantIndex, troopIndex);
        if (
            troops.Pull(participantIndex, troopIndex, 3) != 26
            || turn.OtherUnit == 65535
            || participantIndex == (short)MapView.UnitAtTilePlayer
        )
            return;

        Owner.Diplomats.BuyUnit((short)MapView.UnitAtTilePlayer, (short)turn.OtherUnit, participantIndex);
        Processor.EmitByte(Processor.SegmentData.Word, (ushort)(memoryOffset + 33236 + 6), unchecked((byte)(-1)));
    }

    /// <summary>
    /// Judges the target tile. Empty or own-occupied tiles allow the move. A KindField 14 value 0
    /// unit may step onto ocean only into an own stack for which CountSpecialUnitsInStack is
    /// positive. A foreign unit on the target leads to an attack unless one of the cases below
    /// forbids it.
    /// </summary>
    private MoveCheck CheckMoveTile(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var memoryOffset = UnitMemory.Offset(participantIndex, troopIndex);
        var troopOwner = (short)MapView.UnitAtTilePlayer;

        if (turn.TargetTerrain == 10
            && troops.KindField(participantIndex, troopIndex, 14) == 0)
        {
            if (
                participantIndex != (short)MapView.UnitAtTilePlayer
                || turn.OtherUnit == 65535
                || (short)Owner.UnitOperations.CountSpecialUnitsInStack(participantIndex, (short)turn.OtherUnit) <= 0
            )
                return MoveCheck.Done;

            // Boarding sets bit 1 (the sentry bit), clears bits 4 and 8 with mask 0xF3, and sets
            // move points to 3, writing straight into the record.
            Processor.EmitByte(
                Processor.SegmentData.Word,
                (ushort)(memoryOffset + 33236),
                (byte)(Processor.PullByte(Processor.SegmentData.Word, (ushort)(memoryOffset + 33236)) | 1)
            );
            Processor.EmitByte(
                Processor.SegmentData.Word,
                (ushort)(memoryOffset + 33236),
                (byte)(Processor.PullByte(Processor.SegmentData.Word, (ushort)(memoryOffset + 33236)) & 0xF3)
            );
            Processor.EmitByte(
                Processor.SegmentData.Word,
                (ushort)(memoryOffset + 33236 + 4),
                3
            );
            return MoveCheck.Moves;
        }

        if (
            turn.OtherUnit == 65535
            || participantIndex == (short)MapView.UnitAtTilePlayer
        )
            return MoveCheck.Moves;

        // A KindField 14 value 0 unit cannot attack from ocean; its goto is dropped.
        if (
            turn.StartTerrain == 10
            && troops.KindField(participantIndex, troopIndex, 14) == 0
        )
        {
            ShowHelpForHuman(GameTexts.TopicAmphibious);
            Processor.EmitByte(
                Processor.SegmentData.Word,
                (ushort)(memoryOffset + 33236 + 6),
                unchecked((byte)(-1))
            );
            return MoveCheck.Done;
        }

        // Kind 22 may attack only onto ocean.
        if (
            turn.TargetTerrain != 10
            && troops.Pull(participantIndex, troopIndex, 3) == 22
        )
            return MoveCheck.Done;

        // Computer units with KindField 20 of 0 do not attack.
        if (
            participantIndex != Owner.World.PersonParticipantIndex
            && troops.KindField(participantIndex, troopIndex, 20) == 0
        )
            return MoveCheck.Done;

        if (
            troops.Pull(participantIndex, troopIndex, 3) == 26
        )
            return MoveCheck.Done;

        var other = (short)turn.OtherUnit;
        indexDestination = (ushort)(other * 12);
        // A defender with KindField 14 of 1, outside a city, can be attacked only by kind 14.
        if (
            troops.KindField(troopOwner, other, 14) == 1
            && troops.Pull(participantIndex, troopIndex, 3) != 14
            && (turn.TargetImprovements & 1) == 0
        )
        {
            ShowHelpForHuman(GameTexts.TopicFighter);
            Processor.EmitByte(
                Processor.SegmentData.Word,
                (ushort)(memoryOffset + 33236 + 6),
                unchecked((byte)(-1))
            );
            return MoveCheck.Done;
        }

        return MoveCheck.Attacks;
    }

    /// <summary>
    /// Units with full points (3 or more thirds) attack without asking. The human is asked, with
    /// the fraction shown, for example 'Attack at 2/3 strength?', and Cancel drops the goto. A
    /// computer unit attacks when it has at least 2 thirds.
    /// </summary>
    private bool ConfirmAttack(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        if (troops.PullSigned(participantIndex, troopIndex, 4) >= 3)
            return true;

        if (participantIndex == Owner.World.PersonParticipantIndex)
        {
            Owner.Words.Set("Attack at\n");
            Owner.Words.Append(Owner.Runtime.IntegerToText((sbyte)Troops.PullAt(UnitMemory.Offset(participantIndex, troopIndex), 4), 10));
            Owner.Words.Append("/3 strength?\n Cancel\n Attack\n");
            if (Owner.TurnHooks.ShowDialog((ushort)47622, 100, 16) == 1)
                return true;

            Processor.EmitByte(Processor.SegmentData.Word, (ushort)(UnitMemory.Offset(participantIndex, troopIndex) + 33236 + 6), 255);
            return false;
        }

        return troops.PullSigned(participantIndex, troopIndex, 4) >= 2;
    }

    /// <summary>
    /// Runs a battle on the target tile and handles its aftermath. Returns true only when the
    /// attacker was destroyed. A surviving attacker pays 3 thirds (kind 15 loses all its points),
    /// and a city on the target is marked, may shrink and may be destroyed.
    /// </summary>
    private bool FightAt(short participantIndex)
    {
        var humanIndex = Owner.World.PersonParticipantIndex;
        var troopIndex = (short)turn.Troop;
        var horizontalLocation = (short)turn.TargetHorizontal;
        var verticalLocation = (short)turn.TargetVertical;
        if (MapView.UnitAtTilePlayer == (ushort)humanIndex)
        {
            Owner.UnitOperations.PanMapToPosition(humanIndex, horizontalLocation, verticalLocation);
        }

        // The defender is the best guardian of the target stack.
        turn.OtherUnit = Owner.UnitOperations.FindBestGuardianInStack((short)MapView.UnitAtTilePlayer, (short)turn.OtherUnit);
        // CountLosses is set only around SettleBattle, and only when the human is on either side.
        if (participantIndex == humanIndex || MapView.UnitAtTilePlayer == (ushort)humanIndex)
            Turn.CountLosses = 1;

        turn.Result = Owner.Combat.SettleBattle(participantIndex, (short)turn.Troop, (short)MapView.UnitAtTilePlayer, (short)turn.OtherUnit, 1);
        troops.Assign(participantIndex, troopIndex, 6, 255);
        Turn.CountLosses = 0;

        // A result of 65535 from SettleBattle ends the attack.
        if (turn.Result == 65535)
            return false;

        if (troops.Pull(participantIndex, troopIndex, 3) == 255)
        {
            troops.Assign(participantIndex, troopIndex, 4, 0);
            return true;
        }

        // The byte subtraction wraps, so the signed read below catches a result under 0 and sets
        // it to 0.
        troops.Assign(participantIndex, troopIndex, 4, (byte)(troops.Pull(participantIndex, troopIndex, 4) - 3));
        if (troops.PullSigned(participantIndex, troopIndex, 4) < 0)
            troops.Assign(participantIndex, troopIndex, 4, 0);

        if (
            troops.Pull(participantIndex, troopIndex, 3) == 15
        )
            troops.Assign(participantIndex, troopIndex, 4, 0);

        if ((turn.TargetImprovements & 1) == 0)
            return false;

        turn.City = Owner.Helpers.FindCityAtPosition(horizontalLocation, verticalLocation);
        var enemyCity = Owner.World.Towns[turn.City];
        // Bit 16 of ConditionMarker is set on cities the human does not own.
        if (enemyCity.ParticipantIndex != humanIndex)
            enemyCity.ConditionMarker |= 16;

        // A city without walls, attacked from land, loses a size point; at hardness tier 0 the
        // human's cities are spared.
        if (
            troops.Pull(participantIndex, troopIndex, 3) != 255
            && !enemyCity.Has(CityStructure.CityWalls)
            && turn.StartTerrain != 10
        )
        {
            if (Owner.World.HardnessTier != 0 || MapView.UnitAtTilePlayer != (ushort)humanIndex)
                enemyCity.TrueExtent--;
        }

        // At size 0, production is finalized and DestroyCivilization is called with the defender
        // and the attacker.
        if (enemyCity.TrueExtent == 0)
        {
            Owner.Advisors.FinalizeProduction((short)turn.City, turn.TargetHorizontal, turn.TargetVertical);
            Owner.NewGameWizard.DestroyCivilization((short)MapView.UnitAtTilePlayer, participantIndex);
            if (participantIndex == humanIndex)
            {
                // When the human was the attacker, a unit left on the tile is marked visible to
                // the human.
                turn.OtherUnit = Owner.MapOperations.ObtainUnitAtTile(
                    horizontalLocation,
                    verticalLocation
                );
                if (turn.OtherUnit != 65535)
                {
                    troops.Assign(
                        (short)MapView.UnitAtTilePlayer,
                        (short)turn.OtherUnit,
                        9,
                        (byte)(
                            troops.Pull(
                                (short)MapView.UnitAtTilePlayer,
                                (short)turn.OtherUnit,
                                9
                            )
                            | (1 << (humanIndex & 0xFF))
                        )
                    );
                }
            }
        }

        // The shown size is updated to the true size when the human took part or the map is
        // revealed.
        if (participantIndex == humanIndex || MapView.UnitAtTilePlayer == (ushort)humanIndex || MapView.Revealed != 0)
        {
            enemyCity.ShownExtent = enemyCity.TrueExtent;
            Owner.MapOperations.RepaintMapTile(horizontalLocation, verticalLocation);
        }

        // When ObtainTileOwner gives 65535 and the defender is a computer player, its production
        // on that continent is recomputed.
        if (Owner.MapOperations.ObtainTileOwner(horizontalLocation, verticalLocation) == 65535 && MapView.UnitAtTilePlayer != (ushort)humanIndex)
            Owner.Computer.RefreshCityProduction((short)MapView.UnitAtTilePlayer, Owner.MapOperations.ObtainContinentIdentifier(horizontalLocation, verticalLocation));

        return false;
    }

    /// <summary>
    /// Checks that the move is allowed and spends move points; returning false cancels the move. A
    /// road-to-road step costs 1 third, or nothing when RideForFree allows; other moves of
    /// KindField 14 value 0 units cost 3 times the target terrain's field 12; other units pay 3. On
    /// the terrain path, a unit with exactly 3 thirds left always moves.
    /// </summary>
    private bool PayForMove(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var memoryOffset = UnitMemory.Offset(participantIndex, troopIndex);

        // A unit with KindField 14 of 2 cannot enter a non-ocean tile unless it holds a city; its
        // goto is dropped.
        if (
            turn.TargetTerrain != 10
            && (turn.TargetImprovements & 1) == 0
            && troops.KindField(participantIndex, troopIndex, 14) == 2
        )
        {
            troops.Assign(participantIndex, troopIndex, 6, 255);
            return false;
        }

        // Units other than KindField 14 value 0 cannot enter a city of another owner. Kind 25 is
        // destroyed instead and ExplodeNuclearWeapon is called on the target.
        if (
            troops.KindField(participantIndex, troopIndex, 14) != 0
            && (turn.TargetImprovements & 1) != 0
            && Owner.MapOperations.ObtainTileOwnerBits((short)turn.TargetHorizontal, (short)turn.TargetVertical) != (ushort)participantIndex
        )
        {
            if (
                troops.Pull(participantIndex, troopIndex, 3) != 25
            )
            {
                ShowHelpForHuman(GameTexts.TopicOccupy);
                Processor.EmitByte(
                    Processor.SegmentData.Word,
                    (ushort)(memoryOffset + 33236 + 6),
                    unchecked((byte)(-1))
                );
                return false;
            }

            Owner.UnitOperations.DestroyUnit(participantIndex, (short)turn.Troop);
            Owner.Combat.ExplodeNuclearWeapon(participantIndex, (short)turn.TargetHorizontal, (short)turn.TargetVertical);
            return false;
        }

        if (troops.Pull(participantIndex, troopIndex, 4) == 0)
            return false;

        if (troops.KindField(participantIndex, troopIndex, 14) == 0)
        {
            var horizontalLocation = (short)turn.UnitHorizontal;
            var verticalLocation = (short)turn.UnitVertical;
            // Bit 8 on both tiles, ANDed together, marks a road-to-road step.
            if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & (byte)turn.TargetImprovements & 8) != 0
                && troops.Pull(participantIndex, troopIndex, 4) != 0)
            {
                byte cost = 1;
                if (RideForFree(
                        participantIndex,
                        troopIndex,
                        horizontalLocation,
                        verticalLocation
                    ))
                {
                    cost = 0;
                }

                troops.Assign(participantIndex, troopIndex, 4, (byte)(troops.Pull(participantIndex, troopIndex, 4) - cost));
            }
            else
            {
                // Example: a terrain field of 2 costs 6 thirds. A unit with 3 thirds pays, wraps
                // below 0 and is clamped to 0. A unit with 2 thirds moves only if the draw from
                // DrawInteger(6) does not exceed 2; otherwise it loses its points and stays.
                var terrainCost = (short)(3 * (sbyte)Tables.TerrainField(turn.TargetTerrain, 12));
                if (
                    troops.Pull(participantIndex, troopIndex, 4) != 3
                    && Owner.Runtime.Dice.DrawInteger(terrainCost) > troops.PullSigned(participantIndex, troopIndex, 4)
                )
                {
                    troops.Assign(participantIndex, troopIndex, 4, 0);
                    return false;
                }

                troops.Assign(participantIndex, troopIndex, 4, (byte)(troops.Pull(participantIndex, troopIndex, 4) - (byte)terrainCost));
            }
        }
        else
        {
            troops.Assign(participantIndex, troopIndex, 4, (byte)(troops.Pull(participantIndex, troopIndex, 4) - 3));
        }

        // The byte arithmetic can wrap; the signed read turns that into 0 points.
        if (troops.PullSigned(participantIndex, troopIndex, 4) < 0)
            troops.Assign(participantIndex, troopIndex, 4, 0);

        return true;
    }

    /// <summary>
    /// Limits computer moves. Stepping straight back along the last direction (field 8 XOR 4 equals
    /// the new direction, for example 1 then 5) with a stack count of 2 or less ends the unit's
    /// turn. It also limits how many units join an own stack outside a city.
    /// </summary>
    private bool ComputerMayMove(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var humanIndex = Owner.World.PersonParticipantIndex;

        if (participantIndex != humanIndex)
        {
            if (
                troops.Pull(participantIndex, troopIndex, 8) != 255
                && (ushort)(troops.PullSigned(participantIndex, troopIndex, 8) ^ 4) == turn.Direction
                && (short)Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, (short)turn.Troop, 2) <= 2
            )
            {
                troops.Assign(participantIndex, troopIndex, 8, 255);
                troops.Assign(participantIndex, troopIndex, 6, 255);
                troops.Assign(participantIndex, troopIndex, 4, 0);
                return false;
            }

            // Records this direction for the next check.
            troops.Assign(participantIndex, troopIndex, 8, (byte)turn.Direction);
        }

        // The joining limits apply only to computer units moving onto their own stack outside a
        // city.
        if (
            turn.OtherUnit == 65535
            || participantIndex != (short)MapView.UnitAtTilePlayer
            || participantIndex == humanIndex
            || (turn.TargetImprovements & 1) != 0
        )
            return true;

        indexDestination = troops.KindField(participantIndex, troopIndex, 14);
        // Units with KindField 14 of 2, and of 1 with field 5 at 0, are not limited; value 0 units
        // and value 1 units with field 5 set are.
        if (
            indexDestination != 0
            && (indexDestination != 1 || troops.Pull(participantIndex, troopIndex, 5) == 0)
        )
            return true;

        // With move points left, the target stack must count under 4; with none left, under 2.
        // Example: a stack of 3 takes a unit that still has points, but not one that has none.
        turn.Result = Owner.UnitOperations.CountUnitsByDomainInStack(participantIndex, (short)turn.OtherUnit, 2);
        if (troops.Pull(participantIndex, troopIndex, 4) != 0)
        {
            return 4 > (short)turn.Result;
        }

        return 2 > (short)turn.Result;
    }

    /// <summary>
    /// Handles the owner of the target's territory, read from the dot layer: first treaty checks
    /// between the human and another player, then it marks the unit as seen by that owner on
    /// improved tiles. Returning false cancels the move.
    /// </summary>
    private bool EnterTerritory(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var humanIndex = Owner.World.PersonParticipantIndex;
        var horizontalLocation = (short)turn.TargetHorizontal;
        var verticalLocation = (short)turn.TargetVertical;

        turn.Dot = Owner.VideoCard.ObtainDot(2, horizontalLocation + 80, verticalLocation);
        // 0 and values of 8 or more are not an owner.
        if (turn.Dot == 0 || (short)turn.Dot >= 8)
            return true;

        var owner = (short)turn.Dot;
        // Only land-to-land moves are checked against treaties.
        if (
            turn.TargetTerrain != 10
            && turn.StartTerrain != 10
            && MayTreatyStop(participantIndex, troopIndex, owner, humanIndex)
        )
        {
            if (participantIndex == humanIndex)
            {
                troops.Assign(participantIndex, troopIndex, 6, 255);
                // The human is asked whether to break the treaty. 65535 cancels; otherwise
                // diplomacy flag 2 with that owner is cleared.
                if (Owner.Combat.AffirmBreakTreaty((short)turn.Dot) == 65535)
                    return false;

                Owner.Politics.ClearDiplomacyFlags(participantIndex, (short)turn.Dot, 2);
            }
            else if (
                turn.Dot == (ushort)humanIndex
                && (Owner.World.Participants[turn.Dot].Relations[participantIndex] & 2) != 0
            )
            {
                // A computer unit entering the human's land while the human's Relations entry for
                // that player has bit 2 loses its points and stays.
                troops.Assign(participantIndex, troopIndex, 4, 0);
                return false;
            }
        }

        // On tiles with bits 2, 4 or 8, the owner's bit is added to the unit's visibility field 9.
        if (
            participantIndex != (short)turn.Dot
            && (Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 14) != 0
        )
        {
            var contacted = (byte)(1 << ((byte)turn.Dot & 31));
            troops.Assign(participantIndex, troopIndex, 9, (byte)(troops.Pull(participantIndex, troopIndex, 9) | contacted));
        }

        return true;
    }

    /// <summary>
    /// True when the treaty rules apply: a kind below 26, a target with any of bits 1, 2, 4 or 8, a
    /// different owner, the human on one side, a KindField 14 value 0 unit, and a tile not owned by
    /// the mover.
    /// </summary>
    private bool MayTreatyStop(short participantIndex, short troopIndex, short owner, short person)
    {
        if (
            troops.TroopKind(participantIndex, troopIndex) >= 26
            || (turn.TargetImprovements & 15) == 0
            || owner == participantIndex
        )
            return false;

        if (participantIndex != person && owner != person)
            return false;

        return troops.KindField(participantIndex, troopIndex, 14) == 0
               && Owner.MapOperations.ObtainTileOwner((short)turn.TargetHorizontal, (short)turn.TargetVertical) != (ushort)participantIndex;
    }

    /// <summary>
    /// Updates the unit's visibility bits (field 9, one bit per player) for the move, and animates
    /// the move when the human can see it. Later steps of the move use field 9 to decide what to
    /// draw.
    /// </summary>
    private void ShowMove(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var humanIndex = Owner.World.PersonParticipantIndex;
        var playerMask = 1 << (humanIndex & 0xFF);
        turn.TileOwner = Owner.MapOperations.ObtainTileOwnerBits((short)turn.TargetHorizontal, (short)turn.TargetVertical);

        // A player 0 unit seen leaving a land tile near the human's cities gains the sight bits of
        // every player who sees the start tile.
        if (participantIndex == 0
            && turn.TargetTerrain != 10
            && (Owner.World.ChartSight[turn.UnitHorizontal, turn.UnitVertical] & playerMask) != 0)
        {
            indexDestination = (ushort)(troopIndex * 12 + 33236 + 9);
            if
            ((troops.PullSigned(participantIndex, troopIndex, 9) & playerMask) == 0
                && Owner.World.Towns[Owner.Helpers.FindNearestCity((short)turn.UnitHorizontal, (short)turn.UnitVertical)].ParticipantIndex
                == humanIndex
                )
            {
                var b = (byte)Owner.World.ChartSight[turn.UnitHorizontal, turn.UnitVertical];
                troops.Assign(participantIndex, troopIndex, 9, (byte)(troops.Pull(participantIndex, troopIndex, 9) | b));
            }
        }

        // When the unit enters a city it does not own, in the human's sight, it is shown to the
        // human if the human has contact bit 0x40 with the mover or with the city's owner.
        if ((turn.TargetImprovements & 1) != 0 && turn.TileOwner != (ushort)participantIndex)
        {
            if ((Owner.World.ChartSight[turn.TargetHorizontal, turn.TargetVertical] & playerMask) != 0)
            {
                var met = (Owner.World.Participants[humanIndex].Relations[participantIndex] & 0x40) != 0;
                if (!met)
                    met = (Owner.World.Participants[humanIndex].Relations[turn.TileOwner] & 0x40) != 0;

                if (met)
                    troops.Assign(participantIndex, troopIndex, 9, (byte)(troops.Pull(participantIndex, troopIndex, 9) | playerMask));
            }
        }

        // On an ocean tile with bit 2, the tile owner's bit is added.
        if (turn.TargetTerrain == 10 && (Owner.MapOperations.ObtainTileImprovements((short)turn.TargetHorizontal, (short)turn.TargetVertical) & 2) != 0)
            troops.Assign(participantIndex, troopIndex, 9, (byte)(troops.Pull(participantIndex, troopIndex, 9) | (byte)(1 << ((byte)turn.TileOwner & 31))));

        // Nothing is drawn for a move the human cannot see, unless the map is revealed and the
        // mover is not player 0.
        if ((troops.PullSigned(participantIndex, troopIndex, 9) & playerMask) == 0 && participantIndex != humanIndex && (MapView.Revealed == 0 || participantIndex == 0))
            return;

        // Preference bit 0x20, or the human's own move, gets the full pan and animation; otherwise
        // only the start tile is redrawn.
        if ((Owner.World.SessionPreferenceMarkers & 0x20) != 0 || participantIndex == humanIndex)
        {
            Owner.UnitOperations.PanMapToPosition(humanIndex, (short)turn.TargetHorizontal, (short)turn.TargetVertical);
            Owner.UnitOperations.ChoreographUnitCombat(participantIndex, (short)turn.Troop, turn.Direction);
        }
        else
        {
            Owner.MapOperations.DrawMapTile((short)turn.UnitHorizontal, (short)turn.UnitVertical);
        }
    }

    /// <summary>
    /// Moves the unit's record and map entry to the target. Cargo takes field 10, the head of the
    /// carried chain, for TakeCargoAlong; field 9 is cleared here.
    /// </summary>
    private void MoveUnit(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var memoryOffset = UnitMemory.Offset(participantIndex, troopIndex);
        var humanIndex = Owner.World.PersonParticipantIndex;
        turn.Cargo = (ushort)troops.PullSigned(participantIndex, troopIndex, 10);
        Owner.MapOperations.RemoveUnitFromTile(participantIndex, (short)turn.Troop, (short)turn.UnitHorizontal, (short)turn.UnitVertical);
        turn.CarrierHorizontal = turn.UnitHorizontal;
        turn.CarrierVertical = turn.UnitVertical;
        Owner.MapOperations.PlaceUnitOnTile(participantIndex, (short)turn.Troop, (short)turn.TargetHorizontal, (short)turn.TargetVertical);
        Processor.EmitByte(Processor.SegmentData.Word, (ushort)(memoryOffset + 33236 + 1), (byte)turn.TargetHorizontal);
        Processor.EmitByte(Processor.SegmentData.Word, (ushort)(memoryOffset + 33236 + 2), (byte)turn.TargetVertical);
        Processor.EmitByte(Processor.SegmentData.Word, (ushort)(memoryOffset + 33236 + 9), 0);
        // Computer units other than KindField 14 value 1 keep only flag bits 0x30, which include
        // the veteran bit 0x20 that DrawUnitPanel reads.
        if (participantIndex != humanIndex && troops.KindField(participantIndex, troopIndex, 14) != 1)
            troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 0x30));

        // Another player's territory dot on the target is cleared.
        if (turn.Dot != 0 && (short)turn.Dot < 8 && turn.Dot != (ushort)participantIndex)
        {
            Owner.Services.AssignDot(2, (short)turn.TargetHorizontal + 80, (short)turn.TargetVertical, 0);
        }

        // When the goto target is reached, the target and last direction are cleared; a computer
        // unit also ends its turn.
        if (
            troops.Pull(participantIndex, troopIndex, 6) == turn.TargetHorizontal
            && troops.Pull(participantIndex, troopIndex, 7) == turn.TargetVertical
        )
        {
            troops.Assign(participantIndex, troopIndex, 8, 255);
            troops.Assign(participantIndex, troopIndex, 6, 255);
            if (participantIndex != humanIndex)
                troops.Assign(participantIndex, troopIndex, 4, 0);
        }
    }

    /// <summary>
    /// Brings along the units loaded on the mover. A carrier is either a kind with a nonzero
    /// UnitKindWord 28, which takes KindField 14 value 0 cargo, or kind 23, which takes value 1
    /// cargo. The chain from field 10 is walked for at most 20 links, and loading stops once Count
    /// reaches the capacity, except for kind 23 and player 0.
    /// </summary>
    private void TakeCargoAlong(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        // A unit other than KindField 14 value 1 stepping from ocean to land loses its remaining
        // points.
        if (turn.StartTerrain == 10
            && turn.TargetTerrain != 10
            && troops.KindField(participantIndex, troopIndex, 14) != 1)
            troops.Assign(participantIndex, troopIndex, 4, 0);

        turn.CarrierKind = (ushort)((turn.CarrierKind & 0xFF00) | troops.Pull(participantIndex, troopIndex, 3));
        if (
            Tables.UnitKindWord((sbyte)(byte)turn.CarrierKind, 28) == 0
            && (byte)turn.CarrierKind != 23
            || turn.Cargo == 65535
        )
            return;

        turn.CargoTally = 0;
        turn.Count = 0;
        do
        {
            var cargoOffset = (short)turn.Cargo;
            indexDestination = (ushort)(cargoOffset * 12 + participantIndex * 0x600);
            turn.NextCargo = (ushort)troops.PullSigned(participantIndex, cargoOffset, 10);
            // Only chain members of the matching KindField 14 value are considered.
            if ((ushort)(troops.KindField(participantIndex, troopIndex, 28) == 0 ? 1 : 0) == troops.KindField(participantIndex, cargoOffset, 14))
            {
                var flags = troops.Pull(participantIndex, cargoOffset, 0);
                // A unit goes along when it has the sentry bit or the move starts on ocean; a
                // computer unit without bits 4 and 8 also goes when its own chain link is set.
                var canCarry = (flags & 0x01) != 0 || turn.StartTerrain == 10;
                if (!canCarry && (participantIndex != Owner.World.PersonParticipantIndex)
                    && (flags & 12) == 0)
                    canCarry = !(troops.Pull(participantIndex, cargoOffset, 10) == 255);
                if (canCarry)
                    CarryUnit(participantIndex, troopIndex, cargoOffset);
            }

            turn.Cargo = turn.NextCargo;
            turn.CargoTally++;
            // Example: with a capacity of 3 and five matching sentried units in the chain, the
            // first three are moved.
            if ((short)turn.CargoTally >= 20 || turn.Cargo == 65535)
                return;

            turn.CarrierKind = (ushort)((turn.CarrierKind & 0xFF00) | troops.Pull(participantIndex, troopIndex, 3));
        }
        while ((short)Tables.UnitKindWord((sbyte)(byte)turn.CarrierKind, 28) > (short)turn.Count || (byte)turn.CarrierKind == 23 || participantIndex == 0);
    }

    /// <summary>
    /// Moves one cargo unit with the carrier: its map entry, its position, and clears its
    /// visibility and last direction. Cargo of a carrier with capacity gets the sentry bit; cargo
    /// with KindField 18 gets field 5 set to that value minus 1.
    /// </summary>
    private void CarryUnit(short participantIndex, short troopIndex, short member)
    {
        Owner.MapOperations.RemoveUnitFromTile(participantIndex, (short)turn.Cargo, (short)turn.CarrierHorizontal, (short)turn.CarrierVertical);
        Owner.MapOperations.PlaceUnitOnTile(participantIndex, (short)turn.Cargo, (short)turn.TargetHorizontal, (short)turn.TargetVertical);
        troops.Assign(participantIndex, member, 1, (byte)turn.TargetHorizontal);
        troops.Assign(participantIndex, member, 2, (byte)turn.TargetVertical);
        troops.Assign(participantIndex, member, 9, 0);
        troops.Assign(participantIndex, member, 8, 255);
        if (troops.KindField(participantIndex, troopIndex, 28) != 0)
            troops.Assign(participantIndex, member, 0, (byte)(troops.Pull(participantIndex, member, 0) | 1));

        // BurnPlaneFuel reads this same field 5 as fuel.
        indexDestination = troops.KindField(participantIndex, member, 18);
        if (indexDestination != 0)
            troops.Assign(participantIndex, member, 5, (byte)(indexDestination - 1));

        turn.Count++;
    }

    /// <summary>
    /// Applies the effects of arriving: taking an enemy city, ownership of nearby tiles, huts,
    /// stacks at sea and visibility of player 0 units.
    /// </summary>
    private void ArriveAtTile(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var humanIndex = Owner.World.PersonParticipantIndex;
        var playerMask = 1 << (humanIndex & 0xFF);
        if ((turn.TargetImprovements & 1) != 0)
        {
            turn.City = Owner.Helpers.FindCityAtPosition((short)turn.TargetHorizontal, (short)turn.TargetVertical);
            // An enemy city on the target is seized and its tile tagged as owned.
            if (turn.City != 65535 && turn.City < Owner.World.Towns.Length && Owner.World.Towns[turn.City].ParticipantIndex != participantIndex)
            {
                var contacted = (byte)(1 << ((byte)turn.TileOwner & 31));
                troops.Assign(participantIndex, troopIndex, 9, (byte)(troops.Pull(participantIndex, troopIndex, 9) | contacted));
                Owner.Conquest.SeizeCity(participantIndex, (short)turn.City, 0);
                Owner.MapOperations.TagTileOwned((short)turn.TargetHorizontal, (short)turn.TargetVertical);
            }
        }

        Owner.MapOperations.MapAssignCityOwner(participantIndex, (short)turn.TargetHorizontal, (short)turn.TargetVertical);
        Owner.UnitOperations.ShiftUnit((short)turn.TargetHorizontal, (short)turn.TargetVertical, participantIndex, (short)turn.Troop, 1);

        // Visiting a hut also sets sight bit 1 on the tile.
        if (Owner.MapOperations.ContainsHut(turn.TargetTerrain, (short)turn.TargetHorizontal, (short)turn.TargetVertical) != 0)
        {
            Owner.UnitOperations.VisitHut(participantIndex, (short)turn.Troop);
            Owner.World.ChartSight[turn.TargetHorizontal, turn.TargetVertical] = (sbyte)(Owner.World.ChartSight[turn.TargetHorizontal, turn.TargetVertical] | 1);
        }

        // At sea, units whose KindField 14 is not 2 call VisitEachUnitInStack with 5472.
        if (turn.TargetTerrain == 10 && troops.KindField(participantIndex, troopIndex, 14) != 2)
            Owner.UnitOperations.VisitEachUnitInStack(participantIndex, (short)turn.Troop, 5472);

        // The rest applies only to player 0 units on land where the human sees the target, using
        // the same rule ShowMove uses for the start tile.
        if (participantIndex != 0 || turn.TargetTerrain == 10)
            return;

        if ((Owner.World.ChartSight[turn.TargetHorizontal, turn.TargetVertical] & playerMask) == 0)
            return;

        indexDestination = (ushort)(troopIndex * 12 + 33236 + 9);
        var horizontal = (short)turn.TargetHorizontal;
        var vertical = (short)turn.TargetVertical;
        if ((troops.PullSigned(participantIndex, troopIndex, 9) & playerMask) == 0
            && Owner.World.Towns[Owner.Helpers.FindNearestCity(horizontal, vertical)].ParticipantIndex == humanIndex)
        {
            var sightBits = (byte)Owner.World.ChartSight[turn.TargetHorizontal, turn.TargetVertical];
            troops.Assign(participantIndex, troopIndex, 9, (byte)(troops.Pull(participantIndex, troopIndex, 9) | sightBits));
        }
    }

    /// <summary>
    /// Redraws the unit at its new tile when the human should see it, resets the computer's try
    /// count and refuels KindField 18 units on arrival.
    /// </summary>
    private void FinishMove(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var humanIndex = Owner.World.PersonParticipantIndex;
        var playerMask = 1 << (humanIndex & 0xFF);
        if ((troops.PullSigned(participantIndex, troopIndex, 9) & playerMask) != 0
            || participantIndex == humanIndex
            || (MapView.Revealed != 0 && participantIndex != 0))
        {
            // For the human's own units, or with preference bit 0x20, the view pans to the unit;
            // other units are just drawn, with a short wait when DrawUnitOnWorldMap returns
            // nonzero.
            if (participantIndex == humanIndex || (Owner.World.SessionPreferenceMarkers & 0x20) != 0)
            {
                Owner.UnitOperations.PanMapToPosition(humanIndex, (short)turn.TargetHorizontal, (short)turn.TargetVertical);
                Owner.MapOperations.DrawUnitOnWorldMap(participantIndex, (short)turn.Troop);
                if (participantIndex != humanIndex && MapView.WorldMapView != 1)
                    Owner.TextPainter.WaitForTime(30);
            }
            else if (Owner.MapOperations.DrawUnitOnWorldMap(participantIndex, (short)turn.Troop) != 0)
                Owner.TextPainter.WaitForTime(10);
        }

        turn.ComputerTries = 0;
        // A KindField 18 unit entering a city drops work bit 2, ends its turn and drops its goto.
        if ((turn.TargetImprovements & 1) != 0 && troops.KindField(participantIndex, troopIndex, 18) != 0)
        {
            troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 0xFD));
            troops.Assign(participantIndex, troopIndex, 4, 0);
            troops.Assign(participantIndex, troopIndex, 6, 255);
        }

        indexDestination = (ushort)(troops.TroopKind(participantIndex, troopIndex) * 34);
        // A KindField 18 unit with KindField 14 of 1 that joins a stack holding kind 23 also ends
        // its turn and is refilled to KindField 18.
        if (troops.KindField(participantIndex, troopIndex, 18) == 0 || troops.KindField(participantIndex, troopIndex, 14) != 1)
            return;

        if (
            Owner.UnitOperations.CountUnitsOfTypeInStack(participantIndex, (short)turn.Troop, 23) == 0
        )
            return;

        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 0xFD));
        troops.Assign(participantIndex, troopIndex, 4, 0);
        troops.Assign(participantIndex, troopIndex, 5, (byte)troops.KindField(participantIndex, troopIndex, 18));
    }

    /// <summary>
    /// Gets the human's input for the current slot: a key, a menu choice, or a click on the map or
    /// the side panel. Keyboard input returns Order with the key in turn.Order; clicks go through
    /// TakeClick.
    /// </summary>
    private HumanOrder TakeHumanOrder(short participantIndex)
    {
        var humanIndex = Owner.World.PersonParticipantIndex;
        DrawUnitInformation(participantIndex, turn.Troop);
        // On the first round only, the first-move help is shown once.
        if (Owner.World.RoundTally == 0 && turn.LaterPass == 0)
        {
            Owner.Codes.Set(0, Tables.CivilizationPlural(participantIndex));
            Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicFirstMove, false);
            turn.LaterPass = 1;
        }

        if (turn.Troop < 128)
        {
            var troopIndex = (short)turn.Troop;
            // Tile information is shown for a kind 0 unit while LaterPass is still 0; on round 0
            // the first-move help above has already set it.
            if (troops.Pull(participantIndex, troopIndex, 3) == 0 && turn.LaterPass == 0)
            {
                Owner.HelpSystem.ShowTileInformation(participantIndex, turn.Troop);
                turn.LaterPass = 1;
            }
        }

        Owner.UnitOperations.ChoreographUnitMove(participantIndex, (short)turn.Troop, turn.CursorHorizontal, turn.CursorVertical);
        if (turn.Troop != 128)
            turn.HumanTookKey = 1;

        // A MenuPointerState of 0 means no mouse click is pending.
        if (Owner.MenuPointerState == 0)
        {
            turn.Order = Owner.Dialogs.ReadNavigationKey();
            // Enter with the marked tile on acts as a click on the cursor tile: the cursor becomes
            // the target, and pointer state 1 is what TakeClick acts on.
            if (turn.Order == '\r' && turn.MarkedTileMode != 0)
            {
                turn.TargetHorizontal = turn.CursorHorizontal;
                turn.TargetVertical = turn.CursorVertical;
                Owner.MenuPointerHorizontal = 80;
                Owner.MenuPointerVertical = 8;
                Owner.MenuPointerState = 1;
                return TakeClick(participantIndex);
            }

            return HumanOrder.Order;
        }

        FindClickedTile();
        // Clicks above row 8 open the menu bar. The choice runs as a unit order at a real unit,
        // and as a key at slot 128.
        if ((short)Owner.MenuPointerVertical < 8)
        {
            Owner.MenuSystem.ManageMenuBar(participantIndex, (short)turn.Troop, -1);
            WaitForKey();
            if (Turn.ChosenOrder == 65535)
                return HumanOrder.NextLook;

            turn.Order = Turn.ChosenOrder;
            return (short)turn.Troop < 128
                ? HumanOrder.MenuOrder
                : HumanOrder.MenuWithoutUnit;
        }

        // Left of column 80 is the side panel: a click in the top part recentres the map, rows 58
        // to 71 show the palace, and lower down at slot 128 ends the turn.
        if ((short)Owner.MenuPointerHorizontal < 80)
        {
            if ((short)Owner.MenuPointerVertical < 58)
            {
                // The clicked point plus the focus origin, minus the middle of the view, gives the
                // new view corner; columns wrap and rows are clamped to 0..49.
                Owner.MapOperations.FocusMapView(participantIndex, (short)(ushort)Owner.Routing.TunePosition((short)Owner.MenuPointerHorizontal + (short)MapView.FocusLeft - Viewport.MiddleColumn), Owner.Helpers.ClampValue((short)Owner.MenuPointerVertical + (short)MapView.FocusTop - 8 - Viewport.MiddleRow, 0, 49));
            }
            else if ((short)Owner.MenuPointerVertical < 72)
            {
                ShowPalace();
            }
            else if (turn.Troop == 128)
            {
                return HumanOrder.EndOfTurn;
            }

            Owner.MenuPointerState = 0;
        }

        // State 2 is a held button. TakeHeldClick waits for its release and may turn it into a
        // goto.
        if (Owner.MenuPointerState == 2 && (short)turn.Troop < 128)
            TakeHeldClick(participantIndex);

        // If the state is still 2 after that, the Civilopedia record for the tile's terrain is
        // shown, provided the human sees the tile or the map is revealed.
        if (Owner.MenuPointerState == 2)
        {
            if (
                (Owner.World.ChartSight[turn.TargetHorizontal, turn.TargetVertical] & (1 << (humanIndex & 0xFF))) != 0
                || MapView.Revealed != 0
            )
            {
                Owner.Startup.HideMouseCursor();
                Owner.Encyclopedia.ShowCivilopediaRecord(Owner.MapOperations.ObtainTerrainType((short)turn.TargetHorizontal, (short)turn.TargetVertical), 3);
                Owner.TurnHooks.RepaintMainScreen();
                Owner.Startup.ShowMouseCursor();
            }
        }

        return TakeClick(participantIndex);
    }

    /// <summary>
    /// The map starts at pixel column 80 and row 8, with 16-pixel tiles. Example: pointer (112, 40)
    /// with the view at (10, 5) gives tile (12, 7). Columns wrap; rows are not clamped.
    /// </summary>
    private void FindClickedTile()
    {
        turn.TargetHorizontal = (ushort)Owner.Routing.TunePosition(((short)Owner.MenuPointerHorizontal - 80) / 16 + (short)MapView.Horizontal);
        turn.TargetVertical = (ushort)(((short)(ushort)(Owner.MenuPointerVertical - 8)) / 16 + MapView.Vertical);
    }

    /// <summary>
    /// Shows the palace picture full screen until a key or click, then restores the main screen and
    /// hue cycling.
    /// </summary>
    private void ShowPalace()
    {
        Owner.Startup.HideMouseCursor();
        Owner.Throne.LoadPalaceGraphics(0);
        Processor.EmitWord(Processor.SegmentData.Word, Screen.Box, 0);
        Owner.Helpers.HaltHueCycling();
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
        Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, GameTexts.FileCityBackgroundPicture, 1);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
        Owner.Conquest.WaitForKeyPressOrMouseClick();
        Owner.Startup.AskForDisk(0, 1);
        Owner.TurnHooks.RepaintMainScreen();
        Owner.Helpers.LaunchHueCycling();
    }

    /// <summary>
    /// Waits for the button to be released, then checks the tile under the pointer against the
    /// unit. If MergeCoordinates of the offset gives 1, or the tiles are 79 columns apart with at
    /// most one row between them, the tile becomes the goto target. Otherwise the state is set to
    /// 2, which TakeHumanOrder then uses to show the Civilopedia.
    /// </summary>
    private void TakeHeldClick(short participantIndex)
    {
        do
        {
            Owner.Startup.ReadMouseState();
        }
        while (Owner.MenuPointerState != 0);

        FindClickedTile();
        var troopIndex = (short)turn.Troop;
        turn.OtherUnit = (ushort)Owner.Helpers.MergeCoordinates(
            (short)((short)turn.TargetHorizontal
                    - troops.PullSigned(participantIndex, troopIndex, 1)),
            (short)((short)turn.TargetVertical
                    - troops.PullSigned(participantIndex, troopIndex, 2))
        );

        // A gap of 79 columns covers neighbours across the wrapping edge.
        if (
            Owner.Runtime.AbsoluteValue((short)(
                    turn.TargetHorizontal
                    - troops.Pull(participantIndex, troopIndex, 1)))
                == 79
            && Owner.Runtime.AbsoluteValue((short)(
                    turn.TargetVertical
                    - troops.Pull(participantIndex, troopIndex, 2)))
                <= 1
        )
            turn.OtherUnit = 1;

        if (turn.OtherUnit != 1)
        {
            Owner.MenuPointerState = 2;
            return;
        }

        troops.Assign(participantIndex, troopIndex, 6, (byte)turn.TargetHorizontal);
        troops.Assign(participantIndex, troopIndex, 7, (byte)turn.TargetVertical);
        troops.Assign(participantIndex, troopIndex, 8, 255);
        Owner.MenuPointerState = 0;
        turn.MouseCursorSet = 0;
        Owner.Services.AssignMouseCursorImage(0, 0, Mouse.Picture);
    }

    /// <summary>
    /// Acts on a click (pointer state 1). With the goto cursor it sets the goto target; on an own
    /// city, or any city when the map is revealed, it opens the city screen; on a unit it shows the
    /// stack and can make a picked unit current; elsewhere it recentres. It then sets Order to
    /// 65535, which matches no direction and no key, and returns Order.
    /// </summary>
    private HumanOrder TakeClick(short participantIndex)
    {
        var humanIndex = Owner.World.PersonParticipantIndex;
        var horizontalLocation = (short)turn.TargetHorizontal;
        var verticalLocation = (short)turn.TargetVertical;
        if (Owner.MenuPointerState == 1)
        {
            if (turn.MouseCursorSet != 0 && (short)turn.Troop < 128)
            {
                var troopIndex = (short)turn.Troop;
                turn.TargetTerrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
                var oceanTile = turn.TargetTerrain == 10;
                bool tasked;
                // MouseCursorSet 2 accepts the tile without checks, and an unseen tile is refused.
                // A seen tile is accepted by KindField 14: 2 on ocean, 0 off ocean, any value into
                // a city, and 1 anywhere.
                if (turn.MouseCursorSet == 2)
                {
                    tasked = true;
                }
                else if ((Owner.World.ChartSight[turn.TargetHorizontal, turn.TargetVertical] & (1 << (humanIndex & 0xFF)))
                         == 0)
                {
                    tasked = false;
                }
                else
                {
                    var unitKind = troops.KindField(participantIndex, troopIndex, 14);
                    tasked = (unitKind == 2 && oceanTile) || (unitKind == 0 && !oceanTile) || (Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0 || troops.KindField(participantIndex, troopIndex, 14) == 1;
                }

                if (tasked)
                {
                    troops.Assign(participantIndex, troopIndex, 6, (byte)turn.TargetHorizontal);
                    troops.Assign(participantIndex, troopIndex, 7, (byte)turn.TargetVertical);
                    troops.Assign(participantIndex, troopIndex, 8, 255);
                }

                turn.MouseCursorSet = 0;
                Owner.Services.AssignMouseCursorImage(0, 0, Mouse.Picture);
                ForgetMarkedTile(participantIndex);
            }
            else if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0
                     && (Owner.MapOperations.ObtainTileOwnerBits(horizontalLocation, verticalLocation) == (ushort)humanIndex || MapView.Revealed != 0))
            {
                turn.TileOwner = Owner.MapOperations.ObtainTileOwnerBits(horizontalLocation, verticalLocation);
                turn.Count = Owner.Helpers.FindCityAtPosition(horizontalLocation, verticalLocation);
                // Count holds the city index passed to RenewCityScreen.
                Owner.Advisors.RenewCityScreen((short)turn.Count);
                Owner.TurnHooks.DrawStatusBar();
                // The sweep is marked unfinished so units get another look after the city screen.
                turn.AllMoved = 0;
                ForgetMarkedTile(participantIndex);
            }
            else
            {
                turn.Order = Owner.MapOperations.ObtainUnitAtTile(horizontalLocation, verticalLocation);
                if (MapView.Revealed != 0 && turn.Order != 65535)
                    Owner.ArmyPicker.ShowUnitInformation((short)Search.FoundPlayer, (short)turn.Order);

                if (turn.Order != 65535 && participantIndex == (short)Search.FoundPlayer)
                {
                    // ShowBattleScreen returns the slot the player picked; a unit without the
                    // sentry or fortified bits becomes the current unit.
                    turn.Result = Owner.UnitOperations.ShowBattleScreen((short)Search.FoundPlayer, (short)turn.Order);
                    var offered = (short)turn.Result;
                    if ((troops.Pull(participantIndex, offered, 0) & 9) == 0)
                    {
                        turn.Troop = turn.Result;
                        // Returning NextLook makes ContinueOrFinishUnit read the picked slot and,
                        // when that unit has points, loop LookAtUnit onto it.
                        turn.WaitingTroop = (ushort)((turn.Result - 1) & 0x7F);
                        turn.PastWaiting = 0;
                        turn.AllMoved = 0;
                        ForgetMarkedTile(participantIndex);
                        return HumanOrder.NextLook;
                    }
                }
                else
                {
                    Owner.MapOperations.FocusMapView(participantIndex, (short)turn.TargetHorizontal - Viewport.MiddleColumn, (short)turn.TargetVertical - Viewport.MiddleRow);
                }
            }
        }

        turn.Order = 65535;
        // A click already consumed is not waited for again.
        if (turn.Clicked != 0)
            turn.Clicked = 0;
        else
            WaitForKey();

        return HumanOrder.Order;
    }

    /// <summary>
    /// Like ForgetMarkedTileOnScreen, but it returns first when the marked tile is off, and it also
    /// turns the mode off.
    /// </summary>
    private void ForgetMarkedTile(short participantIndex)
    {
        if (turn.MarkedTileMode == 0)
            return;

        turn.MarkedTileMode = 0;
        if ((Owner.World.ChartSight[turn.CursorHorizontal, turn.CursorVertical] & (1 << (byte)participantIndex)) != 0)
            Owner.MapOperations.RepaintMapTile((short)turn.CursorHorizontal, (short)turn.CursorVertical);

        turn.CursorHorizontal = 65535;
    }

    /// <summary>
    /// Runs before each unit order. With a goto set, or at slot 128, the order becomes
    /// CarryOutGoto's result; otherwise the last direction is cleared. The unit's position is
    /// copied to UnitHorizontal and UnitVertical, or 0 at slot 128.
    /// </summary>
    private void PrepareOrder(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        if (turn.Troop > 127
            || troops.Pull(participantIndex, troopIndex, 6) != 255)
        {
            turn.Order = Owner.Routing.CarryOutGoto(participantIndex, troopIndex);
        }
        else
        {
            troops.Assign(participantIndex, troopIndex, 8, 255);
        }

        if (turn.Troop < 128)
        {
            turn.UnitHorizontal = troops.Pull(participantIndex, troopIndex, 1);
            turn.UnitVertical = troops.Pull(participantIndex, troopIndex, 2);
        }
        else
        {
            turn.UnitHorizontal = 0;
            turn.UnitVertical = 0;
        }
    }

    /// <summary>
    /// Move points are set to 0 before DestroyUnit is called.
    /// </summary>
    private void DisbandUnit(short participantIndex)
    {
        troops.Assign(participantIndex, (short)turn.Troop, 4, 0);
        Owner.UnitOperations.DestroyUnit(participantIndex, (short)turn.Troop);
    }

    /// <summary>
    /// Pillages the unit's own tile: not on a city, and not by kind 14 or kinds of 26 and above.
    /// One layer is removed per order: the irrigation and mine bits first, then bit 16, otherwise
    /// bit 8. Example: a tile with bits 8 and 16 loses 16 and keeps 8.
    /// </summary>
    private void PillageTile(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var horizontalLocation = (short)turn.UnitHorizontal;
        var verticalLocation = (short)turn.UnitVertical;
        var pillageable = (Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) == 0;
        if (pillageable)
        {
            turn.UnitDetail = (ushort)((turn.UnitDetail & 0xFF00) | troops.Pull(participantIndex, troopIndex, 3));
            pillageable = (sbyte)(byte)turn.UnitDetail < 26 && (byte)turn.UnitDetail != 14;
        }

        if (!pillageable)
        {
            ShowHelpForHuman(GameTexts.TopicPillage);
            return;
        }

        turn.City = Owner.Helpers.FindNearestCity(horizontalLocation, verticalLocation);
        // Without move points nothing happens; AffirmBreakTreaty against the nearest city's owner
        // may also cancel the order.
        if (troops.Pull(participantIndex, troopIndex, 4) == 0)
            return;

        if (Owner.Combat.AffirmBreakTreaty(Owner.World.Towns[turn.City].ParticipantIndex) == 65535)
            return;

        turn.Result = Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation);
        if ((turn.Result & 6) != 0)
            Owner.MapOperations.RemoveTileImprovements(6, horizontalLocation, verticalLocation);
        else if ((turn.Result & 16) != 0)
            Owner.MapOperations.RemoveTileImprovements(16, horizontalLocation, verticalLocation);
        else
            Owner.MapOperations.RemoveTileImprovements(8, horizontalLocation, verticalLocation);

        if (Owner.World.Towns[turn.City].ParticipantIndex == Owner.World.PersonParticipantIndex)
            Owner.MapOperations.KeepKnownTileImprovements(
                horizontalLocation,
                verticalLocation
            );

        RepaintTileIfVisible(turn.UnitHorizontal, turn.UnitVertical);
        // Diplomacy flag 2 between the human and the nearest city's owner is cleared; when that
        // owner is not the pillager, it gets SendUnitToStrategicLocation for the tile.
        Owner.Politics.ClearDiplomacyFlags(Owner.World.PersonParticipantIndex, Owner.World.Towns[turn.City].ParticipantIndex, 2);
        var target = Owner.World.Towns[turn.City].ParticipantIndex;
        if (participantIndex != target)
        {
            Owner.Computer.SendUnitToStrategicLocation(target, horizontalLocation, verticalLocation, 1, 4);
        }

        troops.Assign(participantIndex, troopIndex, 4, 0);
    }

    /// <summary>
    /// Zero move points end the unit's turn; ContinueOrFinishUnit then runs the fuel and trireme
    /// checks.
    /// </summary>
    private void SkipUnit(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        troops.Assign(participantIndex, troopIndex, 4, 0);
    }

    /// <summary>
    /// Bit 1 keeps StartUnitMove from offering the unit again until the bit is cleared.
    /// </summary>
    private void SentryUnit(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) | 1));
        troops.Assign(participantIndex, troopIndex, 4, 0);
        RepaintUnitIfVisible(participantIndex, troopIndex);
    }

    private void UpgradeUnit(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var upgradedKind = Owner.UnitOperations.UpgradeKind(
            participantIndex,
            troopIndex
        );
        if (upgradedKind == -1)
            return;

        var price = Owner.UnitOperations.UpgradeCost(participantIndex, troopIndex);
        var gold = Owner.World.Participants[participantIndex].Gold;
        var query = Message("Upgrade to ");
        query = query.Text(GameTables.UnitText(upgradedKind));
        query = query.Text(": $");
        query = query.Number(price);
        query = query.Text("\nTreasury: $");
        query = query.Number(gold);
        query.Text("\n");
        if (gold >= price)
            Owner.Words.Append(" Yes\n No\n");

        DrawingBox.TypefaceIndex = 1;
        if (Owner.TurnHooks.ShowDialog((ushort)47622, 100, 80) == 0 && !(gold < price) && Owner.UnitOperations.UpgradeUnit(participantIndex, troopIndex))
            RepaintUnitIfVisible(participantIndex, troopIndex);
    }

    /// <summary>
    /// For a carrier with a cargo chain: VisitEachUnitInStack with 5366 acts on the stack, then the
    /// sweep is moved so the next slot looked at is the one FindBestGuardian picks.
    /// </summary>
    private void UnloadUnit(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        turn.UnitDetail = (ushort)((turn.UnitDetail & 0xFF00) | troops.Pull(participantIndex, troopIndex, 3));
        if (Tables.UnitKindWord((sbyte)(byte)turn.UnitDetail, 28) == 0 && (byte)turn.UnitDetail != 23)
            return;

        if (troops.Pull(participantIndex, troopIndex, 10) == 255)
            return;

        Owner.UnitOperations.VisitEachUnitInStack(participantIndex, troopIndex, 5366);
        turn.AllMoved = 0;
        turn.Ordered = 1;
        // Troop is set one below the pick because the sweep adds one after this look; Ordered ends
        // the current look.
        turn.Troop = (ushort)(FindBestGuardian(participantIndex, turn.Troop) - 1);
        turn.WaitingTroop = (ushort)(turn.Troop & 0x7F);
        turn.PastWaiting = 0;
    }

    /// <summary>
    /// The first 'g' turns on the goto cursor and, for keyboard use, the marked tile on the unit's
    /// tile; a second 'g' turns both off. With a mouse, the pointer picture switches between sprite
    /// entry 2 (on) and 7 (off).
    /// </summary>
    private void ToggleGoTo(short participantIndex)
    {
        if (turn.MouseCursorSet == 0)
        {
            if (turn.MarkedTileMode == 0)
            {
                turn.MarkedTileMode = 1;
                // Reads record bytes 1 and 2 through Troops, at 1536 bytes per player and 12 per
                // slot.
                turn.CursorHorizontal = Troops.PullAt((ushort)(participantIndex * 1536 + turn.Troop * 12), 1);
                turn.CursorVertical = Troops.PullAt((ushort)(participantIndex * 1536 + turn.Troop * 12), 2);
            }
        }
        else if (turn.MarkedTileMode != 0)
        {
            turn.MarkedTileMode = 0;
            if ((Owner.World.ChartSight[turn.CursorHorizontal, turn.CursorVertical] & (1 << participantIndex)) != 0)
                Owner.MapOperations.RepaintMapTile((short)turn.CursorHorizontal, (short)turn.CursorVertical);

            turn.CursorHorizontal = 65535;
        }

        if (Mouse.Present != 0)
            Owner.Services.AssignMouseCursorImage(0, 0, Tables.SpritePictureAt((ushort)((turn.MouseCursorSet != 0 ? 7 : 2) << 1)));

        turn.MouseCursorSet ^= 1;
    }

    /// <summary>
    /// Sends a unit with KindField 14 of 1 toward the nearest friendly city. Standing on a city
    /// sets that city as home and stops. A found direction sets bit 2, which makes
    /// ObtainStandingOrder choose 'h' again on later looks, and returns true to move that way. With
    /// no city found, a human unit drops bit 2 and a computer unit is destroyed.
    /// </summary>
    private bool OrderHome(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        turn.City = Owner.Helpers.FindNearestCity((short)turn.UnitHorizontal, (short)turn.UnitVertical);
        if (Search.FoundDistance == 0)
        {
            troops.Assign(participantIndex, troopIndex, 11, (byte)turn.City);
            return false;
        }

        if (troops.KindField(participantIndex, troopIndex, 14) != 1)
            return false;

        turn.Direction = Owner.UnitOperations.FindNearestFriendlyCity(participantIndex, (short)turn.Troop);
        if (turn.Direction != 0)
        {
            troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) | 2));
            return true;
        }

        if (participantIndex == Owner.World.PersonParticipantIndex)
        {
            troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 0xFD));
            return false;
        }

        troops.Assign(participantIndex, troopIndex, 4, 0);
        Owner.UnitOperations.DestroyUnit(participantIndex, (short)turn.Troop);
        return false;
    }

    /// <summary>
    /// Kind 0 clears pollution (bit 64) over four looks. Each look sets work bits 0x82, ends the
    /// turn and counts in field 5; the fourth removes the bit, lowers DirtyCellTally and clears the
    /// work. On a tile without pollution, the work bits are just cleared with mask 0x7D.
    /// </summary>
    private void CleanPollution(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        if (troops.Pull(participantIndex, troopIndex, 3) != 0)
        {
            ShowHelpForHuman(GameTexts.TopicSettlers);
            return;
        }

        turn.TargetImprovements = Owner.MapOperations.ObtainTileImprovements((short)turn.UnitHorizontal, (short)turn.UnitVertical);
        if ((turn.TargetImprovements & 64) == 0)
        {
            troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 0x7D));
            troops.Assign(participantIndex, troopIndex, 5, 0);
            Owner.UnitOperations.PanMapToPosition(participantIndex, (short)turn.UnitHorizontal, (short)turn.UnitVertical);
            return;
        }

        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) | 0x82));
        RepaintUnitIfVisible(participantIndex, (short)turn.Troop);
        troops.Assign(participantIndex, troopIndex, 4, 0);
        troops.Assign(participantIndex, troopIndex, 8, 255);
        troops.Assign(participantIndex, troopIndex, 6, 255);
        troops.Assign(participantIndex, troopIndex, 5, (byte)(troops.Pull(participantIndex, troopIndex, 5) + 1));
        if (troops.PullSigned(participantIndex, troopIndex, 5) < 4)
            return;

        Owner.MapOperations.RemoveTileImprovements(64, (short)turn.UnitHorizontal, (short)turn.UnitVertical);
        Owner.MapOperations.KeepKnownTileImprovements((short)turn.UnitHorizontal, (short)turn.UnitVertical);
        Owner.World.DirtyCellTally--;
        RepaintUnitIfVisible(participantIndex, (short)turn.Troop);
        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 0x7D));
        troops.Assign(participantIndex, troopIndex, 5, 0);
    }

    /// <summary>
    /// Only KindField 14 value 0 units act. Other kinds set fortify bit 4, which StartUnitMove
    /// turns into fortified next turn; a computer unit in a city also takes that city as home. Kind
    /// 0 builds a fortress (bit 32) over TerrainField 12 + 4 looks, for example 5 looks for a field
    /// of 1, unless the tile has a city or fortress (mask 33) or technology 45 is unknown.
    /// </summary>
    private void FortifyOrBuildFortress(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        if (troops.KindField(participantIndex, troopIndex, 14) != 0)
            return;

        var horizontalLocation = (short)turn.UnitHorizontal;
        var verticalLocation = (short)turn.UnitVertical;
        if (troops.Pull(participantIndex, troopIndex, 3) != 0)
        {
            troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) | 4));
            troops.Assign(participantIndex, troopIndex, 4, 0);
            RepaintUnitIfVisible(participantIndex, (short)turn.Troop);
            if (participantIndex != Owner.World.PersonParticipantIndex
                && (Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0)
            {
                var city = Owner.Helpers.FindCityAtPosition(horizontalLocation, verticalLocation);
                troops.Assign(participantIndex, troopIndex, 11, (byte)city);
            }

            return;
        }

        if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 33) != 0
            || Owner.Advisors.PlayerKnowsTechnology(participantIndex, 45) == 0)
        {
            troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 0x3F));
            troops.Assign(participantIndex, troopIndex, 5, 0);
            Owner.UnitOperations.PanMapToPosition(participantIndex, horizontalLocation, verticalLocation);
            return;
        }

        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) | 0xC0));
        troops.Assign(participantIndex, troopIndex, 4, 0);
        RepaintUnitIfVisible(participantIndex, (short)turn.Troop);
        var needed = (short)((sbyte)Tables.TerrainField(Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation), 12) + 4);
        troops.Assign(participantIndex, troopIndex, 5, (byte)(troops.Pull(participantIndex, troopIndex, 5) + 1));
        if (needed > troops.PullSigned(participantIndex, troopIndex, 5))
            return;

        Owner.MapOperations.AssignTileImprovements(32, horizontalLocation, verticalLocation);
        Owner.UnitOperations.ShiftUnit(horizontalLocation, verticalLocation, participantIndex, (short)turn.Troop, 1);
        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 0x3F));
        troops.Assign(participantIndex, troopIndex, 5, 0);
    }

    /// <summary>
    /// Bundles the current slot, its record offset and the position PrepareOrder stored.
    /// </summary>
    private (short Troop, ushort Offset, short Horizontal, short Vertical) StartTerrainWork(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var memoryOffset = UnitMemory.Offset(participantIndex, troopIndex);
        var horizontalLocation = (short)turn.UnitHorizontal;
        var verticalLocation = (short)turn.UnitVertical;
        return (troopIndex, memoryOffset, horizontalLocation, verticalLocation);
    }

    /// <summary>
    /// Kind 0 builds a road (bit 8), or, with a road already present, a second layer (bit 16) that
    /// needs technology 49 and is not built on cities. Terrain 11 needs technology 19. The looks
    /// needed are the terrain's work byte at offset 654 times 2, or times 4 for the second layer;
    /// example: a byte of 2 needs 4 looks and 8 looks.
    /// </summary>
    private void BuildRoad(short participantIndex)
    {
        var (troopIndex, _, horizontalLocation, verticalLocation) = StartTerrainWork(participantIndex);
        if (troops.Pull(participantIndex, troopIndex, 3) != 0)
        {
            ShowHelpForHuman(GameTexts.TopicSettlersSecond);
            return;
        }

        turn.TargetImprovements = Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation);
        var improvements = (byte)turn.TargetImprovements;
        bool finished;
        if ((improvements & 8) != 0)
            finished = Owner.Advisors.PlayerKnowsTechnology(participantIndex, 49) == 0
                || (improvements & 1) != 0
                || (improvements & 16) != 0;
        else
            finished = (improvements & 16) != 0;

        if (finished)
        {
            troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 0xFD));
            troops.Assign(participantIndex, troopIndex, 5, 0);
            Owner.UnitOperations.PanMapToPosition(participantIndex, horizontalLocation, verticalLocation);
            return;
        }

        turn.TargetTerrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
        if (turn.TargetTerrain == 11 && Owner.Advisors.PlayerKnowsTechnology(participantIndex, 19) == 0)
            return;

        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) | 2));
        troops.Assign(participantIndex, troopIndex, 4, 0);
        RepaintUnitIfVisible(participantIndex, (short)turn.Troop);
        var factor = (short)((turn.TargetImprovements & 8) != 0 ? 4 : 2);
        var terrainDays = TerrainWorkByte(654);
        var needed = (short)(factor * terrainDays);
        troops.Assign(participantIndex, troopIndex, 5, (byte)(troops.Pull(participantIndex, troopIndex, 5) + 1));
        if (needed > troops.PullSigned(participantIndex, troopIndex, 5))
            return;

        Owner.MapOperations.AssignTileImprovements((ushort)((turn.TargetImprovements & 8) != 0 ? 16 : 8), horizontalLocation, verticalLocation);
        Owner.UnitOperations.ShiftUnit(horizontalLocation, verticalLocation, participantIndex, (short)turn.Troop, 1);
        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & 0xFD));
        troops.Assign(participantIndex, troopIndex, 5, 0);
    }

    /// <summary>
    /// Signed byte from the data segment at terrain * 19 + offset, one 19-byte row per terrain
    /// type.
    /// </summary>
    private short TerrainWorkByte(ushort offset)
    {
        return (sbyte)Processor.PullByte(Processor.SegmentData.Word, (ushort)(turn.TargetTerrain * 19 + offset));
    }

    /// <summary>
    /// Kind 0 irrigates when DiagonalMarkers bit 2 is set and the tile is not already irrigated
    /// (bit 2). TerrainImprovementWord 0 decides: 65535 refuses, and 65534 needs water found by
    /// CheckCoastalTile. A value of 0 or more turns the tile into that terrain, while negative
    /// values, 65534 included once water is found, replace mine bit 4 with irrigation bit 2.
    /// </summary>
    private void IrrigateTile(short participantIndex)
    {
        var (troopIndex, _, horizontalLocation, verticalLocation) = StartTerrainWork(participantIndex);
        if (troops.Pull(participantIndex, troopIndex, 3) != 0
            || (Owner.World.DiagonalMarkers & 2) == 0
            || (Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 2) != 0)
        {
            Owner.UnitOperations.PanMapToPosition(participantIndex, horizontalLocation, verticalLocation);
            if (troops.Pull(participantIndex, troopIndex, 3) != 0)
                ShowHelpForHuman(GameTexts.TopicSettlersThird);
            else
                troops.Assign(participantIndex, troopIndex, 5, 0);

            StopWork(participantIndex, troopIndex, 0xBF);
            return;
        }

        turn.TargetTerrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
        turn.Result = Tables.TerrainImprovementWord(turn.TargetTerrain, 0);
        if (turn.Result == 65535)
        {
            Owner.UnitOperations.PanMapToPosition(participantIndex, horizontalLocation, verticalLocation);
            ShowHelpForHuman(GameTexts.TopicNoIrrigation);
            StopWork(participantIndex, troopIndex, 0xBF);
            return;
        }

        if (turn.Result == 65534 && CheckCoastalTile(horizontalLocation, verticalLocation) == 0)
        {
            Owner.UnitOperations.PanMapToPosition(participantIndex, horizontalLocation, verticalLocation);
            ShowHelpForHuman(GameTexts.TopicNoWater);
            StopWork(participantIndex, troopIndex, 0xBF);
            return;
        }

        // The work time is the signed word at terrain * 12 + 1100.
        if (!DoTileWork(participantIndex, troopIndex, 64, 1100))
            return;

        if ((short)turn.Result >= 0)
        {
            ChangeTerrain(horizontalLocation, verticalLocation);
        }
        else
        {
            Owner.MapOperations.RemoveTileImprovements(4, horizontalLocation, verticalLocation);
            Owner.MapOperations.AssignTileImprovements(2, horizontalLocation, verticalLocation);
        }

        FinishTileWork(participantIndex, troopIndex, 0xBF);
    }

    /// <summary>
    /// Works like IrrigateTile, with TerrainImprovementWord 4, bit 128 and the word at offset 1104.
    /// A terrain change also needs field 5 above 5 after one more count, so each look past the work
    /// time adds 2. Example: a time of 3 finishes on the fourth look, with the count at 6.
    /// </summary>
    private void MineTile(short participantIndex)
    {
        var (troopIndex, _, horizontalLocation, verticalLocation) = StartTerrainWork(participantIndex);
        if (troops.Pull(participantIndex, troopIndex, 3) != 0
            || (Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 4) != 0)
        {
            Owner.UnitOperations.PanMapToPosition(participantIndex, horizontalLocation, verticalLocation);
            if (troops.Pull(participantIndex, troopIndex, 3) != 0)
                ShowHelpForHuman(GameTexts.TopicSettlersFourth);
            else
                troops.Assign(participantIndex, troopIndex, 5, 0);

            StopWork(participantIndex, troopIndex, 0x7F);
            return;
        }

        turn.TargetTerrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
        turn.Result = Tables.TerrainImprovementWord(turn.TargetTerrain, 4);
        if (turn.Result == 65535)
        {
            Owner.UnitOperations.PanMapToPosition(participantIndex, horizontalLocation, verticalLocation);
            ShowHelpForHuman(GameTexts.TopicNomine);
            StopWork(participantIndex, troopIndex, 0x7F);
            return;
        }

        if (!DoTileWork(participantIndex, troopIndex, 128, 1104))
            return;

        if ((short)turn.Result >= 0)
        {
            troops.Assign(participantIndex, troopIndex, 5, (byte)(troops.Pull(participantIndex, troopIndex, 5) + 1));
            if (troops.PullSigned(participantIndex, troopIndex, 5) <= 5)
                return;

            ChangeTerrain(horizontalLocation, verticalLocation);
        }
        else
        {
            Owner.MapOperations.RemoveTileImprovements(2, horizontalLocation, verticalLocation);
            Owner.MapOperations.AssignTileImprovements(4, horizontalLocation, verticalLocation);
        }

        FinishTileWork(participantIndex, troopIndex, 0x7F);
    }

    /// <summary>
    /// Clears the work bits that are not in the mask.
    /// </summary>
    private void StopWork(short participantIndex, short troopIndex, byte mask)
    {
        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & mask));
    }

    /// <summary>
    /// Marks the work bit, ends the unit's turn, drops the goto and last direction, and counts one
    /// more look in field 5. Returns true once the count reaches the terrain's time word.
    /// </summary>
    private bool DoTileWork(short participantIndex, short troopIndex, byte bit, ushort offset)
    {
        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) | bit));
        RepaintUnitIfVisible(participantIndex, (short)turn.Troop);
        troops.Assign(participantIndex, troopIndex, 4, 0);
        troops.Assign(participantIndex, troopIndex, 8, 255);
        troops.Assign(participantIndex, troopIndex, 6, 255);
        var terrainRow = (ushort)(turn.TargetTerrain * 12);
        troops.Assign(participantIndex, troopIndex, 5, (byte)(troops.Pull(participantIndex, troopIndex, 5) + 1));
        return (short)Processor.PullWord(Processor.SegmentData.Word, (ushort)(terrainRow + offset)) <= troops.PullSigned(participantIndex, troopIndex, 5);
    }

    /// <summary>
    /// Writes the new terrain value from Result into dot layer 2 at the tile, sets sight bit 1
    /// there and removes the irrigation and mine bits.
    /// </summary>
    private void ChangeTerrain(short horizontalLocation, short verticalLocation)
    {
        Owner.Services.AssignDot(2, horizontalLocation, verticalLocation, turn.Result);
        var sight = Owner.World.ChartSight;
        sight[turn.UnitHorizontal, turn.UnitVertical] = (sbyte)(sight[turn.UnitHorizontal, turn.UnitVertical] | 1);
        Owner.MapOperations.RemoveTileImprovements(6, horizontalLocation, verticalLocation);
    }

    private void FinishTileWork(short participantIndex, short troopIndex, byte mask)
    {
        RepaintUnitIfVisible(participantIndex, (short)turn.Troop);
        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) & mask));
        troops.Assign(participantIndex, troopIndex, 5, 0);
    }

    /// <summary>
    /// Runs a unit order letter after PrepareOrder; letters are case-sensitive. Returns true only
    /// for a home order that found a direction; anything else goes on to direction handling, where
    /// letters match no direction.
    /// </summary>
    private bool CarryOutOrder(short participantIndex)
    {
        PrepareOrder(participantIndex);
        switch (turn.Order)
        {
            case ' ':
                SkipUnit(participantIndex);
                break;
            case 'D':
                DisbandUnit(participantIndex);
                break;
            case 'P':
                PillageTile(participantIndex);
                break;
            case 'a':
                AutomateSettler(participantIndex);
                break;
            case 'b':
                BuildCity(participantIndex);
                break;
            case 'e':
                UpgradeUnit(participantIndex);
                break;
            case 'f':
                FortifyOrBuildFortress(participantIndex);
                break;
            case 'g':
                ToggleGoTo(participantIndex);
                break;
            case 'h':
                return OrderHome(participantIndex);
            case 'i':
                IrrigateTile(participantIndex);
                break;
            case 'm':
                MineTile(participantIndex);
                break;
            case 'p':
                CleanPollution(participantIndex);
                break;
            case 'r':
                BuildRoad(participantIndex);
                break;
            case 's':
                SentryUnit(participantIndex);
                break;
            case 'u':
                UnloadUnit(participantIndex);
                break;
            case 'w':
                // Wait: the unit gives up this look, and PastWaiting lets the view move to later
                // units at once.
                turn.Ordered = 1;
                turn.PastWaiting = 1;
                break;
        }

        return false;
    }

    /// <summary>
    /// Kind 0 founds a city or joins an existing one. Ocean tiles and rows 0, 1, 48 and 49 are
    /// refused without a message. Joining adds one size point, up to a limit of 10, and uses up the
    /// unit; founding uses it up only when EstablishCity does not return 65535.
    /// </summary>
    private void BuildCity(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        var horizontalLocation = (short)turn.UnitHorizontal;
        var verticalLocation = (short)turn.UnitVertical;
        if (troops.Pull(participantIndex, troopIndex, 3) != 0)
        {
            ShowHelpForHuman(GameTexts.TopicSettlersFifth);
            return;
        }

        if (Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) == 10
            || verticalLocation < 2
            || verticalLocation >= 48)
            return;

        if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0)
        {
            turn.City = Owner.MapOperations.FindCityAtTile(horizontalLocation, verticalLocation);
            // Cities of size 10 or more refuse new settlers.
            if (Owner.World.Towns[turn.City].TrueExtent >= 10)
            {
                ShowHelpForHuman(GameTexts.TopicAddCity);
                return;
            }

            Owner.World.Towns[turn.City].TrueExtent++;
            indexDestination = (ushort)(participantIndex * 0x600);
            troops.Assign(participantIndex, troopIndex, 4, 0);
            Owner.UnitOperations.DestroyUnit(participantIndex, (short)turn.Troop);
            RepaintUnitIfVisible(participantIndex, (short)turn.Troop);
            return;
        }

        troops.Assign(participantIndex, troopIndex, 4, 0);
        turn.Result = Owner.Founding.EstablishCity(participantIndex, turn.Direction, horizontalLocation, verticalLocation, 1);
        if (turn.Result != 65535)
        {
            Owner.UnitOperations.DestroyUnit(participantIndex, (short)turn.Troop);
            RepaintUnitIfVisible(participantIndex, (short)turn.Troop);
        }
    }

    /// <summary>
    /// Repaints a tile the human sees, or any tile when the map is revealed.
    /// </summary>
    public void RepaintTileIfVisible(int horizontalLocation, int verticalLocation)
    {
        using var method = Processor.Journal.Scope(
            $"RepaintTileIfVisible({horizontalLocation}, {verticalLocation})"
        );

        if ((Owner.World.ChartSight[horizontalLocation, verticalLocation] & (ushort)(1 << Owner.World.PersonParticipantIndex)) != 0 || MapView.Revealed != 0)
            Owner.MapOperations.RepaintMapTile(horizontalLocation, verticalLocation);
    }

    /// <summary>
    /// Repaints the unit's tile for the human's own units, or for units whose field 9 has the
    /// human's bit.
    /// </summary>
    public void RepaintUnitIfVisible(short participantIndex, short troopIndex)
    {
        using var method = Processor.Journal.Scope(
            $"RepaintUnitIfVisible({participantIndex}, {troopIndex})"
        );

        var humanIndex = Owner.World.PersonParticipantIndex;
        if (
            participantIndex == humanIndex
            || (troops.PullSigned(participantIndex, troopIndex, 9) & (ushort)(1 << humanIndex)) != 0
        )
        {
            Owner.MapOperations.RepaintMapTile(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2));
        }
    }

    /// <summary>
    /// Only tiles without a city, irrigation or mine (mask 7) can return nonzero: 2 when the mining
    /// word is -3 or less as a signed value, 1 when irrigation needs water (65534) and
    /// CheckCoastalTile finds it, and 0 otherwise.
    /// </summary>
    public ushort ObtainTileMoveCost(int horizontalLocation, int verticalLocation)
    {
        using var method = Processor.Journal.Scope(
            $"ObtainTileMoveCost({horizontalLocation}, {verticalLocation})"
        );

        var cost = (ushort)0;
        if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 7) == 0)
        {
            int terrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
            if ((short)Tables.TerrainImprovementWord(terrain, 4) <= -3)
            {
                cost = 2;
            }
            else if (Tables.TerrainImprovementWord(terrain, 0) == 65534 && CheckCoastalTile(horizontalLocation, verticalLocation) != 0)
            {
                cost = 1;
            }
        }

        return cost;
    }

    /// <summary>
    /// Returns 1 when the tile is terrain 11, or when one of its four neighbours in the odd
    /// directions 1, 3, 5 and 7 is a non-city tile with terrain 10 or 11 or with irrigation bit 2;
    /// otherwise 0. The loop stops at the first match.
    /// </summary>
    public ushort CheckCoastalTile(int horizontalLocation, int verticalLocation)
    {
        using var method = Processor.Journal.Scope(
            $"VerifyCoastalTile({horizontalLocation}, {verticalLocation})"
        );

        var chart = Owner.MapOperations.Chart;
        var coastal = (ushort)0;
        if (Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) == 11)
        {
            coastal = 1;
        }
        else
        {
            for (int dir = 1; dir <= 8 && coastal == 0; dir += 2)
            {
                short nearbyH = (short)(chart.DirectionHorizontal(dir) + horizontalLocation);
                short nearbyV = (short)(chart.DirectionVertical(dir) + verticalLocation);
                ushort terrain = Owner.MapOperations.ObtainTerrainType(nearbyH, nearbyV);
                ushort improvements = Owner.MapOperations.ObtainTileImprovements(nearbyH, nearbyV);
                if ((improvements & 1) == 0
                    && (terrain == 11 || terrain == 10
                                            || (improvements & 2) != 0))
                {
                    coastal = 1;
                }
            }
        }

        return coastal;
    }

    /// <summary>
    /// Clears the panel from row 97 down, then draws the end-of-turn prompt for slot 128 or the
    /// unit panel for a real unit.
    /// </summary>
    public void DrawUnitInformation(short participantIndex, ushort troopIndex)
    {
        using var method = Processor.Journal.Scope(
            $"RenderUnitInfo({participantIndex}, {troopIndex})"
        );

        Owner.Startup.HideMouseCursor();
        Owner.TurnHooks.FillBoxWithShadow(0, 97, 80, Viewport.Bottom - 97);
        if (troopIndex == 128)
        {
            Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextEndOfTurn, 4, 124, 0);
            Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextPressEnter, 4, 136, 0);
            Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextToContinue, 4, 144, 0);
        }
        else
            DrawUnitPanel(participantIndex, troopIndex);

        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>
    /// Returns 1 when the tile is inside the view. A column under 16 counts as column + 80 when the
    /// view starts at column 65 or later. Example: with the view at column 70, tile column 3 is
    /// compared as 83.
    /// </summary>
    public ushort CheckPositionOnScreen(int horizontalLocation, int verticalLocation)
    {
        using var method = Owner.Journal.Scope(
            $"VerifyPositionOnScreen({horizontalLocation}, {verticalLocation})"
        );

        if (horizontalLocation < 16 && (short)MapView.Horizontal >= 65)
            horizontalLocation += 80;

        return horizontalLocation < (short)MapView.Horizontal
               || horizontalLocation >= (short)MapView.Horizontal + Viewport.Columns
               || verticalLocation < (short)MapView.Vertical
               || verticalLocation >= (short)MapView.Vertical + Viewport.Rows
               ? (ushort)0
               : (ushort)1;
    }

    /// <summary>
    /// Reads away every waiting key, then polls the mouse until no button state is pending.
    /// </summary>
    public void WaitForKey()
    {
        using var method = Processor.Journal.Scope("AwaitForKey()");

        while (Owner.Runtime.KeyAvailable() != 0)
            Owner.Dialogs.ReadNavigationKey();

        do
        {
            Owner.Startup.ReadMouseState();
        }
        while (Owner.MenuPointerState != 0);
    }

    /// <summary>
    /// Walks the stack from the given unit for up to 16 links and picks the unit, other than those
    /// with KindField 14 of 2, that comes soonest after it in slot order, wrapping at 128. Returns
    /// the given unit when none qualifies. Example: from slot 120 with stack members 5 and 125, the
    /// distances are 13 and 5, so 125 is chosen.
    /// </summary>
    public ushort FindBestGuardian(short participantIndex, ushort troopIndex)
    {
        using var method = Processor.Journal.Scope("LocateBestGuardian()");

        var guardian = troopIndex;
        var troop = troops.Following(participantIndex, troopIndex);
        if (troop != -1)
        {
            short bestDistance = 999;
            for (var step = 0; step < 16; step++)
            {
                if (troops.KindField(participantIndex, troop, 14) != 2)
                {
                    var distance = (short)(troop > (short)troopIndex
                        ? troop - troopIndex
                        : troop - troopIndex + 128);
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        guardian = (ushort)troop;
                    }
                }

                troop = troops.Following(participantIndex, troop);
                if (troop == (short)troopIndex)
                    break;
            }
        }

        return guardian;
    }

    public void ShowHelpForHuman(GameText topic)
    {
        using var method = Processor.Journal.Scope(
            $"DisplayHelpForHuman(0x{topic.Address:x4})"
        );

        // Turn.Player, set in PrepareTurn, decides; help is shown only during the human's turn.
        if ((short)Turn.Player == Owner.World.PersonParticipantIndex)
        {
            Owner.HelpSystem.ShowHelpPopupForHuman(topic);
        }
    }

    /// <summary>
    /// Returning true asks LookAtUnit for another order for the same unit: it still has points,
    /// gave no wait or unload order, and no game end is pending. Otherwise the unit is finished:
    /// with points left the sweep is marked unfinished, and with none the fuel and trireme checks
    /// run. A human's panel is then redrawn.
    /// </summary>
    private bool ContinueOrFinishUnit(short participantIndex)
    {
        var troopIndex = (short)turn.Troop;
        if (troopIndex < 128)
        {
            if (troops.PullSigned(participantIndex, troopIndex, 4) > 0 && turn.Ordered == 0 && Turn.GameEndRequest == 0)
                return true;

            if (troops.Pull(participantIndex, troopIndex, 3) == 255)
                return false;

            if (troops.PullSigned(participantIndex, troopIndex, 4) > 0)
            {
                turn.AllMoved = 0;
            }
            else
            {
                BurnPlaneFuel(participantIndex, troopIndex);
                MayLoseTrireme(participantIndex, troopIndex);
            }
        }

        if (Owner.World.IsHuman(participantIndex))
            DrawUnitInformation(participantIndex, turn.Troop);

        return false;
    }

    /// <summary>
    /// Units with KindField 18 use field 5 as fuel. Ending the turn in a city, or with kind 23 in
    /// the stack, refills it to KindField 18; then one is spent, and below 0 the unit is lost.
    /// Example: with field 5 at 0, away from a city and with no kind 23 in the stack, the count
    /// drops below 0 and the unit is destroyed.
    /// </summary>
    private void BurnPlaneFuel(short participantIndex, short troopIndex)
    {
        if (troops.KindField(participantIndex, troopIndex, 18) == 0)
            return;

        if ((Owner.MapOperations.ObtainTileImprovements(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2)) & 1) != 0
            || Owner.UnitOperations.CountUnitsOfTypeInStack(participantIndex, (short)turn.Troop, 23) != 0)
            troops.Assign(participantIndex, troopIndex, 5, (byte)troops.KindField(participantIndex, troopIndex, 18));

        var remainingFuel = (byte)(troops.Pull(participantIndex, troopIndex, 5) - 1);
        troops.Assign(participantIndex, troopIndex, 5, remainingFuel);
        if ((sbyte)remainingFuel < 0)
        {
            Owner.UnitOperations.DestroyUnit(participantIndex, (short)turn.Troop);
            ShowHelpForHuman(GameTexts.TopicFuel);
        }
    }

    /// <summary>
    /// A human's kind 16 unit ending its turn may be lost: when DrawInteger(2) is nonzero, the
    /// eight neighbours are checked, and if all of them are ocean the unit is destroyed. Count ends
    /// at 9 when no land was found.
    /// </summary>
    private void MayLoseTrireme(short participantIndex, short troopIndex)
    {
        if (
            troops.Pull(participantIndex, troopIndex, 3) != 16
            || participantIndex != Owner.World.PersonParticipantIndex
        )
            return;

        if (Owner.Runtime.Dice.DrawInteger(2) == 0)
            return;

        turn.Found = 0;
        for (ushort i = 1; i <= 8; i++)
        {
            turn.Count = i;
            indexDestination = UnitMemory.Offset(participantIndex, troopIndex);

            if (Owner.MapOperations.ObtainTerrainType(troops.PullSigned(participantIndex, troopIndex, 1) + (short)Tables.DirectionHorizontalAt(i << 1), troops.PullSigned(participantIndex, troopIndex, 2) + (short)Tables.DirectionVerticalAt(i << 1))
                != 10)
            {
                turn.Found = 1;
                break;
            }

            if (i == 8)
                turn.Count = 9;
        }

        if (turn.Found != 0)
            return;

        Owner.UnitOperations.DestroyUnit(participantIndex, (short)turn.Troop);
        ShowHelpForHuman(GameTexts.TopicTrireme);
    }

    /// <summary>
    /// Draws the panel in 8-pixel lines from row 99: civilization name, unit kind with rank, a rank
    /// title when veteran (bit 32) or elite, moves, home city, terrain and tile improvements, and
    /// then the sprites of the other units on the tile.
    /// </summary>
    private void DrawUnitPanel(short participantIndex, ushort troop)
    {
        var troopIndex = (short)troop;
        short y = 99;

        Owner.Words.Set(Tables.CivilizationName(participantIndex));
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 4, 99, 0);
        y += 8;

        var unitKind = troops.TroopKind(participantIndex, troopIndex);
        var veteran = (troops.Pull(participantIndex, troopIndex, 0) & 32) != 0;
        var elite = Owner.World.Vitals.VerifyElite(participantIndex, troopIndex, unitKind);
        Owner.Words.Set(GameTables.UnitText(unitKind));
        Owner.Words.Append(UnitRankRules.Suffix(veteran, elite));
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 4, y, 0);
        y += 8;

        if (veteran || elite)
        {
            Owner.TextPainter.DrawTextToPrimaryScreen(UnitRankRules.Title(veteran, elite), 8, y, 0);
            y += 8;
        }

        // Moves shows whole moves with the thirds after a dot. Example: 7 thirds show as 'Moves:
        // 2.1'.
        var movePointsRemaining = troops.PullSigned(participantIndex, troopIndex, 4);
        var movePointsAvailable = (short)Owner.Helpers.ClampValue(movePointsRemaining / 3, 0, 99);
        var line = Message("Moves: ");
        line.Number(movePointsAvailable);
        var thirds = (short)(troops.PullSigned(participantIndex, troopIndex, 4) % 3);
        if (thirds != 0)
        {
            Owner.Words.Append(".");
            Owner.Words.Append(Owner.Runtime.IntegerToText(thirds, 10));
        }

        // KindField 18 units add field 5 times KindField 16 in brackets. Example: 2 moves, field 5
        // of 1 and KindField 16 of 10 give '(12)'.
        if (troops.KindField(participantIndex, troopIndex, 18) != 0)
        {
            Owner.Words.Append("(");
            movePointsAvailable = (short)(movePointsAvailable + troops.PullSigned(participantIndex, troopIndex, 5) * (short)troops.KindField(participantIndex, troopIndex, 16));
            Owner.Words.Append(Owner.Runtime.IntegerToText(movePointsAvailable, 10));
            Owner.Words.Append(")");
        }

        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 4, y, 0);
        y += 8;

        line = EmptyMessage();
        line.City((short)troops.PullSigned(participantIndex, troopIndex, 11));
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 4, y, 0);
        y += 8;

        line = Message("(");
        line = line.Text(GameTables.TerrainText(Owner.MapOperations.ObtainTerrainType(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2))));
        line.Text(")");
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 4, y, 0);
        y += 8;

        var tileImprovements = (byte)Owner.MapOperations.ObtainTileImprovements(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2));
        // Each row shows its first text when its bit is set, otherwise its fallback text when the
        // fallback bit is set: 16 or 8, 2 or 4, and 64 with no fallback.
        foreach (var detail in new (byte Bit, byte Fallback, ushort Text, ushort FallbackText)[]
        {
            (16, 8, 8381, 8392),
            (2, 4, 8399, 8412),
            (64, 0, 8421, 0),
        })
        {
            var shown = (tileImprovements & detail.Bit) != 0
                ? detail.Text
                : (tileImprovements & detail.Fallback) != 0 ? detail.FallbackText : (ushort)0;
            if (shown != 0)
            {
                Owner.TextPainter.DrawTextToPrimaryScreen((GameText)shown, 4, y, 0);
                y += 8;
            }
        }

        y += 4;

        var unit = troops.Following(participantIndex, troopIndex);
        short unitX = 8;
        // On a city tile, up to two entries from the city's Unfamiliar list are drawn by borrowing
        // slot 127: its kind is set from the low 6 bits, the sprite is drawn, and the kind is set
        // back to 255.
        if ((Owner.MapOperations.ObtainTileImprovements(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2)) & 1) != 0)
        {
            var cityTile = Owner.Helpers.FindCityAtPosition(troops.PullSigned(participantIndex, troopIndex, 1), troops.PullSigned(participantIndex, troopIndex, 2));
            for (var i = 0; i < 2; i++)
            {
                var garrison = (byte)Owner.World.Towns[cityTile].Unfamiliar[i];
                if (garrison != 255)
                {
                    troops.Assign(participantIndex, 127, 3, (byte)(garrison & 63));
                    troops.Assign(participantIndex, 127, 0, 8);
                    troops.Assign(participantIndex, 127, 6, 255);
                    Owner.MapOperations.DrawUnitSprite(participantIndex, 127, unitX, y);
                    troops.Assign(participantIndex, 127, 3, 255);
                    unitX += 16;
                }
            }
        }

        // The other units in the stack are drawn four per row (x at 8, 24, 40 and 56) until the
        // panel runs out of room, and a plus sign marks any left over.
        while (unit != -1 && unit != troopIndex && y < Viewport.Bottom - 16)
        {
            Owner.MapOperations.DrawUnitSprite(participantIndex, unit, unitX, y);
            unitX += 16;
            if (unitX > 64)
            {
                unitX = 8;
                y += 16;
            }

            unit = troops.Following(participantIndex, unit);
        }

        if (unit != -1 && unit != troopIndex)
            Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextPlus, 74, Viewport.Bottom - 8, 0);
    }
}
