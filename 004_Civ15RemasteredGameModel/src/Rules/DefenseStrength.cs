/*
 * Computes a defender's strength from its guard value: land multiplier times 8 in a stronghold, 6
 * dug in, 4 otherwise; later overrides win, then seasoned adds half.
 */
namespace Civ_1_5_Remastered.GameModel.Rules;

public static class DefenseStrength
{
    public static int Compute(
        int troopGuard,
        int landMultiplier,
        bool stronghold,
        bool dugIn,
        bool waterTroop,
        bool skyTroop,
        bool townRamparts,
        int assailantAssault,
        bool seasoned
    )
    {
        int strength;
        if (stronghold) strength = landMultiplier * troopGuard * 8;
        else if (dugIn) strength = (landMultiplier * troopGuard * 12) / 2;
        else strength = landMultiplier * troopGuard * 4;

        // Water and sky troops drop the land multiplier and stronghold or dug-in bonus, taking
        // guard * 8.
        if (waterTroop || skyTroop) strength = troopGuard * 8;

        // Ramparts override everything above, water troops included, unless the assault is 12 or
        // the troop is airborne; guard 2, multiplier 3 gives 72.
        if (townRamparts && assailantAssault != 12 && !skyTroop)
            strength = landMultiplier * troopGuard * 12;

        if (seasoned) strength += strength / 2;
        return strength;
    }
}
