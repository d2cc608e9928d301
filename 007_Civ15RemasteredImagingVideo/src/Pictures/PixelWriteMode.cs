namespace Civ_1_5_Remastered.Imaging.Pictures;

/// <summary>
/// How a written dot combines with the dot already there: the high byte of a style word (the low
/// byte is the hue). The numbers are those of the display adapter's logical function.
/// </summary>
public enum PixelWriteMode
{
    Normal = 0,
    And = 1,
    Or = 2,
    Xor = 3
}
