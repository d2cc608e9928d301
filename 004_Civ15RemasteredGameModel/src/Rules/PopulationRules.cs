namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Example: size 4 holds 10, size 1 holds 1.
/// </summary>
public static class PopulationRules
{
    /// <summary>
    /// A city's population as the triangular number of its size; none below size one.
    /// </summary>
    public static int CityPopulation(int citySize)
        => citySize > 0 ? citySize * (citySize + 1) / 2 : 0;
}
