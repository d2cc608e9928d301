/*
 * Takes a population's high byte, and doubles an enemy index: 3 gives 6.
 */
namespace Civ_1_5_Remastered.GameModel.Rules;

public static class TurnEndRules
{
	public static byte ReplayPopulationHigh(ushort population) => (byte)(population >> 8);

	public static ushort EmissaryEnemyName(int enemyIndex) => (ushort)(enemyIndex << 1);
}
