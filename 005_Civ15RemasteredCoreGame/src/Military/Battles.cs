using System;
using System.Collections.Generic;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;

namespace Civ_1_5_Remastered.Core.Game.Military;

/// <summary>
/// The battle engine and diplomatic force manager: combat resolution, troop stacking, nuclear
/// detonations, and the treaty breach that accompanies an attack.
/// </summary>
public class Battles : GameComponent, IBattles
{
    /// <summary>
    /// Unit records: the stacking links and the per-unit bytes.
    /// </summary>
    private readonly UnitMemory troops;

    private CombatResolver.Battle? finalFight;
    /// <summary>
    /// Both sides start at three full marks until the first clash sets the real maxima.
    /// </summary>
    private int finalAssailantCompleteStrikeMarks = 3;
    private int finalGuardianCompleteStrikeMarks = 3;

    public Battles(IGameEngine owner) : base(owner)
    {
        troops = new UnitMemory(owner.Processor);
    }

    /// <summary>
    /// Decides the clash between two facing formations and plays it out: attack and defence factors from the unit types,
    /// movement, the city wall and terrain, the strike engine, winners' scars, a possible sneak attack or peace rupture, nuclear fallout, and for
    /// a won clash the ransom / stack losses / city defence / promotion consequences; otherwise the attacker's loss and the defender's promotion check.
    /// </summary>
    public ushort SettleBattle(short firstParticipantIndex, short firstTroopIndex, short secondParticipantIndex, short secondTroopIndex, ushort marker)
    {
        using JournalScope journalScope = Processor.Journal.Scope($"SettleBattle({firstParticipantIndex}, {firstTroopIndex}, {secondParticipantIndex}, {secondTroopIndex}, {marker})");
        // Unit types of attacker and defender
        int firstFactor = PullUnitByte(firstParticipantIndex, firstTroopIndex, 3);
        int secondFactor = PullUnitByte(secondParticipantIndex, secondTroopIndex, 3);

        // Defender's tile and its terrain
        int tileHorizontalTmp = PullUnitByte(secondParticipantIndex, secondTroopIndex, 1);
        int tileVerticalTmp = PullUnitByte(secondParticipantIndex, secondTroopIndex, 2);
        int firstMilitary = Owner.MapOperations.ObtainTerrainType(tileHorizontalTmp, tileVerticalTmp);
        // A signed byte from a per-terrain table with stride 19, used as the terrain part of the
        // defence.
        int terrainIndex = (sbyte)Processor.PullByte(Processor.SegmentData.Word, (ushort)(655 + firstMilitary * 19));

        // Primary factors
        bool isTown = false;
        // The attack factor is kept eight times larger so the integer cuts below keep precision:
        // attack 3 gives 24.
        int secondaryFactor = ObtainUnitAttack(firstFactor) * 8;
        bool tileFortified = (Owner.MapOperations.ObtainTileImprovements(tileHorizontalTmp, tileVerticalTmp) & 32) != 0;
        bool canDefend = (PullUnitByte(secondParticipantIndex, secondTroopIndex, 0) & 8) != 0;
        bool hasWall = false;
        if (firstParticipantIndex == 0)
        {
            // Barbarian attack factor, scaled by the difficulty level against the human
            if (secondParticipantIndex == Owner.World.PersonParticipantIndex)
            {
                // Against the human, barbarians get (tier + 1)/4 of their attack: 24 becomes 6 at
                // tier 0 and stays 24 at tier 3.
                secondaryFactor = secondaryFactor * (Owner.World.HardnessTier + 1) / 4;
            }
            else
            {
                // Against computer players, barbarians always attack at half strength.
                secondaryFactor /= 2;
            }
        }

        // Terrain defence and wall protection
        int terrainCategory = ObtainUnitTerrainCategory(secondFactor);
        int townIndex = -1;
        if ((Owner.MapOperations.ObtainTileImprovements(tileHorizontalTmp, tileVerticalTmp) & 1) != 0)
        {
            townIndex = (short)Owner.Helpers.FindCityAtPosition(tileHorizontalTmp, tileVerticalTmp);
            ushort structureMarkersLow = Owner.World.Towns[townIndex].StructureMarkersLow;
            // Bit 128 of the low structure markers counts as the wall in the defence.
            hasWall = (structureMarkersLow & 128) != 0;
            if (firstParticipantIndex == 0)
            {
                // A barbarian attack on a side's only city gets no attack at all.
                if (Owner.World.Participants[secondParticipantIndex].TownTally == 1)
                {
                    secondaryFactor = 0;
                }

                // Bit 1 of the low structure markers halves a barbarian attack further.
                if ((structureMarkersLow & 1) != 0)
                {
                    secondaryFactor /= 2;
                }

                // isTown is set only for barbarian attacks on cities.
                isTown = true;
            }
        }

        // A veteran attacker (flags bit 5) gains half again: 24 becomes 36.
        if ((PullUnitByte(firstParticipantIndex, firstTroopIndex, 0) & 32) != 0)
        {
            secondaryFactor += secondaryFactor / 2;
        }

        // The attacker's raw, unscaled attack factor also feeds into the defence.
        int totalDefensiveStrength = DefenseStrength.Compute(ObtainUnitProtection(secondFactor), terrainIndex, tileFortified,
            canDefend, terrainCategory == 2, terrainCategory == 1, hasWall, ObtainUnitAttack(firstFactor),
            (PullUnitByte(secondParticipantIndex, secondTroopIndex, 0) & 32) != 0);

        // Reduce the attack factor when less than a full move remains
        sbyte turnRemaining = (sbyte)PullUnitByte(firstParticipantIndex, firstTroopIndex, 4);
        // A full move is 3 in this byte, so what is left scales attack by thirds. Attack 36 with
        // one third left becomes 12, and with none left the attack is 0.
        if (turnRemaining < 3)
        {
            secondaryFactor = (turnRemaining * secondaryFactor) / 3;
        }

        // Computing the strength of a formation (purely a return of the function)
        if (marker == 0)
        {
            // Estimate mode returns before the treaty check, the clash, diplomacy and the
            // difficulty tweaks below, so it changes no unit or diplomacy state. Attack is
            // multiplied by a further 8 and divided by defence plus one, and the plus one keeps
            // the divisor from being zero: attack 24 against defence 11 gives 24*8/12 = 16.
            return (ushort)((short)(secondaryFactor * 8) / (short)(totalDefensiveStrength + 1));
        }

        // Difficulty levels adjust the attack factor further
        if (firstParticipantIndex != 0)
        {
            // These adjustments apply only to real attacks, never in estimate mode, and never to
            // barbarian attackers.
            if (Owner.World.HardnessTier <= 1 && secondParticipantIndex == Owner.World.PersonParticipantIndex)
            {
                secondaryFactor /= 2; // Only on the two lowest levels
            }

            if (Owner.World.HardnessTier == 0 && firstParticipantIndex == Owner.World.PersonParticipantIndex)
            {
                secondaryFactor *= 2; // Only on the lowest level
            }
        }

        // Only the human's attacks ask about a treaty. This runs before the clash, so a cancelled
        // attack costs no hit points. Callers must tell the 0xFFFF result apart from 1 (won) and 0
        // (lost).
        if (firstParticipantIndex == Owner.World.PersonParticipantIndex && AffirmBreakTreaty(secondParticipantIndex) == ushort.MaxValue)
        {
            troops.Assign(firstParticipantIndex, firstTroopIndex, 6, 0xFF); // Attack canceled
            return ushort.MaxValue;
        }

        // The clash must run before the animation, because ShowBattleRounds replays the stored
        // finalFight. Barbarian attacks on a city pass isTown, which sends 2 instead of 1 into the
        // resolver.
        bool assailantVictories = ExecuteBattleClash(firstParticipantIndex, firstTroopIndex, secondParticipantIndex, secondTroopIndex,
            (ushort)secondaryFactor, (ushort)totalDefensiveStrength, isTown);

        // The battle itself, if the person is involved or able to see the attack.
        if (ShouldShowBattle(firstParticipantIndex, firstTroopIndex, secondParticipantIndex, secondTroopIndex))
        {
            AnimateBattle(firstParticipantIndex, firstTroopIndex, secondParticipantIndex, secondTroopIndex, firstFactor, secondFactor, assailantVictories);
        }

        // Diplomacy settling of the clash
        UpdateBattleDiplomacy(firstParticipantIndex, secondParticipantIndex);

        // Outcome: nuclear strike, attacker victory or attacker loss
        if (firstFactor == 25)
        {
            ExplodeNuclearWeapon(firstParticipantIndex, (short)PullUnitByte(secondParticipantIndex, secondTroopIndex, 1), (short)PullUnitByte(secondParticipantIndex, secondTroopIndex, 2));
            return 1;
        }

        if (assailantVictories)
        {
            ResolveAttackerVictory(firstParticipantIndex, firstTroopIndex, secondParticipantIndex, secondTroopIndex, (short)townIndex);
            return 1;
        }

        // The loss is tallied by the defending side against the attacker's side before the
        // attacker is destroyed.
        Owner.World.Participants[secondParticipantIndex].TroopsRuined[firstParticipantIndex]++; // Updates the counters
        Owner.UnitOperations.DestroyUnit(firstParticipantIndex, firstTroopIndex); // The losing attacker is destroyed
        // A nonzero draw from DrawInteger(2) promotes the surviving defender.
        if (Owner.Runtime.Dice.DrawInteger(2) != 0)
        {
            PromoteUnitToVeteran(secondParticipantIndex, secondTroopIndex);
        }

        return 0;
    }

    /// <summary>
    /// Chains the troop in the circular stack list right after the one
    /// hosting it.
    /// </summary>
    public void AttachUnitToStack(short participantIndex, short troopIndex, ushort stackTroopIndex)
    {
        using JournalScope journalScope = Processor.Journal.Scope($"AttachUnitToStack({participantIndex}, {troopIndex}, {stackTroopIndex})");
        if (troops.Following(participantIndex, stackTroopIndex) == -1)
        {
            // A Following of -1 (byte 0xFF read as signed) marks a lone unit, so both links are
            // written and the pair point at each other.
            troops.AssignFollowing(participantIndex, stackTroopIndex, (byte)troopIndex); // A single occupant becomes a two-element circular list
            troops.AssignFollowing(participantIndex, troopIndex, (byte)stackTroopIndex);
            return;
        }

        // The new troop must copy the host's successor before the host is re-pointed, or the rest
        // of the ring is lost. Ring A→B→A with C attached to A becomes A→C→B→A.
        troops.AssignFollowing(participantIndex, troopIndex, (byte)troops.Following(participantIndex, stackTroopIndex));
        troops.AssignFollowing(participantIndex, stackTroopIndex, (byte)troopIndex); // Inserted after the host of the ring
    }

    /// <summary>
    /// Removes the troop from the occupant ring of its tile (ring traversal in
    /// circular-list order).
    /// </summary>
    public void RemoveUnitFromStack(short participantIndex, short troopIndex)
    {
        using JournalScope journalScope = Processor.Journal.Scope($"DiscardUnitFromStack({participantIndex}, {troopIndex})");
        // Despite its name this holds the unit that follows the removed one. A value of -1 means
        // the unit was never stacked, and nothing changes.
        int predecessor = troops.Following(participantIndex, troopIndex);
        if (predecessor != -1)
        {
            // In a ring of two the follower points straight back, so it is left alone.
            if (troops.Following(participantIndex, predecessor) == troopIndex)
            {
                troops.AssignFollowing(participantIndex, predecessor, 0xFF); // The remaining unit is now alone
            }
            else
            {
                // Walks on from the follower, at most 32 steps, to find the unit that links to the
                // removed one. That unit then skips over it.
                int current = predecessor;
                int index = 0;
                do
                {
                    current = troops.Following(participantIndex, current);
                    ++index;
                }
                while (index < 32 && current != -1 && troops.Following(participantIndex, current) != troopIndex);
                // If the walk hits the cap or a -1 link, no neighbour is relinked and only the
                // removed unit's own link is cleared below.
                if (index < 32 && current != -1)
                {
                    troops.AssignFollowing(participantIndex, current, (byte)troops.Following(participantIndex, troopIndex));
                }
            }

            troops.AssignFollowing(participantIndex, troopIndex, 0xFF); // The removed unit leaves the ring
        }
    }

    /// <summary>
    /// Breaking of treaty: the price of a peace rupture or a vendetta, and the
    /// senate's consent. Returns $ffff if the attack is canceled.
    /// </summary>
    public ushort AffirmBreakTreaty(short participantIndex)
    {
        using JournalScope journalScope = Processor.Journal.Scope($"AffirmBreakTreaty({participantIndex})");
        Player person = Owner.World.Participants[Owner.World.PersonParticipantIndex];
        ushort cancellationAnswer = 0;
        // Bit 2 of the human's relations marks the peace treaty. With no treaty the attack goes
        // ahead and 0 is returned.
        if ((person.Relations[participantIndex] & 2) != 0)
        {
            ushort reciprocalRelations = Owner.World.Participants[participantIndex].Relations[Owner.World.PersonParticipantIndex];
            int projectedVendetta = DiplomacyRules.ProjectedVendettaUnits(reciprocalRelations, 12);
            int reparations = DiplomacyRules.ComputeReparations(projectedVendetta, Owner.World.HardnessTier);
            // The vendetta length shown is four times the projected units: 3 gives 12 turns.
            ushort answer = Message("We have signed a\npeace treaty with\nthe ").Text(Tables.CivilizationPlural(participantIndex)).Text("!\nBreaking it starts a\nVENDETTA for ").Number((short)(projectedVendetta * 4)).Text(" turns.\nReparations: ").Number((short)reparations).Text(" gold.\n Cancel action.\n Break treaty.\n").Style(5).Dialog(80, 80);
            // Any answer but 1 (the second choice, "Break treaty") leaves the attack cancelled.
            cancellationAnswer = ushort.MaxValue;
            if (answer == 1)
            {
                bool hostile = (person.Relations[participantIndex] & 64) != 0;
                // Regimes below 4 break the treaty without asking the Senate.
                if (person.RegimeKind < 4)
                {
                    cancellationAnswer = 1; // Not a republic
                }
                else if (DiplomacyRules.SenateConsents(reciprocalRelations, hostile))
                {
                    cancellationAnswer = 1;
                    // Bit 8 of the victim's relations picks the vendetta wording.
                    Message("The Senate approves:\nthe ").Text(Tables.CivilizationPlural(participantIndex)).Text((reciprocalRelations & 8) != 0 ? "\nhold a vendetta\nagainst us.\n" : "\nplan to break\nthe peace.\n").Style(4).Dialog(100, 80);
                }
                else
                {
                    Message("Overruled by\nthe Senate.\nAction canceled.\n").Style(4).Dialog(100, 80);
                }
            }
        }

        return cancellationAnswer;
    }

    /// <summary>
    /// Nuclear detonation over a radius of one: the units on the nine tiles are destroyed unless SDI
    /// protects a city there, the losses are counted and the victims' relations updated, then fallout.
    /// </summary>
    public void ExplodeNuclearWeapon(short participantIndex, short horizontalLocation, short verticalLocation)
    {
        using JournalScope journalScope = Processor.Journal.Scope($"ExplodeNuclearWeapon({participantIndex}, {horizontalLocation}, {verticalLocation})");
        IMapPlanes chart = Owner.MapOperations.Chart;
        // Only strikes by other sides are announced.
        if (participantIndex != Owner.World.PersonParticipantIndex)
        {
            Screen.DialogStyle = 3;
            Message(Tables.CivilizationPlural(participantIndex)).Text(" use\nnuclear weapons!\n").Dialog(100, 80);
        }

        Owner.Diplomats.DrawExplosion(horizontalLocation, verticalLocation);
        // Nine directions, 8 down to 0, cover the target tile and its neighbours.
        for (int direction = 8; direction >= 0; direction--)
        {
            short candidateHorizontal = (short)(chart.DirectionHorizontal(direction) + horizontalLocation);
            short candidateVertical = (short)(chart.DirectionVertical(direction) + verticalLocation);
            ushort unitOnTile = Owner.MapOperations.ObtainUnitAtTile(candidateHorizontal, candidateVertical);
            if ((Owner.MapOperations.ObtainTileImprovements(candidateHorizontal, candidateVertical) & 1) != 0)
            {
                short townIndex = (short)Owner.Helpers.FindCityAtPosition(candidateHorizontal, candidateVertical);
                if (Owner.World.Towns[(ushort)townIndex].Has(CityStructure.Sdi))
                {
                    Message("SDI protects ").City(townIndex).Text(".\n").Dialog(80, 100);
                    // An SDI city shields every unit on its tile by treating the tile as empty.
                    unitOnTile = ushort.MaxValue;
                }
            }

            if (unitOnTile != ushort.MaxValue)
            {
                // Search.FoundPlayer is read as the owner of the struck stack, and all its units
                // are counted as lost.
                ushort unitsDestroyed = Owner.UnitOperations.CountUnitsByDomainInStack((short)Search.FoundPlayer, (short)unitOnTile, 2);
                Owner.World.Participants[participantIndex].TroopsRuined[Search.FoundPlayer] += (short)unitsDestroyed;
                Owner.UnitOperations.VisitEachUnitInStack((short)Search.FoundPlayer, (short)unitOnTile, 3856);
                ushort struckParticipant = Search.FoundPlayer;
                if ((ushort)participantIndex != struckParticipant)
                {
                    // 136 sets bits 8 and 128 of the victim's view of the striker. Bit 8 is the
                    // one AffirmBreakTreaty reads as a vendetta. Striking one's own units changes
                    // no relations but still counts them.
                    Owner.World.Participants[struckParticipant].Relations[participantIndex] |= 136;
                }
            }
        }

        EnactNuclearFallout(horizontalLocation, verticalLocation);
    }

    /// <summary>
    /// Fallout around the detonation: halves city sizes or, more often,
    /// attaches smog to the tile.
    /// </summary>
    public void EnactNuclearFallout(short horizontalLocation, short verticalLocation)
    {
        using JournalScope journalScope = Processor.Journal.Scope($"EnactNuclearFallout({horizontalLocation}, {verticalLocation})");
        IMapPlanes chart = Owner.MapOperations.Chart;
        for (int direction = 0; direction <= 8; direction++)
        {
            // The horizontal position wraps through TunePosition.
            int candidateHorizontal = Owner.Routing.TunePosition(chart.DirectionHorizontal(direction) + horizontalLocation);
            int candidateVertical = (short)(chart.DirectionVertical(direction) + verticalLocation);
            if ((Owner.MapOperations.ObtainTileImprovements(candidateHorizontal, candidateVertical) & 1) != 0)
            {
                City hitTown = Owner.World.Towns[Owner.Helpers.FindCityAtPosition(candidateHorizontal, candidateVertical)];
                // The city loses half its size, rounded down: 7 drops to 4, and 1 stays 1.
                hitTown.TrueExtent -= (sbyte)(hitTown.TrueExtent / 2); // Half the city is lost
            }
            else if (Owner.Runtime.Dice.DrawInteger(3) != 0
                     && Owner.MapOperations.ObtainTerrainType(candidateHorizontal, candidateVertical) != 10)
            {
                Owner.CityOperations.AttachSmog(candidateHorizontal, candidateVertical);
            }

            // All nine tiles are repainted, changed or not.
            Owner.MapOperations.RepaintMapTile(candidateHorizontal, candidateVertical);
        }
    }

    /// <summary>Per-round blink with the remaining marks of both formations of the last fight.</summary>
    private void ShowBattleRounds(int assailantHorizontal, int assailantVertical, int guardianHorizontal, int guardianVertical)
    {
        // With no clash recorded there is nothing to replay.
        CombatResolver.Battle? finalFight = this.finalFight;
        if (finalFight == null)
        {
            return;
        }

        int assailantRemaining = finalFight.AssailantBeginStrikeMarks;
        int guardianRemaining = finalFight.GuardianBeginStrikeMarks;
        Owner.MapOperations.DrawHealthBar(assailantHorizontal, assailantVertical, finalAssailantCompleteStrikeMarks, assailantRemaining);
        Owner.MapOperations.DrawHealthBar(guardianHorizontal, guardianVertical, finalGuardianCompleteStrikeMarks, guardianRemaining);
        Owner.TextPainter.WaitForTime(20);
        for (int strikeIndex = 0; strikeIndex < finalFight.Phases.Count; strikeIndex++)
        {
            // A true phase is a round the assailant won.
            if (finalFight.Phases[strikeIndex])
            {
                guardianRemaining--; // An assailant round diminishes the guardian
                Owner.MapOperations.DrawHealthBar(guardianHorizontal, guardianVertical, finalGuardianCompleteStrikeMarks, guardianRemaining);
                if (guardianRemaining == 0 && strikeIndex + 1 < finalFight.Phases.Count) // The guardian's bar refills when more rounds follow its fall
                {
                    Owner.TextPainter.WaitForTime(20);
                    guardianRemaining = finalFight.GuardianBeginStrikeMarks;
                    Owner.MapOperations.DrawHealthBar(guardianHorizontal, guardianVertical, finalGuardianCompleteStrikeMarks, guardianRemaining);
                }
            }
            else
            {
                assailantRemaining--; // A guardian round diminishes the assailant
                Owner.MapOperations.DrawHealthBar(assailantHorizontal, assailantVertical, finalAssailantCompleteStrikeMarks, assailantRemaining);
            }

            Owner.TextPainter.WaitForTime(18);
        }
    }

    /// <summary>Signed byte of a unit record.</summary>
    private int PullUnitByte(int participantIndex, int troopIndex, int displacement)
    {
        return troops.PullSigned(participantIndex, troopIndex, displacement);
    }

    /// <summary>Signed word of a troop kind's definition, stride 34 per kind.</summary>
    private int PullUnitDefinitionWord(int troopKind, int displacement)
    {
        return (short)Processor.PullWord(Processor.SegmentData.Word, (ushort)(4394 + troopKind * 34 + displacement));
    }

    /// <summary>Signed attack factor of a troop kind (word at offset 20).</summary>
    private int ObtainUnitAttack(int troopKind)
    {
        return PullUnitDefinitionWord(troopKind, 20);
    }

    /// <summary>Signed protection factor of a troop kind (word at offset 22).</summary>
    private int ObtainUnitProtection(int troopKind)
    {
        return PullUnitDefinitionWord(troopKind, 22);
    }

    /// <summary>Signed terrain category of a troop kind (word at offset 14).</summary>
    private int ObtainUnitTerrainCategory(int troopKind)
    {
        return PullUnitDefinitionWord(troopKind, 14);
    }

    /// <summary>
    /// The round-by-round strike exchange with the game's dice. The winner keeps its remaining hit points, the loser's
    /// health record is wiped; the fight is kept for the health-bar animation.
    /// </summary>
    private bool ExecuteBattleClash(short firstParticipantIndex, short firstTroopIndex, short secondParticipantIndex, short secondTroopIndex,
        ushort assaultAmount, ushort guardAmount, bool townAssaultedViaRaiders)
    {
        // Rolls go through the game's own dice, shared with the rest of the turn.
        Func<int, int> rollDice = peakAmount => Owner.Runtime.Dice.DrawInteger(peakAmount);
        UnitHealth vitals = Owner.World.Vitals;

        int firstTroopClass = PullUnitByte(firstParticipantIndex, firstTroopIndex, 3);
        int secondTroopClass = PullUnitByte(secondParticipantIndex, secondTroopIndex, 3);
        bool firstVeteran = (PullUnitByte(firstParticipantIndex, firstTroopIndex, 0) & 32) != 0;
        bool secondVeteran = (PullUnitByte(secondParticipantIndex, secondTroopIndex, 0) & 32) != 0;
        bool firstElite = vitals.VerifyElite(firstParticipantIndex, firstTroopIndex, firstTroopClass);
        bool secondElite = vitals.VerifyElite(secondParticipantIndex, secondTroopIndex, secondTroopClass);
        CombatResolver.Battle battle = CombatResolver.Clash(assaultAmount, guardAmount, vitals.ObtainHitPoints(firstParticipantIndex, firstTroopIndex, firstTroopClass, firstVeteran), vitals.ObtainHitPoints(secondParticipantIndex, secondTroopIndex, secondTroopClass, secondVeteran),
            townAssaultedViaRaiders ? 2 : 1, rollDice, CombatResolver.SecondChances(firstElite), CombatResolver.SecondChances(secondElite));
        // The fight is stored before the outcome is applied, so the animation shows exactly this
        // fight. The full marks size the health bars.
        finalFight = battle;
        finalAssailantCompleteStrikeMarks = CombatResolver.TopHitPoints(firstVeteran, firstElite);
        finalGuardianCompleteStrikeMarks = CombatResolver.TopHitPoints(secondVeteran, secondElite);
        if (battle.AssailantVictories)
        {
            // A veteran winner that fought at least one round gets the elite maximum and the elite
            // flag. The stored value is that maximum less the marks it lost.
            bool reinforced = firstElite || (firstVeteran && battle.Phases.Count > 0);
            vitals.Assign(firstParticipantIndex, firstTroopIndex, firstTroopClass, CombatResolver.TopHitPoints(firstVeteran, reinforced) - battle.AssailantStrikeMarks, reinforced);
            // The loser's health record is wiped here, but the unit itself is destroyed later by
            // the caller.
            vitals.Wipe(secondParticipantIndex, secondTroopIndex);
        }
        else
        {
            bool reinforced = secondElite || (secondVeteran && battle.Phases.Count > 0);
            vitals.Assign(secondParticipantIndex, secondTroopIndex, secondTroopClass, CombatResolver.TopHitPoints(secondVeteran, reinforced) - battle.GuardianStrikeMarks, reinforced);
            vitals.Wipe(firstParticipantIndex, firstTroopIndex);
        }

        return battle.AssailantVictories;
    }

    /// <summary>The battle pictures only matter when the human is involved or can see one of the units.</summary>
    private bool ShouldShowBattle(short firstParticipantIndex, short firstTroopIndex, short secondParticipantIndex, short secondTroopIndex)
    {
        short personParticipantIndex = Owner.World.PersonParticipantIndex;
        // Byte 9 of a unit holds one visibility bit per side, and this is the human's bit.
        ushort playerBit = (ushort)(1 << (personParticipantIndex & 0xFF));
        return (firstParticipantIndex == personParticipantIndex
                || secondParticipantIndex == personParticipantIndex
                || (PullUnitByte(firstParticipantIndex, firstTroopIndex, 9) & playerBit) != 0
                || (PullUnitByte(secondParticipantIndex, secondTroopIndex, 9) & playerBit) != 0
                || MapView.Revealed != 0)
               && MapView.WorldMapView != 1;
    }

    /// <summary>
    /// Animates a fight between assailant and guardian: centers on the defender, plays the combat sound,
    /// moves the attacker eleven frames toward the defender, blinks the health bars round by round
    /// and shows eight explosion frames on the loser.
    /// </summary>
    private void AnimateBattle(short firstParticipantIndex, short firstTroopIndex, short secondParticipantIndex, short secondTroopIndex,
        int assailantKind, int guardianKind, bool assailantWins)
    {
        Owner.UnitOperations.PanMapToPosition(Owner.World.PersonParticipantIndex, PullUnitByte(secondParticipantIndex, secondTroopIndex, 1), PullUnitByte(secondParticipantIndex, secondTroopIndex, 2));
        Owner.Startup.HideMouseCursor(); // Animation with no interaction

        // When DrawMapTile returns 0 nothing is animated, but the cursor is still restored.
        if (Owner.MapOperations.DrawMapTile(PullUnitByte(firstParticipantIndex, firstTroopIndex, 1), PullUnitByte(firstParticipantIndex, firstTroopIndex, 2)) != 0)
        {
            // The loser's unit type and the winning side decide the sound
            int loserTroopKind = assailantWins ? assailantKind : guardianKind;
            // The loser counts as heavy when its attack exceeds 4 or its defence exceeds 2. A
            // heavy loser picks sound 40 or 41 over 38 or 39.
            ushort ranged = ObtainUnitAttack(loserTroopKind) > 4 || ObtainUnitProtection(loserTroopKind) > 2 ? (ushort)1 : (ushort)0;
            ushort explosionColour;
            if (assailantWins && assailantKind == 15)
            {
                explosionColour = 43; // A sound of its own for this unit type
            }
            else if ((assailantWins && firstParticipantIndex == Owner.World.PersonParticipantIndex)
                   || (!assailantWins && secondParticipantIndex == Owner.World.PersonParticipantIndex))
            {
                explosionColour = ranged != 0 ? (ushort)40 : (ushort)38;
            }
            else
            {
                explosionColour = ranged != 0 ? (ushort)41 : (ushort)39;
            }

            Owner.Services.PerformSound(explosionColour, 0);
            Owner.MapOperations.DrawUnitOnWorldMap(secondParticipantIndex, secondTroopIndex);
            // A byte 10 other than 255 names a further unit of the attacker, which is drawn as
            // well.
            if ((byte)PullUnitByte(firstParticipantIndex, firstTroopIndex, 10) != 255)
            {
                Owner.MapOperations.DrawUnitOnWorldMap(firstParticipantIndex, (short)PullUnitByte(firstParticipantIndex, firstTroopIndex, 10));
            }

            Owner.VideoCard.RenderImage(Screen.Box, 80, 0, 240, 200, Screen.BackScreenBox, 80, 0);
            // Map columns become screen pixels at 16 per tile plus an offset of 80, so column 12
            // with the view at 10 lands at x 112. Rows use an offset of 8.
            short startPositionX = (short)(((Owner.Routing.TunePosition(PullUnitByte(firstParticipantIndex, firstTroopIndex, 1) - (short)MapView.Horizontal)) << 4) + 80);
            short startPositionY = (short)((((byte)PullUnitByte(firstParticipantIndex, firstTroopIndex, 2) - MapView.Vertical) << 4) + 8);
            // Direction of the shot computed from the sign of the relative displacement (Sign returns int)
            byte horizontalFrontierOperand = (byte)PullUnitByte(secondParticipantIndex, secondTroopIndex, 1);
            byte horizontalOperand = (byte)PullUnitByte(firstParticipantIndex, firstTroopIndex, 1);
            // Each axis is -1, 0 or 1, so the eleven frames slide the attacker 10 pixels toward
            // the defender.
            short horizontalProjectileDirection = (short)Math.Sign((short)(horizontalFrontierOperand - horizontalOperand));
            byte verticalFrontierOperand = (byte)PullUnitByte(secondParticipantIndex, secondTroopIndex, 2);
            byte verticalOperand = (byte)PullUnitByte(firstParticipantIndex, firstTroopIndex, 2);
            short verticalProjectileDirection = (short)Math.Sign((short)(verticalFrontierOperand - verticalOperand));
            // Columns 0 and 79 are neighbours across the wrap, where the plain difference points
            // the wrong way.
            if ((byte)PullUnitByte(secondParticipantIndex, secondTroopIndex, 1) == 0 && (byte)PullUnitByte(firstParticipantIndex, firstTroopIndex, 1) == 79)
            {
                horizontalProjectileDirection = (short)-horizontalProjectileDirection; // The fight wraps across the map edge
            }
            else if ((byte)PullUnitByte(secondParticipantIndex, secondTroopIndex, 1) == 79 && (byte)PullUnitByte(firstParticipantIndex, firstTroopIndex, 1) == 0)
            {
                horizontalProjectileDirection = (short)-horizontalProjectileDirection;
            }

            for (short frameIndex = 0; frameIndex <= 10; frameIndex++)
            {
                short frameX = (short)(startPositionX + frameIndex * horizontalProjectileDirection);
                short frameY = (short)(startPositionY + frameIndex * verticalProjectileDirection);
                // The word table is indexed by (type + side*32 + 64)*2 from 54478, because the
                // shift binds looser than the additions. Type 3 of side 1 reads at 54478 + 198 =
                // 54676.
                ushort flyFrame = Processor.PullWord(Processor.SegmentData.Word, (ushort)(((byte)PullUnitByte(firstParticipantIndex, firstTroopIndex, 3) + (firstParticipantIndex << 5) + 64 << 1) + 54478));
                Owner.Services.DrawPictureToScreen(Screen.Box, frameX + 1, frameY + 1, flyFrame);
                Owner.TextPainter.WaitForTime(2);
                Owner.VideoCard.RenderImage(Screen.BackScreenBox, (ushort)frameX, (ushort)frameY, 16, 16, Screen.Box, (ushort)frameX, (ushort)frameY);
            }

            Owner.MapOperations.RepaintMapTile(PullUnitByte(firstParticipantIndex, firstTroopIndex, 1), PullUnitByte(firstParticipantIndex, firstTroopIndex, 2));
            Owner.MapOperations.RepaintMapTile(PullUnitByte(secondParticipantIndex, secondTroopIndex, 1), PullUnitByte(secondParticipantIndex, secondTroopIndex, 2));
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 256, 200, Screen.BackScreenBox, 0, 0);

            // The defender's cell is one tile (16 pixels) along the shot direction.
            int secondAttackerX = startPositionX + 16 * horizontalProjectileDirection;
            int secondAttackerY = startPositionY + 16 * verticalProjectileDirection;
            ShowBattleRounds(startPositionX, startPositionY, secondAttackerX, secondAttackerY); // Blink with the health bars

            // The explosion plays on the defender's cell when the attacker wins, otherwise on the
            // attacker's own cell.
            short explosionPositionX = (short)(assailantWins ? 16 : 0);
            for (short explosionImage = 0; explosionImage < 8; explosionImage++) // Explosion frames on the loser
            {
                short explosionX = (short)(startPositionX + explosionPositionX * horizontalProjectileDirection);
                short explosionY = (short)(startPositionY + explosionPositionX * verticalProjectileDirection);
                Owner.Services.DrawPictureToScreen(Screen.Box, explosionX + 1, explosionY + 1, Tables.SpritePicture(explosionImage + 32));
                Owner.TextPainter.WaitForTime(4);
                Owner.VideoCard.RenderImage(Screen.BackScreenBox, (ushort)explosionX, (ushort)explosionY, 16, 16, Screen.Box, (ushort)explosionX, (ushort)explosionY);
            }

            int eliminateX = startPositionX + (assailantWins ? 0 : 16 * horizontalProjectileDirection);
            int eliminateY = startPositionY + (assailantWins ? 0 : 16 * verticalProjectileDirection);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, eliminateX, eliminateY, 16, 16, Screen.Box, eliminateX, eliminateY);
        }

        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>Diplomacy written by a battle: mutual attack bits, the truce round reset, the sneak attack warning, the peace treaty cancellation and the vendetta it starts.</summary>
    private void UpdateBattleDiplomacy(short firstParticipantIndex, short secondParticipantIndex)
    {
        Owner.World.Participants[firstParticipantIndex].Relations[secondParticipantIndex] |= 32; // Both sides record the attack
        Owner.World.Participants[secondParticipantIndex].Relations[firstParticipantIndex] |= 32;
        if (firstParticipantIndex != 0 && secondParticipantIndex != 0) // Battles without barbarians reset the truce round count
        {
            Owner.World.TruceRoundTally = 0;
        }

        short personParticipantIndex = Owner.World.PersonParticipantIndex;
        // Warns when the human is attacked under a treaty, or when the attacker carries the
        // one-shot bit 512. Both are read before the treaty bits are cleared below.
        if ((secondParticipantIndex == personParticipantIndex && (Owner.World.Participants[secondParticipantIndex].Relations[firstParticipantIndex] & 2) != 0)
            || (Owner.World.Participants[firstParticipantIndex].Relations[secondParticipantIndex] & 512) != 0)
        {
            Screen.DialogStyle = 3; // Sneak attack warning
            Message("Sneak attack by\n").Text(Tables.CivilizationName(firstParticipantIndex)).Text(" forces!\n").Dialog(100, 80);
            // 65023 keeps every bit but 512.
            Owner.World.Participants[firstParticipantIndex].Relations[secondParticipantIndex] &= 65023; // Only once
        }

        if ((Owner.World.Participants[secondParticipantIndex].Relations[firstParticipantIndex] & 2) != 0
            || (Owner.World.Participants[firstParticipantIndex].Relations[secondParticipantIndex] & 2) != 0)
        {
            // Only cancellations involving the human are announced, but treaty bit 2 is cleared in
            // every case.
            if (firstParticipantIndex == personParticipantIndex || secondParticipantIndex == personParticipantIndex)
            {
                Screen.DialogStyle = 5;
                Message(Tables.CivilizationPlural(secondParticipantIndex)).Text(" cancel\npeace treaty\nwith ").Text(Tables.CivilizationPlural(firstParticipantIndex)).Text(".\n").Dialog(100, 80);
            }

            // A vendetta starts only when the human breaks a treaty that the victim still holds.
            if (firstParticipantIndex == personParticipantIndex && (Owner.World.Participants[secondParticipantIndex].Relations[firstParticipantIndex] & 2) != 0)
            {
                DiplomacyRules.BeginVendetta(Owner.World.Participants, secondParticipantIndex, firstParticipantIndex, 12); // The human's victim starts a vendetta
            }

            Owner.Politics.ClearDiplomacyFlags(firstParticipantIndex, secondParticipantIndex, 2);
        }

        if (firstParticipantIndex == personParticipantIndex)
        {
            // After any human attack the victim's bit 512 toward the human is cleared, so that bit
            // cannot flag a later attack by the victim as a sneak attack.
            Owner.World.Participants[secondParticipantIndex].Relations[firstParticipantIndex] &= 65023;
        }
    }

    /// <summary>Consequences of a won clash: the ransom for a barbarian leader, the loss of a defending stack at sea or on open land, or the single loss in a city or fortress with the evacuation around a lost city, then the winner's promotion check.</summary>
    private void ResolveAttackerVictory(short firstParticipantIndex, short firstTroopIndex, short secondParticipantIndex, short secondTroopIndex, short townIndex)
    {
        // Defeating barbarian unit type 26 pays 100 gold, and the usual loss handling still
        // follows.
        if (secondParticipantIndex == 0 && (byte)PullUnitByte(secondParticipantIndex, secondTroopIndex, 3) == 26)
        {
            Owner.World.Participants[firstParticipantIndex].Gold += 100; // Ransom for a barbarian leader
            if (firstParticipantIndex == Owner.World.PersonParticipantIndex)
            {
                Owner.Words.Clear();
                Owner.BlockText.ShowTextDialog(GameTexts.TopicLeader);
                Owner.TurnHooks.ShowDialog(47622, 80, 80);
            }
        }

        // Outside a city and without improvement bit 32, the defeat spreads to the rest of the
        // stack.
        if (townIndex == -1 && (Owner.MapOperations.ObtainTileImprovements(PullUnitByte(secondParticipantIndex, secondTroopIndex, 1), PullUnitByte(secondParticipantIndex, secondTroopIndex, 2)) & 32) == 0)
        {
            short tileHorizontal = (short)PullUnitByte(secondParticipantIndex, secondTroopIndex, 1);
            short tileVertical = (short)PullUnitByte(secondParticipantIndex, secondTroopIndex, 2);
            // On terrain type 10 the whole stack dies and is counted; elsewhere the other units
            // take splash losses.
            if (Owner.MapOperations.ObtainTerrainType(tileHorizontal, tileVertical) == 10)
            {
                ushort unitsDestroyed = Owner.UnitOperations.CountUnitsByDomainInStack(secondParticipantIndex, secondTroopIndex, 2);
                Owner.World.Participants[firstParticipantIndex].TroopsRuined[secondParticipantIndex] += (short)unitsDestroyed;
                Owner.UnitOperations.VisitEachUnitInStack(secondParticipantIndex, secondTroopIndex, 3856);
                // The count is reported only when more than one unit fell and the human is
                // involved.
                if ((short)unitsDestroyed > 1 && (firstParticipantIndex == Owner.World.PersonParticipantIndex || secondParticipantIndex == Owner.World.PersonParticipantIndex))
                {
                    EmptyMessage().Number((short)unitsDestroyed).Text(" units destroyed.\n").Dialog(80, 80);
                }
            }
            else
            {
                SplashStack(firstParticipantIndex, secondParticipantIndex, secondTroopIndex);
            }
        }
        else
        {
            // When the defender in a city has a byte 10 of 255, every non-human stack on the nine
            // surrounding tiles is visited with action 5523. A human-owned city also calls for new
            // defenders.
            if (townIndex != -1 && (byte)PullUnitByte(secondParticipantIndex, secondTroopIndex, 10) == 255)
            {
                for (short direction = 8; direction >= 0; direction--)
                {
                    short candidateHorizontal = (short)((byte)PullUnitByte(secondParticipantIndex, secondTroopIndex, 1) + (short)Tables.DirectionHorizontal(direction));
                    short candidateVertical = (short)((byte)PullUnitByte(secondParticipantIndex, secondTroopIndex, 2) + (short)Tables.DirectionVertical(direction));
                    ushort unitOnTile = Owner.MapOperations.ObtainUnitAtTile(candidateHorizontal, candidateVertical);
                    if (unitOnTile != ushort.MaxValue && (short)Search.FoundPlayer != Owner.World.PersonParticipantIndex)
                    {
                        Owner.UnitOperations.VisitEachUnitInStack((short)Search.FoundPlayer, (short)unitOnTile, 5523);
                    }
                }

                if (Owner.World.Towns[townIndex].ParticipantIndex == Owner.World.PersonParticipantIndex)
                {
                    Owner.Computer.PostCityDefenders(townIndex);
                }
            }

            // In a city, or on a tile with improvement bit 32, only the defender itself dies.
            Owner.UnitOperations.DestroyUnit(secondParticipantIndex, secondTroopIndex);
            Owner.World.Participants[firstParticipantIndex].TroopsRuined[secondParticipantIndex]++;
        }

        if (Owner.Runtime.Dice.DrawInteger(2) != 0)
        {
            PromoteUnitToVeteran(firstParticipantIndex, firstTroopIndex);
        }
    }

    /// <summary>Splash damage of the lost defender: the other units of the stack die or are wounded, and the human side is told.</summary>
    private void SplashStack(short firstParticipantIndex, short secondParticipantIndex, short secondTroopIndex)
    {
        UnitHealth vitals = Owner.World.Vitals;
        List<short> others = new();
        // The other members are gathered first, so the walk covers the stack as it stood before
        // the defender's removal.
        Owner.UnitOperations.ForEachUnitInStack(secondParticipantIndex, secondTroopIndex, (participantIndex, troopIndex) =>
        {
            if (troopIndex != secondTroopIndex)
            {
                others.Add(troopIndex);
            }
        });

        Owner.UnitOperations.DestroyUnit(secondParticipantIndex, secondTroopIndex);
        Owner.World.Participants[firstParticipantIndex].TroopsRuined[secondParticipantIndex]++;
        int fallenCount = 0;
        int woundedCount = 0;
        foreach (short trailingTroopIndex in others)
        {
            int trailingTroopKind = PullUnitByte(secondParticipantIndex, trailingTroopIndex, 3);
            if (trailingTroopKind == -1)
            {
                continue; // Deleted entry
            }

            bool trailingVeteran = (PullUnitByte(secondParticipantIndex, trailingTroopIndex, 0) & 32) != 0;
            bool trailingElite = vitals.VerifyElite(secondParticipantIndex, trailingTroopIndex, trailingTroopKind);
            int hitPoints = vitals.ObtainHitPoints(secondParticipantIndex, trailingTroopIndex, trailingTroopKind, trailingVeteran);
            // FallsWithStack decides from hit points alone, and each fallen unit adds to the
            // attacker's tally.
            if (CombatResolver.FallsWithStack(hitPoints))
            {
                Owner.UnitOperations.DestroyUnit(secondParticipantIndex, trailingTroopIndex);
                Owner.World.Participants[firstParticipantIndex].TroopsRuined[secondParticipantIndex]++;
                fallenCount++;
            }
            else
            {
                int topHitPoints = CombatResolver.TopHitPoints(trailingVeteran, trailingElite);
                vitals.Assign(secondParticipantIndex, trailingTroopIndex, trailingTroopKind, topHitPoints - hitPoints + 2, trailingElite);
                woundedCount++;
            }
        }

        // Reported only when the defender had company and the human is involved.
        if (others.Count > 0 && (firstParticipantIndex == Owner.World.PersonParticipantIndex || secondParticipantIndex == Owner.World.PersonParticipantIndex))
        {
            Message("Defender destroyed.\n").Number(fallenCount).Text(" more units killed,\n").Number(woundedCount).Text(" units wounded.\n").Dialog(80, 80);
        }
    }

    /// <summary>Sets the veteran bit (bit 5) of the unit's flags byte.</summary>
    private void PromoteUnitToVeteran(short participantIndex, short troopIndex)
    {
        // The byte is read unsigned and OR'd, so promoting a veteran again changes nothing.
        troops.Assign(participantIndex, troopIndex, 0, (byte)(troops.Pull(participantIndex, troopIndex, 0) | 32));
    }
}
