namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Population losses from city disasters.
/// </summary>
public static class CityDisasterRules
{
    /// <summary>Plague: trunc(pop/4); nothing for an empty city.</summary>
    public static int ComputePlaguePopulationLoss(
        int currentPopulation
    ) => currentPopulation <= 0 ? 0 : currentPopulation / 4;

    /// <summary>Famine: trunc(pop/3); nothing for an empty city.</summary>
    public static int ComputeFaminePopulationLoss(
        int currentPopulation
    ) => currentPopulation <= 0 ? 0 : currentPopulation / 3;
}
