namespace Civ_1_5_Remastered.Imaging.Typefaces;

/// <summary>
/// One letter of a game typeface: its breadth and altitude in dots and its rows of dots.
/// </summary>
public sealed class CivilizationLetter
{
    public CivilizationLetter(int breadth, int altitude, byte[][] rows)
    {
        Breadth = breadth;
        Altitude = altitude;
        Rows = rows;
    }

    public int Breadth { get; }

    public int Altitude { get; }

    /// <summary>
    /// One array per row from the top; the highest bit of a row's first byte is its leftmost dot.
    /// </summary>
    public byte[][] Rows { get; }
}
