using System.Drawing;
using Civ_1_5_Remastered.Imaging.Typefaces;

namespace Civ_1_5_Remastered.Imaging.Pictures;

/// <summary>
/// One emulated display, or a picture captured from one or read from a file: one byte (a palette
/// index) per dot, rows of Pitch bytes from the top, and its own 256-colour palette. Every drawing
/// and palette change sets Edited; the window's render tick clears it once it has copied the
/// display. A new bitmap is Seen, so the window may show it; VideoGraphicsDriver.ReserveScreen
/// clears the flag of the back screens it adds, and the window shows the first Seen display.
/// </summary>
public sealed partial class VideoGraphicsBitmap : IDisposable
{
    public VideoGraphicsBitmap() : this(320, 200)
    {
    }

    public VideoGraphicsBitmap(Size extent) : this(extent.Width, extent.Height)
    {
    }

    public VideoGraphicsBitmap(int breadth, int altitude)
    {
        Extent = new Size(breadth, altitude);
        Pitch = breadth;
        PictureStorage = new byte[breadth * altitude];
        SwatchColor = Array.ConvertAll(FirstSwatch, hue => hue.ToArgb());
        Seen = true;
    }

    /// <summary>
    /// The palette a display has when it is switched on, the 256 colours of the adapter's
    /// 320×200 mode: 0-15 the sixteen text colours, 16-31 a grey ramp, 32-247 nine rings of 24
    /// hues (full, half and quarter brightness, each saturated, pale and paler), 248-255 black.
    /// Every new bitmap starts with it; AssignHuesByIndexArray picks entries from it by number.
    /// </summary>
    public static Color[] FirstSwatch { get; } = ComposeFirstSwatch();

    public Size Extent { get; }

    public int Pitch { get; }

    public byte[] PictureStorage { get; }

    /// <summary>
    /// The palette as 0xAARRGGBB colours (Color.ToArgb), the layout the window copies.
    /// </summary>
    public int[] SwatchColor { get; }

    public bool Edited { get; set; }

    public bool Seen { get; set; }

    /// <summary>
    /// A colour from the adapter's 0..63 levels: each is shifted left by 2, so 63 gives 252.
    /// </summary>
    public static Color HueFromDigitalLevels(byte red, byte green, byte blue) =>
        Color.FromArgb((red & 63) << 2, (green & 63) << 2, (blue & 63) << 2);

    /// <summary>
    /// The adapter's 0..63 levels of a colour, the inverse of HueFromDigitalLevels.
    /// </summary>
    public static (byte R, byte G, byte B) HueToDigitalLevels(Color hue) =>
        ((byte)(hue.R >> 2), (byte)(hue.G >> 2), (byte)(hue.B >> 2));

    /// <summary>
    /// Holds only managed arrays, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Writes one dot; a dot outside the bitmap is dropped.
    /// </summary>
    public void AssignDot(int horizontalLocation, int verticalLocation, byte hue, PixelWriteMode mode = PixelWriteMode.Normal)
    {
        if (!Holds(horizontalLocation, verticalLocation))
            return;
        var place = verticalLocation * Pitch + horizontalLocation;
        PictureStorage[place] = Blend(PictureStorage[place], hue, mode);
        Edited = true;
    }

    /// <summary>
    /// The dot at a place; 0 outside the bitmap.
    /// </summary>
    public byte ObtainDot(int horizontalLocation, int verticalLocation) =>
        Holds(horizontalLocation, verticalLocation)
            ? PictureStorage[verticalLocation * Pitch + horizontalLocation]
            : (byte)0;

    public void AssignHue(int ordinal, Color hue)
    {
        SwatchColor[ordinal] = hue.ToArgb();
        Edited = true;
    }

    public Color ObtainHue(int ordinal) => Color.FromArgb(SwatchColor[ordinal]);

    /// <summary>
    /// Sets palette entries targetOrdinal onwards, count of them, from hues, whose entry 0 stands
    /// for palette entry arrayOrdinal. Both callers pass the same ordinal twice with an array that
    /// starts at that entry, so hues[0] becomes palette entry targetOrdinal.
    /// </summary>
    public void AssignHuesFromArray(Color[] hues, int arrayOrdinal, int targetOrdinal, int count)
    {
        for (var q = 0; q < count; q++)
            SwatchColor[targetOrdinal + q] = hues[targetOrdinal - arrayOrdinal + q].ToArgb();
        Edited = true;
    }

    /// <summary>
    /// Gives target this bitmap's palette.
    /// </summary>
    public void DuplicateColors(VideoGraphicsBitmap target)
    {
        Array.Copy(SwatchColor, target.SwatchColor, SwatchColor.Length);
        target.Edited = true;
    }

    /// <summary>
    /// Fills the part of a box that lies inside the bitmap.
    /// </summary>
    public void FloodBox(Rectangle box, byte hue, PixelWriteMode mode)
    {
        box.Intersect(new Rectangle(Point.Empty, Extent));
        for (var level = box.Top; level < box.Bottom; level++)
        {
            for (var stride = box.Left; stride < box.Right; stride++)
            {
                var place = level * Pitch + stride;
                PictureStorage[place] = Blend(PictureStorage[place], hue, mode);
            }
        }
        Edited = true;
    }

    /// <summary>
    /// A straight line with both ends included, a dot per step along its longer axis.
    /// </summary>
    public void RenderLine(int firstHorizontal, int firstVertical, int secondHorizontal, int secondVertical, byte hue, PixelWriteMode mode)
    {
        var breadth = Math.Abs(secondHorizontal - firstHorizontal);
        var altitude = -Math.Abs(secondVertical - firstVertical);
        var strideStep = firstHorizontal < secondHorizontal ? 1 : -1;
        var levelStep = firstVertical < secondVertical ? 1 : -1;
        var balance = breadth + altitude;
        while (true)
        {
            AssignDot(firstHorizontal, firstVertical, hue, mode);
            if (firstHorizontal == secondHorizontal && firstVertical == secondVertical)
                break;
            var doubled = 2 * balance;
            if (doubled >= altitude)
            {
                balance += altitude;
                firstHorizontal += strideStep;
            }
            if (doubled <= breadth)
            {
                balance += breadth;
                firstVertical += levelStep;
            }
        }
        Edited = true;
    }

    /// <summary>
    /// Copies the dots of sourceBox in source to target in this bitmap; dots outside either
    /// bitmap are skipped. When transparent, source dots of hue 0 leave the target dot as it is.
    /// A copy within one bitmap reads a snapshot, so overlapping areas come out whole.
    /// </summary>
    public void RenderImage(Point target, VideoGraphicsBitmap source, Rectangle sourceBox, bool transparent)
    {
        var dots = ReferenceEquals(source, this) ? (byte[])PictureStorage.Clone() : source.PictureStorage;
        for (var level = 0; level < sourceBox.Height; level++)
        {
            for (var stride = 0; stride < sourceBox.Width; stride++)
            {
                int fromHorizontal = sourceBox.X + stride, fromVertical = sourceBox.Y + level;
                int towardHorizontal = target.X + stride, towardVertical = target.Y + level;
                if (!source.Holds(fromHorizontal, fromVertical) || !Holds(towardHorizontal, towardVertical))
                    continue;
                var hue = dots[fromVertical * source.Pitch + fromHorizontal];
                if (!transparent || hue != 0)
                    PictureStorage[towardVertical * Pitch + towardHorizontal] = hue;
            }
        }
        Edited = true;
    }

    public void RenderImage(int horizontalLocation, int verticalLocation, VideoGraphicsBitmap source, bool transparent) =>
        RenderImage(new Point(horizontalLocation, verticalLocation), source,
            new Rectangle(Point.Empty, source.Extent), transparent);

    public void RenderImage(int horizontalLocation, int verticalLocation, VideoGraphicsBitmap source, Rectangle sourceBox, bool transparent) =>
        RenderImage(new Point(horizontalLocation, verticalLocation), source, sourceBox, transparent);

    /// <summary>
    /// Inside a box, dots of priorHue become freshHue.
    /// </summary>
    public void SubstituteHue(Rectangle box, byte priorHue, byte freshHue)
    {
        box.Intersect(new Rectangle(Point.Empty, Extent));
        for (var level = box.Top; level < box.Bottom; level++)
        {
            for (var stride = box.Left; stride < box.Right; stride++)
            {
                if (PictureStorage[level * Pitch + stride] == priorHue)
                    PictureStorage[level * Pitch + stride] = freshHue;
            }
        }
        Edited = true;
    }

    /// <summary>
    /// Draws words from the box's top-left corner, clipped to the box, the way
    /// VideoGraphicsDriver.ObtainRenderTextSize measures them: the face's gap, then the letter,
    /// per letter; a letter the face lacks is drawn as '?'. Only a letter's set dots are written,
    /// in foregroundHue and mode, so text can go over a shadow drawn just before it; the callers
    /// fill the field behind their text themselves, and rearHue is not painted.
    /// </summary>
    public void RenderText(string words, CivilizationFont typeface, Rectangle box, byte foregroundHue, byte rearHue, PixelWriteMode mode)
    {
        var horizontal = box.X;
        foreach (var character in words)
        {
            horizontal += typeface.LetterBreadthGap;
            var letter = typeface.Letters.TryGetValue(character, out var found) ? found : typeface.Letters['?'];
            for (var level = 0; level < letter.Altitude; level++)
            {
                for (var stride = 0; stride < letter.Breadth; stride++)
                {
                    if ((letter.Rows[level][stride >> 3] & (0x80 >> (stride & 7))) != 0 &&
                        box.Contains(horizontal + stride, box.Y + level))
                        AssignDot(horizontal + stride, box.Y + level, foregroundHue, mode);
                }
            }
            horizontal += letter.Breadth;
        }
    }

    private static Color[] ComposeFirstSwatch()
    {
        var hues = new Color[256];
        byte[] greys = { 0, 5, 8, 11, 14, 17, 20, 24, 28, 32, 36, 40, 45, 50, 56, 63 };
        for (var ordinal = 0; ordinal < 16; ordinal++)
        {
            // Bits 0, 1 and 2 give blue, green and red at level 42; bit 3 adds 21 to all three.
            // Entry 6 is brown: its green is 21.
            var bright = (ordinal & 8) != 0 ? 21 : 0;
            hues[ordinal] = HueFromDigitalLevels(
                (byte)(((ordinal >> 2) & 1) * 42 + bright),
                (byte)(ordinal == 6 ? 21 : ((ordinal >> 1) & 1) * 42 + bright),
                (byte)((ordinal & 1) * 42 + bright));
            hues[16 + ordinal] = HueFromDigitalLevels(greys[ordinal], greys[ordinal], greys[ordinal]);
        }
        // Each ring runs from blue through magenta, red, yellow, green and cyan back to blue in 24
        // steps; a component climbs or falls through the ring's five levels over four steps.
        byte[,] rings =
        {
            { 0, 16, 31, 47, 63 }, { 31, 39, 47, 55, 63 }, { 45, 49, 54, 58, 63 },
            { 0, 7, 14, 21, 28 }, { 14, 17, 21, 24, 28 }, { 20, 22, 24, 26, 28 },
            { 0, 4, 8, 12, 16 }, { 8, 10, 12, 14, 16 }, { 11, 12, 13, 15, 16 },
        };
        static int Level(int step) => Math.Clamp(Math.Min(step, 16 - step), 0, 4);
        for (var ring = 0; ring < 9; ring++)
        {
            for (var step = 0; step < 24; step++)
            {
                hues[32 + ring * 24 + step] = HueFromDigitalLevels(
                    rings[ring, Level(step)],
                    rings[ring, Level((step + 16) % 24)],
                    rings[ring, Level((step + 8) % 24)]);
            }
        }
        for (var ordinal = 248; ordinal < 256; ordinal++)
            hues[ordinal] = HueFromDigitalLevels(0, 0, 0);
        return hues;
    }

    private static byte Blend(byte prior, byte hue, PixelWriteMode mode) => mode switch
    {
        PixelWriteMode.And => (byte)(prior & hue),
        PixelWriteMode.Or => (byte)(prior | hue),
        PixelWriteMode.Xor => (byte)(prior ^ hue),
        _ => hue
    };

    private bool Holds(int horizontalLocation, int verticalLocation) =>
        horizontalLocation >= 0 && horizontalLocation < Extent.Width &&
        verticalLocation >= 0 && verticalLocation < Extent.Height;
}
