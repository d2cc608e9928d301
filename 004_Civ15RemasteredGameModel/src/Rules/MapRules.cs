namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// The world grid's shape kept apart from the engine: 80 columns wrapping
/// east-west and 50 rows, special resources and hut places laid out by block,
/// and the wrapped distances.
/// </summary>
public static class MapRules
{
    public static bool IsOnMap(int horizontalLocation, int verticalLocation)
        => horizontalLocation >= 0 && horizontalLocation < 80
           && verticalLocation >= 0 && verticalLocation < 50;

    /// Special resources sit at one slot of sixteen in each four-by-four block,
    /// strictly between rows one and forty-eight.
    public static bool HasSpecialResource(int horizontalLocation, int verticalLocation, int worldSeed)
    {
        if (verticalLocation <= 1 || verticalLocation >= 48)
            return false;
        // Example: cell (5, 6) is slot 1 x 4 + 2 = 6 of its block, which holds the resource when
        // (24 + seed) & 15 is 6.
        int place = PlaceInBlock(horizontalLocation, verticalLocation);
        return place == (BlockHash(horizontalLocation, verticalLocation, worldSeed) & 15);
    }

    /// Hut places use the same blocks and rows, the hash offset by eight and taken
    /// out of thirty-two slots, so only half the blocks hold one.
    public static bool IsHutPlace(int horizontalLocation, int verticalLocation, int worldSeed)
    {
        if (verticalLocation <= 1 || verticalLocation >= 48)
            return false;
        int place = PlaceInBlock(horizontalLocation, verticalLocation);
        // Slots 16 to 31 never match a place of 0 to 15.
        return place == ((BlockHash(horizontalLocation, verticalLocation, worldSeed) + 8) & 31);
    }


    /// The wrapped distance between two cells: the longer step plus half the shorter one.
    public static int Distance(int firstHorizontalLocation, int firstVerticalLocation, int secondHorizontalLocation, int secondVerticalLocation)
    {
        int horizontalStep = Math.Abs(firstHorizontalLocation - secondHorizontalLocation);
        // Example: 75 columns apart around the 80-column world is 5.
        if (horizontalStep > 40)
            horizontalStep = 80 - horizontalStep;
        int verticalStep = Math.Abs(firstVerticalLocation - secondVerticalLocation);
        // Example: steps 3 and 7 give 7 + 1 = 8.
        return LongerPlusHalfShorter(horizontalStep, verticalStep);
    }

    /// <summary>
    /// The longer step plus half the shorter one.
    /// </summary>
    public static int LongerPlusHalfShorter(int horizontalStep, int verticalStep)
    {
        // Unlike Distance, this does not wrap the horizontal step.
        horizontalStep = Math.Abs(horizontalStep);
        verticalStep = Math.Abs(verticalStep);
        return horizontalStep <= verticalStep
            ? (short)((horizontalStep / 2) + verticalStep)
            : (short)((verticalStep / 2) + horizontalStep);
    }

    /// Twice the longer step plus the shorter one, the horizontal step wrapped.
    public static int DoubledDistance(int horizontalStep, int verticalStep)
    {
        horizontalStep = Math.Abs(horizontalStep);
        if (horizontalStep > 40)
            horizontalStep = 80 - horizontalStep;
        verticalStep = Math.Abs(verticalStep);
        // Example: steps 3 and 7 give 14 + 3 = 17.
        return horizontalStep <= verticalStep
            ? (verticalStep * 2) + horizontalStep
            : (horizontalStep * 2) + verticalStep;
    }

    private static int PlaceInBlock(int horizontalLocation, int verticalLocation)
        => (horizontalLocation & 3) * 4 + (verticalLocation & 3);

    /// <summary>
    /// Every cell in a four-by-four block shares one hash: 13 per block column and 11 per block
    /// row, plus the seed.
    /// </summary>
    private static int BlockHash(int horizontalLocation, int verticalLocation, int worldSeed)
        => (horizontalLocation / 4) * 13 + (verticalLocation / 4) * 11 + worldSeed;

}
