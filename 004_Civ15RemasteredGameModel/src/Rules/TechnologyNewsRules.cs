/*
 * A source is named only when it differs from the participant and isn't index 0.
 */
namespace Civ_1_5_Remastered.GameModel.Rules;

public static class TechnologyNewsRules
{
	public static bool NamesSource(int participantIndex, int sourceIndex) => participantIndex != sourceIndex && sourceIndex != 0;
}
