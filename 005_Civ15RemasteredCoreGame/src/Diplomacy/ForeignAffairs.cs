/*
 * Runs the per-turn diplomacy for one participant and the treaty decisions between pairs of
 * participants. Relations are per-pair ushort bit fields kept on each participant, and most
 * changes write both sides of a pair. HandlePeaceTreaties resolves pending government changes,
 * lapses or breaks treaties through EndOldTreaties, ticks counters, and on a rotating round lets a
 * computer participant send an alliance emissary to the human. Bargain, reached through
 * BargainPeaceTreaty, uses WeighTreaty to choose peace (with a technology swap) or war for two
 * computer participants. Messages are built in the shared Words buffer or Codes slots before each
 * dialog is shown.
 */
using System.Collections.Generic;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Processing;
using Civ_1_5_Remastered.GameModel.Rules;

namespace Civ_1_5_Remastered.Core.Game.Diplomacy;

/// <summary>
/// Peace, war, treaties, and emissaries.
/// </summary>
public class ForeignAffairs(IGameEngine owner) : GameComponent(owner), IForeignAffairs
{
    #region Peace Turn

    /// <summary>
    /// Relations[0] bit 4 and RegimeKind 0 drive a pending government change here. On a round that
    /// is a multiple of four, the human with bit 4 set only has it cleared, and only without it
    /// gets the selection dialog through SwitchGovernment(…, 1). A computer participant leaves
    /// RegimeKind 0 on such a round, or on any round while it enjoys wonder effect 1.
    /// </summary>
    public void HandlePeaceTreaties(short participantIndex)
    {
        using var __trace = Processor.Journal.Scope($"HandlePeaceTreaties({participantIndex})");
        short people = Owner.World.PersonParticipantIndex;
        var civ = Owner.World.Participants[participantIndex];

        if (civ.RegimeKind == 0)
        {
            if (participantIndex == people && (Owner.World.RoundTally & 3) == 0)
            {
                if ((civ.Relations[0] & 4) != 0)
                {
                    civ.Relations[0] &= 0xFFFB;
                }
                else
                {
                    SwitchGovernment(participantIndex, 1);
                }
            }
            else if ((Owner.World.RoundTally & 3) == 0 || EnjoysWonderEffectOne(participantIndex))
            {
                SwitchGovernment(participantIndex, 1);

                if (participantIndex == people)
                {
                    civ.Relations[0] &= 0xFFFB;
                }
            }
        }

        // For a computer participant, bit 4 is left behind by the "overthrown" message in
        // SwitchGovernment. Calling it again with the unchanged kind shows the "changed to"
        // message and clears the bit.
        if (participantIndex != people && (civ.Relations[0] & 4) != 0)
        {
            SwitchGovernment(participantIndex, civ.RegimeKind);
        }

        // Indices run from 1 to 7, so slot 0 is never treated as a treaty partner.
        for (ushort other = 1; other < 8; other++)
        {
            EndOldTreaties(participantIndex, other);
        }

        AdvanceDiplomacyCounters(participantIndex);

        // Each computer participant gets this once every 32 rounds, when the round modulo 32
        // equals four times its index. For example, participant 3 acts on rounds where RoundTally
        // & 31 is 12. Bit 32 toward every other participant is cleared after each attempt, so an
        // emissary needs it set again before the next turn.
        if (participantIndex != 0 && (Owner.World.RoundTally & 31) == (ushort)(participantIndex << 2) && participantIndex != people)
        {
            for (ushort other = 1; other < 8; other++)
            {
                SendWarEmissary(participantIndex, other);
                civ.Relations[other] &= 0xFFDF;
            }
        }
    }

    /// <summary>
    /// AdvanceCounters runs first in the condition, so counters tick for every pair. The
    /// forgiveness message appears only when it returns true, the other side is the human, and this
    /// participant's bit is set in the LiveRealms mask.
    /// </summary>
    private void AdvanceDiplomacyCounters(short participantIndex)
    {
        short people = Owner.World.PersonParticipantIndex;

        for (short other = 1; other < 8; other++)
        {
            if (other != participantIndex && DiplomacyRules.AdvanceCounters(Owner.World.Participants, participantIndex, other, Owner.World.RoundTally) && other == people && (Owner.World.LiveRealms & (1 << participantIndex)) != 0)
            {
                Message("The ").Text(Tables.CivilizationPlural(participantIndex)).Text(" have\nforgiven your past\ntreachery. Vendetta over.\n").Style(1).Dialog(100, 80);
            }
        }
    }

    private bool EnjoysWonderEffectOne(short participantIndex)
    {
        return Owner.CityOperations.PlayerEnjoysWonderEffect(participantIndex, 1) != 0;
    }

    /// <summary>
    /// Bit 256 marks a treaty that may be broken. A negative weight drops the mark. A positive
    /// weight, when DrawInteger(3) returns 0, drops both bit 256 and the peace flag (2), sets bit
    /// 512 and resets the peace units.
    /// </summary>
    private void EndOldTreaties(short participantIndex, ushort otherIndex)
    {
        short humanIndex = Owner.World.PersonParticipantIndex;
        var relations = Owner.World.Participants[participantIndex].Relations;
        var otherRelations = Owner.World.Participants[otherIndex].Relations;

        if ((relations[otherIndex] & 256) != 0)
        {
            int breakWeight = DiplomacyRules.WeighBreakingPeace(
                DiplomacyRules.PeaceUnits(Owner.World.Participants, participantIndex, otherIndex),
                Owner.World.Participants[participantIndex].MartialMight,
                Owner.World.Participants[otherIndex].MartialMight,
                (relations[otherIndex] & 8) != 0);

            if (breakWeight < 0)
            {
                relations[otherIndex] &= 0xFEFF;
            }
            else if (breakWeight > 0 && Owner.Runtime.Dice.DrawInteger(3) == 0)
            {
                relations[otherIndex] &= 0xFEFD;
                relations[otherIndex] |= 512;
                DiplomacyRules.SetPeaceUnits(Owner.World.Participants, participantIndex, otherIndex, 0);
            }
        }

        // The rest runs only on every 16th round (RoundTally & 15 == 0).
        if ((Owner.World.RoundTally & 15) != 0)
        {
            return;
        }

        // Bargain sets bit 16 together with bit 1 on both sides. A pair left without bit 16 since
        // the last 16-round check loses bit 1 here. Bit 16 is then cleared for everyone, so it
        // must be renewed before the next check.
        if ((relations[otherIndex] & 16) == 0)
        {
            if ((relations[otherIndex] & 1) != 0 && (relations[otherIndex] & 2) == 0)
            {
                ushort[] humanRelations = Owner.World.Participants[humanIndex].Relations;
                
                // The war-ended notice is shown only if the human's relation word toward either
                // side has bit 64, and only when neither side is the human.
                if ((humanRelations[participantIndex] & 64) != 0 || (humanRelations[otherIndex] & 64) != 0)
                {
                    if (participantIndex != humanIndex && otherIndex != (ushort)humanIndex)
                    {
                        Message("The war between\nthe ").Text(Tables.CivilizationPlural(participantIndex)).Text(" and the\n").Text(Tables.CivilizationPlural(otherIndex)).Text(" has ended.\n").Style(1).Dialog(100, 80);
                    }
                }
            }

            relations[otherIndex] &= 0xFFFE;
            otherRelations[participantIndex] &= 0xFFFE;
        }

        relations[otherIndex] &= 0xFFEF;
        otherRelations[participantIndex] &= 0xFFEF;
    }

    /// <summary>
    /// The early return needs three things: this participant holds bit 32 toward the other, the
    /// human holds the peace flag toward the other, and this participant lacks bit 32 toward the
    /// human. The two offers below exclude each other. The first needs the other's might above
    /// twice this participant's; the second needs the other's might above this participant's but at
    /// most double. So one call opens at most one audience.
    /// </summary>
    private void SendWarEmissary(short participantIndex, ushort otherIndex)
    {
        short people = Owner.World.PersonParticipantIndex;
        var civ = Owner.World.Participants[participantIndex];
        var other = Owner.World.Participants[otherIndex];

        if ((civ.Relations[otherIndex] & 32) == 0 || (Owner.World.Participants[people].Relations[otherIndex] & 2) == 0 || (civ.Relations[people] & 32) != 0)
        {
            return;
        }

        if ((short)((ushort)civ.MartialMight << 1) < other.MartialMight && Owner.Audience.WelcomeEmissary(participantIndex, -1, 0) == 0)
        {
            // Tribute is gold/100 clamped to 1..10, then times 50, which gives 50 to 500. Gold 430
            // gives 4, so 200. Gold 50 gives 0, raised to 1, so 50. Gold 2000 gives 20, capped at
            // 10, so 500.
            short tribute = (short)((ushort)Owner.Helpers.ClampValue(civ.Gold / 100, 1, 10) * 50);
            Owner.Codes.Set(1, Tables.CivilizationPlural(otherIndex));
            // The tribute number is written into Words, copied into Codes slot 2, and Words is
            // cleared. This keeps the buffer empty for the next message.
            EmptyMessage().Number(tribute);
            Owner.Codes.Set(2, Owner.Words.ToString());
            Owner.Words.Clear();

            if (AskKing(0x2988))
            {
                Owner.World.Participants[people].Gold += tribute;
                civ.Gold -= tribute;
                AllyAgainst(participantIndex, otherIndex);
            }

            Owner.Audience.FinishAudience();
        }

        if (other.MartialMight <= civ.MartialMight || (short)((ushort)civ.MartialMight << 1) < other.MartialMight)
        {
            return;
        }

        if (Owner.Audience.WelcomeEmissary(participantIndex, -1, 0) != 0)
        {
            return;
        }

        Owner.Words.Clear();
        ushort enemy = TurnEndRules.EmissaryEnemyName(otherIndex);
        Owner.Codes.Set(1, Tables.CivilizationPluralAt(enemy));
        // Codes slot 3 picks one of two texts, depending on whether this participant already holds
        // the peace flag toward the human.
        Owner.Codes.Set(3, (civ.Relations[people] & 2) == 0 ? (ushort)0x299B : (ushort)0x2990);

        if (AskKing(0x29A6))
        {
            AllyAgainst(participantIndex, otherIndex);
            // Bargain compares RoundTally minus this stored value against 16. Storing the round
            // plus 16 therefore holds off its audience with this participant for 32 rounds when
            // bit 1 is set.
            civ.TouchParticipantTimeLeft = (short)(Owner.World.RoundTally + 16);
        }

        Owner.Audience.FinishAudience();
    }

    /// <summary>
    /// Shows the given text, sets the King to mood 1 and speaking 12, and reports acceptance only
    /// when the King dialog returns 1.
    /// </summary>
    private bool AskKing(ushort charactersAddress)
    {
        Owner.BlockText.ShowTextDialog((GameText)charactersAddress);
        King.Mood = 1;
        King.Speaking = 12;
        return Owner.Audience.ShowKingDialog((ushort)47622, 20, 139) == 1;
    }

    /// <summary>
    /// Gives this participant the peace flag (2) with the human. It removes that flag between the
    /// other participant and the human, and starts a vendetta of the other participant against the
    /// human with value 6.
    /// </summary>
    private void AllyAgainst(short participantIndex, ushort otherIndex)
    {
        short human = Owner.World.PersonParticipantIndex;
        AssignDiplomacyFlags(participantIndex, human, 2);
        ClearDiplomacyFlags((short)otherIndex, human, 2);
        DiplomacyRules.BeginVendetta(Owner.World.Participants, otherIndex, human, 6);
    }

    #endregion

    #region Government Change

    /// <summary>
    /// Regime 1, and any kind outside 2..5, needs no technology. Kinds 2..5 each map to one
    /// technology index, which the participant must know.
    /// </summary>
    private bool RegimeKnown(short participantIndex, short regime)
    {
        short technology = regime switch
        {
            2 => 5,
            3 => 43,
            4 => 44,
            5 => 4,
            _ => -1
        };

        return technology < 0 || Owner.Advisors.PlayerKnowsTechnology(participantIndex, technology) != 0;
    }

    /// <summary>
    /// A human gets a dialog listing regimes 1..5 that are known, or all of them under wonder
    /// effect 1. The selection indexes that same list, so both must be built in the same order. A
    /// computer participant takes regimeKind directly. In both cases, any real change of kind adds
    /// a replay entry of type 8 and zeroes the grudge units in all eight relation words.
    /// </summary>
    public void SwitchGovernment(short participantIndex, short regimeKind)
    {
        using var __trace = Processor.Journal.Scope($"SwitchGovernment({participantIndex}, {regimeKind})");
        var civ = Owner.World.Participants[participantIndex];
        var oldKind = civ.RegimeKind;

        if (Owner.World.IsHuman(participantIndex))
        {
            short selection = 0;
            var list = new List<short>();

            do
            {
                Owner.Words.Set("Select type of\nGovernment...\n ");
                list.Clear();

                for (short regime = 1; regime < 6; regime++)
                {
                    if (Owner.CityOperations.PlayerEnjoysWonderEffect(participantIndex, 1) != 0 || RegimeKnown(participantIndex, regime))
                    {
                        list.Add(regime);
                        Owner.Words.Append(Tables.GovernmentName(regime));
                        Owner.Words.Append("\n ");
                    }
                }

                // With regimeKind 0 the list is still built, but no dialog is shown and the kind
                // becomes 0.
                if (regimeKind == 0)
                {
                    break;
                }

                // The dialog is repeated until it returns a non-negative choice.
                selection = (short)Owner.TurnHooks.ShowDialog(47622, 100, 64);
            }
            while (selection < 0);

            civ.RegimeKind = regimeKind == 0 ? (short)0 : list[selection];
            Owner.NewGameWizard.LoadGovernmentGraphics();
            Owner.TurnHooks.RepaintMainScreen();
            Owner.NewGameWizard.ShowRevolutionScreen();
        }
        else
        {
            // The message is shown only when the human's relation word toward this participant has
            // bit 64. In that case bit 4 toggles: setting it marks the overthrow, and the next
            // call reports the new government and clears it. Without bit 64, bit 4 is left
            // unchanged.
            if (civ.RegimeKind != regimeKind || (civ.Relations[0] & 4) != 0)
            {
                if ((Owner.World.Participants[Owner.World.PersonParticipantIndex].Relations[participantIndex] & 64) != 0)
                {
                    Owner.Words.Clear();

                    if ((civ.Relations[0] & 4) != 0)
                    {
                        Owner.Words.Append(Tables.CivilizationName(participantIndex));
                        Owner.Words.Append(" government\nchanged to ");
                        Owner.Words.Append(Tables.GovernmentName(regimeKind));
                        Owner.Words.Append("!\n");
                        civ.Relations[0] &= 0xFFFB;
                    }
                    else
                    {
                        Owner.Words.Append("The ");
                        Owner.Words.Append(Tables.CivilizationName(participantIndex));
                        Owner.Words.Append(" government\nhas been overthrown!\n");
                        civ.Relations[0] |= 0x0004;
                    }

                    Screen.DialogStyle = (ushort)1;
                    Owner.TurnHooks.ShowDialog(47622, 80, 64);
                }
            }

            civ.RegimeKind = regimeKind;
            // Integer division: kinds 0 and 1 give 4, kinds 2 and 3 give 3, kinds 4 and 5 give 2.
            civ.LevyRatio = (short)(4 - regimeKind / 2);
        }

        if (oldKind != civ.RegimeKind)
        {
            Owner.UnitOperations.AttachReplayContent(8, (byte)participantIndex, (byte)civ.RegimeKind);

            for (int other = 0; other < 8; other++)
            {
                civ.Relations[other] = DiplomacyRules.WithGrudgeUnits(civ.Relations[other], 0);
            }
        }
    }

    #endregion

    #region Treaties

    /// <summary>
    /// Participant 0 on either side makes this a no-op.
    /// </summary>
    public void BargainPeaceTreaty(short firstParticipantIndex, short secondParticipantIndex, int horizontalLocation, int verticalLocation)
    {
        using var __trace = Processor.Journal.Scope($"BargainPeaceTreaty({firstParticipantIndex}, {secondParticipantIndex}, {horizontalLocation}, {verticalLocation})");

        if (firstParticipantIndex != 0 && secondParticipantIndex != 0)
        {
            Bargain(firstParticipantIndex, secondParticipantIndex, horizontalLocation, verticalLocation);
        }
    }

    private void Bargain(short firstParticipantIndex, short secondParticipantIndex, int horizontalLocation, int verticalLocation)
    {
        var first = Owner.World.Participants[firstParticipantIndex];
        var second = Owner.World.Participants[secondParticipantIndex];
        short people = Owner.World.PersonParticipantIndex;

        // An audience with the human opens when the pair lacks bit 1, or when RoundTally minus the
        // computer side's TouchParticipantTimeLeft is at least 16. Both branches read first's
        // relation word toward second.
        if (firstParticipantIndex == people)
        {
            if ((first.Relations[secondParticipantIndex] & 1) == 0 || (short)(Owner.World.RoundTally - second.TouchParticipantTimeLeft) >= 16)
            {
                Owner.Audience.LaunchAudience(secondParticipantIndex, horizontalLocation, verticalLocation, 0);
            }
        }

        if (secondParticipantIndex == people)
        {
            if ((first.Relations[secondParticipantIndex] & 1) == 0 || (short)(Owner.World.RoundTally - first.TouchParticipantTimeLeft) >= 16)
            {
                Owner.Audience.LaunchAudience(firstParticipantIndex, horizontalLocation, verticalLocation, 0);
            }
        }

        // Value 17 sets bits 1 and 16 on both sides, which renews the pair against the 16-round
        // lapse in EndOldTreaties. Pairs that include the human stop right after this.
        first.Relations[secondParticipantIndex] |= 17;
        second.Relations[firstParticipantIndex] |= 17;

        if (firstParticipantIndex == people || secondParticipantIndex == people)
        {
            return;
        }

        // Bit 1 was just set, so this returns unless the sum of both indices and the round is
        // divisible by four. For example, indices 2 and 5 on round 1 sum to 8 and go on.
        if (((byte)firstParticipantIndex + (byte)secondParticipantIndex + (byte)Owner.World.RoundTally & 3) != 0 && (first.Relations[secondParticipantIndex] & 1) != 0)
        {
            return;
        }

        // Bit 8 on either side blocks any change.
        if ((first.Relations[secondParticipantIndex] & 8) != 0 || (second.Relations[firstParticipantIndex] & 8) != 0)
        {
            return;
        }

        if (WantsWar(firstParticipantIndex, secondParticipantIndex) || WantsWar(secondParticipantIndex, firstParticipantIndex))
        {
            // With bit 1 now set, this returns whenever the pair lacks the peace flag. The war
            // branch therefore only breaks an existing peace.
            if ((first.Relations[secondParticipantIndex] & 2) == 0 && (first.Relations[secondParticipantIndex] & 1) != 0)
            {
                return;
            }

            if ((Owner.World.Participants[people].Relations[firstParticipantIndex] & 64) != 0 || (Owner.World.Participants[people].Relations[secondParticipantIndex] & 64) != 0)
            {
                AppendPair(firstParticipantIndex, secondParticipantIndex);
                Owner.Words.Append((first.Relations[secondParticipantIndex] & 2) != 0 ? (ushort)10806 : (ushort)10829);
                Screen.DialogStyle = (ushort)1;
                Owner.TurnHooks.ShowDialog(47622, 100, 80);
            }

            ClearDiplomacyFlags(firstParticipantIndex, secondParticipantIndex, 2);
        }
        else
        {
            // Technology is swapped on every peaceful outcome, including pairs already at peace.
            // Only a new peace is announced and flagged.
            SwapTechnology(firstParticipantIndex, secondParticipantIndex);

            if ((first.Relations[secondParticipantIndex] & 2) != 0)
            {
                return;
            }

            if ((Owner.World.Participants[people].Relations[firstParticipantIndex] & 64) != 0 || (Owner.World.Participants[people].Relations[secondParticipantIndex] & 64) != 0)
            {
                AppendPair(firstParticipantIndex, secondParticipantIndex);
                Owner.Words.Append(" sign\na peace treaty.\n");
                Screen.DialogStyle = (ushort)1;
                Owner.TurnHooks.ShowDialog(47622, 100, 80);
            }

            AssignDiplomacyFlags(firstParticipantIndex, secondParticipantIndex, 2);
        }
    }

    /// <summary>
    /// True when weighing the treaty gives a nonzero result, the other side lacks wonder effect 7,
    /// and this side's RegimeKind is below 4.
    /// </summary>
    private bool WantsWar(short participantIndex, short otherIndex)
    {
        if (ComputerWeighsTreaty(participantIndex, otherIndex) == 0)
        {
            return false;
        }

        return Owner.CityOperations.PlayerEnjoysWonderEffect(otherIndex, 7) == 0
            && Owner.World.Participants[participantIndex].RegimeKind < 4;
    }

    private void AppendPair(short firstParticipantIndex, short secondParticipantIndex)
    {
        Message(Tables.CivilizationPlural(firstParticipantIndex)).Text(" and\n").Text(Tables.CivilizationPlural(secondParticipantIndex));
    }

    /// <summary>
    /// When the peace flag (2) is newly set, a type-3 replay entry packs both indices into one byte
    /// (3 and 5 give 0x35) and the peace units reset. Peace also clears bit 32 on both sides, which
    /// SendWarEmissary requires.
    /// </summary>
    public void AssignDiplomacyFlags(short firstParticipantIndex, short secondParticipantIndex, ushort markers)
    {
        using var __trace = Processor.Journal.Scope($"AssignDiplomacyFlags({firstParticipantIndex}, {secondParticipantIndex}, {markers})");

        if (markers == 2 && (Owner.World.Participants[firstParticipantIndex].Relations[secondParticipantIndex] & markers) == 0)
        {
            Owner.UnitOperations.AttachReplayContent(3, (byte)((ushort)firstParticipantIndex << 4 | (ushort)secondParticipantIndex));
            DiplomacyRules.SetPeaceUnits(Owner.World.Participants, firstParticipantIndex, secondParticipantIndex, 0);
        }

        Owner.World.Participants[firstParticipantIndex].Relations[secondParticipantIndex] |= markers;
        Owner.World.Participants[secondParticipantIndex].Relations[firstParticipantIndex] |= markers;

        if (markers == 2)
        {
            Owner.World.Participants[firstParticipantIndex].Relations[secondParticipantIndex] &= 0xFFDF;
            Owner.World.Participants[secondParticipantIndex].Relations[firstParticipantIndex] &= 0xFFDF;
        }
    }

    /// <summary>
    /// Removing a set peace flag logs a type-2 replay entry. Any markers containing 2 also clear
    /// bit 4 and reset the peace units.
    /// </summary>
    public void ClearDiplomacyFlags(short firstParticipantIndex, short secondParticipantIndex, ushort markers)
    {
        using var __trace = Processor.Journal.Scope($"WipeDiplomacyFlags({firstParticipantIndex}, {secondParticipantIndex}, {markers})");

        if (markers == 2 && (Owner.World.Participants[firstParticipantIndex].Relations[secondParticipantIndex] & markers) != 0)
        {
            Owner.UnitOperations.AttachReplayContent(2, (byte)(firstParticipantIndex << 4 | secondParticipantIndex));
        }

        Owner.World.Participants[firstParticipantIndex].Relations[secondParticipantIndex] &= (ushort)~markers;
        Owner.World.Participants[secondParticipantIndex].Relations[firstParticipantIndex] &= (ushort)~markers;

        if ((markers & 2) != 0)
        {
            Owner.World.Participants[firstParticipantIndex].Relations[secondParticipantIndex] &= 0xFFFB;
            Owner.World.Participants[secondParticipantIndex].Relations[firstParticipantIndex] &= 0xFFFB;
            DiplomacyRules.SetPeaceUnits(Owner.World.Participants, firstParticipantIndex, secondParticipantIndex, 0);
        }
    }

    public ushort ComputerWeighsTreaty(short firstParticipantIndex, short secondParticipantIndex)
    {
        using var __trace = Processor.Journal.Scope($"AIWeighsTreaty({firstParticipantIndex}, {secondParticipantIndex})");

        return WeighTreaty(firstParticipantIndex, secondParticipantIndex) ? (ushort)1 : (ushort)0;
    }

    /// <summary>
    /// When DiagonalMarkers bit 1 is clear, the result is always true.
    /// </summary>
    private bool WeighTreaty(short firstParticipantIndex, short secondParticipantIndex)
    {
        if ((Owner.World.DiagonalMarkers & 1) == 0)
        {
            return true;
        }

        short human = Owner.World.PersonParticipantIndex;
        var first = Owner.World.Participants[firstParticipantIndex];
        var second = Owner.World.Participants[secondParticipantIndex];

        // A value of 1 in the low two bits means bit 1 set and no peace flag. Such a relation
        // toward the human rules out a treaty if the partner is weaker than the human and lacks
        // bit 4 toward the human. The next check is the same with the roles swapped.
        if ((first.Relations[human] & 3) == 1 && second.MartialMight < Owner.World.Participants[human].MartialMight && (second.Relations[human] & 4) == 0)
        {
            return false;
        }

        if ((second.Relations[human] & 3) == 1 && first.MartialMight < Owner.World.Participants[human].MartialMight && (first.Relations[human] & 4) == 0)
        {
            return false;
        }

        if (first.LiveTroops[25] < second.LiveTroops[25])
        {
            return false;
        }

        // The threshold counts third parties toward which the first side has that same low-two-bit
        // value 1. It adds one if the pair is already at peace, then subtracts the leader value at
        // offset 48.
        short weight = 0;

        for (int participant = 1; participant < 8; participant++)
        {
            if (participant != firstParticipantIndex && participant != secondParticipantIndex && (first.Relations[participant] & 3) == 1)
            {
                weight++;
            }
        }

        if ((first.Relations[secondParticipantIndex] & 2) != 0)
        {
            weight++;
        }

        weight = (short)(weight - Tables.LeaderWord(first.ChiefVisuals, 48));
        short firstAssets = 0, secondAssets = 0, secondThreat = 1;

        // Landmasses 1..14 are scanned. The first side fails at once on any landmass where it has
        // towns and its guard/2 plus assault is below the second side's guard.
        for (int continent = 1; continent < 15; continent++)
        {
            var firstLand = first.Landmasses[continent];
            var secondLand = second.Landmasses[continent];

            if (firstLand.TownTally != 0 && (short)(firstLand.Guard / 2 + firstLand.Assault) < secondLand.Guard)
            {
                return false;
            }

            if (firstLand.Guard != 0 && secondLand.Assault != 0)
            {
                secondAssets += firstLand.Guard;
                // The divisor starts at 1, so it is never zero from an empty scan.
                secondThreat += (short)(secondLand.Guard / 2 + secondLand.Assault);
                firstAssets += firstLand.TownTally;
            }
        }

        // The first side's guard total times four is divided by the second side's threat total.
        // For example, 6 guard against a threat of 6 gives 24/6 = 4, which passes with a threshold
        // of 0 but fails with 1. Having no towns on any contested landmass also passes.
        short ratio = CentralProcessor.SignedQuotient((short)(secondAssets << 2), secondThreat);
        return ratio >= weight + 4 || firstAssets == 0;
    }

    /// <summary>
    /// For each side, the last loop match is the highest technology index it lacks and the other
    /// knows. The exchange happens only when both sides have such a technology.
    /// </summary>
    public void SwapTechnology(short firstParticipantIndex, short secondParticipantIndex)
    {
        using var __trace = Processor.Journal.Scope($"SwapTechnology({firstParticipantIndex}, {secondParticipantIndex})");
        short first = -1, second = -1;

        for (short technology = 0; technology < 72; technology++)
        {
            if (Owner.Advisors.PlayerKnowsTechnology(firstParticipantIndex, technology) == 0 && Owner.Advisors.PlayerKnowsTechnology(secondParticipantIndex, technology) != 0)
            {
                first = technology;
            }

            if (Owner.Advisors.PlayerKnowsTechnology(secondParticipantIndex, technology) == 0 && Owner.Advisors.PlayerKnowsTechnology(firstParticipantIndex, technology) != 0)
            {
                second = technology;
            }
        }

        if (first >= 0 && second >= 0)
        {
            Owner.Advisors.EarnTechnology(firstParticipantIndex, first, secondParticipantIndex);
            Owner.Advisors.EarnTechnology(secondParticipantIndex, second, firstParticipantIndex);
        }
    }

    /// <summary>
    /// Returns a distance, not a city. Only live cities (ConditionMarker not 255) owned by the
    /// participant and holding a Palace count. Starting at 16 means the result is 16 when no such
    /// city is closer.
    /// </summary>
    public ushort FindNearestCityOfPlayer(short participantIndex, int horizontalLocation, int verticalLocation)
    {
        using var __trace = Processor.Journal.Scope($"LocateNearestCityOfPlayer({participantIndex}, {horizontalLocation}, {verticalLocation})");

        short nearest = 16;

        foreach (var city in Owner.World.Towns)
        {
            if (city.ConditionMarker != 255 && city.ParticipantIndex == participantIndex && city.Has(GameModel.State.CityStructure.Palace))
            {
                short distance = (short)Owner.Helpers.ObtainDistance(city.Place.X, horizontalLocation, city.Place.Y, verticalLocation);
                if (distance < nearest)
                {
                    nearest = distance;
                }
            }
        }

        return (ushort)nearest;
    }

    #endregion
}
