namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>
/// Which participants have seen each map cell: one bit per participant, indexed [column, row]
/// over the 80 by 50 map.
/// </summary>
public sealed class ChartSightGrid
{
    private readonly sbyte[,] sightMarkers = new sbyte[80, 50];

    public sbyte this[int horizontalLocation, int verticalLocation]
    {
        get => sightMarkers[horizontalLocation, verticalLocation];
        set => sightMarkers[horizontalLocation, verticalLocation] = value;
    }

    /// <summary>
    /// 80 for dimension 0 (columns), 50 for dimension 1 (rows).
    /// </summary>
    public int GetLength(int dimension) => sightMarkers.GetLength(dimension);
}
