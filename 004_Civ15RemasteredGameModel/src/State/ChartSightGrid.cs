namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>
/// Which participants have seen each map cell: one bit per participant, indexed [column, row]
/// over the 80 by 50 map.
/// </summary>
public sealed class ChartSightGrid
{
    private readonly sbyte[,] sightMarkers = new sbyte[80, 50];

    /// <summary>
    /// The column wraps east-west like the map, read as a signed word: callers add a town's
    /// offsets to its column and cast the sum to ushort, so 65535 is column 79 and 80 is column 0.
    /// </summary>
    public sbyte this[int horizontalLocation, int verticalLocation]
    {
        get => sightMarkers[Column(horizontalLocation), verticalLocation];
        set => sightMarkers[Column(horizontalLocation), verticalLocation] = value;
    }

    /// <summary>
    /// 80 for dimension 0 (columns), 50 for dimension 1 (rows).
    /// </summary>
    public int GetLength(int dimension) => sightMarkers.GetLength(dimension);

    private static int Column(int horizontalLocation) => ((short)horizontalLocation % 80 + 80) % 80;
}
