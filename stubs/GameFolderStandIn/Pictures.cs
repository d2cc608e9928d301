// Stand-in: writes placeholder pictures and palettes for the game folder stand-in tool; they hold
// no art, only black screens, coloured boxes and a blocky land map.
namespace Civ_1_5_Remastered.Stubs.GameFolderStandIn;

using Civ_1_5_Remastered.Imaging.Pictures;

/// <summary>
/// 320 x 200 pictures in the stand-in's palette (Swatch), written through VideoGraphicsBitmap.Store
/// (an M0 block and an X0 block); a .PAL file keeps only the M0 block.
/// </summary>
internal static class Pictures
{
    public enum Look
    {
        /// <summary>Black, for screens that text is drawn on.</summary>
        Plain,
        /// <summary>16 x 16 black boxes, each with a rim and a 4 x 4 middle in turn of the hues 1
        /// to 15, for the sheets sprites are cut from (text drawn over them stays readable); rows
        /// 64 to 95, where the sea tiles are cut, are plain blue, and the 32 x 16 piece at
        /// (288, 120) that GameHelpers tiles panels with is plain grey.</summary>
        Sheet,
        /// <summary>Grey (7), for the screens whose menus sit straight on the picture (answers in
        /// 0, the highlight turning 7 into 11): the audience's backgrounds and the difficulty
        /// screen.</summary>
        Backdrop,
        /// <summary>Each 16-row band of cells one hue, for the terrain tiles (a band per terrain
        /// type).</summary>
        Terrain,
        /// <summary>The 80 x 50 map corner as sea (dot 1) with blocks of land (dot 2).</summary>
        Land,
        /// <summary>One wider continent without channels, on every start tile of EuropeMap, so a
        /// game on the other map is not taken for one on this (SaveGameStore compares them).</summary>
        Europe,
    }

    // Brown, light green, green, yellow, grey, dark grey, cyan, magenta, red, dark red.
    private static readonly byte[] TerrainHues = [6, 10, 2, 14, 7, 8, 3, 13, 12, 4];

    /// <summary>
    /// The adapter's first palette with greys in the last entries that screens draw with or on
    /// (FirstSwatch leaves 248 to 255 black): the intro's credits in 248, 250 and 252 over black,
    /// and the Civilopedia's pages flooded with 253 (255 without pictures) under text in 0 and 1.
    /// </summary>
    private static readonly System.Drawing.Color[] Swatch = VideoGraphicsBitmap.FirstSwatch.Select((hue, entry) => entry switch
    {
        248 => VideoGraphicsBitmap.HueFromDigitalLevels(63, 63, 63),
        250 => VideoGraphicsBitmap.HueFromDigitalLevels(48, 48, 48),
        252 => VideoGraphicsBitmap.HueFromDigitalLevels(21, 21, 21),
        253 or 255 => VideoGraphicsBitmap.HueFromDigitalLevels(61, 61, 61),
        _ => hue,
    }).ToArray();

    public static void Write(string folder, string name, Look look)
    {
        var path = Path.Combine(folder, name.ToUpperInvariant());
        if (Path.GetExtension(path) == ".PAL")
        {
            File.WriteAllBytes(path, VideoGraphicsBitmap.PaletteBlock(Swatch));
            return;
        }
        var picture = new VideoGraphicsBitmap();
        picture.AssignHuesFromArray(Swatch, 0, 0, Swatch.Length);
        var dots = picture.PictureStorage;
        for (var row = 0; row < 200; row++)
        {
            for (var column = 0; column < 320; column++)
            {
                dots[row * 320 + column] = look switch
                {
                    Look.Sheet when row / 32 == 2 => 1,
                    Look.Sheet when column >= 288 && row is >= 120 and < 136 => 7,
                    Look.Sheet when column % 16 is 0 or 15 || row % 16 is 0 or 15 || (column % 16 is >= 6 and < 10 && row % 16 is >= 6 and < 10)
                        => (byte)(1 + (column / 16 + row / 16 * 20) % 15),
                    Look.Backdrop => 7,
                    Look.Terrain => TerrainHues[row / 16 % TerrainHues.Length],
                    Look.Land when column < 80 && row < 50 => IsLand(column, row) ? (byte)2 : (byte)1,
                    Look.Europe when column < 80 && row < 50 => row is >= 4 and < 48 && column is >= 2 and < 78 ? (byte)2 : (byte)1,
                    _ => 0,
                };
            }
        }
        picture.Store(path, false);
    }

    /// <summary>
    /// Blocks of land away from the map's rim, cut by sea lanes every 12 columns and at row 25.
    /// </summary>
    public static bool IsLand(int column, int row) =>
        row is >= 6 and < 44 && column is >= 4 and < 76 && column % 12 != 0 && row != 25;
}
