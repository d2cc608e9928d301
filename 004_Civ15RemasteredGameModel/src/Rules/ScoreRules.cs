namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Score parts apart from the engine.
/// </summary>
public static class ScoreRules
{
    /// <summary>
    /// Happy citizens count double; content citizens and specialists count one each.
    /// </summary>
    public static int ComputeCitizenScore(int happyCitizens, int contentCitizens, int specialists)
        => happyCitizens * 2 + contentCitizens + specialists;

    /// Half the victory ratio times the inhabitants; anything under zero is read as zero.
    public static int ComputeSpaceshipScore(int victoryRatio, int inhabitants)
    {
        // Integer division truncates: ratio 3 with 5 inhabitants gives 7.
        int scorePoints = victoryRatio * inhabitants / 2;
        return Math.Max(0, scorePoints);
    }

    /// <summary>Three points per peaceful turn, up to one hundred.</summary>
    public static int ComputePeaceBonus(int truceRoundTally)
        => Math.Clamp(truceRoundTally * 3, 0, 100);

    /// Five points per future advance.
    public static int ComputeFutureTechnologyScore(int futureTechnologyTally)
        => futureTechnologyTally * 5;

    /// Ten points per polluted tile.
    public static int ComputePollutionPenalty(int pollutedTilesCount) => pollutedTilesCount * 10;

    /// <summary>
    /// Four hundred, plus a hundred per rival, plus two per turn before turn 550.
    /// </summary>
    public static int ComputeConquestBonus(int rivalCount, int roundTally)
        => 400 + 100 * rivalCount + (550 - roundTally) * 2;
}
