using Civ_1_5_Remastered.GameModel.State;

namespace Civ_1_5_Remastered.GameModel.Rules;

/// Relation bits and senate rules read by the peace/conditions page.
public static class DiplomacyRules
{
    /// The grudge's units, held in bits ten to thirteen of a relation while its
    /// vendetta flag is set; a flagged relation without units counts twelve.
    public static int GrudgeUnits(ushort relation)
    {
        if ((relation & 0x08) == 0)
            return 0;
        // Example: relation 0x1408 holds 5 units, which is twenty turns.
        int units = (relation & 0x3C00) >> 10;
        return units != 0 ? units : 12;
    }

    /// The grudge's remaining turns, four per unit.
    public static int GrudgeTurns(ushort relation) => GrudgeUnits(relation) * 4;

    /// Writes the grudge's units, clearing the vendetta flag when none remain.
    public static ushort WithGrudgeUnits(ushort relation, int units)
    {
        // Fifteen is the most that fits in bits ten to thirteen.
        units = Math.Clamp(units, 0, 15);
        relation = (ushort)(relation & ~0x3C00);
        // Zero units also clears the flag, so this writer never leaves a relation that reads as
        // the implicit twelve.
        if (units == 0)
            return (ushort)(relation & ~0x08);
        return (ushort)(relation | 0x08 | units << 10);
    }

    /// Starts or deepens a vendetta by its severity.
    public static void BeginVendetta(Player[] participants, int holder, int target, int severityUnits)
    {
        ushort relation = participants[holder].Relations[target];
        participants[holder].Relations[target] = WithGrudgeUnits(relation, ProjectedVendettaUnits(relation, severityUnits));
    }

    /// The units a vendetta holds with a severity added: the severity alone from
    /// nothing, else the larger of the two plus half the severity, from one to fifteen.
    public static int ProjectedVendettaUnits(ushort relation, int severityUnits)
    {
        int units = GrudgeUnits(relation);
        // Example: 6 held plus severity 4 gives 6 + 2 = 8. A zero severity from nothing still
        // starts at one.
        return Math.Clamp(units == 0 ? severityUnits : Math.Max(units, severityUnits) + severityUnits / 2, 1, 15);
    }

    public static void EndVendetta(Player[] participants, int holder, int target)
    {
        participants[holder].Relations[target] = WithGrudgeUnits(participants[holder].Relations[target], 0);
    }

    /// A standing vendetta cools by half; without one nothing changes.
    public static void SoftenVendetta(Player[] participants, int holder, int target)
    {
        ushort relation = participants[holder].Relations[target];
        // One unit halves to zero and ends the vendetta; a flag without units reads as twelve and
        // halves to six.
        if ((relation & 0x08) != 0)
            participants[holder].Relations[target] = WithGrudgeUnits(relation, GrudgeUnits(relation) / 2);
    }

    /// The peace's age in units of four turns, split over the top two bits of both
    /// relations: the lower-numbered side holds the low two bits, the other the high two.
    public static int PeaceUnits(Player[] participants, int first, int second)
    {
        int low = Math.Min(first, second);
        int high = Math.Max(first, second);
        // Example: age 9 (binary 1001) keeps 1 with the lower-numbered side and 2 with the other.
        int mine = (participants[low].Relations[high] & 0xC000) >> 14;
        int theirs = (participants[high].Relations[low] & 0xC000) >> 14;
        return mine | theirs << 2;
    }

    public static void SetPeaceUnits(Player[] participants, int first, int second, int units)
    {
        // The age stops at fifteen units, which is sixty turns.
        units = Math.Clamp(units, 0, 15);
        int low = Math.Min(first, second);
        int high = Math.Max(first, second);
        participants[low].Relations[high] = (ushort)((participants[low].Relations[high] & ~0xC000) | ((units & 3) << 14));
        participants[high].Relations[low] = (ushort)((participants[high].Relations[low] & ~0xC000) | ((units >> 2) << 14));
    }

    /// The peace still stands: both sides keep recording it.
    public static bool AtPeace(Player[] participants, int first, int second)
        => (participants[first].Relations[second] & 0x02) != 0
           && (participants[second].Relations[first] & 0x02) != 0;

    /// Every four turns the peace's age climbs while it holds and resets otherwise,
    /// and a vendetta loses one unit - only every eight turns when not at peace,
    /// never when relentless. Returns true when the grudge has run out.
    public static bool AdvanceCounters(Player[] participants, int holder, int target, int roundTally)
    {
        if (holder == target || roundTally % 4 != 0)
            return false;
        // Only the lower-numbered side advances the shared age, so the pair's age climbs once per
        // four turns when this is called for both sides.
        if (holder < target)
        {
            int units = PeaceUnits(participants, holder, target);
            SetPeaceUnits(
                participants,
                holder,
                target,
                AtPeace(participants, holder, target) ? units + 1 : 0);
        }

        ushort relation = participants[holder].Relations[target];
        if ((relation & 0x08) == 0)
            return false;
        bool relentless = (relation & 0x20) != 0;
        bool atPeace = AtPeace(participants, holder, target);
        // Even unchanged, a flagged relation without units is written back as an explicit twelve.
        if (relentless || (!atPeace && roundTally % 8 != 0))
        {
            // The grudge is rewritten unchanged.
            participants[holder].Relations[target] = WithGrudgeUnits(relation, GrudgeUnits(relation));
            return false;
        }

        int remaining = GrudgeUnits(relation) - 1;
        participants[holder].Relations[target] = WithGrudgeUnits(relation, remaining);
        return remaining <= 0;
    }

    /// The Senate's consent for an embassy exchange: a standing vendetta, or at an
    /// embassy either of bits eight and nine of their relation.
    public static bool SenateConsents(ushort theirRelation, bool embassy)
        => (theirRelation & 0x08) != 0
           || (embassy && (theirRelation & 0x300) != 0);

    /// Gold owed for a grudge: a hundred per unit scaled by difficulty, rounded
    /// down to fifties, between 300 and 3,000.
    public static int ComputeReparations(int grudgeUnits, int hardnessTier)
    {
        if (grudgeUnits <= 0)
            return 0;
        // Example: 5 units at tier 2 give 500 x 4 / 3 = 666, which is 650 in fifties. 1 unit at
        // tier 0 gives 50, raised to 300.
        return Math.Clamp(grudgeUnits * 100 * (Math.Clamp(hardnessTier, 0, 4) + 2) / 3 / 50 * 50, 300, 3_000);
    }

    /// How soon their envy for the world leader goes: zero out of peace, one after
    /// eight units of peace (a good mood can beat it), two after fifteen.
    public static int EnvyEase(bool atPeace, int peaceUnits)
    {
        if (!atPeace)
            return 0;
        if (peaceUnits >= 15)
            return 2;
        return peaceUnits >= 8 ? 1 : 0;
    }

    /// The trust a long peace earns: one after eight units, two after fifteen.
    public static int PeaceAttitudeBonus(int peaceUnits)
    {
        if (peaceUnits >= 15)
            return 2;
        return peaceUnits >= 8 ? 1 : 0;
    }

    /// -1 when, without vendetta, the target is at least 1.5x as strong: the treaty
    /// holds. Otherwise 1 once the peace is four units old, else 0.
    public static int WeighBreakingPeace(int peaceUnits, int ownMight, int targetMight, bool vendetta)
    {
        // Example: own might 10 against 15 gives 30 >= 30, so the treaty holds.
        if (!vendetta && 2 * targetMight >= 3 * ownMight)
            return -1;
        return peaceUnits >= 4 ? 1 : 0;
    }

    /// The attitude names the relations page explains.
    public static string AttitudeName(int attitude, bool vendetta)
    {
        // A vendetta outranks any attitude.
        if (vendetta)
            return "Vengeful";
        if (attitude >= 2)
            return "Friendly";
        if (attitude >= 0)
            return "Neutral";
        return attitude == -1 ? "Wary" : "Hostile";
    }
}
