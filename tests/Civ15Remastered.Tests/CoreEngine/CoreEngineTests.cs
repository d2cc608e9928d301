/*
 * Tests the picture loader and the game-folder check against real files written into the expected
 * game folder. The loader receives only a DispatchProxy engine that answers Processor and
 * VideoCard, so a call to any other engine member would throw and fail the test. The test draws a
 * picture, applies its palette, stores a palette by itself into a DS swatch, hands out icon
 * handles, and handles a missing file. Files are deleted in finally blocks. The class belongs to
 * the "Game folder" collection, so xUnit does not run it alongside other tests in that collection.
 */
using System.Drawing;
using System.Reflection;
using Civ_1_5_Remastered.Core.Engine.Painting;
using Civ_1_5_Remastered.Core.Engine.Session;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Imaging.Typefaces;
using Civ_1_5_Remastered.Imaging.Video;
using Civ_1_5_Remastered.Machine.Processing;
using Civ15Remastered.Tests.Machine;
using Civ_1_5_Remastered.Stubs.GameFolderStandIn;

namespace Civ15Remastered.Tests.CoreEngine
{
    [Collection("Game folder")]
    public class CoreEngineTests
    {
        /// <summary>
        /// An engine that answers Processor and VideoCard, all a picture loader asks it for.
        /// </summary>
        public class TestEngine : DispatchProxy
        {
            public CentralProcessor Processor { get; set; }
            public VideoGraphicsDriver VideoCard { get; set; }

            /// <summary>
            /// DispatchProxy routes every interface call here, and property reads arrive under
            /// their accessor names, such as get_Processor and get_VideoCard.
            /// </summary>
            protected override object Invoke(MethodInfo targetMethod, object[] args) => targetMethod.Name switch
            {
                "get_Processor" => this.Processor,
                "get_VideoCard" => this.VideoCard,
                _ => throw new NotSupportedException(targetMethod.Name)
            };
        }

        private static readonly string Folder = CentralProcessor.ExpectedStandardFolder();

        [Fact]
        public void PictureLoaderDrawsPicturesAndAppliesOrStoresPalettes()
        {
            Directory.CreateDirectory(Folder);
            var scene = new VideoGraphicsBitmap(4, 3);
            for (int place = 0; place < 12; place++)
                scene.PictureStorage[place] = (byte)(place + 1);
            // The levels 10, 20 and 30 are shown on every display as 40, 80 and 120, which is four
            // times each level, as the assertion after the first load checks.
            scene.AssignHue(5, VideoGraphicsBitmap.HueFromDigitalLevels(10, 20, 30));
            scene.Store(Path.Combine(Folder, "LDRSCENE.PIC"), false);
            // A palette file sets entries 1 and 2 only.
            File.WriteAllBytes(Path.Combine(Folder, "LDRTINT.PAL"), [(byte)'M', (byte)'0', 8, 0, 1, 2, 63, 0, 0, 0, 63, 0]);
            try
            {
                var game = DispatchProxy.Create<IGameEngine, TestEngine>();
                var engine = (TestEngine)(object)game;
                engine.Processor = new CentralProcessor(new TestMachineHost(), new CallJournal("CoreEngineTestLog.txt"));
                // DS is 0x3B01, so the palette name emitted at 0x3B01:0x4000 further down is what
                // the loader reads when it is given offset 0x4000.
                engine.Processor.SegmentData.Word = 0x3B01;
                engine.VideoCard = new VideoGraphicsDriver(engine.Processor, new CallJournal("CoreEngineTestVideoLog.txt"), null, new Dictionary<int, CivilizationFont>());
                engine.VideoCard.ReserveScreen(1);
                IPictureLoader loader = new PictureLoader(game);

                // Into display 1 at (10,20), its palette on every display.
                loader.LoadPictureOrColors(1, 10, 20, "ldrscene.pic", 1);
                // Display 1 is drawn at offset (10,20), so dot (13,22) is picture column 3 of row
                // 2. That is index 2*4+3 = 11, which holds 12. Column 14 lies past the 4-wide
                // picture, and display 0 was never drawn, so both read 0.
                Assert.Equal(12, engine.VideoCard.ObtainDot(1, 13, 22));
                Assert.Equal(0, engine.VideoCard.ObtainDot(1, 14, 22));
                Assert.Equal(0, engine.VideoCard.ObtainDot(0, 13, 22));
                Assert.All(engine.VideoCard.Displays.Values, display => Assert.Equal(Color.FromArgb(40, 80, 120).ToArgb(), display.SwatchColor[5]));

                // The palette alone, its name read from DS, into the swatch the callers hand on to
                // AssignHuesFromHueStructure; the displays keep their colours until then.
                engine.Processor.EmitText(CentralProcessor.AsLinearAddress(0x3B01, 0x4000), "ldrtint.pal\0", 12);
                // This overload takes the palette name as a DS offset rather than a string, and
                // puts the result at DS:0xC1D6.
                loader.LoadPictureOrColors(-1, 0, 0, (ushort)0x4000, 0xC1D6);
                byte[] swatch = Enumerable.Range(0, 12).Select(place => engine.Processor.PullGlobalByte((ushort)(0xC1D6 + place))).ToArray();
                Assert.Equal(new byte[] { (byte)'M', (byte)'0', 2, 3, 0, 255, 0, 0, 0, 63, 0, 0 }, swatch);
                Assert.Equal(12, engine.VideoCard.ObtainDot(1, 13, 22));
                Assert.Equal(VideoGraphicsBitmap.FirstSwatch[1].ToArgb(), engine.VideoCard.Displays[0].SwatchColor[1]);
                engine.VideoCard.AssignHuesFromHueStructure(0xC1D6);
                // A level of 63 applied through the swatch shows as 252, the same fourfold scale
                // that turned 10 into 40.
                Assert.Equal(Color.FromArgb(252, 0, 0).ToArgb(), engine.VideoCard.Displays[0].SwatchColor[1]);
                Assert.Equal(Color.FromArgb(0, 252, 0).ToArgb(), engine.VideoCard.Displays[1].SwatchColor[2]);

                // Icons are picture handles; a missing file is 65535 and loads nothing.
                ushort icon = loader.LoadIcon("ldrscene.pic");
                Assert.Equal(new Size(4, 3), engine.VideoCard.Pictures[icon].Extent);
                Assert.Equal(65535, loader.LoadIcon("ldrnone.pic"));
                // With no such file, nothing changes: dot (13,22) still reads 12, and byte 9 of
                // the swatch still holds the 63 stored by the earlier load.
                loader.LoadPictureOrColors(1, 0, 0, "ldrnone.pic", 0xC1D6);
                Assert.Equal(12, engine.VideoCard.ObtainDot(1, 13, 22));
                Assert.Equal(63, engine.Processor.PullGlobalByte(0xC1D6 + 9));
            }
            finally
            {
                File.Delete(Path.Combine(Folder, "LDRSCENE.PIC"));
                File.Delete(Path.Combine(Folder, "LDRTINT.PAL"));
            }
        }

        [Fact]
        public void GameFolderCheckNamesTheFolderAndWhatItLacks()
        {
            Assert.Equal(Folder, GameFolderCheck.ExpectedLocation());
            StandInFolder.Write(Folder);
            Assert.True(GameFolderCheck.Verify(out string message));
            Assert.Empty(message);

            // Passing true replaces any FONTS.OLD left by an earlier run. The finally block moves
            // the file back so that later tests in the same folder still find FONTS.CV.
            File.Move(Path.Combine(Folder, "FONTS.CV"), Path.Combine(Folder, "FONTS.OLD"), true);
            try
            {
                Assert.False(GameFolderCheck.Verify(out message));
                Assert.Contains(Folder, message);
                Assert.Contains("FONTS.CV", message);
                Assert.DoesNotContain("CIV.EXE", message);
            }
            finally
            {
                File.Move(Path.Combine(Folder, "FONTS.OLD"), Path.Combine(Folder, "FONTS.CV"), true);
            }
        }
    }
}
