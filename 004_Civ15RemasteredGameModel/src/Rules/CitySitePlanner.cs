/*
 * Finds and scores city sites on a map that wraps across 80 columns and is clipped to rows 0..49,
 * read through ICitySiteMap. FindSite and FindOverseasSite scan the tiles from Around. They drop
 * any candidate that is off the wanted continent, reserved or invalid, then score the rest as
 * SiteScore minus 4 per tile of distance. A later candidate replaces the best only on a strictly
 * higher score, so the first of any tied candidates wins. NearestCityRowLand, StepTowards and
 * LandingWater then give the fallback target, the next move and the overseas drop-off.
 */
using System.Drawing;

namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>The city-site search: valid rows 2-47, land only, spaced from existing cities.</summary>
public static class CitySitePlanner
{
    /// <summary>
    /// The minimum gap between cities: 5 tiles on a land mass of 80 or more, otherwise 4.
    /// </summary>
    public static int Spacing(int landMassSize) => landMassSize >= 80 ? 5 : 4;

    /// <summary>
    /// Adding 80 before the second modulo maps negatives into 0..79: -1 gives (-1 + 80) % 80 = 79.
    /// </summary>
    private static int Wrap(int horizontalLocation) => (horizontalLocation % 80 + 80) % 80;

    public static int Distance(Point first, Point second)
    {
        // Horizontal distance takes the shorter way round the wrap: columns 2 and 78 differ by 76,
        // which shrinks to min(76, 4) = 4.
        var horizontal = Math.Abs(first.X - second.X);
        horizontal = Math.Min(horizontal, 80 - horizontal);
        // Distance is the larger of the two axis gaps, so a diagonal step counts as 1.
        return Math.Max(horizontal, Math.Abs(first.Y - second.Y));
    }

    public static bool IsCityRow(int row) => row > 1 && row < 48;

    public static bool IsValidSite(ICitySiteMap map, Point tile, IEnumerable<Point> cities)
    {
        // Terrain 10 is rejected as a site, and so is any tile whose site value is below 8.
        if (!IsCityRow(tile.Y) || map.Terrain(tile.X, tile.Y) == 10
            || map.SiteValue(tile.X, tile.Y) < 8) return false;
        // The spacing comes from the candidate's own land mass; with no existing cities, All is
        // true.
        var spacing = Spacing(map.LandMassSize(tile.X, tile.Y));
        return cities.All(city => Distance(city, tile) >= spacing);
    }

    public static bool IsCoastal(ICitySiteMap map, Point tile) =>
        Around(tile, 1).Any(near => map.Terrain(near.X, near.Y) == 10);

    /// <summary>
    /// Adds 10 per point of site value, then adds each tile of the 21-tile area (a 5x5 square
    /// without its corners) as 3 per food, 2 per trade and 1 per shield. A special resource adds 3
    /// and terrain 11 adds 2. Rows off the map are skipped while columns wrap.
    /// </summary>
    public static int SiteScore(ICitySiteMap map, Point tile)
    {
        var score = 10 * map.SiteValue(tile.X, tile.Y);
        for (var vertical = -2; vertical <= 2; vertical++)
        {
            var row = tile.Y + vertical;
            if (row is < 0 or >= 50) continue;
            for (var horizontal = -2; horizontal <= 2; horizontal++)
            {
                if (Math.Abs(horizontal) == 2 && Math.Abs(vertical) == 2) continue;
                var column = Wrap(tile.X + horizontal);
                var (food, shield, trade) = map.TerrainYield(map.Terrain(column, row));
                score += 3 * food + 2 * trade + shield;
                if (map.HasSpecialResource(column, row)) score += 3;
                if (map.Terrain(column, row) == 11) score += 2;
            }
        }
        // A coastal site adds 8, and terrain 11 under the city tile adds 10.
        if (IsCoastal(map, tile)) score += 8;
        if (map.Terrain(tile.X, tile.Y) == 11) score += 10;
        return score;
    }

    /// <summary>Soft centring: sites near the own cities score higher so the empire grows compact rather than scattered.</summary>
    public static int HomeDistancePenalty(
        ICitySiteMap map,
        Point tile,
        IReadOnlyCollection<Point>? ownCities
    )
    {
        // Without own cities there is no penalty.
        if (ownCities is null || ownCities.Count == 0) return 0;
        var nearest = int.MaxValue;
        foreach (var city in ownCities) nearest = Math.Min(nearest, Distance(city, tile));
        // Example: nearest own city at 7 with spacing 4 gives 15 * (7 - 4) = 45; at or within the
        // spacing the penalty is 0.
        return 15 * Math.Max(0, nearest - Spacing(map.LandMassSize(tile.X, tile.Y)));
    }

    /// <summary>Best site within <paramref name="range"/> of the settler on its own continent, not reserved by a sibling action this turn, expansion-centred toward <paramref name="ownCities"/>.</summary>
    public static Point? FindSite(
        ICitySiteMap map,
        Point settler,
        IReadOnlyCollection<Point> cities,
        ICollection<Point> reserved,
        int range,
        IReadOnlyCollection<Point>? ownCities = null
    )
    {
        var continent = map.Continent(settler.X, settler.Y);
        Point? best = null;
        var bestScore = int.MinValue;
        foreach (var candidate in Around(settler, range))
        {
            // The reserved collection is only read here; the chosen site is not added to it.
            if (map.Continent(candidate.X, candidate.Y) != continent || reserved.Contains(candidate)) continue;
            if (!IsValidSite(map, candidate, cities)) continue;
            // Example: a SiteScore of 300 at distance 3 with no penalty scores 288.
            var score = SiteScore(map, candidate) - 4 * Distance(settler, candidate)
                        - HomeDistancePenalty(map, candidate, ownCities);
            if (score <= bestScore) continue;
            best = candidate;
            bestScore = score;
        }
        return best;
    }

    /// <summary>On another continent: best coastal land tile in range of the harbour that is not on the home continent.</summary>
    public static Point? FindOverseasSite(
        ICitySiteMap map,
        Point harbour,
        int homeContinent,
        IReadOnlyCollection<Point> cities,
        ICollection<Point> reserved,
        int range
    )
    {
        Point? best = null;
        var bestScore = int.MinValue;
        foreach (var candidate in Around(harbour, range))
        {
            // Unlike FindSite, this applies no home-distance penalty and keeps only coastal
            // candidates.
            if (map.Terrain(candidate.X, candidate.Y) == 10
                || map.Continent(candidate.X, candidate.Y) == homeContinent
                || reserved.Contains(candidate)) continue;
            if (!IsCoastal(map, candidate) || !IsValidSite(map, candidate, cities)) continue;
            var score = SiteScore(map, candidate) - 4 * Distance(harbour, candidate);
            if (score <= bestScore) continue;
            best = candidate;
            bestScore = score;
        }
        return best;
    }

    /// <summary>Nearest city-row land tile on the settler's continent: the fallback when the scan found nothing.</summary>
    public static Point? NearestCityRowLand(ICitySiteMap map, Point from, int range)
    {
        var continent = map.Continent(from.X, from.Y);
        Point? nearest = null;
        foreach (var candidate in Around(from, range))
        {
            // This ignores site value and spacing; among equally near tiles the first in scan
            // order is kept.
            if (!IsCityRow(candidate.Y) || map.Terrain(candidate.X, candidate.Y) == 10
                || map.Continent(candidate.X, candidate.Y) != continent) continue;
            if (nearest is null || Distance(from, candidate) < Distance(from, nearest.Value)) nearest = candidate;
        }
        return nearest;
    }

    /// <summary>
    /// The index of the usable step that comes nearest the site; 0 when no
    /// step is usable.
    /// </summary>
    public static int StepTowards(IEnumerable<(int Index, Point Location, bool Usable)> steps, Point site)
    {
        // The step's own Index is returned, not its position in the sequence; the strict
        // comparison keeps the earliest of equally near steps.
        var candidateStep = 0;
        var nearestSite = int.MaxValue;
        foreach (var step in steps)
        {
            var distance = Distance(step.Location, site);
            if (!step.Usable || distance >= nearestSite) continue;
            nearestSite = distance;
            candidateStep = step.Index;
        }
        return candidateStep;
    }

    /// <summary>The water tile beside the site nearest the harbour: the overseas route's drop-off; null when the site has no water beside it.</summary>
    public static Point? LandingWater(ICitySiteMap map, Point site, Point harbour)
    {
        Point? landing = null;
        foreach (var near in Around(site, 1))
        {
            // Only terrain 10 counts as landing water; a tie keeps the tile met first, scanning
            // top row first.
            if (map.Terrain(near.X, near.Y) != 10) continue;
            if (landing is null || Distance(near, harbour) < Distance(landing.Value, harbour)) landing = near;
        }
        return landing;
    }

    /// <summary>
    /// Yields the square of tiles within range: rows outside 0..49 are dropped and columns wrap.
    /// Rows use the full range, while columns are capped at radius 40. When the width would reach
    /// 80, the last column is pulled in by one so no column is yielded twice: range 40 gives
    /// -40..39, exactly 80 columns.
    /// </summary>
    public static IEnumerable<Point> Around(Point tile, int range)
    {
        for (var vertical = -range; vertical <= range; vertical++)
        {
            var row = tile.Y + vertical;
            if (row < 0 || row >= 50) continue;
            var radius = Math.Min(range, 40);
            var last = radius * 2 >= 80 ? radius - 1 : radius;
            for (var horizontal = -radius; horizontal <= last; horizontal++)
                yield return new Point(Wrap(tile.X + horizontal), row);
        }
    }
}
