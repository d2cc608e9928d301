using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Civ_1_5_Remastered.Foundation.DOS;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Imaging.Typefaces;
using Civ_1_5_Remastered.Imaging.Video;
using Civ_1_5_Remastered.Machine.Processing;
using Civ15Remastered.Tests.Machine;

namespace Civ15Remastered.Tests.Imaging
{
    public class ImagingTests
    {
        private const ushort DataSection = 0x3B01;
        private const ushort BoxAddress = 0x98;

        private static readonly string Folder = Directory.CreateTempSubdirectory("ImagingTests").FullName;

        private static byte[] Block(string identity, params byte[][] payload)
        {
            byte[] joined = payload.SelectMany(part => part).ToArray();
            return new[] { (byte)identity[0], (byte)identity[1], (byte)joined.Length, (byte)(joined.Length >> 8) }.Concat(joined).ToArray();
        }

        /// <summary>
        /// Nine-bit codes packed from the lowest bit of each byte.
        /// </summary>
        private static byte[] NineBitCodes(params int[] codes)
        {
            byte[] packed = new byte[(codes.Length * 9 + 7) / 8];
            for(int bit = 0; bit < codes.Length * 9; bit++)
                packed[bit / 8] |= (byte)((codes[bit / 9] >> (bit % 9) & 1) << (bit % 8));
            return packed;
        }

        private static VideoGraphicsBitmap Read(string name, params byte[][] blocks)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllBytes(path, blocks.SelectMany(block => block).ToArray());
            return VideoGraphicsBitmap.ViaFile(path, out _);
        }

        /// <summary>
        /// Face 1: '?' to 'B' (breadths 3, 2, 4, 5), one byte a row, 3 rows, gap 1, line spacing 2.
        /// Face 2: 'A' only, breadth 9, two bytes a row, 2 rows.
        /// </summary>
        private static byte[] FontFile() => new byte[]
        {
            2, 0, 18, 0, 39, 0,
            3, 2, 4, 5, (byte)'?', (byte)'B', 1, 0, 3, 1, 2, 0,
            0xE0, 0x80, 0x60, 0xF8,  0x20, 0x40, 0x90, 0x88,  0x40, 0x80, 0xF0, 0xF8,
            9, (byte)'A', (byte)'A', 2, 0, 2, 0, 0, 0,
            0xFF, 0x80, 0x80, 0x80
        };

        private static (CentralProcessor, VideoGraphicsDriver) Machine(Dictionary<int, CivilizationFont> typefaces)
        {
            var processor = new CentralProcessor(new TestMachineHost(), new CallJournal("ImagingTestLog.txt"));
            processor.SegmentData.Word = DataSection;
            return (processor, new VideoGraphicsDriver(processor, new CallJournal("ImagingTestVideoLog.txt"), null, typefaces));
        }

        /// <summary>
        /// Box at DS:0x98 on display 0; fields at +0, +2, ... +16.
        /// </summary>
        private static void PlaceBox(CentralProcessor processor, params ushort[] words)
        {
            for(int field = 0; field < words.Length; field++)
                processor.EmitWord(DataSection, (ushort)(BoxAddress + field * 2), words[field]);
        }

        [Fact]
        public void ViaFileDecodesHandEncodedBlocks()
        {
            // Runs 05 90 05 90 00 07 90 06 03 03 03 in codes that use a table entry (0x100) and the
            // entry being built (0x107); an unknown E0 block is skipped and M0 sets entries 1 and 2.
            byte[] codes = NineBitCodes(0x05, 0x90, 0x100, 0x00, 0x07, 0x90, 0x06, 0x03, 0x107);
            VideoGraphicsBitmap bitmap = Read("HAND.PIC", Block("E0", new byte[] { 0, 255, 1, 2 }),
                Block("M0", new byte[] { 1, 2, 10, 20, 30, 63, 0, 1 }), Block("X0", new byte[] { 5, 0, 3, 0, 11 }, codes));
            Assert.Equal(new Size(5, 3), bitmap.Extent);
            Assert.Equal(new byte[] { 5, 5, 5, 5, 5, 0x90, 7, 7, 7, 7, 7, 7, 3, 3, 3 }, bitmap.PictureStorage);
            Assert.Equal(Color.FromArgb(40, 80, 120).ToArgb(), bitmap.ObtainHue(1).ToArgb());
            Assert.Equal(Color.FromArgb(252, 0, 4).ToArgb(), bitmap.ObtainHue(2).ToArgb());
            Assert.Equal(VideoGraphicsBitmap.FirstSwatch[3], bitmap.ObtainHue(3));

            // The published X1 bytes: codes 0x33, 0x90, 0xFF, 0x101 give 509 bytes of 0x33, two
            // dots of 3 each.
            VideoGraphicsBitmap packed = Read("PACKED.PIC", Block("X1", new byte[] { 0xFA, 3, 1, 0, 11, 0x33, 0x20, 0xFD, 0x0B, 0x58 }));
            Assert.Equal(1018, packed.PictureStorage.Length);
            Assert.All(packed.PictureStorage, dot => Assert.Equal(3, dot));

            // Too few codes for the picture, a missing file, or a palette alone give no picture.
            Assert.Null(Read("SHORT.PIC", Block("X0", new byte[] { 5, 0, 4, 0, 11 }, codes)));
            Assert.Null(VideoGraphicsBitmap.ViaFile(Path.Combine(Folder, "ABSENT.PIC"), out _));
            Assert.Null(Read("ALONE.PAL", Block("M0", new byte[] { 0, 0, 1, 2, 3 })));
        }

        [Fact]
        public void StoreAndViaFileRoundTripAMap()
        {
            // Top half: a dot of 0..15 at random, enough codes to fill the table many times over.
            // Bottom half: runs up to 600 long, with 0x90 dots alone and in pairs.
            var random = new Random(5);
            var map = new VideoGraphicsBitmap(320, 200);
            for(int place = 0; place < 32000; place++)
                map.PictureStorage[place] = (byte)random.Next(16);
            for(int place = 32000; place < 64000;)
            {
                byte value = (byte)random.Next(16);
                for(int run = random.Next(1, 600); run > 0 && place < 64000; run--)
                    map.PictureStorage[place++] = value;
            }
            map.PictureStorage[40000] = map.PictureStorage[50000] = map.PictureStorage[50001] = 0x90;
            for(int ordinal = 0; ordinal < 256; ordinal++)
                map.AssignHue(ordinal, VideoGraphicsBitmap.HueFromDigitalLevels((byte)(ordinal % 64), (byte)(ordinal * 3 % 64), (byte)(ordinal * 7 % 64)));

            string path = Path.Combine(Folder, "CIVIL0.MAP");
            map.Store(path, false);
            byte[] content = File.ReadAllBytes(path);
            Assert.Equal("M0", $"{(char)content[0]}{(char)content[1]}");
            Assert.Equal("X0", $"{(char)content[774]}{(char)content[775]}");
            VideoGraphicsBitmap read = VideoGraphicsBitmap.ViaFile(path, out Color[] palette);
            Assert.Equal(map.PictureStorage, read.PictureStorage);
            Assert.Equal(map.SwatchColor, read.SwatchColor);
            Assert.Equal(map.SwatchColor, palette.Select(hue => hue.ToArgb()));

            map.Store(path, true);
            Assert.Equal(map.PictureStorage.Select(dot => (byte)(dot & 15)), VideoGraphicsBitmap.ViaFile(path, out _).PictureStorage);
        }

        [Fact]
        public void FontsReadTheFaceSheets()
        {
            Dictionary<int, CivilizationFont> faces = CivilizationFonts.Read(FontFile());
            Assert.Equal(new[] { 1, 2 }, faces.Keys.OrderBy(key => key));
            CivilizationFont first = faces[1];
            Assert.Equal((1, 2), (first.LetterBreadthGap, first.StrokeGap));
            Assert.Equal("?@AB", string.Concat(first.Letters.Keys));
            CivilizationLetter letter = first.Letters['A'];
            Assert.Equal((4, 3), (letter.Breadth, letter.Altitude));
            Assert.Equal(new byte[] { 0x60, 0x90, 0xF0 }, letter.Rows.Select(row => row.Single()));
            Assert.Equal(5, first.Letters['B'].Breadth);
            CivilizationLetter wide = faces[2].Letters['A'];
            Assert.Equal((9, 2), (wide.Breadth, wide.Altitude));
            Assert.Equal(new byte[] { 0xFF, 0x80, 0x80, 0x80 }, wide.Rows.SelectMany(row => row));
        }

        [Fact]
        public void DriverMeasuresAndDrawsTextInABox()
        {
            (CentralProcessor processor, VideoGraphicsDriver driver) = Machine(CivilizationFonts.Read(FontFile()));
            // Box at (10,20), 8 by 50, hue 14, an absent typeface 7.
            PlaceBox(processor, 0, 10, 20, 8, 50, 14, 0, 1, 7);
            Assert.Equal(11, driver.ObtainRenderTextSize(1, "AB").Width);
            Assert.Equal(5, driver.ObtainTextHeight(1));
            // A line is as high as its highest letter plus the line spacing, however long it is.
            Assert.Equal(5, driver.ObtainRenderTextSize(1, "AB?").Height);
            Assert.Equal(3, driver.ObtainCharacterWidth(9, (byte)'@'));

            // At (2,3) in the box: gap, 'A' at x 13..16; gap, 'Z' drawn as '?' at 18..20, cut by
            // the box's right edge at 20. The box falls back to typeface 1 in memory.
            driver.RenderText(BoxAddress, 2, 3, "AZ");
            VideoGraphicsBitmap display = driver.Displays[0];
            byte[] rowTop = Enumerable.Range(12, 10).Select(x => display.ObtainDot(x, 23)).ToArray();
            Assert.Equal(new byte[] { 0, 0, 14, 14, 0, 0, 14, 14, 0, 0 }, rowTop);
            Assert.Equal(new byte[] { 14, 14, 14, 14 }, Enumerable.Range(13, 4).Select(x => display.ObtainDot(x, 25)));
            Assert.Equal(1, processor.PullWord(DataSection, BoxAddress + 16));
            Assert.True(display.Edited);
        }

        [Fact]
        public void DriverDrawsBoxesLinesPicturesAndPalettes()
        {
            (CentralProcessor processor, VideoGraphicsDriver driver) = Machine(new Dictionary<int, CivilizationFont>());
            PlaceBox(processor, 0, 100, 50, 320, 200);
            VideoGraphicsBitmap display = driver.Displays[0];

            driver.FloodBox(BoxAddress, 0, 0, 4, 2, 0x0007);
            driver.FloodBox(BoxAddress, 1, 0, 2, 1, 0x0305);      // mode 3: 7 ^ 5 = 2
            Assert.Equal(new byte[] { 0, 7, 2, 2, 7, 0 }, Enumerable.Range(99, 6).Select(x => display.ObtainDot(x, 50)));
            Assert.Equal(7, display.ObtainDot(103, 51));

            driver.RenderLine(BoxAddress, 0, 5, 3, 8, 9);
            Assert.Equal(new byte[] { 9, 9, 9, 9 }, Enumerable.Range(0, 4).Select(step => display.ObtainDot(100 + step, 55 + step)));
            Assert.Equal(0, display.ObtainDot(101, 55));

            // A captured picture is drawn with hue 0 transparent.
            ushort picture = driver.ScreenToPicture(0, 99, 50, 5, 1);
            driver.AssignDot(0, 200, 10, 3);
            driver.DrawPictureToDisplay(0, 200, 10, picture);
            Assert.Equal(new byte[] { 3, 7, 2, 2, 7 }, Enumerable.Range(200, 5).Select(x => display.ObtainDot(x, 10)));

            driver.SubstituteHue(BoxAddress, 0, 0, 4, 1, 2, 11);
            Assert.Equal(new byte[] { 7, 11, 11, 7 }, Enumerable.Range(100, 4).Select(x => display.ObtainDot(x, 50)));

            // A palette structure for entries 16 and 17 only.
            driver.AssignHuesFromHueStructure(new byte[] { (byte)'M', (byte)'0', 0, 0, 16, 17, 1, 2, 3, 63, 62, 61 });
            Assert.Equal(Color.FromArgb(4, 8, 12).ToArgb(), display.ObtainHue(16).ToArgb());
            Assert.Equal(Color.FromArgb(252, 248, 244).ToArgb(), display.SwatchColor[17]);
            Assert.Equal(VideoGraphicsBitmap.FirstSwatch[18].ToArgb(), display.SwatchColor[18]);
            Assert.Equal(((byte)63, (byte)62, (byte)61), VideoGraphicsBitmap.HueToDigitalLevels(display.ObtainHue(17)));

            // Display 0 is the one shown; a reserved back screen is not.
            driver.ReserveScreen(2);
            Assert.True(display.Seen);
            Assert.False(driver.Displays[2].Seen);

            // Showing a back screen copies all of its 200 rows onto display 0.
            driver.AssignDot(2, 5, 150, 6);
            driver.DuplicateScreenToMainScreen(2);
            Assert.Equal(6, display.ObtainDot(5, 150));
        }

        [Fact]
        public void RomTypefaceDrawsCharacterCells()
        {
            byte[] pixels = new byte[640 * 400];
            Array.Fill(pixels, (byte)9);
            // "Hi" centred in 80 columns starts at column 39; 'H' has dots 1 and 5 on its rows.
            ClassicRomTypeface.RenderCenteredText(pixels, 640, "Hi", 3, 14, 1);
            Assert.Equal(new byte[] { 1, 14, 1, 1, 1, 14, 1, 1 }, pixels.Skip(49 * 640 + 312).Take(8));
            // No rear hue leaves the dots behind; the double line fills rows 4, 5, 10 and 11.
            ClassicRomTypeface.RenderCharacter(pixels, 640, 0xCD, 0, 0, 14, null);
            Assert.Equal(new byte[] { 9, 9, 9, 9, 14, 14, 9, 9, 9, 9, 14, 14, 9, 9, 9, 9 },
                Enumerable.Range(0, 16).Select(row => pixels[row * 640 + 3]));
            // A code without a glyph is a blank cell.
            ClassicRomTypeface.RenderText(pixels, 640, "\u0001", 1, 0, 14, 0);
            Assert.All(Enumerable.Range(0, 16).SelectMany(row => pixels.Skip(row * 640 + 8).Take(8)), dot => Assert.Equal(0, dot));
        }
    }
}
