using System.Drawing;

namespace Civ_1_5_Remastered.Imaging.Pictures;

/// <summary>
/// Picture files (.PIC, .PAL, .MAP): blocks back to back, each two id letters, a length word
/// (payload bytes, little-endian) and the payload. M0 is a palette: first index, last index, then
/// that many red, green, blue triples of 0..63 levels. X0 and X1 are pictures: breadth word,
/// altitude word, the widest code in bits (11), then codes packed from the lowest bit of each
/// byte. The codes give a run stream: 0x90 n repeats the byte before until its run holds n
/// bytes, 0x90 0 is a plain 0x90. The runs give the dots row by row, one byte per dot in X0,
/// two per byte in X1 (low half the left dot). Other blocks are skipped.
/// Codes: 0-255 stand for their byte; each code after the first adds an entry, the string of
/// the code before plus the first byte of this one (a code equal to the next entry is the string
/// before plus its own first byte). Codes start 9 bits wide and widen by one when the next entry
/// reaches a power of two; when the widest table is full, it starts over at 256 entries and 9
/// bits, and the code after that adds nothing.
/// </summary>
public sealed partial class VideoGraphicsBitmap
{
    private const int WidestCode = 11;

    /// <summary>
    /// Reads a picture file. Returns null when the file is missing or unreadable or holds no
    /// picture block. palette is the file's M0 colours over FirstSwatch (entries outside its
    /// range keep those), or null when the file has no M0 block; the picture takes that palette.
    /// </summary>
    public static VideoGraphicsBitmap ViaFile(string path, out Color[] palette)
    {
        palette = null;
        VideoGraphicsBitmap bitmap = null;
        try
        {
            var content = File.ReadAllBytes(path);
            for (var place = 0; place + 4 <= content.Length;)
            {
                var start = place + 4;
                var end = Math.Min(content.Length, start + (content[place + 2] | content[place + 3] << 8));
                var identity = $"{(char)content[place]}{(char)content[place + 1]}";
                if (identity == "M0")
                {
                    palette = (Color[])FirstSwatch.Clone();
                    for (int ordinal = content[start]; ordinal <= content[start + 1]; ordinal++)
                    {
                        var level = start + 2 + (ordinal - content[start]) * 3;
                        palette[ordinal] = HueFromDigitalLevels(content[level], content[level + 1], content[level + 2]);
                    }
                }
                else if (identity == "X0" || identity == "X1")
                    bitmap = Decode(content, start, end, identity == "X1");
                place = end;
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidDataException or IndexOutOfRangeException)
        {
            return null;
        }
        if (bitmap != null && palette != null)
            bitmap.AssignHuesFromArray(palette, 0, 0, 256);
        return bitmap;
    }

    /// <summary>
    /// Writes the bitmap as a picture file: an M0 block with all 256 colours, then an X0 block,
    /// or an X1 block when nibblePacked (which keeps only the low four bits of each dot).
    /// </summary>
    public void Store(string path, bool nibblePacked)
    {
        var dots = PictureStorage;
        if (nibblePacked)
        {
            dots = new byte[(PictureStorage.Length + 1) / 2];
            for (var place = 0; place < PictureStorage.Length; place++)
                dots[place / 2] |= (byte)((PictureStorage[place] & 15) << (place % 2 * 4));
        }
        var content = new List<byte>(PaletteBlock(Array.ConvertAll(SwatchColor, Color.FromArgb)));
        var codes = Compress(Runs(dots));
        var length = codes.Count + 5;
        content.AddRange(new[]
        {
            (byte)'X', (byte)(nibblePacked ? '1' : '0'), (byte)length, (byte)(length >> 8),
            (byte)Extent.Width, (byte)(Extent.Width >> 8), (byte)Extent.Height, (byte)(Extent.Height >> 8),
            (byte)WidestCode
        });
        content.AddRange(codes);
        File.WriteAllBytes(path, content.ToArray());
    }

    /// <summary>
    /// An M0 block with all 256 colours: 'M', '0', the length word, first index 0, last index 255,
    /// then a triple of 0..63 levels per colour.
    /// </summary>
    public static byte[] PaletteBlock(Color[] hues)
    {
        var block = new byte[6 + 768];
        block[0] = (byte)'M';
        block[1] = (byte)'0';
        block[2] = 2;
        block[3] = 3;
        block[5] = 255;
        for (var ordinal = 0; ordinal < 256; ordinal++)
            (block[6 + ordinal * 3], block[7 + ordinal * 3], block[8 + ordinal * 3]) = HueToDigitalLevels(hues[ordinal]);
        return block;
    }

    private static VideoGraphicsBitmap Decode(byte[] content, int start, int end, bool nibblePacked)
    {
        var bitmap = new VideoGraphicsBitmap(content[start] | content[start + 1] << 8,
            content[start + 2] | content[start + 3] << 8);
        var dotCount = bitmap.PictureStorage.Length;
        var dots = ExpandRuns(ExpandCodes(content, start + 5, end, content[start + 4]),
            nibblePacked ? (dotCount + 1) / 2 : dotCount);
        for (var place = 0; place < dotCount; place++)
            bitmap.PictureStorage[place] = nibblePacked ? (byte)(dots[place / 2] >> (place % 2 * 4) & 15) : dots[place];
        return bitmap;
    }

    /// <summary>
    /// The run stream of the codes between start and end, as far as it is read.
    /// </summary>
    private static IEnumerable<byte> ExpandCodes(byte[] content, int start, int end, int widest)
    {
        var entries = new List<byte[]>();
        var width = 9;
        byte[] prior = null;
        for (long bitPlace = start * 8L; bitPlace + width <= end * 8L;)
        {
            if (prior == null)
            {
                entries.Clear();
                for (var value = 0; value < 256; value++)
                    entries.Add(new[] { (byte)value });
            }
            var code = 0;
            for (var bit = 0; bit < width; bit++, bitPlace++)
                code |= (content[bitPlace >> 3] >> (int)(bitPlace & 7) & 1) << bit;
            byte[] entry;
            if (code < entries.Count)
                entry = entries[code];
            else if (code == entries.Count && prior != null)
                entry = [.. prior, prior[0]];
            else
                throw new InvalidDataException($"Picture code {code} is not in the table");
            foreach (var value in entry)
                yield return value;
            if (prior != null)
                entries.Add([.. prior, entry[0]]);
            prior = entry;
            if (entries.Count == 1 << width)
            {
                if (width < widest)
                    width++;
                else
                {
                    width = 9;
                    prior = null;
                }
            }
        }
    }

    private static byte[] ExpandRuns(IEnumerable<byte> stream, int count)
    {
        var dots = new byte[count];
        var filled = 0;
        var escaped = false;
        using var flow = stream.GetEnumerator();
        while (filled < count && flow.MoveNext())
        {
            if (escaped)
            {
                escaped = false;
                if (flow.Current == 0)
                    dots[filled++] = 0x90;
                for (var run = 1; run < flow.Current && filled < count; run++, filled++)
                    dots[filled] = dots[filled - 1];
            }
            else if (flow.Current == 0x90)
                escaped = true;
            else
                dots[filled++] = flow.Current;
        }
        if (filled < count)
            throw new InvalidDataException($"The picture ends after {filled} of {count} bytes");
        return dots;
    }

    /// <summary>
    /// A repeat of three or more becomes the byte, 0x90 and the count, at most 255; a 0x90 is
    /// written 0x90 0.
    /// </summary>
    private static List<byte> Runs(byte[] dots)
    {
        var runs = new List<byte>();
        for (var place = 0; place < dots.Length;)
        {
            var value = dots[place];
            var run = 1;
            while (place + run < dots.Length && dots[place + run] == value && run < 255)
                run++;
            place += run;
            runs.AddRange(value == 0x90 ? new byte[] { 0x90, 0 } : new[] { value });
            if (run > 2 || (run == 2 && value == 0x90))
                runs.AddRange(new byte[] { 0x90, (byte)run });
            else if (run == 2)
                runs.Add(value);
        }
        return runs;
    }

    /// <summary>
    /// Codes for a run stream. The table here runs one entry ahead of a reader's, so the width
    /// and the restart follow the reader's count (see the class comment); the last byte is
    /// filled with zero bits.
    /// </summary>
    private static List<byte> Compress(List<byte> runs)
    {
        var packed = new List<byte>();
        var bitPlace = 0;
        var entries = new Dictionary<int, int>();
        var following = 256;
        var width = 9;
        var readerFollowing = 256;
        var readerPrimed = false;
        int current = runs[0];
        for (var place = 1; place <= runs.Count; place++)
        {
            if (place < runs.Count && entries.TryGetValue(current << 8 | runs[place], out var longer))
            {
                current = longer;
                continue;
            }
            for (var bit = 0; bit < width; bit++, bitPlace++)
            {
                if ((bitPlace & 7) == 0)
                    packed.Add(0);
                packed[^1] |= (byte)((current >> bit & 1) << (bitPlace & 7));
            }
            if (readerPrimed)
                readerFollowing++;
            readerPrimed = true;
            if (readerFollowing == 1 << width && width < WidestCode)
                width++;
            else if (readerFollowing == 1 << width)
            {
                width = 9;
                readerFollowing = 256;
                readerPrimed = false;
                entries.Clear();
                following = 256;
            }
            if (place == runs.Count)
                break;
            if (readerPrimed)
                entries[current << 8 | runs[place]] = following++;
            current = runs[place];
        }
        return packed;
    }
}
