namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Round-by-round combat between one assailant and a guardian made of several units.
/// </summary>
public static class CombatResolver
{
    /// <summary>
    /// Rerolls granted for a fight: two for an ace, none otherwise.
    /// </summary>
    public static int SecondChances(bool ace) => ace ? 2 : 0;

    /// <summary>
    /// The stack falls when its surviving top hit point is 0, 1 or 2.
    /// </summary>
    public static bool FallsWithStack(int hitPoints) => hitPoints <= 2;

    /// <summary>
    /// Top hit points: three for a plain troop, four for a seasoned one, five for an ace.
    /// </summary>
    public static int TopHitPoints(bool seasoned, bool ace) => ace ? 5 : seasoned ? 4 : 3;

    /// <param name="followingChance">Draws a roll against the combined strength
    ///  (assault + guard); the assailant wins a round when the roll is below its assault.</param>
    public static Battle Clash(
        int assault,
        int guard,
        int assailantStrikeMarks,
        int guardianStrikeMarks,
        int guardianChances,
        Func<int, int> followingChance,
        int assailantSecondChances,
        int guardianSecondChances
    )
    {
        // Starting marks and guardian units are at least 1, so every fight has something to lose.
        var battle = new Battle
        {
            AssailantBeginStrikeMarks = Math.Max(1, assailantStrikeMarks),
            GuardianBeginStrikeMarks = Math.Max(1, guardianStrikeMarks),
            GuardianChances = Math.Max(1, guardianChances),
        };
        var assailantMarks = battle.AssailantBeginStrikeMarks;
        var guardianMarks = battle.GuardianBeginStrikeMarks;
        var guardianUnits = battle.GuardianChances;
        // An assault of 0 or less loses outright, and a guard of 0 or less with positive assault
        // wins outright; neither case records any rounds.
        if (assault <= 0) assailantMarks = 0;
        else if (guard <= 0) guardianMarks = 0;
        else while (assailantMarks > 0 && guardianUnits > 0)
        {
            // followingChance(n) is expected to return 0..n-1. For example, assault 3 against
            // guard 2 wins a round 3 times in 5.
            var assailantWins = followingChance(assault + guard) < assault;
            // At most one reroll per round: the assailant rerolls a loss, the guardian rerolls a
            // win, and the reroll's result stands.
            if (!assailantWins && assailantSecondChances > 0)
            {
                assailantSecondChances--;
                battle.AssailantSecondChancesUsed++;
                assailantWins = followingChance(assault + guard) < assault;
            }
            else if (assailantWins && guardianSecondChances > 0)
            {
                guardianSecondChances--;
                battle.GuardianSecondChancesUsed++;
                assailantWins = followingChance(assault + guard) < assault;
            }
            battle.Phases.Add(assailantWins);
            if (assailantWins)
            {
                // Each guardian unit restarts with full marks. For example, 2 marks and 2 units
                // take 4 won rounds to defeat.
                guardianMarks--;
                if (guardianMarks == 0)
                {
                    guardianUnits--;
                    if (guardianUnits > 0) guardianMarks = battle.GuardianBeginStrikeMarks;
                }
            }
            else assailantMarks--;
        }
        // The guardian's marks are reported as 0 when the assailant wins.
        battle.AssailantVictories = assailantMarks > 0;
        battle.AssailantStrikeMarks = assailantMarks;
        battle.GuardianStrikeMarks = battle.AssailantVictories ? 0 : guardianMarks;
        return battle;
    }

    /// <summary>
    /// Phases holds one entry per round, true when the assailant won it.
    /// </summary>
    public class Battle
    {
        public bool AssailantVictories { get; set; }
        public int GuardianChances { get; set; } = 1;
        public int AssailantBeginStrikeMarks { get; set; }
        public int GuardianBeginStrikeMarks { get; set; }
        public int AssailantStrikeMarks { get; set; }
        public int GuardianStrikeMarks { get; set; }
        public List<bool> Phases { get; } = [];
        public int AssailantSecondChancesUsed { get; set; }
        public int GuardianSecondChancesUsed { get; set; }
    }
}
