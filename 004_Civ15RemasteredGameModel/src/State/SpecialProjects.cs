namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>Special projects among the city-production markers.</summary>
public static class SpecialProjects
{
    /// <summary>True for the production markers -102..-100.</summary>
    public static bool IsSpecialProject(sbyte making) => making is >= -102 and <= -100;
}
