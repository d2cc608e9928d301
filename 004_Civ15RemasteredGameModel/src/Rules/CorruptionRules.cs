namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Corruption: the share of a city's trade lost with its distance from the
/// palace.
/// </summary>
public static class CorruptionRules
{
    /// <summary>
    /// (trade * distance * 3) / (20 * regime + 80) in 16-bit arithmetic.
    /// Regime 5 has no corruption; under regime 3 every city counts as
    /// distance 10.  The palace city halves the result, a courthouse
    /// quarters it.
    /// </summary>
    public static int Corruption(
        int trade,
        int palaceDistance,
        int regime,
        bool courthouse,
        bool palace
    )
    {
        if (regime == 5) return 0;
        if (regime == 3) palaceDistance = 10;
        // Each step truncates to 16 bits. For example, trade 20, distance 10 and regime 0 give 600
        // / 80 = 7.
        var corruption = (short)((short)(trade * palaceDistance) * 3) / (short)(20 * regime + 80);
        // The palace check comes first, so a courthouse changes nothing in the palace city.
        if (palace) return corruption / 2;
        return courthouse ? corruption / 4 : corruption;
    }
}
