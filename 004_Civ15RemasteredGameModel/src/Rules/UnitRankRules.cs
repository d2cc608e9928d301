/*
 * Elite outranks seasoned; with neither, the title and suffix are empty.
 */
namespace Civ_1_5_Remastered.GameModel.Rules;

public static class UnitRankRules
{
	public static string Title(bool seasoned, bool elite) => elite ? "Elite" : seasoned ? "Veteran" : string.Empty;

	public static string Suffix(bool seasoned, bool elite) => elite ? " (E)" : seasoned ? " (V)" : string.Empty;
}
