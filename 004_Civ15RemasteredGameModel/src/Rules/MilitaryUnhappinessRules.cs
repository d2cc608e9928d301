namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Whether a unit away from home makes its city unhappy: any unit with attack
/// strength except a civilian ship.
/// </summary>
public static class MilitaryUnhappinessRules
{
    /// <summary>
    /// A unit without attack strength never counts, whatever its kind.
    /// </summary>
    public static bool CausesUnhappinessAway(int kind, int assault)
        => assault != 0 && !ShipRules.IsCivilianShip(kind);
}
