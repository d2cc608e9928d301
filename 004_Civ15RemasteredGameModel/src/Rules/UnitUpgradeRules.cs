/*
 * Maps a unit kind to its upgrade, or −1 if none, prices the upgrade, and lets the computer
 * upgrade when its gold covers twice the price.
 */
using System;
using System.Collections.Generic;

namespace Civ_1_5_Remastered.GameModel.Rules;

public static class UnitUpgradeRules
{
	private static readonly Dictionary<int, int> Successors = new()
	{
		[1] = 2, [2] = 4, [3] = 4, [4] = 5, [5] = 12, [6] = 10, [10] = 7,
		[7] = 11, [8] = 9, [9] = 13, [16] = 17, [17] = 24, [18] = 19, [19] = 20, [20] = 21
	};

	public static int Successor(int kind) => Successors.GetValueOrDefault(kind, -1);

	/// <summary>
	/// A price gap of 3 gives a step of 30, so 900/20 + 60 = 105; gaps of 1 or less hit the floor
	/// of 30.
	/// </summary>
	public static int Cost(int formerPrice, int successorPrice)
	{
		int step = Math.Max(0, 10 * (successorPrice - formerPrice));
		return Math.Max(30, step * step / 20 + 2 * step);
	}

	public static bool ComputerUpgrades(int gold, int cost) => gold >= 2 * cost;
}
