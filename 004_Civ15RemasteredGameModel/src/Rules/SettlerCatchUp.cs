namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Catching up: a polity with at most two towns builds at half cost.
/// </summary>
public static class SettlerCatchUp
{
    public static bool Applies(int towns) => towns <= 2;

    /// <summary>
    /// Halving rounds down: a cost of 45 becomes 22.
    /// </summary>
    public static int Cost(int cost, bool catchesUp) => catchesUp ? cost / 2 : cost;
}
