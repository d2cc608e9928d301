namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Science rules apart from the engine: barracks obsolescence, known advances
/// and the advance cost factor.
/// </summary>
public static class ScienceRules
{
    /// <summary>
    /// Advances 34 and 37 make barracks obsolete.
    /// </summary>
    public static bool DoesTechnologyObsoleteBarracks(int scienceIndex)
        => scienceIndex is 34 or 37;

    /// <summary>
    /// Whether a polity knows an advance, read from its markers, sixteen bits to a
    /// word: negative indices always, participant zero and indices from 71 never.
    /// </summary>
    public static bool PlayerKnowsTechnology(ushort[] markers, short participantIndex, short scienceIndex)
    {
        if (scienceIndex < 0)
            return true;
        if (scienceIndex >= 71 || participantIndex == 0 || markers is null)
            return false;
        // Example: advance 35 is bit 3 of word 2.
        int word = scienceIndex >> 4;
        // A short markers array reads as unknown past its end.
        if (word >= markers.Length)
            return false;
        return (markers[word] & (1 << (scienceIndex & 15))) != 0;
    }

    /// <summary>
    /// The leader factor times the leader weight, plus the base amount.
    /// </summary>
    public static ushort CalculateTechnologyInformation(sbyte baseAmount, sbyte leaderWeight, short leaderFactor)
        => (ushort)(leaderFactor * leaderWeight + baseAmount);
}
