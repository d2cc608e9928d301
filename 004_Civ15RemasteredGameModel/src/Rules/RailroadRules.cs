namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Rail travel apart from the engine, and the free-move allowance.
/// </summary>
public static class RailroadRules
{
    /// A railroad on a cell: bit 0x10, or bit 0x01 once the player knows Railroad.
    public static bool HasRailroad(int improvements, bool playerKnowsRailroad)
        => (improvements & 0x10) != 0 || (playerKnowsRailroad && (improvements & 0x01) != 0);

    /// <summary>
    /// A unit moved by hand always steps free. Otherwise free steps run out after thirty in a turn.
    /// </summary>
    public static bool IsFreeStep(bool movedByHand, int freeStepsThisTurn)
        => movedByHand || freeStepsThisTurn < 30;
}
