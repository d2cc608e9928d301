namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>
/// A civilization's view of one continent (Player.Landmasses[i]): its strength and towns there.
/// </summary>
public sealed class PlayerContinent
{
    public short Approach { get; set; }
    public short Assault { get; set; }
    public short Guard { get; set; }
    public short TownTally { get; set; }
}
