/*
 * Completes a town's building, applies the effects that follow, spends a computer player's gold on
 * production, keeps a per-town production queue, and draws the improvement, production and food
 * panels of the city screen. CompleteImprovement checks the shield cost and either rejects the
 * item, leaving round.Value at 65535, or records the building and leaves its number in
 * round.Value. BuildSpaceshipPart, ApplyImprovement and AdviseHumanProduction read that shared
 * round.Value, so they depend on running after it. When the person player's item completes,
 * AdvanceProductionQueue takes the next buildable entry from the queue that ManageProductionQueue
 * edits. The drawing methods pass layout through round fields: FinishImprovementList sets
 * ProductionPrice, DrawProductionBox derives ShieldsPerRow, Value and DrawVertical from it, and
 * DrawShieldsInBox reads them, so they run in that order.
 */
using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.Game.Towns;

public partial class Cities : GameComponent, ICities
{
    /// <summary>
    /// Returns true only when the current building is paid for and recorded. It returns false for a
    /// special project, too few shields, or a building or wonder that already exists. A negative
    /// PresentMakingIndex encodes a building, so -5 means improvement 5. Its cost is the word at
    /// offset 24 of its 30-byte record times CostFactor: a word of 60 with CostFactor 2 needs 120
    /// shields.
    /// </summary>
    private bool CompleteImprovement(short townIndex)
    {
        City town = Owner.World.Towns![(int)townIndex];
        if (SpecialProjects.IsSpecialProject(town.PresentMakingIndex))
        {
            return false;
        }
        short owner = (short)CityTurn.Owner;
        if ((short)(Tables!.BuildingWordAt((ushort)(-town.PresentMakingIndex * 30), 24) * (short)round!.CostFactor) > town.MaterialsTally)
        {
            return false;
        }
        // round.Value carries the improvement number to methods that run afterwards. The value
        // 65535, set below, marks a rejected completion, and AdviseHumanProduction tests for it
        // too.
        round!.Value = (ushort)(-town.PresentMakingIndex);
        short improvement = (short)round!.Value;
        // Numbers above 24 are wonders, each with one world-wide slot at index improvement-24. A
        // slot that is not -1 already names the town that holds it, so a second town is rejected.
        if (improvement > 24)
        {
            if (Owner.World!.MarvelTownIndex![(int)(improvement - 24)] != -1)
            {
                round!.Value = (ushort)65535;
            }
            else
            {
                Owner.World!.MarvelTownIndex![(int)(improvement - 24)] = townIndex;
                Owner.UnitOperations!.AttachReplayContent((ushort)10, (byte)CityTurn.Owner, (byte)(improvement - 24));
            }
        }
        else if (TestImprovement(townIndex, improvement))
        {
            // An improvement of 24 or below that this town already has is rejected the same way.
            round!.Value = (ushort)65535;
        }
        if (round!.Value == 65535)
        {
            return false;
        }
        GameMessage m;
        // Improvement 41 first shows its own headline with ShowNewspaper(-1), between two sounds,
        // and still gets the usual announcement below.
        if (improvement == 41)
        {
            m = Message("Sensors report a\nNUCLEAR WEAPONS test\nnear ");
            m = m.City(townIndex);
            m.Text("!\n");
            Owner.Services!.PerformSound(36, 0);
            Owner.Paper!.ShowNewspaper(-1);
            Owner.Services!.PerformSound(1, 0);
        }
        // Improvements 1 to 21 are kept as bit improvement-1, spread over two 16-bit words.
        // Improvement 3 sets 4 in StructureMarkersLow, while improvement 17 gives 0x10000, which
        // lands as 1 in StructureMarkersHigh. Numbers 22 to 24 set no bit here.
        if (improvement < 22)
        {
            uint structureBit = (uint)(1 << (byte)(improvement - 1 & 255));
            town.StructureMarkersLow |= (ushort)structureBit;
            town.StructureMarkersHigh |= (ushort)(structureBit >> 16);
        }
        // The cost is subtracted before the owner check. Computer towns that take the early return
        // below keep the remainder, while every other successful path ends by zeroing
        // MaterialsTally.
        town.MaterialsTally -= (short)(Tables!.BuildingWord(-town.PresentMakingIndex, 24) * (short)round!.CostFactor);
        bool humanOwner = Owner.World.IsHuman((int)owner);
        // A computer owner finishing a building or spaceship part (24 or below) gets a new
        // production choice from the advisors at once and skips the announcement. Wonders fall
        // through to the announcement below.
        if (!humanOwner && improvement <= 24)
        {
            if (improvement == 1)
            {
                town.PresentMakingIndex = -2;
            }
            town.PresentMakingIndex = (sbyte)(byte)Owner.Advisors!.PickCityProduction(owner, townIndex);
            StartMakingUnit(town, owner);
            return true;
        }
        // Only the person participant's towns consult the queue. For human owners Again becomes 1
        // when nothing was dequeued and 0 when the queue supplied a new item.
        bool queueAdvanced = owner == Owner.World!.PersonParticipantIndex && AdvanceProductionQueue(townIndex);
        if (humanOwner)
        {
            CityTurn.Again = (ushort)(!queueAdvanced ? 1 : 0);
        }
        else
        {
            Owner.World!.ChartSight![town.Place!.X, town.Place!.Y] = -1;
        }
        // The announcement is built in Owner.Words. The "Next:" line names the item that
        // AdvanceProductionQueue switched to.
        m = EmptyMessage();
        m = m.City(townIndex);
        m.Text(" builds\n");
        Owner.Words!.Append(GameTables.BuildingRecordText(improvement));
        Owner.Words!.Append(".\n");
        if (queueAdvanced)
        {
            Owner.Words!.Append("Next: " + ProductionName(town.PresentMakingIndex) + ".\n");
        }
        bool showPicture = false;
        // The city picture is offered only when all of these hold: the owner is the person player;
        // session preference bit 8 is set; the improvement is 21 or below, or a wonder; town
        // marker bit 0x10 is clear; the item is not improvement 1; and AskForDisk returns nonzero.
        // In every other case the newspaper shows the message.
        if (owner == Owner.World!.PersonParticipantIndex && (Owner.World!.SessionPreferenceMarkers & 8) != 0 && (improvement <= 21 || improvement > 24) && (town.ConditionMarker & 0x10) == 0 && improvement != 1)
        {
            showPicture = Owner.Startup!.AskForDisk((ushort)1, (ushort)0) != 0;
        }
        if (showPicture)
        {
            Owner.CityScene!.ShowCityScreen(townIndex, (short)round!.Value);
        }
        else
        {
            Owner.Paper!.ShowNewspaper(townIndex);
        }
        town.MaterialsTally = 0;
        return true;
    }

    /// <summary>
    /// Reads back the bit that CompleteImprovement sets, so its answer only means something for
    /// improvements 1 to 21. For higher numbers it tests bits that CompleteImprovement does not
    /// set.
    /// </summary>
    private bool TestImprovement(short townIndex, short improvement)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        uint structureBit = (uint)(1 << (byte)(improvement - 1 & 255));
        return (structureBit & town.StructureMarkersLow) != 0 || ((structureBit >> 16) & town.StructureMarkersHigh) != 0;
    }

    /// <summary>
    /// Acts only on parts 22 to 24 left in round.Value, and only for an owner whose StarshipMarkers
    /// bit is still clear. The person player's part is simply attached to the ship. A computer
    /// player's ship is scored, and may then be launched.
    /// </summary>
    private void BuildSpaceshipPart(short townIndex)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        short owner = (short)CityTurn.Owner;
        short personIndex = Owner.World!.PersonParticipantIndex;
        short part = (short)round!.Value;
        if (part < 22 || part > 24 || (Owner.World!.StarshipMarkers & 1 << (owner & 255)) != 0)
        {
            return;
        }
        if (owner == personIndex)
        {
            Owner.RocketScreen!.AttachSpaceshipPart(owner, (ushort)(part - 22));
            return;
        }
        // A nonzero Best lets parts 22 and 23 refund their own shield cost, move production to the
        // next part number and use up one from Best. Example: finishing part 22 with Best 3 adds
        // that part's cost back to MaterialsTally, switches PresentMakingIndex to -23 and leaves
        // Best at 2, which launches at once.
        round!.Best = Owner.RocketScreen!.ComputeSpaceshipSuccess(owner, (short)(ushort)(part - 22));
        if (round!.Best != 0 && part < 24)
        {
            ushort refund = (ushort)(Tables!.BuildingWordAt((ushort)(part * 30), 24) * (short)round!.CostFactor);
            town.MaterialsTally += (short)refund;
            if (town.PresentMakingIndex <= -22 && town.PresentMakingIndex >= -24)
            {
                town.PresentMakingIndex = (sbyte)(byte)(-part - 1);
            }
            round!.Best = (ushort)(round!.Best - 1);
        }
        short best = (short)round!.Best;
        bool launches;
        // A nonzero Best launches directly. Otherwise, once ComputerStarshipVictoryRatio is at
        // least 40, the launch depends on whether the person player knows technology 40, on the
        // ratio exceeding 75, or on a comparison of the two players.
        if ((Owner.World.StarshipMarkers & 1 << (owner & 255)) != 0 || Owner.World.ComputerStarshipVictoryRatio < 40 || best != 0)
        {
            launches = best != 0;
        }
        else if (Owner.Advisors!.PlayerKnowsTechnology(personIndex, 40) == 0)
        {
            launches = false;
        }
        else if (Owner.World.ComputerStarshipVictoryRatio > 75)
        {
            launches = true;
        }
        else
        {
            Player human = Owner.World.Participants![personIndex];
            Player rival = Owner.World.Participants![owner];
            // The rival launches in three cases: the person has a higher Standing; the person's
            // StarshipMarkers bit is set and the rival would arrive no later; or the person's bit
            // in the upper byte of StarshipMarkers is set and the rival holds over 1000 gold.
            // Season differences are cast to short, so a wrapped arrival season still compares as
            // a signed distance.
            if (human.Standing > rival.Standing)
            {
                launches = true;
            }
            else if ((Owner.World.StarshipMarkers & 1 << (personIndex & 255)) != 0 && (short)(ushort)(rival.StarshipArrivalSeason - Owner.World!.Season) <= (short)(ushort)(human.StarshipArrivalSeason - Owner.World!.Season))
            {
                launches = true;
            }
            else
            {
                launches = ((ushort)Owner.World.StarshipMarkers & (ushort)(1 << (byte)((personIndex & 255) + 8 & 255))) != 0 && rival.Gold > 1000;
            }
        }
        if (launches)
        {
            Owner.RocketScreen!.FireSpaceship(owner);
        }
    }

    /// <summary>
    /// Applies effects that depend on the improvement CompleteImprovement left in round.Value, and
    /// ignores all other improvements. The loop below clears bit 0 from every town of the owner
    /// before it is set here, so only this town keeps improvement 1. HorizontalBegin takes this
    /// town's X.
    /// </summary>
    private void ApplyImprovement(short townIndex)
    {
        City town = Owner!.World!.Towns![(int)townIndex];
        short owner = (short)CityTurn.Owner;
        short personIndex = Owner.World!.PersonParticipantIndex;
        short improvement = (short)round!.Value;
        if (improvement == 1)
        {
            // Walks all 128 town slots, mirroring the index in round.OtherCity. Afterwards
            // round.OtherCity is left at 128, one past the last slot.
            for (ushort otherIndex = 0; otherIndex < 128; otherIndex++)
            {
                round!.OtherCity = otherIndex;
                City other = Owner.World!.Towns![(int)otherIndex];
                if (other.ParticipantIndex == owner)
                {
                    other.StructureMarkersLow &= 0xFFFE;
                    other.StructureMarkersHigh &= 0xFFFF;
                }
            }
            round!.OtherCity = 128;
            // The move is announced when the owner is the person player, or when the person's
            // relations toward the owner have bit 0x40 set. A foreign move gets a "Diplomats
            // report" heading.
            bool reported = owner == personIndex || (Owner.World!.Participants![personIndex].Relations![owner] & 0x40) != 0;
            if (reported)
            {
                Owner.Words!.Clear();
                if (owner != personIndex)
                {
                    Message("Diplomats report:\n").Style(1);
                }
                Owner.Words!.Append(Tables!.CivilizationNameAt((ushort)(owner << 1)));
                Owner.Words!.Append(" capital\nmoved to ");
                Owner.Conquest!.ObtainCityLabel(townIndex);
                Owner.Words!.Append(".\n");
                Screen!.DialogStyle = 5;
                Owner.TurnHooks!.ShowDialog((ushort)47622, 80, 80);
            }
            Owner.World.Participants![owner].HorizontalBegin = (short)town.Place!.X;
            town.StructureMarkersLow |= 1;
            town.StructureMarkersHigh |= 0;
        }
        if (improvement == 38)
        {
            // Improvement 38 uncovers two technologies for the owner. The mouse cursor is shown
            // during the calls and restored to its saved level afterwards.
            Owner.Startup!.ShowMouseCursorFully();
            Owner.Advisors!.UncoverTechnology(owner, 0);
            Owner.Advisors!.UncoverTechnology(owner, 0);
            Owner.Startup!.HideMouseCursorToSavedLevel();
        }
        // Improvement 43, for the person player only, reveals the towns of other owners. Each such
        // town's shown size becomes its true size, the owner's sight bit is set on its tile, and
        // the known tile improvements there are kept. Towns whose ConditionMarker is 255 are
        // skipped.
        if (improvement == 43 && owner == personIndex)
        {
            for (ushort otherIndex = 0; otherIndex < 128; otherIndex++)
            {
                round!.OtherCity = otherIndex;
                City other = Owner.World!.Towns![(int)otherIndex];
                if (other.ConditionMarker != byte.MaxValue && other.ParticipantIndex != owner)
                {
                    other.ShownExtent = other.TrueExtent;
                    ChartSightGrid sight = Owner.World!.ChartSight!;
                    int x = other.Place!.X;
                    int y = other.Place!.Y;
                    sight[x, y] = (sbyte)(sight[x, y] | (sbyte)(byte)(1 << (owner & 0x1F)));
                    Owner.MapOperations!.KeepKnownTileImprovements(other.Place!.X, other.Place!.Y);
                }
            }
            round!.OtherCity = 128;
        }
    }

    /// <summary>
    /// Lets the advisors choose for the person player's town when marker bit 0x10 is set and no
    /// special project is in production. It also needs either no stored shields, or a building
    /// completion just rejected (a building in production and round.Value at 65535). A pick of 99
    /// clears bit 0x10 and keeps the current item; any other pick replaces production and clears
    /// Again.
    /// </summary>
    private void AdviseHumanProduction(short townIndex)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        short owner = (short)CityTurn.Owner;
        if (owner != Owner.World!.PersonParticipantIndex || (town.ConditionMarker & 0x10) == 0 || SpecialProjects.IsSpecialProject(town.PresentMakingIndex) || (town.MaterialsTally != 0 && (town.PresentMakingIndex >= 0 || round!.Value != 65535)))
        {
            return;
        }
        round!.Value = Owner.Advisors!.PickCityProduction(owner, townIndex);
        DrawingBox!.TypefaceIndex = 2;
        if (round!.Value == 99)
        {
            town.ConditionMarker &= 239;
            return;
        }
        CityTurn.Again = 0;
        StopMakingUnit(town, owner);
        town.PresentMakingIndex = (sbyte)(byte)round!.Value;
        StartMakingUnit(town, owner);
    }

    /// <summary>
    /// Turns a computer player's gold into shields. Each rule below assigns round.Amount in turn,
    /// so a later matching rule overrides an earlier one; the last rule instead adds gold/512 when
    /// gold exceeds 2000. The town gains Amount shields and the player pays twice that. Example:
    /// with 3000 gold and a matching unit, Amount is 3000/64 = 46 plus 3000/512 = 5, so 51 shields
    /// cost 102 gold.
    /// </summary>
    private void BuyForComputerCity(short townIndex)
    {
        City city = Owner.World!.Towns![(int)townIndex];
        if (SpecialProjects.IsSpecialProject(city.PresentMakingIndex))
        {
            return;
        }
        short owner = (short)CityTurn.Owner;
        Player player = Owner.World!.Participants![(int)owner];
        if ((city.ConditionMarker & 0x10) != 0)
        {
            Owner.Computer!.PickNewCityProduction(townIndex);
        }
        round!.Amount = 0;
        ushort continent = Owner.MapOperations!.ObtainContinentIdentifier((short)round!.Horizontal, (short)round!.Vertical);
        // Approach comes from the owner's record for the continent at round.Horizontal and
        // round.Vertical, or is 0 when the continent number lies beyond Landmasses. A unit whose
        // word 30 equals approach 1, 2 or 5 gets gold/64.
        round!.Approach = (ushort)((continent < player.Landmasses!.Length) ? player.Landmasses[continent].Approach : 0);
        ushort approach = round!.Approach;
        if ((approach == 1 || approach == 2 || approach == 5) && round!.Value != 0 && city.PresentMakingIndex >= 0 && Tables!.UnitKindWord(city.PresentMakingIndex, 30) == approach)
        {
            round!.Amount = (ushort)(player.Gold / 64);
        }
        // Spaceship parts 22 to 24 get gold/128 when the person player's bit in the upper byte of
        // StarshipMarkers is set.
        if (((ushort)Owner.World.StarshipMarkers & (ushort)(1 << (byte)((Owner.World!.PersonParticipantIndex & 255) + 8 & 255))) != 0 && -city.PresentMakingIndex >= 22 && -city.PresentMakingIndex <= 24)
        {
            round!.Amount = (ushort)(player.Gold / 128);
        }
        // A building in a town with marker bit 1 and some shields stored is topped up by its
        // missing shields, clamped to between 0 and gold/8. The rule below, for improvement 1
        // (PresentMakingIndex -1), allows up to gold/3.
        if ((city.ConditionMarker & 1) != 0 && city.PresentMakingIndex < 0 && city.MaterialsTally != 0)
        {
            round!.Amount = (ushort)Owner.Helpers!.ClampValue((short)Tables!.BuildingWord(-city.PresentMakingIndex, 24) * (short)round!.CostFactor - city.MaterialsTally, 0, player.Gold / 8);
        }
        // A tile owner of -1 makes this sum 0. In that case, or when marker bit 0x10 is set, a
        // unit in progress can be bought up to gold/3.
        if ((ushort)(Owner.MapOperations!.ObtainTileOwner((short)round!.Horizontal, (short)round!.Vertical) + 1) == 0 || (city.ConditionMarker & 0x10) != 0)
        {
            if (city.PresentMakingIndex >= 0 && city.MaterialsTally != 0)
            {
                BuyShortfall(townIndex, player.Gold / 3);
            }
        }
        if (city.PresentMakingIndex == -1 && city.MaterialsTally != 0)
        {
            round!.Amount = (ushort)Owner.Helpers!.ClampValue((short)Tables!.BuildingWord(-city.PresentMakingIndex, 24) * (short)round!.CostFactor - city.MaterialsTally, 0, player.Gold / 3);
        }
        // A ConditionMarker of exactly 25, with no live troops of kind 25, buys the unit's
        // shortfall up to gold/4.
        if (city.ConditionMarker == 25 && player.LiveTroops![25] == 0 && city.MaterialsTally != 0)
        {
            BuyShortfall(townIndex, player.Gold / 4);
        }
        if (player.Gold > 2000)
        {
            round!.Amount = (ushort)(round!.Amount + (ushort)(player.Gold / 512));
        }
        city.MaterialsTally += (short)round!.Amount;
        player.Gold -= (short)(ushort)(round!.Amount << 1);
        city.ConditionMarker &= 239;
    }

    /// <summary>
    /// Sets round.Amount to the shields the unit in production still needs: its word 24 times
    /// CostFactor, minus MaterialsTally, clamped to between 0 and limit. It does not change gold.
    /// </summary>
    private void BuyShortfall(short townIndex, int limit)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        round!.Amount = (ushort)Owner.Helpers!.ClampValue((short)Tables!.UnitKindWord(town.PresentMakingIndex, 24) * (short)round!.CostFactor - town.MaterialsTally, 0, limit);
    }

    /// <summary>
    /// Codes -100, -101 and -102 name fixed outputs. Codes of 0 and up index unit texts, and other
    /// negative codes index building texts by their absolute value, both read from the data
    /// segment.
    /// </summary>
    public string ProductionName(sbyte making)
    {
        string result = making switch
        {
            -100 => "Wealth",
            -101 => "Research",
            -102 => "Food",
            >= 0 => Processor!.PullText(CentralProcessor.AsLinearAddress(Processor!.SegmentData.Word, GameTables.UnitText(making))),
            _ => Processor!.PullText(CentralProcessor.AsLinearAddress(Processor!.SegmentData.Word, GameTables.BuildingRecordText(-making))),
        };
        return result;
    }

    public void ManageProductionQueue(short townIndex)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        RemasterExtras extras = Owner.World!.Extras!;
        short ownerIndex = town.ParticipantIndex;
        byte[] array = Owner.VideoCard!.CaptureClassicScreen();
        while (true)
        {
            Owner.VideoCard!.RestoreClassicScreen(array);
            int queueCount = extras.QueueCount(townIndex, town);
            string menu = "Production queue (built after\nthe current item):\n";
            for (int i = 0; i < queueCount; i++)
            {
                menu = menu + " Remove " + (i + 1) + ". " + ProductionName(extras.QueueItem(townIndex, town, i)) + "\n";
            }
            menu += " Add an item...\n Clear the queue\n Done\n";
            Menu!.DisabledLines = 0;
            // At 5 items the Add line (index queueCount) is disabled. With an empty queue the
            // Clear line (index 1) is disabled.
            if (queueCount >= 5)
            {
                Menu!.DisabledLines |= (ushort)(1 << queueCount);
            }
            if (queueCount == 0)
            {
                Menu!.DisabledLines |= (ushort)(1 << queueCount + 1);
            }
            Owner.Startup!.ShowMouseCursor();
            DrawingBox!.TypefaceIndex = 1;
            ushort choice = Owner.Dialogs!.ShowMenu(menu, 96, 40, 1);
            Owner.Startup!.HideMouseCursor();
            if (choice == ushort.MaxValue || choice == queueCount + 2)
            {
                Owner.VideoCard!.RestoreClassicScreen(array);
                break;
            }
            if (choice < queueCount)
            {
                extras.RemoveAt(townIndex, town, (int)choice);
            }
            else if (choice == queueCount)
            {
                // Reuses the advisors' picker to choose a queue entry. Production and
                // ConditionMarker are saved, bit 0x10 is cleared for the call, and both are
                // restored afterwards, so adding an entry does not change what the town is making.
                // A cancelled pick, 99 or 98 adds nothing.
                sbyte presentMakingIndex = town.PresentMakingIndex;
                byte conditionMarker = town.ConditionMarker;
                town.ConditionMarker &= 239;
                Owner.Startup!.ShowMouseCursor();
                ushort pick = Owner.Advisors!.PickCityProduction(ownerIndex, townIndex);
                Owner.Startup!.HideMouseCursor();
                town.ConditionMarker = conditionMarker;
                town.PresentMakingIndex = presentMakingIndex;
                if (!Owner.Advisors!.LastPickCancelled && pick != 99 && pick != 98)
                {
                    extras.Enqueue(townIndex, town, (sbyte)(byte)pick);
                }
            }
            else
            {
                extras.ClearQueue(townIndex);
            }
        }
    }

    /// <summary>
    /// Dequeues entries until one passes CanBuildQueued and switches the town to it, discarding
    /// every entry that fails. Returns false once the queue runs dry, so an entry that became
    /// impossible, such as a wonder finished elsewhere, is dropped without notice.
    /// </summary>
    private bool AdvanceProductionQueue(short townIndex)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        RemasterExtras extras = Owner.World!.Extras!;
        short ownerIndex = town.ParticipantIndex;
        while (extras.QueueCount(townIndex, town) > 0)
        {
            sbyte next = extras.Dequeue(townIndex, town);
            if (CanBuildQueued(townIndex, next))
            {
                StopMakingUnit(town, ownerIndex);
                town.PresentMakingIndex = next;
                StartMakingUnit(town, ownerIndex);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Decides whether a queued code is still buildable. Special projects always are. A unit must
    /// be below 28 and have its technology word 32 known; when town bit 2 is clear, its word 14
    /// must also not be 2. A building needs its technology word 28 known, and must be absent (1 to
    /// 21), a spaceship part (22 to 24), or a wonder whose slot is still -1.
    /// </summary>
    private bool CanBuildQueued(short townIndex, sbyte making)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        short owner = town.ParticipantIndex;
        if (SpecialProjects.IsSpecialProject(making))
        {
            return true;
        }
        if (making >= 0)
        {
            return making < 28 && Owner.Advisors!.PlayerKnowsTechnology(owner, (short)Tables!.UnitKindWord(making, 32)) != 0 && ((town.ConditionMarker & 2) != 0 || Tables!.UnitKindWord(making, 14) != 2);
        }
        short improvement = (short)(-making);
        if (improvement < 1 || Owner.Advisors!.PlayerKnowsTechnology(owner, (short)Tables!.BuildingWord(improvement, 28)) == 0)
        {
            return false;
        }
        if (improvement <= 24)
        {
            if (improvement <= 21)
            {
                return !TestImprovement(townIndex, improvement);
            }
            return true;
        }
        return Owner.World!.MarvelTownIndex![improvement - 24] == -1;
    }

    /// <summary>
    /// Draws the town's improvements in the right-hand frame, one row every six pixels from
    /// Vertical 2. On the first page it lists the wonders held by this town before anything else.
    /// It then scans improvement bits from ListStart up to 23 and stops once 14 rows are drawn,
    /// setting ListFlags bit 2 and storing in ListEnd the item where it stopped.
    /// </summary>
    private void DrawImprovementList(short townIndex)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        DrawingBox!.TypefaceIndex = 2;
        DrawFrame(211, 1, 317, 97);
        round!.Selected = 2;
        round!.Vertical = 2;
        round!.WonderRows = 0;
        round!.ImprovementCount = 0;
        if (round!.ListStart == 0)
        {
            for (ushort wonder = 0; wonder < 21; wonder++)
            {
                round!.Item = wonder;
                if (Owner.World!.MarvelTownIndex![wonder + 1] == townIndex)
                {
                    round!.Value = (ushort)(wonder + 24);
                    DrawImprovementName(round!.Value, 63, true);
                    round!.WonderRows = Processor!.IncrementWord(round!.WonderRows);
                }
            }
            round!.Item = 21;
        }
        round!.ListEnd = 0;
        round!.Item = round!.ListStart;
        while ((short)round!.Item < 24)
        {
            ushort item = round!.Item;
            // Item is zero-based here: bit item is the bit CompleteImprovement sets for
            // improvement item+1. The same offset explains why DrawImprovementName draws icon
            // improvement+1.
            uint structureBit = (uint)(1 << (byte)(item & 0xFF));
            if ((ushort)((structureBit >> 16 & town.StructureMarkersHigh) | (structureBit & town.StructureMarkersLow)) != 0)
            {
                if ((short)round!.Selected >= 16)
                {
                    round!.ListFlags = (ushort)((round!.ListFlags | 2) & 0xFFFE);
                    round!.ListEnd = round!.Item;
                    break;
                }
                round!.ImprovementCount = (ushort)(round!.ImprovementCount + 1);
                Owner.Services!.DrawPictureToScreen(Screen!.Box, 309, (short)round!.Vertical + 1, Tables!.SpritePicture(11));
                DrawImprovementName(item, 56, false);
            }
            round!.Item = (ushort)(round!.Item + 1);
        }
    }

    /// <summary>
    /// Draws one row. When shrinkFirst is true the name is uppercased and then shrunk to width;
    /// otherwise it is shrunk and then uppercased. The icon alternates between x 213 and x 233 by
    /// the parity of Selected, and each call advances Vertical by 6 and Selected by 1.
    /// </summary>
    private void DrawImprovementName(ushort improvement, ushort width, bool shrinkFirst)
    {
        Owner.Words!.Set(GameTables.BuildingText((ushort)improvement));
        if (shrinkFirst)
        {
            Owner.Words!.Uppercase();
            Owner.BlockText!.ShrinkTextToWidth((ushort)47622, width);
        }
        else
        {
            Owner.BlockText!.ShrinkTextToWidth((ushort)47622, width);
            Owner.Words!.Uppercase();
        }
        Owner.TextPainter!.DrawTextToPrimaryScreen(Owner.Words!.ToString(), 253, (short)round!.Vertical + 2, 15);
        DrawResourceIcon((short)(improvement + 1), (short)((round!.Selected & 1) != 0 ? 213 : 233), (short)((short)round!.Vertical - 2));
        round!.Vertical = (ushort)(round!.Vertical + 6);
        round!.Selected = Processor!.IncrementWord(round!.Selected);
    }

    /// <summary>
    /// Draws the frame lines, plus the "More" label when the list was cut short. It then sets
    /// ProductionPrice, which DrawProductionBox depends on: for a unit, the word at data offset
    /// index*34 + 4418 (index 3 gives 4520); 1 for special projects; otherwise the building's
    /// record word 24.
    /// </summary>
    private void FinishImprovementList(short townIndex)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        Owner.VideoCard!.RenderLine(Screen!.Box, 231, 0, 250, 0, 0);
        Owner.VideoCard!.RenderLine(Screen!.Box, 231, 1, 250, 1, 1);
        if ((round!.ListFlags & 2) != 0)
        {
            DrawLabelBox(287, 88, 315, 96, GameTexts.TextMore, 9);
        }
        Owner.VideoCard!.SubstituteHue(Screen!.Box, 309, 2, 8, 96, 14, 12);
        if (town.PresentMakingIndex >= 0)
        {
            round!.ProductionPrice = Processor!.PullWord(Processor!.SegmentData.Word, (ushort)(town.PresentMakingIndex * 34 + 4394 + 24));
        }
        else if (SpecialProjects.IsSpecialProject(town.PresentMakingIndex))
        {
            round!.ProductionPrice = 1;
        }
        else
        {
            round!.ProductionPrice = Tables!.BuildingWordAt(-town.PresentMakingIndex * 30, 24);
        }
    }

    /// <summary>
    /// ShieldsPerRow is the price divided by 10 and rounded up, kept at least the stored
    /// shields/100 rounded up and at most 99. Price 60 with 0 stored gives (59/10)+1 = 6, since
    /// (-1/100)+1 is 1. Value becomes 80/CostFactor, the pixel width each row spreads over.
    /// DrawVertical holds the box height: price 60 at 6 per row gives 59/6*8+8 = 80.
    /// </summary>
    private void DrawProductionBox(short townIndex)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        short owner = (short)CityTurn.Owner;
        round!.ShieldsPerRow = (ushort)Owner.Helpers!.ClampValue((short)((((short)round!.ProductionPrice - 1) / 10) + 1), (short)(((town.MaterialsTally - 1) / 100) + 1), 99);
        short costFactor = (short)round!.CostFactor;
        // A zero CostFactor throws here rather than failing in the divisions below.
        if (costFactor == 0)
        {
            throw new Exception("Division by zero");
        }
        round!.Value = (ushort)(80 / costFactor);
        short shieldsPerRow = (short)round!.ShieldsPerRow;
        short rowBreadth = (short)(costFactor * (short)round!.Value);
        round!.DrawHorizontal = (ushort)((short)((shieldsPerRow * 8) - 8) / shieldsPerRow + rowBreadth);
        round!.DrawVertical = (ushort)((((short)round!.ProductionPrice - 1) / shieldsPerRow * 8) + 8);
        Owner.Services!.FloodBox(Screen!.Box, 230, 99, 90, (short)round!.DrawVertical + 19, 1);
        // Only the person player gets the buttons. The QUE label's last argument is 10 instead of
        // 9 when the queue holds entries.
        if (owner == Owner.World!.PersonParticipantIndex)
        {
            DrawLabelBox(231, 106, 263, 114, (GameText)(ushort)((town.ConditionMarker & 0x10) != 0 ? 9775 : 9781), 9);
            DrawLabelBox(265, 106, 283, 114, new GameText((ushort)0, "QUE"), (ushort)((Owner.World!.Extras!.QueueCount(townIndex, town) > 0) ? 10 : 9));
            DrawLabelBox(300, 106, 317, 114, GameTexts.TextBuy, 9);
        }
        // A unit draws a sprite chosen by unit index plus owner times 32 plus 64. Any other code
        // draws a centred name shrunk to 86 pixels.
        if (town.PresentMakingIndex >= 0)
        {
            Owner.Services!.DrawPictureToScreen(Screen!.Box, 284, 100, Tables!.SpritePicture((byte)town.PresentMakingIndex + (owner << 5) + 64));
            return;
        }
        if (town.PresentMakingIndex == -100)
        {
            Owner.Words!.Set("Wealth");
            Owner.BlockText!.ShrinkTextToWidth((ushort)47622, 86);
            Owner.TextPainter!.DrawCenteredTextToPrimaryScreen(Owner.Words!.ToString(), 274, 100, 15);
            return;
        }
        if (town.PresentMakingIndex == -101)
        {
            Owner.Words!.Set("Research");
            Owner.BlockText!.ShrinkTextToWidth((ushort)47622, 86);
            Owner.TextPainter!.DrawCenteredTextToPrimaryScreen(Owner.Words!.ToString(), 274, 100, 15);
            return;
        }
        if (town.PresentMakingIndex == -102)
        {
            Owner.Words!.Set("Food");
            Owner.BlockText!.ShrinkTextToWidth((ushort)47622, 86);
            Owner.TextPainter!.DrawCenteredTextToPrimaryScreen(Owner.Words!.ToString(), 274, 100, 15);
            return;
        }
        Owner.Words!.Set(GameTables.BuildingRecordText(-town.PresentMakingIndex));
        Owner.BlockText!.ShrinkTextToWidth((ushort)47622, 86);
        Owner.TextPainter!.DrawCenteredTextToPrimaryScreen(Owner.Words!.ToString(), 274, 100, 15);
    }

    /// <summary>
    /// Draws one shield per stored material, unless a special project is in production. Each row
    /// holds CostFactor × ShieldsPerRow shields spread over Value pixels. With CostFactor 2,
    /// ShieldsPerRow 6 and Value 40, shield 13 sits at x 232 + 1*40/6 = 238 and y 117 + 8 = 125.
    /// </summary>
    private void DrawShieldsInBox(short townIndex)
    {
        City city = Owner.World!.Towns![(int)townIndex];
        FillBoxWithMotif(231, 116, 88, (short)round!.DrawVertical + 1);
        if (!SpecialProjects.IsSpecialProject(city.PresentMakingIndex))
        {
            ushort index;
            for (index = 0; city.MaterialsTally > index; index++)
            {
                round!.Index = index;
                Owner.Services!.DrawPictureToScreen(Screen!.Box, (short)round!.Index % ((short)round!.CostFactor * (short)round!.ShieldsPerRow) * (short)round!.Value / (short)round!.ShieldsPerRow + 232, (short)round!.Index / ((short)round!.CostFactor * (short)round!.ShieldsPerRow) * 8 + 117, Tables!.SpritePicture(9));
            }
            round!.Index = index;
        }
    }

    /// <summary>
    /// Value is the horizontal step, 80/TrueExtent clamped to 1..8, or 1 for size 0. DrawVertical
    /// is the row height, 80/CostFactor. Each row holds TrueExtent+1 grain icons, and GrainTally is
    /// clamped to (TrueExtent+1)*CostFactor, so at most CostFactor rows fill. Example: size 4 gives
    /// step 8; with CostFactor 2 the row height is 40, and icon 7 lands at x 2*8+4 = 20, y 40+116 =
    /// 156.
    /// </summary>
    private void DrawFoodBox(short townIndex)
    {
        City town = Owner.World!.Towns![(int)townIndex];
        round!.Value = (town.TrueExtent == 0) ? (ushort)1 : (ushort)Owner.Helpers!.ClampValue(80 / town.TrueExtent, 1, 8);
        short cf = (short)round!.CostFactor;
        if (cf == 0)
        {
            throw new Exception("Division by zero");
        }
        round!.DrawVertical = (ushort)(80 / cf);
        Owner.Services!.FloodBox(Screen!.Box, 2, 106, 91, (short)((short)round!.CostFactor * (short)round!.DrawVertical) + 12, 1);
        Owner.TextPainter!.DrawTextToPrimaryScreen(GameTexts.TextFoodStorage, 8, 108, 15);
        FillBoxWithMotif(3, 115, (short)(town.TrueExtent * (short)round!.Value) + 9, (short)(((short)round!.CostFactor * (short)round!.DrawVertical) + 2));
        // A granary adds a line across the box at y 155.
        if (town.Has(CityStructure.Granary))
        {
            Owner.VideoCard!.RenderLine(Screen!.Box, 5, 155, (short)(town.TrueExtent * (short)round!.Value) + 9, 155, 1);
        }
        ushort index = 0;
        while (true)
        {
            round!.Index = index;
            if ((short)Owner.Helpers!.ClampValue(town.GrainTally, 0, (town.TrueExtent + 1) * (short)round!.CostFactor) <= (short)index)
            {
                break;
            }
            short rowLength = (short)(town.TrueExtent + 1);
            Owner.Services!.DrawPictureToScreen(Screen!.Box, (short)round!.Index % rowLength * (short)round!.Value + 4, (short)((short)round!.Index / rowLength) * (short)round!.DrawVertical + 116, Tables!.SpritePicture(8));
            index++;
        }
    }
}
