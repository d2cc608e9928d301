using System.Collections.Generic;
using System.Drawing;

namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// A sentried unit wakes when a hostile unit stands next to it, unless it is
/// carried at sea.
/// </summary>
public static class SentryRules
{
    public static bool ShouldWake(Point unit, bool carriedAtSea, ISet<Point> hostileUnits)
    {
        if (carriedAtSea || hostileUnits.Count == 0)
            return false;
        // Neighbours wrap east-west, so a hostile unit across the map edge also wakes it.
        foreach (Point neighbour in GotoPathfinder.Neighbours(unit))
            if (hostileUnits.Contains(neighbour))
                return true;
        return false;
    }
}
