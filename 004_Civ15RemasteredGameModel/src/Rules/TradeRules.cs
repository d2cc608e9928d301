/*
 * Trade distance, net income and research turns.
 */
using System;

namespace Civ_1_5_Remastered.GameModel.Rules;

public static class TradeRules
{
	public static int ComputeDistance(int firstHorizontal, int firstVertical, int secondHorizontal, int secondVertical)
	{
		int horizontalDistance = Math.Abs(firstHorizontal - secondHorizontal);
		if (horizontalDistance > 40)
			horizontalDistance = 80 - horizontalDistance;
		int verticalDistance = Math.Abs(firstVertical - secondVertical);
		// Columns more than 40 apart wrap; then the longer axis is added to half the shorter:
		// (0,0) to (75,4) gives 5 + 2 = 7.
		return horizontalDistance > verticalDistance ? verticalDistance / 2 + horizontalDistance : horizontalDistance / 2 + verticalDistance;
	}

	public static int ComputeNetIncome(int income, int maintenanceCosts) => income - maintenanceCosts;

	/// <summary>
	/// Rounds up with a minimum of 1: 100 bulbs at 30 per turn gives 4. Science of zero or less
	/// gives 0.
	/// </summary>
	public static int ComputeResearchTurns(int neededBulbs, int sciencePerTurn) => sciencePerTurn <= 0
		? 0
		: Math.Max(1, (neededBulbs + sciencePerTurn - 1) / sciencePerTurn);
}
