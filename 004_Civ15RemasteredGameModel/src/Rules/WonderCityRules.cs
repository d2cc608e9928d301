/*
 * Only town indices 0 to 127 are read.
 */
namespace Civ_1_5_Remastered.GameModel.Rules;

public static class WonderCityRules
{
	public static bool ReadsCity(int townIndex) => townIndex is >= 0 and < 128;
}
