namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// Movement apart from the engine: the eight compass directions, the sea
/// wonders' extra moves, east-west wrapping and foreign units next to a cell.
/// </summary>
public static class MovementRules
{
    /// <summary>
    /// One extra sea move for each of the two sea wonders.
    /// </summary>
    public static int SeaWonderMoves(bool lighthouse, bool magellan)
        => (lighthouse ? 1 : 0) + (magellan ? 1 : 0);

    /// Comes around row ends, like the pathfinder's: a move reaches one cell each way.
    public static int WrapHorizontal(int horizontal)
        => horizontal < 0 ? horizontal + 80 : (horizontal >= 80 ? horizontal - 80 : horizontal);

    /// Whether a cell in any of the eight directions holds another participant's unit.
    public static bool HasAdjacentForeignUnit(int horizontalLocation, int verticalLocation, short participantIndex, Func<int, int, int> getTileOwner)
    {
        for (int direction = 1; direction <= 8; direction++)
        {
            // Index 0 is skipped, so only the eight neighbours are checked.
            int horizontal = WrapHorizontal(horizontalLocation + DirectionVectors[direction].H);
            // Rows are not bounded here, so getTileOwner may be asked for row -1 or 50.
            int vertical = verticalLocation + DirectionVectors[direction].V;
            int owner = getTileOwner(horizontal, vertical);
            // Both -1 and 0xffff mean no owner.
            if (owner != -1 && owner != 0xffff && owner != participantIndex)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Index zero stays put; one to eight run clockwise from north.
    /// </summary>
    public static readonly (sbyte H, sbyte V)[] DirectionVectors =
    [
        (0, 0),
        (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1),
    ];
}
