/*
 * Scores a guardian: -1 on terrain 10 unless land group is 2; group 0 scales by fortification and
 * terrain, others by 16; veterans add half.
 */
using Civ_1_5_Remastered.Foundation.Binary;

namespace Civ_1_5_Remastered.GameModel.Rules;

public static class CombatRules
{
    public static int ComputeGuardianScore(
        int landGroup,
        int baseGuardPower,
        int terrainType,
        int terrainDefenseFactor,
        bool isFortified,
        bool isVeteran
    )
    {
        if (terrainType == 10 && landGroup != 2) return -1;

        int score;
        if (landGroup == 0)
        {
            var multiplier = isFortified ? 3 : 2;
            // Example: fortified, power 2, factor 3 gives (3*2*3) << 3 = 144; a veteran reaches
            // 216.
            score = multiplier * baseGuardPower * terrainDefenseFactor << 3;
        }
        else score = baseGuardPower << 4;
        if (isVeteran) score += score / 2;
        return score;
    }
}
