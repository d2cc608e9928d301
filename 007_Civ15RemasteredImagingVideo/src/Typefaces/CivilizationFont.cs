namespace Civ_1_5_Remastered.Imaging.Typefaces;

/// <summary>
/// One game typeface: its letters by character, the gap put before every letter, and the line
/// spacing that measuring adds to the letters' altitude.
/// </summary>
public sealed class CivilizationFont
{
    public CivilizationFont(int letterBreadthGap, int strokeGap, Dictionary<char, CivilizationLetter> letters)
    {
        LetterBreadthGap = letterBreadthGap;
        StrokeGap = strokeGap;
        Letters = letters;
    }

    public int LetterBreadthGap { get; }

    public int StrokeGap { get; }

    public Dictionary<char, CivilizationLetter> Letters { get; }
}
