using System.Drawing;

namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>
/// A strategic spot on the map with its live flag and strategy code.
/// </summary>
public class StrategicLocation
{
    /// <summary>
    /// Defaults to (0, 0), not the (-1, -1) unset marker that Unit uses.
    /// </summary>
    public Point Place { get; set; } = new(0, 0);
    public sbyte Live { get; set; }
    public byte Strategy { get; set; }
}
