using System.Collections.Generic;
using System.Drawing;

namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Per-turn healing and the map checks it needs, on the 80-by-50 grid that wraps east-west.
/// </summary>
public static class HealingRules
{
    /// <summary>
    /// Whether any of the eight surrounding cells, wrapping east-west, is land.
    /// </summary>
    public static bool IsAdjacentToLand(int horizontal, int vertical, Func<int, int, bool> isOceanTile)
    {
        for (int row = -1; row <= 1; row++)
        {
            int candidateVertical = vertical + row;
            if (candidateVertical < 0 || candidateVertical >= 50)
                continue;
            for (int column = -1; column <= 1; column++)
            {
                if (column == 0 && row == 0) continue;
                int candidateHorizontal = ((horizontal + column) + 80) % 80;
                // Any one land cell is enough. Rows past the top or bottom are skipped, not
                // wrapped.
                if (!isOceanTile(candidateHorizontal, candidateVertical))
                    return true;
            }
        }
        return false;
    }

    public static int ComputeDistanceToNearestFriendlyCity(int horizontal, int vertical, IEnumerable<Point> friendlyCityLocations)
    {
        // With no friendly city the result stays int.MaxValue, which never passes the three-square
        // test.
        int closest = int.MaxValue;
        foreach (Point friendlyCity in friendlyCityLocations)
        {
            int distance = TradeRules.ComputeDistance(horizontal, vertical, friendlyCity.X, friendlyCity.Y);
            if (distance < closest)
                closest = distance;
        }
        return closest;
    }

    /// Hit points regained per turn: two in a friendly city; in land group 0 one
    /// while resting; in land group 2 one while resting next to land within three
    /// squares of a friendly city; none otherwise.
    public static int CalculateHealAmount(int landGroup, bool inFriendlyCity, bool isResting, bool isAdjacentToLand, int distanceToNearestFriendlyCity)
    {
        if (inFriendlyCity)
            return 2;

        // Any other land group, such as 1, heals only in a friendly city.
        if (landGroup == 0)
            return isResting ? 1 : 0;
        if (landGroup == 2)
            return isResting && isAdjacentToLand && distanceToNearestFriendlyCity <= 3 ? 1 : 0;

        return 0;
    }
}
