namespace Civ_1_5_Remastered.Imaging.Typefaces;

/// <summary>
/// Reads the game's font file, FONTS.CV (bytes, words little-endian): a word with the number of
/// faces, then one word per face with the file offset of its dot sheet. Before each sheet: one
/// breadth byte per letter, then eight bytes: first character code, last character code, bytes
/// per dot row, top row (0), altitude in rows, the gap before each letter, the line spacing, and
/// one byte not used. The sheet holds altitude rows; each row holds, for every letter in order,
/// its bytes per row, the highest bit leftmost.
/// </summary>
public static class CivilizationFonts
{
    /// <summary>
    /// The faces keyed 1, 2, ... in file order (typeface 1 is the callers' fallback), each letter
    /// keyed by the character with its code.
    /// </summary>
    public static Dictionary<int, CivilizationFont> Read(byte[] content)
    {
        var faces = new Dictionary<int, CivilizationFont>();
        for (var face = 0; face < (content[0] | content[1] << 8); face++)
        {
            var sheet = content[2 + face * 2] | content[3 + face * 2] << 8;
            int first = content[sheet - 8], last = content[sheet - 7], rowBytes = content[sheet - 6];
            int altitude = content[sheet - 4], letterCount = last - first + 1;
            var letters = new Dictionary<char, CivilizationLetter>();
            for (var letter = 0; letter < letterCount; letter++)
            {
                var rows = new byte[altitude][];
                for (var row = 0; row < altitude; row++)
                    rows[row] = content.AsSpan(sheet + (row * letterCount + letter) * rowBytes, rowBytes).ToArray();
                letters[(char)(first + letter)] =
                    new CivilizationLetter(content[sheet - 8 - letterCount + letter], altitude, rows);
            }
            faces[face + 1] = new CivilizationFont(content[sheet - 3], content[sheet - 2], letters);
        }
        return faces;
    }
}
