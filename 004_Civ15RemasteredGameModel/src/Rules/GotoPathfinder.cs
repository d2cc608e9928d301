using System.Drawing;

namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// GoTo routing over the world grid, wrapping east-west: a best-first search with
/// a caller-given step cost (a negative cost blocks the step). Each step adds two
/// orthogonally or three diagonally on top of its cost, and the estimate is the
/// wrapped king's-move distance to the goal times three.
/// </summary>
public static class GotoPathfinder
{
    /// <summary>
    /// When both cells have bit 0x08 a step costs 1 from a railroad and 10 otherwise. Any other
    /// step costs thirty per terrain point, and never less than thirty.
    /// </summary>
    public static int LandStepCost(int fromImprovements, int toImprovements, bool fromRailroad, int terrainMoveCost)
    {
        bool bothBuilt = (fromImprovements & toImprovements & 0x08) != 0;
        if (bothBuilt)
            return fromRailroad ? 1 : 10;
        return Math.Max(1, terrainMoveCost) * 30;
    }

    public static List<Point> FindRoute(Point start, Point goal, Func<Point, Point, int> stepCost)
    {
        List<Point> route = [];
        // The route leaves out the start and ends at the goal. It is empty here and when the goal
        // cannot be reached.
        if (start == goal)
            return route;

        Dictionary<Point, int> actualCost = new() { [start] = 0 };
        Dictionary<Point, Point> cameFrom = [];
        PriorityQueue<Point, int> frontier = new();
        frontier.Enqueue(start, 0);

        // The search stops as soon as the goal is taken from the queue.
        while (frontier.TryDequeue(out Point tile, out int priority) && tile != goal)
        {
            // A stale entry: a shorter route to this cell was queued after it.
            if (priority - Heuristic(tile, goal) > actualCost[tile])
                continue;
            foreach (Point neighbour in Neighbours(tile))
            {
                int step = stepCost(tile, neighbour);
                if (step < 0)
                    continue;
                bool diagonal = neighbour.X != tile.X && neighbour.Y != tile.Y;
                int candidate = actualCost[tile] + step + (diagonal ? 3 : 2);
                if (!actualCost.TryGetValue(neighbour, out int known) || candidate < known)
                {
                    actualCost[neighbour] = candidate;
                    cameFrom[neighbour] = tile;
                    frontier.Enqueue(neighbour, candidate + Heuristic(neighbour, goal));
                }
            }
        }

        // The start never enters cameFrom, so a goal found there always has a chain back to the
        // start.
        if (!cameFrom.ContainsKey(goal))
            return [];
        for (Point step = goal; step != start; step = cameFrom[step])
            route.Add(step);
        route.Reverse();
        return route;
    }

    public static bool NextToLand(Point tile, Func<Point, bool> isLand)
    {
        foreach (Point neighbour in Neighbours(tile))
            if (isLand(neighbour))
                return true;
        return false;
    }

    /// Wraps east-west and ends at the top and bottom edges.
    public static IEnumerable<Point> Neighbours(Point tile)
    {
        for (int vertical = -1; vertical <= 1; vertical++)
            for (int horizontal = -1; horizontal <= 1; horizontal++)
            {
                if (horizontal == 0 && vertical == 0)
                    continue;
                int row = tile.Y + vertical;
                if (row < 0 || row >= 50)
                    continue;
                // Adding 80 keeps the remainder non-negative for column -1; columns are taken as 0
                // to 79.
                yield return new Point(((tile.X + horizontal) + 80) % 80, row);
            }
    }

    private static int Heuristic(Point tile, Point goal)
    {
        int horizontal = Math.Abs(tile.X - goal.X);
        // Example: columns 2 and 78 are 4 apart around the edge, not 76.
        horizontal = Math.Min(horizontal, 80 - horizontal);
        return Math.Max(horizontal, Math.Abs(tile.Y - goal.Y)) * 3;
    }
}
