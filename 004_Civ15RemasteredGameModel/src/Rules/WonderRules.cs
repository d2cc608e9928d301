/*
 * Improvements 25 and above count as wonders, and their effect text loses its obsolescence
 * wording.
 */
using System.Text.RegularExpressions;

namespace Civ_1_5_Remastered.GameModel.Rules;

public static class WonderRules
{
	public static bool IsWonder(int improvementIndex) => improvementIndex >= 25;

	private static readonly Regex LastingSentence = new(@"\s*Both of these effects\s+last until the\s+development of [^.]*\.");

	private static readonly Regex UntilClause = new(@",\s*until the\s+development of [^.]*\.");

	/// <summary>
	/// Drops the Both-of-these-effects sentence with its leading space, then turns ", until the
	/// development of X." into ".": "Doubles trade, until the development of Y." becomes "Doubles
	/// trade."
	/// </summary>
	public static string WithoutObsolescence(string effect) =>
		UntilClause.Replace(LastingSentence.Replace(effect, string.Empty), ".");

	public static string CivilopediaEffect(int improvementIndex, string effect)
	{
		string built = WithoutObsolescence(effect);
		return improvementIndex == 33
			? built.Replace("Increases the effect of CATHEDRALS.", "Increases the effect of all your CATHEDRALS by 50%: each Cathedral makes 6 unhappy citizens content instead of 4.")
			: built;
	}
}
