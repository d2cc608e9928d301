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
    /// The cells lie as the saved game's 4,000-byte block stores them, 50 bytes a column, and the
    /// row is read as a signed word too: a row outside 0..49 reaches the neighbouring column's
    /// byte, a read outside the whole block gives 0 and a write there is dropped.
    /// </summary>
    public sbyte this[int horizontalLocation, int verticalLocation]
    {
        get => Place(horizontalLocation, verticalLocation) is int place and >= 0 and < 4000 ? sightMarkers[place / 50, place % 50] : (sbyte)0;
        set
        {
            if (Place(horizontalLocation, verticalLocation) is int place and >= 0 and < 4000)
                sightMarkers[place / 50, place % 50] = value;
        }
    }

    /// <summary>
    /// 80 for dimension 0 (columns), 50 for dimension 1 (rows).
    /// </summary>
    public int GetLength(int dimension) => sightMarkers.GetLength(dimension);

    private static int Place(int horizontalLocation, int verticalLocation) => Column(horizontalLocation) * 50 + (short)verticalLocation;

    private static int Column(int horizontalLocation) => ((short)horizontalLocation % 80 + 80) % 80;
}
