/*
 * Kind 16 must hug the coast; kinds 16, 17 and 24 are civilian.
 */
namespace Civ_1_5_Remastered.GameModel.Rules;

public static class ShipRules
{
	public static bool MustHugCoast(int kind) => kind == 16;

	public static bool IsCivilianShip(int kind) => kind is 16 or 17 or 24;
}
