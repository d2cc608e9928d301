/*
 * Transfers a captured town from one civilization to another and applies everything that follows
 * from the capture. SeizeCity runs the sequence: plunder is computed while the town still belongs
 * to its former owner, then the town is razed or shrunk, gold moves, ownership changes, the
 * capture is announced, a technology is taken, and stray units are removed.
 * ChooseTechnologyToTake, DestroySpaceship and the private helpers are steps in that sequence.
 * FoundTradeRoute is a separate entry point that pays a caravan's revenue and may record the route
 * in the caravan's home town. ObtainCityLabel writes town names into the shared text buffer that
 * the dialogs display.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.Game.Towns;

/// <summary>
/// Game component that handles town capture, spaceship loss, technology seizure and caravan trade
/// routes, with all state read from and written to Owner.World.
/// </summary>
public class CityCapture : GameComponent, ICityCapture
{
    public CityCapture(IGameEngine owner) : base(owner)
    {
    }

    /// <summary>
    /// Returns early for an index outside the town table, an empty slot, a town whose
    /// ConditionMarker is 255, or a town the captor already owns. A nonzero marker gives a lighter
    /// capture: no random structure loss, no split check, and the town shrinks only if its extent
    /// is above 1.
    /// </summary>
    public void SeizeCity(short participantIndex, short townIndex, ushort marker)
    {
        using JournalScope scope = Processor.Journal.Scope($"SeizeCity({participantIndex}, {townIndex}, {marker})");

        if (townIndex < 0 || townIndex >= Owner.World.Towns.Length)
            return;

        short viewingParticipant = Owner.World.PersonParticipantIndex;
        City city = Owner.World.Towns[townIndex];
        if (city == null
            || city.ConditionMarker == 255
            || city.ParticipantIndex == participantIndex)
            return;

        ushort formerParticipant = (ushort)city.ParticipantIndex;
        ushort horizontalLocation = (ushort)(short)city.Place.X;
        ushort verticalLocation = (ushort)(short)city.Place.Y;

        // The two TouchParticipantTimeLeft writes are one-sided: -2 goes to the former owner when
        // the human captures, and -1 goes to the captor when the human loses the town.
        if (participantIndex == viewingParticipant)
            Owner.World.Participants[formerParticipant].TouchParticipantTimeLeft = -2;

        // A split is considered only when the human is not the loser. All of these must hold:
        // marker 0, a GrandTown structure, more than four towns for the former owner, and a viewer
        // whose Standing is lower than the former owner's.
        if (formerParticipant != (ushort)viewingParticipant)
        {
            bool hasGrandTown = city.Has(CityStructure.GrandTown);
            bool lacksProduction = (byte)city.PresentMakingIndex == 255;
            bool fullSeizure = marker == 0;
            bool viewerBelowFormer = Owner.World.Participants[viewingParticipant].Standing < Owner.World.Participants[formerParticipant].Standing;
            bool formerAtLeastFiveCities = Owner.World.Participants[formerParticipant].TownTally > 4;
            if ((hasGrandTown
                    || lacksProduction)
                && fullSeizure
                && hasGrandTown
                && formerAtLeastFiveCities
                && viewerBelowFormer)
                SplitCapturedCivilization(participantIndex, city, (short)formerParticipant);
        }

        // Losing a GrandTown town always ends the former owner's spaceship, whether or not a split
        // happened.
        if (city.Has(CityStructure.GrandTown))
            DestroySpaceship((short)formerParticipant);

        if (formerParticipant == (ushort)viewingParticipant)
            Owner.World.Participants[participantIndex].TouchParticipantTimeLeft = -1;

        // Computed before ownership changes, because ComputeCityPlunder reads the town's current
        // owner. It is clamped to the loser's gold. For example, a computed 90 against 40 gold
        // gives 40.
        short plunder = (short)Owner.Helpers.ClampValue((short)ComputeCityPlunder(townIndex), 0, Owner.World.Participants[formerParticipant].Gold);

        // BarbariansRazeCity sets TrueExtent to 0 when it razes, so the later TrueExtent checks
        // skip the marking and production steps for a razed town.
        if (!BarbariansRazeCity(participantIndex, townIndex, horizontalLocation, verticalLocation))
        {
            city.MaterialsTally = 0;
            city.ConditionMarker &= 174;
            city.StructureMarkersLow &= 64438;
            if (marker == 0)
            {
                // DrawInteger(2) picks one of two shifts of the low structure mask. High
                // structures are cleared only on a full (marker 0) capture.
                int displayedInConsole = Owner.Runtime.Dice.DrawInteger(2);
                city.StructureMarkersLow &= (ushort)(43690 >> (byte)displayedInConsole);
                city.StructureMarkersHigh &= 0;
            }
            // With marker 0 the town always loses one extent. Otherwise it loses one only while
            // above 1, so a nonzero-marker capture never empties a size-1 town.
            if (marker == 0 || city.TrueExtent > 1)
            {
                --city.TrueExtent;
                if (city.TrueExtent < 1)
                    Owner.Advisors.FinalizeProduction(townIndex, horizontalLocation, verticalLocation);
            }
        }

        Owner.World.Participants[formerParticipant].Gold -= plunder;

        // Participant 0 takes gold from the loser but receives none of it.
        if (participantIndex != 0)
            Owner.World.Participants[participantIndex].Gold += plunder;

        if (city.TrueExtent != 0)
            MarkCapturedCity(participantIndex, city, horizontalLocation, verticalLocation);

        // Ownership changes only here, after plunder, razing and marking, and before the
        // announcement and technology steps, which already see the new owner.
        city.ParticipantIndex = (short)(sbyte)participantIndex;
        if (participantIndex == viewingParticipant || formerParticipant == (ushort)viewingParticipant)
            AnnounceCapture(participantIndex, townIndex, (short)formerParticipant, horizontalLocation, verticalLocation, plunder);
        else
            ReportCaptureBySpies(participantIndex, townIndex, (short)formerParticipant);

        ChooseTechnologyToTake(participantIndex, (short)formerParticipant);
        Owner.MapOperations.MapAssignCityOwner(participantIndex, (short)horizontalLocation, (short)verticalLocation);

        // Scans all 128 troop slots of the former owner, each 12 bytes, with 1536 bytes per
        // participant. Slots whose byte 3 is 255 are skipped. A unit is destroyed when byte 11
        // names this town and the unit stands off the town's tile (bytes 1 and 2), or when the
        // town has been emptied.
        for (ushort troopIndex = 0; troopIndex < 128; ++troopIndex)
        {
            ushort troopOffset = (ushort)(1536 * formerParticipant + 12 * troopIndex);
            if (Troops.PullAt(troopOffset, 3) != byte.MaxValue && (sbyte)Troops.PullAt(troopOffset, 11) == townIndex
                && (Troops.PullAt(troopOffset, 1) != (byte)city.Place.X || Troops.PullAt(troopOffset, 2) != (byte)city.Place.Y || city.TrueExtent == 0))
                Owner.UnitOperations.DestroyUnit((short)formerParticipant, (short)troopIndex);
        }

        // RegimeKind below 4 sets bit 1 of ConditionMarker on a town the human has just captured.
        if (participantIndex == viewingParticipant && Owner.World.Participants[viewingParticipant].RegimeKind < 4)
            city.ConditionMarker |= 1;

        // For a surviving town, the former owner's count for the item in production is
        // decremented. The human gets the town screen, and a computer captor has production chosen
        // by PickCityProduction and counted under the new owner.
        if (city.TrueExtent != 0)
        {
            if (city.PresentMakingIndex >= 0)
                Owner.World.Participants[formerParticipant].TroopsInsideMaking[city.PresentMakingIndex]--;

            if (participantIndex == viewingParticipant)
            {
                Owner.CityOperations.HandleCity(townIndex, 1);
                Owner.TurnHooks.RepaintMainScreen();
            }
            else
            {
                city.PresentMakingIndex = 0;
                city.PresentMakingIndex = (sbyte)Owner.Advisors.PickCityProduction(participantIndex, townIndex);
                if (city.PresentMakingIndex >= 0)
                    Owner.World.Participants[participantIndex].TroopsInsideMaking[city.PresentMakingIndex]++;
            }
        }

        // Called with the former owner and captor on every capture that gets past the early
        // returns.
        Owner.NewGameWizard.DestroyCivilization((short)formerParticipant, participantIndex);
    }

    /// <summary>
    /// Each participant has two bits in StarshipMarkers: bit n and bit n+8. A dialog appears only
    /// when bit n+8 is set, and bit n then selects which of two text entries is shown. Both bits
    /// are cleared and ClearSpaceshipContent runs regardless.
    /// </summary>
    public void DestroySpaceship(short participantIndex)
    {
        using JournalScope scope = Processor.Journal.Scope($"EliminateSpaceship({participantIndex})");

        ushort participantMask = (ushort)(1 << participantIndex);
        ushort arrivalMask = (ushort)(1 << participantIndex + 8);
        Message(Tables.CivilizationName(participantIndex)).Text(" spaceship\n");
        if ((Owner.World.StarshipMarkers & arrivalMask) != 0)
        {
            Owner.Words.Append((Owner.World.StarshipMarkers & participantMask) != 0
                ? (ushort)10442
                : (ushort)10461);
            Owner.TurnHooks.ShowDialog(47622, 100, 80);
        }

        Owner.World.StarshipMarkers &= (short)~participantMask;
        Owner.World.StarshipMarkers &= (short)~arrivalMask;
        Owner.NewGameWizard.ClearSpaceshipContent(participantIndex);
    }

    /// <summary>
    /// The branch keeps gold times extent within 16 bits. For gold 300, extent 5 and
    /// GrandTownExtent 19 (bracket 20), 32000/5 = 6400 exceeds 300, so the result is 300*5/20 = 75.
    /// For gold 10000 and extent 8, 4000 does not exceed 10000, so the result is (10000/20)*8 =
    /// 4000.
    /// </summary>
    public ushort ComputeCityPlunder(short townIndex)
    {
        using JournalScope scope = Processor.Journal.Scope($"ComputeCityPlunder({townIndex})");
        short townExtent = Owner.World.Towns[townIndex].TrueExtent;
        Player player = Owner.World.Participants[Owner.World.Towns[townIndex].ParticipantIndex];
        short extentBracket = (short)(player.GrandTownExtent + 1);
        return (ushort)(CentralProcessor.SignedQuotient(32000, townExtent) > player.Gold
            ? CentralProcessor.SignedQuotient((short)(player.Gold * townExtent), extentBracket)
            : (short)(CentralProcessor.SignedQuotient(player.Gold, extentBracket) * townExtent));
    }

    /// <summary>
    /// Does nothing if either side is participant 0. Candidates are technologies the second side
    /// knows and the first does not, scanned from index 71 down to 0.
    /// </summary>
    public void ChooseTechnologyToTake(short firstParticipantIndex, short secondParticipantIndex)
    {
        using JournalScope scope = Processor.Journal.Scope($"ChooseTechnologyToTake({firstParticipantIndex}, {secondParticipantIndex})");

        ushort knownTechnology = 0;
        if (firstParticipantIndex != 0 && secondParticipantIndex != 0)
        {
            ushort visibleSelectionCount = 0;
            ushort[] availableTechnologyIndices = new ushort[72];
            Owner.Words.Set("Select one...\n ");
            short technologyInformation = -1;
            for (short technologyIndex = 71; technologyIndex >= 0; --technologyIndex)
            {
                if (Owner.Advisors.PlayerKnowsTechnology(firstParticipantIndex, technologyIndex) != 0
                    || Owner.Advisors.PlayerKnowsTechnology(secondParticipantIndex, technologyIndex) == 0)
                    continue;

                Owner.Words.Append(GameTables.TechnologyText(technologyIndex));
                Owner.Words.Append("\n ");
                ++visibleSelectionCount;
                availableTechnologyIndices[visibleSelectionCount - 1] = (ushort)technologyIndex;
                // The automatic pick is the candidate with the highest ObtainTechnologyInformation
                // value. Because ties continue, the first found wins, which is the higher index.
                if ((short)Owner.Advisors.ObtainTechnologyInformation(firstParticipantIndex, (ushort)technologyIndex) <= technologyInformation)
                    continue;

                technologyInformation = (short)Owner.Advisors.ObtainTechnologyInformation(firstParticipantIndex, (ushort)technologyIndex);
                knownTechnology = (ushort)technologyIndex;
            }

            if (visibleSelectionCount != 0)
            {
                // A human taker chooses from a dialog that repeats until it returns something
                // other than ushort.MaxValue. The dialog's position maps into
                // availableTechnologyIndices, and the method returns without
                // RefreshCityProduction.
                if (firstParticipantIndex == Owner.World.PersonParticipantIndex)
                {
                    ushort selectionIndex;
                    do
                    {
                        selectionIndex = King.Answer == ushort.MaxValue ? Owner.TurnHooks.ShowDialog(47622, 80, 32) : Owner.Audience.ShowKingDialog(47622, 20, 139);
                    }
                    while (selectionIndex == ushort.MaxValue);

                    short chosenTechnologyIndex = (short)availableTechnologyIndices[selectionIndex];
                    Owner.Advisors.EarnTechnology(firstParticipantIndex, chosenTechnologyIndex, secondParticipantIndex);

                    return;
                }

                // A computer taker always gets the automatic pick. A human victim only sees a
                // notice before the technology is granted.
                if (secondParticipantIndex == Owner.World.PersonParticipantIndex)
                {
                    Owner.Words.Set(Tables.CivilizationPlural(firstParticipantIndex));
                    Owner.Words.Append(" take\n");
                    Owner.Words.Append(GameTables.TechnologyText(knownTechnology));
                    Owner.Words.Append(".\n");
                    if (King.Answer == ushort.MaxValue)
                        Owner.TurnHooks.ShowDialog(47622, 80, 80);
                    else
                        Owner.Audience.ShowKingDialog(47622, 20, 139);
                }

                Owner.Advisors.EarnTechnology(firstParticipantIndex, (short)knownTechnology, secondParticipantIndex);
                Owner.Computer.RefreshCityProduction(firstParticipantIndex, ushort.MaxValue);
            }
        }
    }

    /// <summary>
    /// Copies the 13 bytes of the town's label straight into data memory at 47622 plus the current
    /// Words length, the same base that ShowDialog receives. The label therefore follows the text
    /// already built, but Owner.Words.Length does not grow. A townIndex of -1 appends NONE instead.
    /// </summary>
    public void ObtainCityLabel(short townIndex)
    {
        using JournalScope scope = Processor.Journal.Scope($"ObtainCityLabel({townIndex})");
        if (townIndex != -1)
        {
            byte labelIndex = Owner.World.Towns[townIndex].LabelIndex;
            ushort materializationLocation = (ushort)(47622 + Owner.Words.Length);
            for (int offset = 0; offset < 13; ++offset)
                Processor.EmitByte(Processor.SegmentData.Word, (ushort)(materializationLocation + offset), (byte)Owner.World.TownLabels[labelIndex][offset]);
        }
        else
            Owner.Words.Append("NONE");
    }

    public short WaitForKeyPressOrMouseClick()
    {
        using JournalScope scope = Processor.Journal.Scope("AwaitForKeyPressOrMouseClick()");
        // After WaitForKey, polls the mouse until the pointer state is nonzero or a key is
        // waiting. A mouse press returns 0. A key read of 0 is followed by a second read, whose
        // value is returned.
        Owner.TurnLogic.WaitForKey();
        do
            Owner.Startup.ReadMouseState();
        while (Owner.MenuPointerState == 0 && Owner.Runtime.KeyAvailable() == 0);

        short key = 0;
        if (Owner.MenuPointerState == 0 && (key = Owner.Runtime.ReadKey()) == 0)
            key = Owner.Runtime.ReadKey();

        return key;
    }

    /// <summary>
    /// The caravan's home town comes from byte 11 of its unit record. Revenue is (sum of
    /// RootCommerce) times (distance + 10), divided by 24, then halved for the same continent and
    /// halved again if the destination is the caravan owner's. For example, commerce 10 and
    /// distance 20 give 300/24 = 12, then 6 and 3.
    /// </summary>
    public ushort FoundTradeRoute(short participantIndex, short troopIndex, short townIndex)
    {
        using JournalScope scope = Processor.Journal.Scope($"FoundTradeRoute({participantIndex}, {troopIndex}, {townIndex})");

        ushort loadedTownIndex = (ushort)new UnitMemory(Processor).PullSigned(participantIndex, troopIndex, 11);
        City city1 = Owner.World.Towns[townIndex];
        City city2 = Owner.World.Towns[loadedTownIndex];
        int distance = Owner.Helpers.ObtainDistance(city1.Place.X, city2.Place.X, city1.Place.Y, city2.Place.Y);
        short routeRevenue = (short)((city2.RootCommerce + city1.RootCommerce) * (short)(distance + 10));
        short routeRevenue1 = (short)(routeRevenue / 24);

        short onContinentCityColumn = (short)city2.Place.X;
        if (Owner.MapOperations.ObtainContinentIdentifier(onContinentCityColumn, city2.Place.Y) == Owner.MapOperations.ObtainContinentIdentifier(city1.Place.X, city1.Place.Y))
            routeRevenue1 /= 2;

        if (city1.ParticipantIndex == participantIndex)
            routeRevenue1 /= 2;

        // Each of technologies 49 and 38 known by the destination's owner removes a third, rounded
        // down: 12 becomes 8, then 6.
        if (Owner.Advisors.PlayerKnowsTechnology(city1.ParticipantIndex, 49) != 0)
            routeRevenue1 -= (short)(routeRevenue1 / 3);

        if (Owner.Advisors.PlayerKnowsTechnology(city1.ParticipantIndex, 38) != 0)
            routeRevenue1 -= (short)(routeRevenue1 / 3);

        // The same amount is added to both Gold and InquiryHeadway. The method always returns 1.
        Owner.World.Participants[participantIndex].Gold += routeRevenue1;
        Owner.World.Participants[participantIndex].InquiryHeadway += routeRevenue1;

        if (participantIndex == Owner.World.PersonParticipantIndex)
        {
            Message(Processor.PullGlobalWord((ushort)(((troopIndex & 7) << 1) + 6514))).Text(" caravan from ");
            ObtainCityLabel((short)loadedTownIndex);
            Owner.Words.Append("\narrives in ");
            ObtainCityLabel(townIndex);
            Owner.Words.Append("\nTrade route established\nRevenue: $");
            Owner.Words.Append(Owner.Runtime.IntegerToText(routeRevenue1, 10));
            Owner.Words.Append(".\n");
            Owner.TurnHooks.ShowDialog(47622, 80, 80);
            Owner.TurnHooks.DrawStatusBar();
        }

        // The home town keeps up to three route partners in CommerceTownIndices. This route
        // replaces the partner with the lowest RouteTrade value below the new route's value, with
        // empty slots counting as -1. If the destination is already listed, nothing changes.
        Owner.UnitOperations.DestroyUnit(participantIndex, troopIndex);
        short revenue = RouteTrade(townIndex, participantIndex);
        int commerceTownIndex = -1;
        for (int index = 0; index < 3; ++index)
        {
            ushort loadedCommerceTownIndex = (byte)city2.CommerceTownIndices[index];
            if (loadedCommerceTownIndex == (ushort)townIndex)
            {
                commerceTownIndex = -1;
                break;
            }
            short referencedRevenue = loadedCommerceTownIndex == byte.MaxValue ? (short)-1 : RouteTrade((short)loadedCommerceTownIndex, participantIndex);
            if (referencedRevenue < revenue)
            {
                revenue = referencedRevenue;
                commerceTownIndex = index;
            }
        }

        if (commerceTownIndex != -1)
            city2.CommerceTownIndices[commerceTownIndex] = (sbyte)townIndex;

        return 1;
    }

    /// <summary>
    /// If DivideCivilization returns nonzero, the town is left untouched. Otherwise the town is
    /// assigned to the captor only while ComputeDistanceToCapital runs for the former owner, and
    /// the returned town's production is set to -1. The town is then handed back, because SeizeCity
    /// changes ownership itself later.
    /// </summary>
    private void SplitCapturedCivilization(short participantIndex, City town, short formerIndex)
    {
        if (Owner.Secession.DivideCivilization(formerIndex) != 0)
            return;

        town.ParticipantIndex = (short)(sbyte)participantIndex;
        ushort capitalIndex = Owner.Secession.ComputeDistanceToCapital(formerIndex);
        Owner.World.Towns[capitalIndex].PresentMakingIndex = -1;
        town.ParticipantIndex = (short)(sbyte)formerIndex;
    }

    /// <summary>
    /// Applies only to captures by participant 0. It reads the kind of participant 0's unit on the
    /// tile, and the town is not razed if that kind's word 20 exceeds 2 or NoConquestAnimation is
    /// set.
    /// </summary>
    private bool BarbariansRazeCity(short participantIndex, short townIndex, ushort horizontalLocation,
        ushort verticalLocation)
    {
        if (participantIndex != 0)
            return false;

        ushort defenderUnitIndex = (ushort)(12 * Owner.MapOperations.ObtainUnitAtTile((short)horizontalLocation, (short)verticalLocation));
        sbyte defenderUnitKindIndex = (sbyte)Troops.PullAt((ushort)(1536 * participantIndex) + defenderUnitIndex, 3);
        if ((short)Tables.UnitKindWord(defenderUnitKindIndex, 20) > 2 || Turn.NoConquestAnimation != 0)
            return false;

        // Razing finalizes the town and sets TrueExtent to 0, which SeizeCity treats as a removed
        // town.
        Owner.Advisors.FinalizeProduction(townIndex, horizontalLocation, verticalLocation);
        Owner.World.Towns[townIndex].TrueExtent = 0;
        return true;
    }

    /// <summary>
    /// Records replay entry 9 and releases the captor's strategic location at the town. It then
    /// marks 20 surrounding offsets for the captor; TunePosition adjusts only the horizontal
    /// coordinate, and 80 is added to it before AssignDot.
    /// </summary>
    private void MarkCapturedCity(short participantIndex, City town, ushort horizontalLocation, ushort verticalLocation)
    {
        Owner.UnitOperations.AttachReplayContent(9, (byte)participantIndex, town.LabelIndex, (byte)horizontalLocation,
            (byte)verticalLocation);
        Owner.Computer.DisableStrategicLocation(participantIndex, 0, (short)horizontalLocation, (short)verticalLocation, 4);
        town.ConditionMarker &= 155;
        for (ushort offset = 0; offset < 20; ++offset)
        {
            ushort adjustedHorizontalLocation = (ushort)Owner.Routing.TunePosition((short)Tables.DirectionHorizontal(offset) + (short)horizontalLocation);
            ushort adjustedVerticalLocation = (ushort)(Tables.DirectionVertical(offset) + verticalLocation);
            Owner.Services.AssignDot(2, (short)adjustedHorizontalLocation + 80, (short)adjustedVerticalLocation, (ushort)participantIndex);
        }
    }

    private void AnnounceCapture(short participantIndex, short townIndex, short formerIndex,
        ushort horizontalLocation, ushort verticalLocation, short plunder)
    {
        short personParticipantIndex = Owner.World.PersonParticipantIndex;
        City town = Owner.World.Towns[townIndex];
        Owner.MapOperations.KeepKnownTileImprovements(horizontalLocation, verticalLocation);
        // The map pans only when the human is the loser; the tile is redrawn either way.
        if (formerIndex == personParticipantIndex)
            Owner.UnitOperations.PanMapToPosition(personParticipantIndex, horizontalLocation,
                verticalLocation);

        Owner.MapOperations.DrawMapTile(horizontalLocation, verticalLocation);
        Message(Tables.CivilizationPlural(participantIndex)).Text(" capture\n");
        ObtainCityLabel(townIndex);
        Owner.Words.Append(". ");
        Owner.Words.Append(Owner.Runtime.IntegerToText(plunder, 10));
        Owner.Words.Append(" gold\npieces plundered.\n");
        Owner.Services.PerformSound(Tables.LeaderWord(Owner.World.Participants[participantIndex].ChiefVisuals,
                54), 0);
        // Bit 8 of SessionPreferenceMarkers selects the animated city scene between two disk
        // prompts; otherwise the newspaper is shown.
        if ((Owner.World.SessionPreferenceMarkers & 8) != 0)
        {
            Owner.Startup.HideMouseCursor();
            Owner.CityScene.ShowCityScreen(townIndex, -2);
            Owner.Startup.ShowMouseCursor();
            Owner.Startup.AskForDisk(1, 1);
            Owner.CityScene.DrawCitySceneryForPlayer(participantIndex);
            Owner.Startup.AskForDisk(0, 1);
            Owner.TurnHooks.RepaintMainScreen();
        }
        else
            Owner.Paper.ShowNewspaper(townIndex);

        Owner.Services.PerformSound(1, 0);
        // The human captor's shown extent resets to 0, while other viewers see TrueExtent.
        town.ShownExtent = participantIndex == personParticipantIndex ? (sbyte)0 : town.TrueExtent;
    }

    /// <summary>
    /// Shown only when the human's relations entry for either the captor or the loser has bit 64
    /// set. The text entry depends on whether the town survived.
    /// </summary>
    private void ReportCaptureBySpies(short participantIndex, short townIndex, short formerIndex)
    {
        ushort[] relations = Owner.World.Participants[Owner.World.PersonParticipantIndex].Relations;
        if ((relations[participantIndex] & 64) == 0 && (relations[formerIndex] & 64) == 0)
            return;

        Screen.DialogStyle = 0;
        GameMessage gameMessage = Message("Spies report:\n");
        gameMessage = gameMessage.Text(Tables.CivilizationPlural((ushort)participantIndex));
        gameMessage = gameMessage.Text(Owner.World.Towns[townIndex].TrueExtent != 0 ? (ushort)10387 : (ushort)10401);
        gameMessage = gameMessage.Text(Tables.CivilizationName((ushort)formerIndex));
        gameMessage.Text(" city\nof ");
        ObtainCityLabel(townIndex);
        Owner.Words.Append(".\n");
        Owner.TurnHooks.ShowDialog(47622, 100, 80);
    }

    /// <summary>
    /// A town owned by someone other than the caravan owner counts double: commerce 5 becomes 10.
    /// </summary>
    private short RouteTrade(short townIndex, short participantIndex)
    {
        short rootCommerce = Owner.World.Towns[townIndex].RootCommerce;
        if (Owner.World.Towns[townIndex].ParticipantIndex != participantIndex)
            return (short)(rootCommerce << 1);

        return rootCommerce;
    }
}
