/*
 * Splits one participant into two civilizations. The public entry runs a private pipeline that
 * takes the first empty slot as the rebel and raises it as a new civilization. It then hands the
 * rebel whole continents, or failing that the towns farthest from the old capital, and moves units
 * that now belong to the rebel. Last it picks a capital for each side from town distances. All
 * state lives in Owner.World and in the Troops byte table, which holds 12-byte troop records in
 * 1536-byte blocks per participant.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.Game.Diplomacy;

public class CivilWar : GameComponent, ICivilWar
{
    public CivilWar(IGameEngine owner) : base(owner)
    {
    }

    /// <summary>
    /// Returns 1 when the split happened and 0 when it did not.
    /// </summary>
    public ushort DivideCivilization(short participantIndex)
    {
        using JournalScope callScope = Processor.Journal.Scope($"DivideCivilization({participantIndex})");

        return SplitCivilization(participantIndex);
    }

    /// <summary>
    /// Gives a town to a participant by changing its owner, updating map ownership at its tile and
    /// adding its TrueExtent to that participant's GrandTownExtent.
    /// </summary>
    public void AssignCityOwner(short townIndex, short participantIndex)
    {
        using JournalScope callScope = Processor.Journal.Scope($"AssignCityOwner({townIndex}, {participantIndex})");

        Owner.World.Towns[townIndex].ParticipantIndex = participantIndex;

        Owner.MapOperations.MapAssignCityOwner(
            participantIndex,
            Owner.World.Towns[townIndex].Place.X,
            Owner.World.Towns[townIndex].Place.Y);

        Owner.World.Participants[participantIndex].GrandTownExtent += Owner.World.Towns[townIndex].TrueExtent;
    }

    /// <summary>
    /// Picks the live town of the participant whose summed distance to the participant's other live
    /// towns is smallest. With three towns where the middle one is 2 from each end, the ends sum to
    /// 2+4=6 and the middle to 2+2=4, so the middle wins. Returns 65535 when the participant has no
    /// live town.
    /// </summary>
    public ushort ComputeDistanceToCapital(short participantIndex)
    {
        using JournalScope callScope = Processor.Journal.Scope($"ObtainDistanceToCapital({participantIndex})");

        short shortestSum = 32767;

        ushort capitalIndex = 65535;

        for (int candidateIndex = 0; candidateIndex < 128; candidateIndex++)
        {
            City candidate = Owner.World.Towns[candidateIndex];

            // A ConditionMarker of 255 marks an unused town slot.
            if (candidate.ParticipantIndex != participantIndex || candidate.ConditionMarker == 255)
                continue;

            short sum = 0;

            for (int otherIndex = 0; otherIndex < 128; otherIndex++)
            {
                City other = Owner.World.Towns[otherIndex];

                if (other.ParticipantIndex == participantIndex && other.ConditionMarker != 255)
                    sum += (short)Owner.Helpers.ObtainDistance(
                        candidate.Place.X, other.Place.X,
                        candidate.Place.Y, other.Place.Y);
            }

            // The comparison is strict, so on a tie the lower town index stays.
            if (sum < shortestSum)
            {
                shortestSum = sum;
                capitalIndex = (ushort)candidateIndex;
            }
        }

        return capitalIndex;
    }

    /// <summary>
    /// Returns 0 with nothing changed when no slot is free or no palace town exists. When
    /// RaiseRebelCivilization fails it also returns 0, and that method may already have cleared the
    /// rebel's live-realm bit.
    /// </summary>
    private ushort SplitCivilization(short participantIndex)
    {
        short rebelIndex = -1;

        // Slot 0 is never used as the rebel. The rebel is the first of slots 1 to 7 with no troops
        // and no towns.
        for (ushort slot = 1; slot < 8; slot++)
        {
            if (Owner.World.Participants[slot].TroopTally == 0 &&
                Owner.World.Participants[slot].TownTally == 0)
            {
                rebelIndex = (short)slot;
                break;
            }
        }

        if (rebelIndex == -1)
            return 0;

        // Indexed by continent identifier, this array sums the TrueExtent of the participant's
        // towns on each continent. DivideContinents later reuses it to hold side markers.
        ushort[] continentShares = new ushort[16];

        ushort capitalContinent = 65535;

        short capitalHorizontal = 0;

        short capitalVertical = 0;

        ushort capitalTownIndex = 0;

        for (ushort townIndex = 0; townIndex < 128; townIndex++)
        {
            City town = Owner.World.Towns[townIndex];

            if (town.ConditionMarker == 255 || town.ParticipantIndex != participantIndex)
                continue;

            ushort continentIndex = Owner.MapOperations.ObtainContinentIdentifier(
                town.Place.X, town.Place.Y);

            continentShares[continentIndex] += (ushort)town.TrueExtent;

            if (!town.Has(CityStructure.Palace))
                continue;

            // The first palace town found becomes the capital. A later palace town replaces it
            // only if its X equals the participant's stored HorizontalBegin.
            if (capitalContinent == 65535 ||
                (ushort)Owner.World.Participants[participantIndex].HorizontalBegin == (ushort)(short)town.Place.X)
            {
                capitalContinent = Owner.MapOperations.ObtainContinentIdentifier(
                    town.Place.X, town.Place.Y);

                capitalHorizontal = (short)town.Place.X;

                capitalVertical = (short)town.Place.Y;

                capitalTownIndex = townIndex;
            }
        }

        if (capitalContinent == 65535)
            return 0;

        if (!RaiseRebelCivilization(participantIndex, rebelIndex))
            return 0;

        DivideContinents(
            participantIndex,
            rebelIndex,
            continentShares,
            capitalContinent,
            capitalHorizontal,
            capitalVertical);

        Owner.World.Participants[participantIndex].GrandTownExtent +=
            Owner.World.Participants[rebelIndex].GrandTownExtent;

        TransferRebelUnits(participantIndex, rebelIndex);

        // The rebel capital is the central town among those it received. It gets the lowest
        // structure marker bit, and its X is stored in HorizontalBegin.
        ushort rebelCapitalIndex = ComputeDistanceToCapital(rebelIndex);

        if (rebelCapitalIndex != 65535)
        {
            Owner.World.Towns[rebelCapitalIndex].StructureMarkersLow |= 1;

            Owner.World.Participants[rebelIndex].HorizontalBegin =
                (short)Owner.World.Towns[rebelCapitalIndex].Place.X;
        }

        // A human player only gets the map view refocused. A computer holdout gets its capital
        // chosen again among the towns it kept.
        if (participantIndex == Owner.World.PersonParticipantIndex)
        {
            Owner.MapOperations.FocusMapView(
                Owner.World.PersonParticipantIndex,
                (short)MapView.Horizontal,
                (short)MapView.Vertical);
        }
        else
        {
            // Marking the old capital as owned by -1 keeps it out of ComputeDistanceToCapital. If
            // no other town remains, the old capital is used. Its ownership is restored
            // afterwards.
            Owner.World.Towns[capitalTownIndex].ParticipantIndex = -1;

            ushort holdoutCapitalIndex = ComputeDistanceToCapital(participantIndex);

            if (holdoutCapitalIndex == 65535)
                holdoutCapitalIndex = capitalTownIndex;

            Owner.World.Towns[holdoutCapitalIndex].StructureMarkersLow |= 1;

            Owner.World.Participants[participantIndex].HorizontalBegin =
                (short)Owner.World.Towns[holdoutCapitalIndex].Place.X;

            Owner.World.Towns[capitalTownIndex].ParticipantIndex = participantIndex;
        }

        return 1;
    }

    /// <summary>
    /// Creates the rebel civilization and gives it names, leader visuals, money, science and
    /// hostility toward the holdout. Returns false only when CreateCivilization returns 0.
    /// </summary>
    private bool RaiseRebelCivilization(short participantIndex, short rebelIndex)
    {
        // The value is true when the rebel slot lies above the number of computer rivals plus one.
        bool suppressInvention = rebelIndex > (short)(Owner.World.ComputerRivalTally + 1);

        // The rebel's live-realm bit is cleared before creation and set again only when creation
        // succeeds.
        Owner.World.LiveRealms &= (short)~(1 << rebelIndex);

        if (Owner.NewGameWizard.CreateCivilization(rebelIndex) == 0)
            return false;

        Owner.World.LiveRealms |= (short)(1 << rebelIndex);

        Player rebel = Owner.World.Participants[rebelIndex];

        Player holdout = Owner.World.Participants[participantIndex];

        bool generateVisuals = suppressInvention;

        if (!suppressInvention)
        {
            ushort chiefKind = (ushort)rebel.ChiefVisuals;

            // For rebel slots other than 7, a ChiefVisuals value with bit 0 set calls for new
            // visuals. Any value above 15 also does.
            generateVisuals =
                ((rebelIndex != 7 ? 1 : 0) & chiefKind) != 0
                || (short)chiefKind > 15;
        }

        if (generateVisuals)
        {
            // A coin flip picks visuals rebelIndex or rebelIndex+8. A result of 8 or more sets the
            // rebel's bit in ParticipantIdentifierMarkers.
            rebel.ChiefVisuals = (short)(Owner.Runtime.Dice.DrawInteger(2) != 0
                ? rebelIndex
                : rebelIndex + 8);

            if (rebel.ChiefVisuals >= 8)
                Owner.World.ParticipantIdentifierMarkers |= (short)(1 << rebelIndex);
        }
        else
        {
            // Toggling bit 3 switches between the two visual sets of the same slot, so 3 becomes
            // 11 and 11 becomes 3.
            rebel.ChiefVisuals ^= 8;
        }

        // Name tables use two entries per slot. Leader text rows are 58 units apart per visual
        // value.
        ushort rebelSlot = (ushort)(rebelIndex << 1);

        ushort leaderRow = (ushort)(58 * rebel.ChiefVisuals);

        Owner.Names.Set(Tables.LeaderNameAt(rebelSlot), GameTables.LeaderTextAt(leaderRow, 0));

        Owner.Names.Set(Tables.CivilizationNameAt(rebelSlot), GameTables.LeaderText(rebel.ChiefVisuals, 32));

        Owner.Words.Set(GameTables.LeaderText(rebel.ChiefVisuals, 16));

        // When the plural text is empty, the civilization name followed by "s" becomes the plural.
        if (Owner.Words[0] == 0)
            Message(Tables.CivilizationNameAt(rebelSlot)).Text("s");

        Owner.Names.Set(Tables.CivilizationPluralAt(rebelSlot), Owner.Words.ToString());

        Owner.Words.Clear();

        // Codes 0 and 1 carry the holdout and rebel names into the dialog text. The dialog differs
        // for the human player.
        Owner.Codes.Set(0, Tables.CivilizationName((ushort)participantIndex));

        Owner.Codes.Set(1, Tables.CivilizationNameAt(rebelSlot));

        Owner.BlockText.ShowTextDialog(
            participantIndex == Owner.World.PersonParticipantIndex
                ? GameText.WithdrawalForced
                : GameText.CivilWarTimesAreBad);

        Screen.DialogStyle = 5;

        Owner.TurnHooks.ShowDialog(47622, 80, 80);

        // The rebel gets half the gold rounded down, and the holdout keeps the rest: 101 gold
        // leaves the rebel 50 and the holdout 51. MartialMight is halved for the rebel only.
        rebel.Gold = (short)(holdout.Gold / 2);

        holdout.Gold -= rebel.Gold;

        rebel.MartialMight = (short)(holdout.MartialMight / 2);

        rebel.InquiryHeadway = holdout.InquiryHeadway;

        rebel.FoundScienceTally = holdout.FoundScienceTally;

        rebel.RegimeKind = holdout.RegimeKind;

        // The five FoundScienceMarkers entries are copied, so the rebel starts with the same known
        // advances.
        for (ushort advanceIndex = 0; advanceIndex < 5; advanceIndex++)
            rebel.FoundScienceMarkers[advanceIndex] = holdout.FoundScienceMarkers[advanceIndex];

        rebel.TouchParticipantTimeLeft = (short)(Owner.World.RoundTally - 8);

        // Bit 0 of Relations is set on both sides before the vendetta starts.
        holdout.Relations[rebelIndex] |= 1;

        rebel.Relations[participantIndex] |= 1;

        DiplomacyRules.BeginVendetta(Owner.World.Participants, rebelIndex, participantIndex, 15);

        return true;
    }

    /// <summary>
    /// Tries to give the rebel whole continents. If that split is not balanced enough, it moves
    /// single towns outward from the old capital instead.
    /// </summary>
    private void DivideContinents(
        short participantIndex,
        short rebelIndex,
        ushort[] continentShares,
        ushort capitalContinent,
        short capitalHorizontal,
        short capitalVertical)
    {
        short capitalContinentShare = (short)continentShares[capitalContinent];

        short rebelShare = 0;

        for (ushort continentIndex = 0; continentIndex < 16; continentIndex++)
        {
            short share = (short)continentShares[continentIndex];

            if (share == 0)
                continue;

            // Continents are visited in index order. A continent goes to the rebel while the
            // rebel's running share does not exceed the holdout's share, otherwise to the holdout.
            // Markers 2 and 1 overwrite the shares. Example: capital continent 10 and one other of
            // 8 gives rebel 8, holdout 10.
            if (rebelShare <= capitalContinentShare && continentIndex != capitalContinent)
            {
                rebelShare += share;

                continentShares[continentIndex] = 2;
            }
            else
            {
                if (continentIndex != capitalContinent)
                    capitalContinentShare += share;

                continentShares[continentIndex] = 1;
            }
        }

        // The continent split is used only when the rebel holds more than half the holdout's share
        // but not more than all of it. In the example, 16>10 and 8≤10, so every town on a marker-2
        // continent changes owner. A rebel share of 11 against 10 would fail.
        if ((short)(rebelShare << 1) > capitalContinentShare && rebelShare <= capitalContinentShare)
        {
            for (ushort townIndex = 0; townIndex < 128; townIndex++)
            {
                City town = Owner.World.Towns[townIndex];

                if (town.ConditionMarker == 255 || town.ParticipantIndex != participantIndex)
                    continue;

                ushort continentIndex = Owner.MapOperations.ObtainContinentIdentifier(
                    town.Place.X, town.Place.Y);

                if (continentShares[continentIndex] == 2)
                    AssignCityOwner((short)townIndex, rebelIndex);
            }

            return;
        }

        rebelShare = 0;

        ushort borderTownIndex = 0;

        // The fallback runs until 9 times the rebel share, divided by SchismShare+3, reaches the
        // holdout's GrandTownExtent. It stops early when no holdout town lies farther than 1 from
        // the old capital.
        while (CentralProcessor.SignedQuotient((short)(9 * rebelShare), (short)(Scoring.SchismShare + 3)) <
               Owner.World.Participants[participantIndex].GrandTownExtent)
        {
            short maximumDistance = 1;

            // Each pass finds the holdout town farthest from the old capital, ties going to the
            // lower index. Once given away, that town drops out of later passes.
            for (ushort townIndex = 0; townIndex < 128; townIndex++)
            {
                City town = Owner.World.Towns[townIndex];

                if (town.ConditionMarker == 255 || town.ParticipantIndex != participantIndex)
                    continue;

                short distance = (short)Owner.Helpers.ObtainDistance(
                    town.Place.X, capitalHorizontal,
                    town.Place.Y, capitalVertical);

                if (distance > maximumDistance)
                {
                    maximumDistance = distance;

                    borderTownIndex = townIndex;
                }
            }

            if (maximumDistance == 1)
                break;

            rebelShare += Owner.World.Towns[borderTownIndex].TrueExtent;

            AssignCityOwner((short)borderTownIndex, rebelIndex);
        }
    }

    /// <summary>
    /// Scans all 128 troop records of the holdout. Byte 3 holds the unit kind (255 means empty),
    /// bytes 1 and 2 hold the position, byte 10 holds the next record on the same stack, and byte
    /// 11 holds the home town.
    /// </summary>
    private void TransferRebelUnits(short participantIndex, short rebelIndex)
    {
        for (ushort troopSlot = 0; troopSlot < 128; troopSlot++)
        {
            ushort troop = (ushort)((ushort)(1536 * participantIndex) + (ushort)(12 * troopSlot));

            if (Troops.PullAt(troop, 3) == 255)
                continue;

            short unitKind = (sbyte)Troops.PullAt(troop, 3);

            // Bit 0 of the tile improvements decides whether the unit stands in a city or outside
            // one.
            if ((Owner.MapOperations.ObtainTileImprovements(
                    (sbyte)Troops.PullAt(troop, 1),
                    (sbyte)Troops.PullAt(troop, 2)) & 1) != 0)
            {
                TransferUnitInCity(participantIndex, rebelIndex, troopSlot, troop);
            }
            else
            {
                TransferUnitOutside(participantIndex, rebelIndex, troopSlot, troop, unitKind);
            }
        }
    }

    /// <summary>
    /// A unit in a city whose home belongs to another owner than the city is recreated for the
    /// city's owner without its flags. If the home owner matches and the city is now the rebel's,
    /// the unit is recreated for the rebel, keeping byte 0 without bit 0. Otherwise it stays.
    /// </summary>
    private void TransferUnitInCity(
        short participantIndex,
        short rebelIndex,
        ushort troopIndex,
        ushort troop)
    {
        ushort cityIndex = Owner.Helpers.FindCityAtPosition(
            (sbyte)Troops.PullAt(troop, 1),
            (sbyte)Troops.PullAt(troop, 2));

        short unitKind = (sbyte)Troops.PullAt(troop, 3);

        byte homeIndex = Troops.PullAt(troop, 11);

        if (HomeOwner(participantIndex, homeIndex) != Owner.World.Towns[cityIndex].ParticipantIndex)
        {
            Owner.UnitOperations.DestroyUnit(participantIndex, (short)troopIndex);

            Owner.MapOperations.TagTileOwned(
                (sbyte)Troops.PullAt(troop, 1),
                (sbyte)Troops.PullAt(troop, 2));

            Owner.UnitOperations.CreateUnit(
                Owner.World.Towns[cityIndex].ParticipantIndex,
                unitKind,
                (sbyte)Troops.PullAt(troop, 1),
                (sbyte)Troops.PullAt(troop, 2));

            return;
        }

        if ((ushort)Owner.World.Towns[cityIndex].ParticipantIndex != (ushort)rebelIndex)
            return;

        Owner.UnitOperations.DestroyUnit(participantIndex, (short)troopIndex);

        Owner.MapOperations.TagTileOwned(
            (sbyte)Troops.PullAt(troop, 1),
            (sbyte)Troops.PullAt(troop, 2));

        ushort createdTroop = Owner.UnitOperations.CreateUnit(
            rebelIndex,
            unitKind,
            (sbyte)Troops.PullAt(troop, 1),
            (sbyte)Troops.PullAt(troop, 2));

        // The new record's offset uses the same 1536 and 12 layout, under the rebel's block.
        ushort rebelSlot = (ushort)((ushort)(12 * createdTroop) + (ushort)(1536 * rebelIndex));

        Troops.AssignAt(rebelSlot, 0, (byte)(Troops.PullAt(troop, 0) & 254));
    }

    /// <summary>
    /// A unit outside a city moves to the rebel only when its home belongs to the rebel. In that
    /// case the stack it leads moves too, following byte 10 until -1 or back to this unit.
    /// </summary>
    private void TransferUnitOutside(
        short participantIndex,
        short rebelIndex,
        ushort troopIndex,
        ushort troop,
        short unitKind)
    {
        ushort participantRow = (ushort)(1536 * participantIndex);

        short homeOwner = HomeOwner(participantIndex, Troops.PullAt(troop, 11));

        short chainSlot = (sbyte)Troops.PullAt(troop, 10);

        if ((ushort)homeOwner != (ushort)rebelIndex)
        {
            // When the leader stays with the holdout, followers on its stack with a different home
            // owner take the leader's home byte. No unit changes owner here.
            while (chainSlot != -1 && (ushort)chainSlot != troopIndex)
            {
                ushort successor = (ushort)((ushort)(12 * chainSlot) + participantRow);

                short nextSlot = (sbyte)Troops.PullAt(successor, 10);

                if (HomeOwner(participantIndex, Troops.PullAt(successor, 11)) != homeOwner)
                    Troops.AssignAt(successor, 11, Troops.PullAt((ushort)(12 * troopIndex) + participantRow, 11));

                chainSlot = nextSlot;
            }

            return;
        }

        Owner.UnitOperations.DestroyUnit(participantIndex, (short)troopIndex);

        Owner.MapOperations.MapAssignCityOwner(
            rebelIndex,
            (sbyte)Troops.PullAt(troop, 1),
            (sbyte)Troops.PullAt(troop, 2));

        Owner.MapOperations.TagTileOwned(
            (sbyte)Troops.PullAt(troop, 1),
            (sbyte)Troops.PullAt(troop, 2));

        ushort projectedTroop = Owner.UnitOperations.CreateUnit(
            rebelIndex,
            unitKind,
            (sbyte)Troops.PullAt(troop, 1),
            (sbyte)Troops.PullAt(troop, 2));

        ushort projectedSlot = (ushort)((ushort)(1536 * rebelIndex) + (ushort)(12 * projectedTroop));

        // The recreated leader keeps its flags without bit 0 and keeps its home byte.
        Troops.AssignAt(projectedSlot, 0, (byte)(Troops.PullAt(troop, 0) & 254));

        Troops.AssignAt(projectedSlot, 11, Troops.PullAt(troop, 11));

        while (chainSlot != -1 && (ushort)chainSlot != troopIndex)
        {
            ushort successor = (ushort)((ushort)(12 * chainSlot) + participantRow);

            short nextSlot = (sbyte)Troops.PullAt(successor, 10);

            short successorKind = (sbyte)Troops.PullAt(successor, 3);

            // Each follower is destroyed, and the rebel claims the tile. Only followers whose kind
            // is not -1 are recreated, on the leader's position and with the leader's flags.
            Owner.UnitOperations.DestroyUnit(participantIndex, chainSlot);

            Owner.MapOperations.MapAssignCityOwner(
                rebelIndex,
                (sbyte)Troops.PullAt(troop, 1),
                (sbyte)Troops.PullAt(troop, 2));

            if (successorKind != -1)
            {
                Owner.MapOperations.TagTileOwned(
                    (sbyte)Troops.PullAt(troop, 1),
                    (sbyte)Troops.PullAt(troop, 2));

                ushort successorCreated = Owner.UnitOperations.CreateUnit(
                    rebelIndex,
                    successorKind,
                    (sbyte)Troops.PullAt(troop, 1),
                    (sbyte)Troops.PullAt(troop, 2));

                ushort successorSlot = (ushort)((ushort)(1536 * rebelIndex) + (ushort)(12 * successorCreated));

                Troops.AssignAt(successorSlot, 0, (byte)(Troops.PullAt(troop, 0) & 254));

                // A follower whose home owner differs from the leader's takes the leader's home
                // byte.
                if (HomeOwner(participantIndex, Troops.PullAt(successor, 11)) != homeOwner)
                    Troops.AssignAt(successorSlot, 11, Troops.PullAt(troop, 11));
            }

            chainSlot = nextSlot;
        }
    }

    /// <summary>
    /// Gives the owner of a unit's home town. A unit without a home counts as the participant's
    /// own.
    /// </summary>
    private short HomeOwner(short participantIndex, byte homeIndex)
    {
        if (!HomeCityRules.HasHome(homeIndex))
            return participantIndex;

        return Owner.World.Towns[homeIndex].ParticipantIndex;
    }
}
