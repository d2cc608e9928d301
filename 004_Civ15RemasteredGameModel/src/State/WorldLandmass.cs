namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>
/// One continent of the world (GameState.Landmasses[i]).
/// </summary>
public sealed class WorldLandmass
{
    /// <summary>
    /// How many city sites the continent offers.
    /// </summary>
    public short ConstructionSpotTally { get; set; }
}
