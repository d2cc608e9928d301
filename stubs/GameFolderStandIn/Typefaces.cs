// Stand-in: writes FONTS.CV for the game folder stand-in tool; the glyphs are drawn from the
// project's own text-mode typeface, not taken from any game font.
namespace Civ_1_5_Remastered.Stubs.GameFolderStandIn;

using Civ_1_5_Remastered.Foundation.DOS;

/// <summary>
/// FONTS.CV as CivilizationFonts.Read takes it: a face count word, one word per face with the
/// offset of its dot sheet, and before each sheet one breadth byte per letter and eight header
/// bytes (first code, last code, bytes per row, top row, altitude, gap before each letter, line
/// spacing, unused). Faces 1 to 7 hold the codes 32 to 0x8C, proportional: each letter is the
/// 8 x 8 glyph of ClassicRomTypeface, trimmed to its dots and shaped per face.
/// </summary>
internal static class Typefaces
{
    private const char FirstLetter = ' ';
    // The last code the program draws: 0x8C, the narrow blank before the save and load titles and
    // some advisor lines (127 to 0x8C have no dots in ClassicRomTypeface).
    private const char LastLetter = '\u008C';

    /// <summary>
    /// Per face: the glyph rows it keeps, in order (a row may repeat, which makes the face
    /// taller), whether each dot is doubled across, bold (each dot widened by one), and the gap
    /// and line spacing. Face 1 measures 9 with its spacing, which menus draw as 8 rows; faces 2
    /// and 3 are the small ones (seven rows, the second glyph row dropped); 4 is the double-size
    /// headline face; 5 and 7 are bold, 6 is bold and one and a half times as tall.
    /// </summary>
    private static readonly (int[] Rows, bool Wide, bool Bold, int Gap, int LineSpacing)[] Faces =
    [
        ([0, 1, 2, 3, 4, 5, 6, 7], false, false, 1, 1),
        ([0, 2, 3, 4, 5, 6, 7], false, false, 1, 0),
        ([0, 2, 3, 4, 5, 6, 7], false, false, 1, 0),
        ([0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7], true, false, 2, 1),
        ([0, 1, 2, 3, 4, 5, 6, 7], false, true, 1, 1),
        ([0, 0, 1, 2, 2, 3, 4, 4, 5, 6, 6, 7], false, true, 1, 1),
        ([0, 1, 2, 3, 4, 5, 6, 7], false, true, 1, 2),
    ];

    public static byte[] Compose()
    {
        var content = new List<byte>();
        content.AddRange(new byte[2 + 2 * Faces.Length]);
        content[0] = (byte)Faces.Length;
        for (var face = 0; face < Faces.Length; face++)
        {
            var (rows, wide, bold, gap, lineSpacing) = Faces[face];
            var letters = Enumerable.Range(FirstLetter, LastLetter - FirstLetter + 1)
                .Select(code => Letter((byte)code, rows, wide, bold)).ToList();
            var rowBytes = wide ? 2 : 1;
            content.AddRange(letters.Select(letter => (byte)letter.Breadth));
            content.AddRange([(byte)FirstLetter, (byte)LastLetter, (byte)rowBytes, 0, (byte)rows.Length, (byte)gap, (byte)lineSpacing, 0]);
            content[2 + 2 * face] = (byte)content.Count;
            content[3 + 2 * face] = (byte)(content.Count >> 8);
            for (var row = 0; row < rows.Length; row++)
            {
                foreach (var letter in letters)
                {
                    for (var place = rowBytes - 1; place >= 0; place--)
                        content.Add((byte)(letter.Dots[row] >> 8 * place));
                }
            }
        }
        return content.ToArray();
    }

    /// <summary>
    /// One letter: its rows of dots, the leftmost dot in the highest bit (bit 15 in a wide face,
    /// bit 7 otherwise), and its breadth; a letter without dots (the space) is a third of a cell
    /// wide.
    /// </summary>
    private static (int Breadth, int[] Dots) Letter(byte code, int[] rows, bool wide, bool bold)
    {
        // The typeface draws each glyph row twice, as an 8 x 16 cell.
        var cell = new byte[8 * 16];
        ClassicRomTypeface.RenderCharacter(cell, 8, code, 0, 0, 1, 0);
        var cellWidth = wide ? 16 : 8;
        var dots = rows.Select(row =>
        {
            var line = 0;
            for (var dot = 0; dot < 8; dot++)
            {
                if (cell[row * 2 * 8 + dot] != 0)
                    line |= (wide ? 3 << 14 - 2 * dot : 1 << 7 - dot);
            }
            return bold ? line | line >> 1 : line;
        }).ToArray();
        var used = dots.Aggregate(0, (all, line) => all | line);
        if (used == 0)
            return (cellWidth / 3, dots);
        var left = cellWidth - 1 - (int)Math.Log2(used);
        var right = cellWidth - 1 - System.Numerics.BitOperations.TrailingZeroCount(used);
        return (right - left + 1, dots.Select(line => line << left).ToArray());
    }
}
