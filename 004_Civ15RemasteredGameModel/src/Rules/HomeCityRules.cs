namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// A unit's tie to its home city.
/// </summary>
public static class HomeCityRules
{
    /// No home reads as 0xff.
    public static bool HasHome(int homeIndex) => homeIndex != 0xff;
}
