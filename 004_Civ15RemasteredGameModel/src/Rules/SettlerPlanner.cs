/*
 * Picks tile work for automated settlers on a map 80 columns wide, wrapping east–west, and 50 rows
 * tall. Plan gathers candidate tiles, either the city areas on the settler's continent or
 * ConnectionPath's road network. It asks DesiredWork what each tile needs and scores it by
 * Priority, TileBonus and distance. ConnectionPath joins cities nearest-first through FindRoute,
 * which prices steps with StepCost. Improvements are read as a bit set, and nothing here writes to
 * the map or to reserved.
 */
using Civ_1_5_Remastered.GameModel.State;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Civ_1_5_Remastered.GameModel.Rules;

public static class SettlerPlanner
{
	/// <summary>
	/// Checks in this order: terrain 10 needs nothing, pollution bit 64 comes first, ConnectCities
	/// builds only on its path, then a road on terrain 1–2, then terrain work, then a fallback
	/// road. So ImproveAll on terrain 2 with no bits set yields Road before Irrigate is weighed.
	/// </summary>
	public static SettlerWork DesiredWork(SettlerAutomation mode, ISettlerMap map, int horizontalLocation, int verticalLocation, bool knowsBridge, bool knowsRailroad, bool onConnectionPath)
	{
		int terrain = map.Terrain(horizontalLocation, verticalLocation);
		int improvements = map.Improvements(horizontalLocation, verticalLocation);
		if (terrain == 10)
		{
			return SettlerWork.None;
		}
		bool workerPlan = mode is SettlerAutomation.ImproveAll or SettlerAutomation.ImproveKeepExisting;
		if ((improvements & 64) != 0 && (workerPlan || mode == SettlerAutomation.CleanPollution))
		{
			return SettlerWork.CleanPollution;
		}
		if (mode == SettlerAutomation.ConnectCities)
		{
			if (!onConnectionPath)
			{
				return SettlerWork.None;
			}
			return RoadOrRailroad(terrain, improvements, knowsBridge, knowsRailroad);
		}
		// Either bit 1 or bit 8 blocks this road, the same mask QuickRoadHere uses.
		if (workerPlan && (improvements & 9) == 0 && terrain is >= 1 and <= 2)
		{
			return SettlerWork.Road;
		}
		if (workerPlan && (improvements & 1) == 0)
		{
			SettlerWork settlerWork = WantedTerrainWork(map, terrain, horizontalLocation, verticalLocation);
			bool hasFarm = (improvements & 6) != 0;
			// Irrigate is dropped when bit 2 is set and Mine when bit 4 is set;
			// ImproveKeepExisting drops both once either bit is set.
			bool mineKeepsFarm = settlerWork == SettlerWork.Irrigate && (improvements & 2) != 0
				|| settlerWork == SettlerWork.Mine && (improvements & 4) != 0;
			if (settlerWork != SettlerWork.None && !mineKeepsFarm && (mode != SettlerAutomation.ImproveKeepExisting || !hasFarm))
			{
				return settlerWork;
			}
		}
		// RoadsOnly reaches only this rule; terrain 8 qualifies only with a special resource.
		if ((mode == SettlerAutomation.RoadsOnly || workerPlan) && (improvements & 8) == 0
			&& (GainsFromRoad(terrain) || terrain == 8 && map.HasSpecialResource(horizontalLocation, verticalLocation)))
		{
			return SettlerWork.Road;
		}
		return SettlerWork.None;
	}

	/// <summary>
	/// Worker modes rank a road (30) below a railroad (40); the road-building modes raise a road to
	/// 50.
	/// </summary>
	public static int Priority(SettlerWork work, SettlerAutomation mode) => work switch
	{
		SettlerWork.CleanPollution => 100,
		SettlerWork.Irrigate or SettlerWork.Mine => 60,
		SettlerWork.Road => mode == SettlerAutomation.RoadsOnly || mode == SettlerAutomation.ConnectCities ? 50 : 30,
		SettlerWork.Railroad => 40,
		_ => 0
	};

	/// <summary>
	/// Own-tile road check for every mode except None and CleanPollution; the is-pattern only names
	/// the terrain and always matches.
	/// </summary>
	public static bool QuickRoadHere(SettlerAutomation mode, ISettlerMap map, Point settler, bool knowsBridge) =>
		(mode is SettlerAutomation.RoadsOnly or SettlerAutomation.ImproveAll or SettlerAutomation.ImproveKeepExisting || mode == SettlerAutomation.ConnectCities)
		&& (map.Improvements(settler.X, settler.Y) & 9) == 0 && map.Terrain(settler.X, settler.Y) is int terrain
		&& (terrain is >= 0 and <= 2 || terrain == 11 && knowsBridge);

	/// <summary>
	/// (0,0) gives 0 and passes; (1,0) gives 7, whose 2 bit is set, so it fails.
	/// </summary>
	public static bool HasGrasslandShield(int horizontalLocation, int verticalLocation) =>
		(7 * horizontalLocation + 11 * verticalLocation & 2) == 0;

	public static int TileBonus(SettlerAutomation mode, ISettlerMap map, Point tile)
	{
		if (mode is not (SettlerAutomation.ImproveAll or SettlerAutomation.ImproveKeepExisting))
		{
			return 0;
		}
		return map.Terrain(tile.X, tile.Y) switch
		{
			1 => 10,
			2 => HasGrasslandShield(tile.X, tile.Y) ? 15 : 5,
			_ => 0
		};
	}

	/// <summary>
	/// Yields 21 tiles, the 5×5 block minus its corners; off-map rows are dropped, so a city at
	/// (0,0) yields 13 tiles, including columns 78 and 79.
	/// </summary>
	public static IEnumerable<Point> CityArea(Point city)
	{
		for (int vertical = -2; vertical <= 2; vertical++)
		{
			for (int horizontal = -2; horizontal <= 2; horizontal++)
			{
				if (Math.Abs(horizontal) != 2 || Math.Abs(vertical) != 2)
				{
					int y = city.Y + vertical;
					if (y >= 0 && y < 50)
					{
						yield return new Point(Wrap(city.X + horizontal), y);
					}
				}
			}
		}
	}

	/// <summary>
	/// For X in 0–79: (1,5) to (79,7) is min(78, 2) = 2 across and 2 down, so the distance is 2.
	/// </summary>
	public static int Distance(Point first, Point second)
	{
		int horizontalDifference = Math.Abs(first.X - second.X);
		horizontalDifference = Math.Min(horizontalDifference, 80 - horizontalDifference);
		return Math.Max(horizontalDifference, Math.Abs(first.Y - second.Y));
	}

	/// <summary>
	/// Returns null when no eligible tile on the settler's continent needs work; reserved tiles are
	/// skipped, except the settler's own tile.
	/// </summary>
	public static (Point Tile, SettlerWork Work)? Plan(SettlerAutomation mode, ISettlerMap map, Point settler, IReadOnlyList<Point> cities, ICollection<Point> reserved, bool knowsBridge, bool knowsRailroad, ICollection<Point>? connectionPath = null)
	{
		int continent = map.Continent(settler.X, settler.Y);
		HashSet<Point> eligibleTiles = [];
		if (mode == SettlerAutomation.ConnectCities)
		{
			// Without a supplied path the network is rebuilt on each call; the set drops tiles
			// shared by several routes or city areas.
			foreach (Point route in connectionPath ?? ConnectionPath(map, cities, continent, knowsBridge, knowsRailroad))
			{
				eligibleTiles.Add(route);
			}
		}
		else
		{
			foreach (Point city in cities)
			{
				if (map.Continent(city.X, city.Y) == continent)
				{
					foreach (Point tile in CityArea(city))
					{
						eligibleTiles.Add(tile);
					}
				}
			}
		}
		// On an eligible tile, a road underfoot wins outright unless the tile needs pollution
		// cleanup.
		if (eligibleTiles.Contains(settler) && QuickRoadHere(mode, map, settler, knowsBridge)
			&& DesiredWork(mode, map, settler.X, settler.Y, knowsBridge, knowsRailroad, mode == SettlerAutomation.ConnectCities) is not SettlerWork.CleanPollution)
		{
			return (settler, SettlerWork.Road);
		}
		(Point Tile, SettlerWork Work)? best = null;
		int bestScore = int.MinValue, bestDistance = int.MaxValue;
		foreach (Point tile in eligibleTiles)
		{
			if (map.Continent(tile.X, tile.Y) != continent || tile != settler && reserved.Contains(tile))
			{
				continue;
			}
			SettlerWork work = DesiredWork(mode, map, tile.X, tile.Y, knowsBridge, knowsRailroad, mode == SettlerAutomation.ConnectCities);
			if (work == SettlerWork.None)
			{
				continue;
			}
			int distance = Distance(settler, tile);
			// Irrigation 4 tiles away scores 60 − 12 = 48, which beats an adjacent terrain 1 road
			// in ImproveAll at 30 + 10 − 3 = 37. Ties go to the nearer tile, then to the first
			// tile in set order.
			int score = Priority(work, mode) + TileBonus(mode, map, tile) - 3 * distance;
			if (score > bestScore || score == bestScore && distance < bestDistance)
			{
				best = (tile, work);
				bestScore = score;
				bestDistance = distance;
			}
		}
		return best;
	}

	/// <summary>
	/// Starting from the first listed city, each round picks the closest joined–unjoined pair by
	/// Distance and appends FindRoute's tiles. Fewer than two cities gives an empty list. An
	/// unreachable city is still marked joined and adds no tiles, and shared endpoints repeat.
	/// </summary>
	public static List<Point> ConnectionPath(ISettlerMap map, IReadOnlyList<Point> cities, int continent, bool knowsBridge, bool knowsRailroad)
	{
		List<Point> cityCoordinates = [];
		foreach (Point city in cities)
		{
			if (map.Continent(city.X, city.Y) == continent)
			{
				cityCoordinates.Add(city);
			}
		}
		List<Point> tiles = [];
		if (cityCoordinates.Count < 2)
		{
			return tiles;
		}
		bool[] connected = new bool[cityCoordinates.Count];
		connected[0] = true;
		for (int joined = 1; joined < cityCoordinates.Count; joined++)
		{
			int fromIndex = -1, toIndex = -1, bestDistance = int.MaxValue;
			for (int insideIndex = 0; insideIndex < cityCoordinates.Count; insideIndex++)
			{
				if (!connected[insideIndex])
				{
					continue;
				}
				for (int outsideIndex = 0; outsideIndex < cityCoordinates.Count; outsideIndex++)
				{
					if (connected[outsideIndex])
					{
						continue;
					}
					int distance = Distance(cityCoordinates[insideIndex], cityCoordinates[outsideIndex]);
					if (distance < bestDistance)
					{
						bestDistance = distance;
						fromIndex = insideIndex;
						toIndex = outsideIndex;
					}
				}
			}
			connected[toIndex] = true;
			foreach (Point step in FindRoute(map, cityCoordinates[fromIndex], cityCoordinates[toIndex], continent, knowsBridge))
			{
				tiles.Add(step);
			}
		}
		return tiles;
	}

	/// <summary>
	/// Best-first search over eight neighbours on one continent, wrapping columns and skipping rows
	/// outside 0–49. Cost sums the StepCost of each tile entered, and the queue adds twice the
	/// remaining Distance, which steers the search toward the goal. Returns the route from start to
	/// goal inclusive, or an empty list when the goal is unreachable.
	/// </summary>
	public static List<Point> FindRoute(ISettlerMap map, Point start, Point goal, int continent, bool knowsBridge)
	{
		Dictionary<Point, int> costAt = new() { [start] = 0 };
		Dictionary<Point, Point> previous = [];
		PriorityQueue<Point, int> frontier = new();
		frontier.Enqueue(start, 0);
		// A tile queued again at a lower cost is expanded again when dequeued, using its current
		// cost.
		while (frontier.TryDequeue(out Point tile, out _))
		{
			if (tile == goal)
			{
				break;
			}
			for (int vertical = -1; vertical <= 1; vertical++)
			{
				for (int horizontal = -1; horizontal <= 1; horizontal++)
				{
					if (horizontal == 0 && vertical == 0)
					{
						continue;
					}
					int y = tile.Y + vertical;
					if (y < 0 || y >= 50)
					{
						continue;
					}
					Point next = new(Wrap(tile.X + horizontal), y);
					if (map.Continent(next.X, next.Y) != continent)
					{
						continue;
					}
					int stepCost = StepCost(map, next, knowsBridge);
					if (stepCost >= 1000)
					{
						continue;
					}
					int nextCost = costAt[tile] + stepCost;
					if (!costAt.TryGetValue(next, out int recorded) || nextCost < recorded)
					{
						costAt[next] = nextCost;
						previous[next] = tile;
						frontier.Enqueue(next, nextCost + 2 * Distance(next, goal));
					}
				}
			}
		}
		List<Point> route = [];
		if (!costAt.ContainsKey(goal))
		{
			return route;
		}
		Point step = goal;
		while (true)
		{
			route.Add(step);
			if (step == start)
			{
				break;
			}
			step = previous[step];
		}
		route.Reverse();
		return route;
	}

	/// <summary>
	/// A railroad is built only over an existing road (bit 8), when railroad is known and bits 16
	/// and 1 are clear.
	/// </summary>
	private static SettlerWork RoadOrRailroad(int terrain, int improvements, bool knowsBridge, bool knowsRailroad)
	{
		if (terrain == 11 && !knowsBridge)
		{
			return SettlerWork.None;
		}
		if ((improvements & 8) == 0)
		{
			return SettlerWork.Road;
		}
		return knowsRailroad && (improvements & 16) == 0 && (improvements & 1) == 0 ? SettlerWork.Railroad : SettlerWork.None;
	}

	/// <summary>
	/// Terrain 9 with a resource is mined unless MiningEffect is negative. Otherwise terrains 8 and
	/// 9 are irrigated unless they have a resource or IrrigationEffect is negative. On other
	/// terrains, MiningEffect ≤ −2 mines terrains 4 and 5. IrrigationEffect below −2, or exactly −2
	/// with water, irrigates. Last, terrain 0 is mined.
	/// </summary>
	private static SettlerWork WantedTerrainWork(ISettlerMap map, int terrain, int horizontalLocation, int verticalLocation)
	{
		int irrigationEffect = map.IrrigationEffect(terrain);
		int miningEffect = map.MiningEffect(terrain);
		if (terrain is 8 or 9)
		{
			bool hasResource = map.HasSpecialResource(horizontalLocation, verticalLocation);
			if (terrain == 9 && hasResource)
			{
				return miningEffect < 0 ? SettlerWork.None : SettlerWork.Mine;
			}
			return hasResource || irrigationEffect < 0 ? SettlerWork.None : SettlerWork.Irrigate;
		}
		bool useMineFirst = miningEffect <= -2;
		bool irrigate = irrigationEffect <= -2
			&& (irrigationEffect != -2 || map.HasWater(horizontalLocation, verticalLocation));
		// Binds as useMineFirst && (terrain is 4 or 5).
		bool preferredMine = useMineFirst && terrain is 4 or 5;
		if (preferredMine)
		{
			return SettlerWork.Mine;
		}
		if (irrigate)
		{
			return SettlerWork.Irrigate;
		}
		if (useMineFirst && terrain == 0)
		{
			return SettlerWork.Mine;
		}
		return SettlerWork.None;
	}

	private static bool GainsFromRoad(int terrain) => terrain is >= 0 and <= 2;

	/// <summary>
	/// Entry cost is 1000 for terrain 10, which FindRoute never enters, and 40 for terrain 11
	/// without bridges. It is 1 with bit 16 or 1, and 2 with bit 8. Otherwise it is 4 on terrain
	/// 0–2 or 11, and 7 elsewhere.
	/// </summary>
	private static int StepCost(ISettlerMap map, Point tile, bool knowsBridge)
	{
		int terrain = map.Terrain(tile.X, tile.Y);
		if (terrain == 10)
		{
			return 1000;
		}
		if (terrain == 11 && !knowsBridge)
		{
			return 40;
		}
		int improvements = map.Improvements(tile.X, tile.Y);
		if ((improvements & 16) != 0 || (improvements & 1) != 0)
		{
			return 1;
		}
		if ((improvements & 8) != 0)
		{
			return 2;
		}
		return terrain is >= 0 and <= 2 or 11 ? 4 : 7;
	}

	/// <summary>
	/// −1 becomes 79, and 80 becomes 0.
	/// </summary>
	private static int Wrap(int horizontalLocation) => (horizontalLocation % 80 + 80) % 80;
}
