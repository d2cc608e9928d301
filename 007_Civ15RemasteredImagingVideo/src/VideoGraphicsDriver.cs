/*
 * Emulates the game's video calls on top of numbered screen bitmaps and a table of loaded
 * pictures. Calls carry data-segment addresses of boxes, palettes and index lists, plus style
 * words, and most results go into the processor's accumulator. Screens 0 and 1 are the main
 * screens. In classic mode the 320 x 200 picture sits centred inside a main bitmap that may be
 * larger. Origin turns view coordinates into physical ones, while the wide, backClassic and
 * mapSaved flags decide whether screen 1 and whole-screen copies use that centred frame or the
 * full surface. Nearly every pixel or flag change happens under VideoLatch, which is also handed
 * out to the host.
 */
using Civ_1_5_Remastered.Foundation.Support;
using MouseEventType = Civ_1_5_Remastered.Foundation.Support.PointerButtons;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Imaging.Typefaces;
using Civ_1_5_Remastered.Machine.Processing;
using System.Diagnostics;
using System.Drawing;

namespace Civ_1_5_Remastered.Imaging.Video;

public class VideoGraphicsDriver
{
    /// <summary>
    /// Shuffled pixel order for the dissolve. It is static, so every driver instance shares one
    /// cache, and it is rebuilt only when a different pixel count is requested.
    /// </summary>
    private static int[] dissolveOrder = Array.Empty<int>();

    private readonly CallJournal videoJournal;
    private readonly CentralProcessor processor;
    private readonly IGameHost primaryHost;
    private readonly Dictionary<int, CivilizationFont> typefaces;
    private readonly ushort pictureStyle;
    /// <summary>
    /// Picture position, and below it the staging rectangle in frame coordinates. FillBuffer copies
    /// that rectangle into stagingPixels and DrawBufferToScreen writes it back.
    /// </summary>
    private readonly short pictureHorizontalLocation;
    private readonly short pictureVerticalLocation;
    private readonly ushort stagingHorizontal;
    private readonly ushort stagingVertical;
    private readonly ushort stagingBreadth;
    private readonly ushort stagingAltitude;
    /// <summary>
    /// True while the main screens show the enlarged picture across the whole surface. It makes
    /// ClassicOrigin, and so Origin(0), return (0,0).
    /// </summary>
    private bool wide;
    /// <summary>
    /// Set when a whole-screen copy from screen 0 to screen 1 was made while wide. That marks
    /// screen 1 as holding a full-surface snapshot that copying 1 back to 0, or EndDialogOverMap,
    /// may restore as wide.
    /// </summary>
    private bool mapSaved;
    /// <summary>
    /// Staging copies run only while this is nonzero; DrawBufferToScreen always sets it back to
    /// zero.
    /// </summary>
    private ushort stagingMarker;
    private ushort pictureDisplayIndex;
    private readonly Dictionary<int, VideoGraphicsBitmap> displays = new Dictionary<int, VideoGraphicsBitmap>();
    private readonly Dictionary<int, VideoGraphicsBitmap> pictures = new Dictionary<int, VideoGraphicsBitmap>();
    private readonly Queue<int> tokens = new Queue<int>();
    /// <summary>
    /// Staging buffer in row-major order. stagingBreadth times stagingAltitude must stay at or
    /// below 512, or the copy loops index past its end.
    /// </summary>
    private readonly byte[] stagingPixels = new byte[512];
    /// <summary>
    /// Next key for the pictures table. Each ScreenToPicture or successful LoadIcon takes the
    /// current value and increments it, and the key is returned truncated to 16 bits.
    /// </summary>
    private int pictureFollowingIndex = 0xb000;
    /// <summary>
    /// When true, screen 1 uses the same centred origin as classic screen 0; when false, Origin(1)
    /// is (0,0).
    /// </summary>
    private bool backClassic = true;
    private object latch = new object();

    public VideoGraphicsDriver(CentralProcessor processor, CallJournal videoJournal,
        IGameHost host, Dictionary<int, CivilizationFont> typefaces)
    {
        this.processor = processor;
        this.videoJournal = videoJournal;
        primaryHost = host;
        this.typefaces = typefaces;
        // Screen 0 exists from construction, so the Origin and ClassicOrigin lookups of screen 0
        // normally succeed.
        displays.Add(0, new VideoGraphicsBitmap());
    }

    // =====================================================================
    // PUBLIC INTERFACE
    // =====================================================================

    public static Size ClassicExtent { get; } = new Size(320, 200);

    public object VideoLatch => latch;

    public bool Wide { set => wide = value; }

    /// <summary>
    /// Centres the classic frame in screen 0 using integer division. A 400 x 240 main screen gives
    /// (40,20), and a 401-wide one still gives X = 40. In wide mode, or without screen 0, it is
    /// (0,0).
    /// </summary>
    public Point ClassicOrigin
    {
        get
        {
            if (wide || !displays.TryGetValue(0, out var main))
                return Point.Empty;
            
            return new Point(
                (main.Extent.Width - ClassicExtent.Width) / 2,
                (main.Extent.Height - ClassicExtent.Height) / 2);
        }
    }

    public Dictionary<int, VideoGraphicsBitmap> Displays => displays;
    public Dictionary<int, VideoGraphicsBitmap> Pictures => pictures;
    public Queue<int> Tokens => tokens;

    /// <summary>
    /// Converts the host pointer into classic-frame coordinates. A host site of (100,50) with
    /// origin (40,20) yields (60,30). Without a host it is (0,0).
    /// </summary>
    public Point DisplayPointerSite
    {
        get
        {
            if (primaryHost != null)
            {
                var site = primaryHost.PointerSite;
                var origin = ClassicOrigin;
                return new Point(
                    site.X - origin.X,
                    site.Y - origin.Y);
            }
            return Point.Empty;
        }
    }

    /// <summary>
    /// Packs the host buttons as bit 0 for left and bit 1 for right, so both pressed gives 3.
    /// </summary>
    public ushort DisplayPointerClicks
    {
        get
        {
            if (primaryHost != null)
            {
                ushort clicks = 0;
                if ((primaryHost.PointerClicks & MouseEventType.Left) ==
                    MouseEventType.Left)
                    clicks |= 1;
                if ((primaryHost.PointerClicks & MouseEventType.Right) ==
                    MouseEventType.Right)
                    clicks |= 2;
                
                return clicks;
            }
            return 0;
        }
    }

    // =====================================================================
    // CLASSIC PICTURE SET-UP
    // =====================================================================

    public Point PrepareClassicPicture(int displayIndex)
    {
        // Resets the frame flags for a fresh picture, then returns the origin they now produce.
        // Screen 1 returns to the centred frame and forgets any wide snapshot. Screen 0 leaves
        // wide mode. Any other index returns (0,0).
        lock (VideoLatch)
        {
            if (displayIndex == 1)
            {
                backClassic = true;
                mapSaved = false;
            }
            else if (displayIndex == 0)
                wide = false;
            
            return Origin(displayIndex);
        }
    }

    /// <summary>
    /// Forces classic mode for a dialog and returns the previous wide flag, which the caller hands
    /// to EndDialogOverMap.
    /// </summary>
    public bool BeginDialogOverMap()
    {
        lock (VideoLatch)
        {
            var was = wide;
            wide = false;
            return was;
        }
    }

    /// <summary>
    /// Wide mode returns only if it was active before the dialog and the snapshot in screen 1 still
    /// exists. Anything that cleared mapSaved in between keeps the display classic.
    /// </summary>
    public void EndDialogOverMap(bool overMap)
    {
        lock (VideoLatch)
        {
            if (overMap && mapSaved)
            {
                wide = true;
                backClassic = false;
            }
        }
    }

    /// <summary>
    /// Copies the 320 x 200 frame of screen 0 row by row. Row r starts at (origin.Y + r) * Pitch +
    /// origin.X, because the main bitmap can be wider than the frame.
    /// </summary>
    public byte[] CaptureClassicScreen()
    {
        lock (VideoLatch)
        {
            var main = Display(0);
            var origin = Origin(0);
            var copy = new byte[ClassicExtent.Width * ClassicExtent.Height];
            
            for (var row = 0; row < ClassicExtent.Height; row++)
            {
                Array.Copy(main.PictureStorage,
                    (origin.Y + row) * main.Pitch + origin.X,
                    copy, row * ClassicExtent.Width, ClassicExtent.Width);
            }
            
            return copy;
        }
    }

    /// <summary>
    /// Inverse of CaptureClassicScreen, using the same row offsets. The array must hold at least
    /// 64000 bytes. Marking screen 0 as edited signals that it changed.
    /// </summary>
    public void RestoreClassicScreen(byte[] copy)
    {
        lock (VideoLatch)
        {
            var main = Display(0);
            var origin = Origin(0);
            
            for (var row = 0; row < ClassicExtent.Height; row++)
            {
                Array.Copy(copy, row * ClassicExtent.Width,
                    main.PictureStorage,
                    (origin.Y + row) * main.Pitch + origin.X,
                    ClassicExtent.Width);
            }
            
            main.Edited = true;
        }
    }

    // =====================================================================
    // DISPLAY-SCREEN HOUSEKEEPING
    // =====================================================================

    public void ResizeMainScreens(Size extent)
    {
        // Only screens 0 and 1 are considered, and only those that exist with a different extent
        // are replaced. The new bitmap gets whatever DuplicateColors transfers, plus the old Seen
        // flag. Afterwards the frame flags are reset, because a new size moves the centred origin
        // and spoils any wide snapshot.
        lock (VideoLatch)
        {
            foreach (var index in new[] { 0, 1 })
            {
                if (!displays.TryGetValue(index, out var old) ||
                    old.Extent == extent)
                    continue;
                
                var bitmap = new VideoGraphicsBitmap(extent);
                old.DuplicateColors(bitmap);
                bitmap.Seen = old.Seen;
                bitmap.Edited = true;
                displays[index] = bitmap;
            }
            backClassic = true;
            mapSaved = false;
        }
    }

    public ushort ObtainFreeStorage()
    {
        // Reports the unused storage extent shifted right by four, i.e. divided by 16. An extent
        // of 0x12345 gives 0x1234.
        processor.RegisterAccumulator.Word =
            (ushort)(processor.Storage.UnusedStorage.Extent >> 4);
        return processor.RegisterAccumulator.Word;
    }

    /// <summary>
    /// Creates a screen only if its index is new. Screen 1 copies screen 0's extent so both main
    /// screens match; other screens get the default bitmap, marked unseen. The host is notified
    /// after the latch is released, and the same constant is returned whether or not a screen was
    /// created.
    /// </summary>
    public ushort ReserveScreen(ushort displayIndex)
    {
        if (!displays.ContainsKey(displayIndex))
        {
            lock (VideoLatch)
            {
                VideoGraphicsBitmap bitmap;
                if (displayIndex == 1 && displays.TryGetValue(0, out var main))
                    bitmap = new VideoGraphicsBitmap(main.Extent);
                else
                    bitmap = new VideoGraphicsBitmap();
                
                bitmap.Seen = false;
                displays.Add(displayIndex, bitmap);
            }
            primaryHost?.OnDisplayCountChanged();
        }
        processor.RegisterAccumulator.Word = 0xa000;
        return processor.RegisterAccumulator.Word;
    }

    public void DrawBufferToScreen()
    {
        // The caller's journal gets the call line, then processor.Journal points at videoJournal
        // so nested work logs there, and the caller's journal is restored before the scope closes.
        var entrySite = processor.Journal;
        processor.Journal.EmitLine("// Calling: DrawBufferToScreen()");
        processor.Journal = videoJournal;
        using (var us = processor.Journal.Scope("RenderBufferToScreen()"))
        {
            if (stagingMarker != 0)
            {
                lock (VideoLatch)
                {
                    // Writes staged pixels back to screen 0 in row-major order. With a breadth of
                    // 4, the pixel at stride 1 and level 2 comes from index 9.
                    var position = 0;
                    var main = displays[0];
                    var origin = Origin(0);
                    for (var level = 0; level < stagingAltitude; level++)
                    {
                        for (var stride = 0; stride < stagingBreadth; stride++)
                        {
                            main.AssignDot(origin.X + stagingHorizontal + stride,
                                origin.Y + stagingVertical + level,
                                stagingPixels[position]);
                            position++;
                        }
                    }
                }
            }
            stagingMarker = 0;
            processor.Journal = entrySite;
        }
    }

    public void FillBuffer(ushort displayIndex)
    {
        var entrySite = processor.Journal;
        processor.Journal.EmitLine($"// Calling: FillBuffer({displayIndex})");
        processor.Journal = videoJournal;
        using (processor.Journal.Scope($"FloodBuffer({displayIndex})"))
        {
            // The screen index is remembered even when nothing is staged, and the later picture
            // draw uses it.
            pictureDisplayIndex = displayIndex;
            if (stagingMarker != 0)
            {
                lock (VideoLatch)
                {
                    // Saves the screen area under the staging rectangle before the picture is
                    // drawn over it, so DrawBufferToScreen can put it back.
                    var source = Display(displayIndex);
                    var origin = Origin(displayIndex);
                    var position = 0;
                    for (var level = 0; level < stagingAltitude; level++)
                    {
                        for (var stride = 0; stride < stagingBreadth; stride++)
                        {
                            stagingPixels[position] = source.ObtainDot(
                                origin.X + stagingHorizontal + stride,
                                origin.Y + stagingVertical + level);
                            position++;
                        }
                    }
                }
                // Called outside this latch block; DrawPictureToDisplay takes the latch itself.
                DrawPictureToDisplay(pictureDisplayIndex, pictureHorizontalLocation,
                    pictureVerticalLocation, pictureStyle);
            }
            processor.Journal = entrySite;
        }
    }

    public void DuplicateScreenToMainScreen(ushort displayIndex)
    {
        var entrySite = processor.Journal;
        processor.Journal.EmitLine(
            $"// Calling: CopyScreenToMainScreen(0x{displayIndex:x4})");
        processor.Journal = videoJournal;
        using (processor.Journal.Scope(
                   $"DuplicateScreenToMainScreen(0x{displayIndex:x4})"))
        {
            // Screen 0 onto itself is a no-op. Otherwise the source's staging area is refreshed
            // first, and then its classic frame is copied onto screen 0's frame.
            if (displayIndex != 0)
            {
                // Runs while processor.Journal already points at videoJournal, so FillBuffer's own
                // call line lands in the video journal.
                FillBuffer(displayIndex);

                lock (VideoLatch)
                {
                    var main = Display(0);
                    var source = Display(displayIndex);
                    main.RenderImage(Origin(0), source,
                        new Rectangle(Origin(displayIndex), ClassicExtent), false);
                }
            }
            processor.Journal = entrySite;
        }
    }

    public void AssignHuesByIndexArray(ushort ordinalListAddress)
    {
        // Reads 16 bytes from the data segment, each an index into FirstSwatch, and writes palette
        // entries 0 to 15 on every existing screen. The address is a ushort and wraps past 0xffff.
        lock (VideoLatch)
        {
            var hues = new Color[16];
            for (var q = 0; q < 16; q++)
            {
                hues[q] = VideoGraphicsBitmap.FirstSwatch[
                    processor.PullByte(processor.SegmentData.Word,
                        ordinalListAddress)];
                ordinalListAddress++;
            }
            foreach (var bitmap in displays.Values)
                bitmap.AssignHuesFromArray(hues, 0, 0, 16);
            
            // Refills the area outside the classic frame with index 0 after the palette change.
            BlankSurroundings();
        }
    }

    /// <summary>
    /// Only screens that already exist receive the colour; a screen reserved later does not.
    /// </summary>
    public void AssignHue(int ordinal, Color hue)
    {
        lock (VideoLatch)
        {
            foreach (var bitmap in displays.Values)
                bitmap.AssignHue(ordinal, hue);
        }
    }

    // Pull a palette layout
    public void AssignHuesFromHueStructure(ushort hueLayoutAddress)
    {
        // The layout starts with a word that equals 'M' + 256 * '0', meaning the bytes 'M' then
        // '0' in memory. Bytes 4 and 5 hold the first and last palette index, and bytes 2 and 3
        // are not read.
        if (processor.PullWord(processor.SegmentData.Word, hueLayoutAddress) ==
            "M0"[0] + (256 * "M0"[1]))
        {
            var ordinalOrigin =
                processor.PullByte(processor.SegmentData.Word,
                    (ushort)(hueLayoutAddress + 4));
            // Inclusive range: first 16 and last 31 give a count of 16, so 48 colour bytes follow
            // from offset 6. A last index two or more below the first gives a negative count, and
            // the array creation throws.
            var count =
                processor.PullByte(processor.SegmentData.Word,
                    (ushort)(hueLayoutAddress + 5)) - ordinalOrigin + 1;
            
            hueLayoutAddress += 6;
            lock (VideoLatch)
            {
                var hues = new Color[count];
                for (var q = 0; q < count; q++)
                {
                    hues[q] =
                        VideoGraphicsBitmap.HueFromDigitalLevels(
                            processor.PullByte(processor.SegmentData.Word,
                                (ushort)(hueLayoutAddress + q * 3)),
                            processor.PullByte(processor.SegmentData.Word,
                                (ushort)(hueLayoutAddress + q * 3 + 1)),
                            processor.PullByte(processor.SegmentData.Word,
                                (ushort)(hueLayoutAddress + q * 3 + 2)));
                    
                    // Logs each resulting colour as ARGB hex with its palette index.
                    processor.Journal.EmitLine(
                        $"Setting palette index {ordinalOrigin + q}, #{hues[q].A:x2}{hues[q].R:x2}{hues[q].G:x2}{hues[q].B:x2}");
                }
                foreach (var bitmap in displays.Values)
                    bitmap.AssignHuesFromArray(hues, ordinalOrigin,
                        ordinalOrigin, count);
                
                BlankSurroundings();
            }
        }
    }

    /// <summary>
    /// Same layout as the address overload, read from a managed array. Only the 6-byte header
    /// length is checked; fewer colour bytes than the count requires throw when indexed. A
    /// mismatched signature does nothing.
    /// </summary>
    public void AssignHuesFromHueStructure(byte[] hueLayout)
    {
        // == Managed world interface ==
        var start = 0;
        if (hueLayout.Length >= 6 && hueLayout[start] == 'M' &&
            hueLayout[start + 1] == '0')
        {
            var ordinalOrigin = hueLayout[start + 4];
            var count = hueLayout[start + 5] - ordinalOrigin + 1;
            
            start += 6;
            lock (VideoLatch)
            {
                var hues = new Color[count];
                for (var q = 0; q < count; q++)
                {
                    hues[q] =
                        VideoGraphicsBitmap.HueFromDigitalLevels(
                            hueLayout[start + q * 3],
                            hueLayout[start + q * 3 + 1],
                            hueLayout[start + q * 3 + 2]);
                }
                foreach (var bitmap in displays.Values)
                    bitmap.AssignHuesFromArray(hues, ordinalOrigin,
                        ordinalOrigin, count);
                
                BlankSurroundings();
            }
        }
    }

    /// <summary>
    /// Wipe the screen ending in a dissolve
    /// </summary>
    public void DrawScreenToMainScreen(ushort displayIndex, ushort pace)
    {
        // Screen 0 is never dissolved onto itself. The flags and origins are read once under the
        // latch, and the pixel loop then relies on those references.
        if (displayIndex == 0)
            return;
        VideoGraphicsBitmap source;
        VideoGraphicsBitmap main;
        Point originSource;
        Point originMain;
        lock (VideoLatch)
        {
            source = Display(displayIndex);
            main = displays[0];
            // Copying screen 1 in wide mode needs a saved snapshot. In that case screen 1 leaves
            // the centred frame, so both origins become (0,0).
            wide = displayIndex == 1 && mapSaved;
            if (wide)
                backClassic = false;
            originSource = Origin(displayIndex);
            originMain = Origin(0);
        }
        // -- Visible area, which can differ from the screen's bitmap size --
        var breadth =
            Math.Min(Math.Min(source.Extent.Width - originSource.X,
                main.Extent.Width - originMain.X), ClassicExtent.Width);
        var altitude =
            Math.Min(Math.Min(source.Extent.Height - originSource.Y,
                main.Extent.Height - originMain.Y), ClassicExtent.Height);
        // ===== Widescreen transitions span the enlarged picture =====
        if (wide)
        {
            breadth = Math.Min(source.Extent.Width, main.Extent.Width);
            altitude = Math.Min(source.Extent.Height, main.Extent.Height);
        }
        // Every pixel of the breadth-by-altitude area is visited exactly once, in the shuffled
        // order.
        var dotCount = breadth * altitude;
        // -- Deterministic shuffle so run order is reproducible --
        var dots = DissolveOrder(dotCount);
        var latency = Math.Max(1, (int)pace) * 50L; // milliseconds, "pace x 50"
        var watch = Stopwatch.StartNew();
        var commitment = 0;
        while (commitment < dots.Length)
        {
            // The share of pixels due grows linearly with elapsed time. With pace 2 the latency is
            // 100 ms, so after 25 ms 16000 of 64000 pixels are due; the cap ends the loop once
            // latency has passed.
            var budget = (int)Math.Min(dots.Length,
                dots.Length * watch.ElapsedMilliseconds / latency);

            if (budget <= commitment)
            {
                // Checkpoint: genuinely no work due yet -- yield the CPU.
                processor.Idle();
                continue;
            }
            // Commit the whole batch under one latch.  The host's repaint
            // (which takes this same latch) can only land between two batches,
            // so the screen shows whole groups of dots and nothing ever reads a
            // half-transferred pixel.
            lock (VideoLatch)
            {
                for (var index = commitment; index < budget; index++)
                {
                    // Decodes a row-major pixel number: pixel 645 with breadth 320 is column 5,
                    // row 2.
                    var dot = dots[index];
                    var column = dot % breadth;
                    var level = dot / breadth;
                    main.AssignDot(originMain.X + column, originMain.Y + level,
                        source.ObtainDot(originSource.X + column,
                            originSource.Y + level));
                }
            }
            commitment = budget;
        }
    }

    public void RenderImage(ushort originBoxAddress, int horizontalSince,
        int verticalSince, int breadth, int altitude, ushort targetBoxAddress,
        int horizontalToward, int verticalToward)
    {
        // Boxes are read fresh from the data segment on each call.
        var since = BoxAt(originBoxAddress);
        var toward = BoxAt(targetBoxAddress);
        var from = Display(since.DisplayIndex);
        // ===== Render the whole screen =====
        // A copy of at least the classic extent from the box origins onto a
        // main screen counts as a whole-screen copy.
        var whole = horizontalSince == 0 && verticalSince == 0 &&
                    horizontalToward == 0 && verticalToward == 0 &&
                    breadth >= ClassicExtent.Width && altitude >= ClassicExtent.Height &&
                    IsMain(toward.DisplayIndex);

        lock (VideoLatch)
        {
            var sinceScreen = since.DisplayIndex;
            var towardScreen = toward.DisplayIndex;
            Point originSource;
            Point originTarget;
            var toggled = false;
            // -- Keep the picture in the frame that renders it ------
            if (whole && sinceScreen == 1 && towardScreen == 0)
            {
                wide = mapSaved;
                if (wide)
                    backClassic = false;
            }
            else if (whole && !IsMain(sinceScreen))
            {
                if (towardScreen == 0)
                {
                    wide = false;
                }
                else
                {
                    backClassic = true;
                    mapSaved = false; // overlaid and we lose the snapshot
                }
            }
            else if (whole && sinceScreen == 0 && towardScreen == 1)
            {
                // Whole copy of screen 0 into screen 1 takes a snapshot. When wide, screen 1
                // switches to (0,0) so the full surface is stored, and wide is switched off again
                // after the copy through toggled.
                mapSaved = wide;
                backClassic = !wide;
                toggled = wide;
            }
            else if (sinceScreen == 0 && towardScreen == 1)
            {
                // Partial copies from screen 0 to screen 1 keep screen 1 in the same frame as
                // screen 0.
                backClassic = !wide;
            }
            MarkDrawing(towardScreen);
            // A whole copy between wide full-surface screens widens the copy to the source bitmap
            // size.
            if (whole && IsMain(sinceScreen) && wide && !backClassic)
            {
                // Wide: render the enlarged picture, not ClassicExtent
                breadth = from.Extent.Width;
                altitude = from.Extent.Height;
            }
            originSource = Origin(since.DisplayIndex);
            originTarget = Origin(toward.DisplayIndex);
            // -- Render it where it belongs ----------------------
            Display(toward.DisplayIndex).RenderImage(
                originTarget.X + toward.Horizontal + horizontalToward,
                originTarget.Y + toward.Vertical + verticalToward, from,
                new Rectangle(originSource.X + since.Horizontal + horizontalSince,
                    originSource.Y + since.Vertical + verticalSince, breadth,
                    altitude), false);
            if (toggled)
                wide = false;
        }
    }

    /// <summary>
    /// Wrap a screen area as a picture item
    /// </summary>
    public ushort ScreenToPicture(ushort displayIndex, ushort horizontalLocation, ushort verticalLocation, ushort breadth, ushort altitude)
    {
        // == Capture the screen area as a picture ==
        lock (VideoLatch)
        {
            // Copies the area into a new bitmap of exactly that size, registers it under the next
            // picture key, and returns that key. Screen coordinates are frame-relative, so the
            // screen origin is added to the source rectangle.
            var source = Display(displayIndex);
            var bitmap = new VideoGraphicsBitmap((int)breadth, (int)altitude);
            source.DuplicateColors(bitmap);
            // -- The source area uses view coords; the bitmap is picture-
            // local --
            var origin = Origin(displayIndex);
            bitmap.RenderImage(Point.Empty, source,
                new Rectangle(origin.X + horizontalLocation,
                    origin.Y + verticalLocation, breadth, altitude), false);
            pictures[pictureFollowingIndex] = bitmap;
            processor.RegisterAccumulator.Word = (ushort)pictureFollowingIndex;
            pictureFollowingIndex++;
        }
        return processor.RegisterAccumulator.Word;
    }

    public void DrawPictureToDisplay(ushort displayIndex, int horizontalLocation, int verticalLocation, ushort pictureAddress)
    {
        // Display is looked up before the picture, so a missing screen throws, while a missing
        // picture is only logged and skipped.
        var target = Display(displayIndex);
        if (!pictures.TryGetValue(pictureAddress, out var bitmap))
        {
            processor.Journal.EmitLine($"The bitmap 0x{pictureAddress:x4} is not allocated");
            return;
        }
        lock (VideoLatch)
        {
            var origin = Origin(displayIndex);
            target.RenderImage(origin.X + horizontalLocation,
                origin.Y + verticalLocation, bitmap, true);
        }
    }

    public void DrawPictureToScreen(ushort boxAddress, int horizontalLocation, int verticalLocation, ushort pictureAddress)
    {
        // Box offsets are added here; the screen origin is added inside DrawPictureToDisplay.
        var box = BoxAt(boxAddress);
        DrawPictureToDisplay(box.DisplayIndex, box.Horizontal + horizontalLocation,
            box.Vertical + verticalLocation, pictureAddress);
    }

    // -----------------------------------------------------------------
    // Pictures and icons
    // -----------------------------------------------------------------

    /// <summary>
    /// Read a graphical file from the standard folder
    /// </summary>
    public ushort LoadIcon(string documentName)
    {
        // The upper-cased name is appended to StandardFolder with no separator inserted. On
        // failure no key is used and the accumulator gets 65535.
        var bitmap = VideoGraphicsBitmap.ViaFile(
            processor.StandardFolder + documentName.ToUpper(), out _);
        if (bitmap != null)
        {
            pictures[pictureFollowingIndex] = bitmap;
            processor.RegisterAccumulator.Word = (ushort)pictureFollowingIndex;
            pictureFollowingIndex++;
        }
        else
            processor.RegisterAccumulator.Word = 65535;
        return processor.RegisterAccumulator.Word;
    }

    public ushort ObtainDot(ushort displayIndex, int horizontalLocation, int verticalLocation)
    {
        lock (VideoLatch)
        {
            var origin = Origin(displayIndex);
            // Reads the pixel at the frame-relative point after adding the screen's origin.
            processor.RegisterAccumulator.Word = Display(displayIndex)
                .ObtainDot(origin.X + horizontalLocation, origin.Y + verticalLocation);
        }
        return processor.RegisterAccumulator.Word;
    }

    public void AssignDot(ushort displayIndex, int horizontalLocation, int verticalLocation, ushort style)
    {
        lock (VideoLatch)
        {
            var origin = Origin(displayIndex);
            // The low byte of style is the colour index and the high byte is the write mode, so
            // 0x0207 writes colour 7 with mode 2.
            Display(displayIndex).AssignDot(origin.X + horizontalLocation,
                origin.Y + verticalLocation, Hue(style), WriteMode(style));
        }
    }

    public void AssignDotInBox(ushort boxAddress, ushort displayIndex, int horizontalLocation, int verticalLocation, ushort style)
    {
        var box = BoxAt(boxAddress);
        // == Bounds check in box coords ==
        // In widescreen a main screen may be wider and taller than the box,
        // so the check allows the whole surface there.
        var breadth = box.Breadth;
        var altitude = box.Altitude;
        if (wide && IsMain(displayIndex) &&
            displays.TryGetValue(displayIndex, out var surface))
        {
            breadth = Math.Max(breadth, surface.Extent.Width);
            altitude = Math.Max(altitude, surface.Extent.Height);
        }
        // Coordinates are accepted from 0 through breadth and altitude inclusive, so on a 100-wide
        // box x = 100 still draws. Points outside are silently dropped.
        if (horizontalLocation >= 0 && horizontalLocation <= breadth &&
            verticalLocation >= 0 && verticalLocation <= altitude)
            AssignDot(displayIndex, box.Horizontal + horizontalLocation,
                box.Vertical + verticalLocation, style);
    }

    public void RenderLine(ushort boxAddress, int firstHorizontal, int firstVertical, int secondHorizontal, int secondVertical, ushort style)
    {
        var box = BoxAt(boxAddress);
        var target = Display(box.DisplayIndex);
        // Both endpoints are box-relative; the screen origin and the box position are added to
        // each.
        lock (VideoLatch)
        {
            var origin = Origin(box.DisplayIndex);
            var horizontal = origin.X + box.Horizontal;
            var vertical = origin.Y + box.Vertical;
            target.RenderLine(horizontal + firstHorizontal, vertical + firstVertical,
                horizontal + secondHorizontal, vertical + secondVertical,
                Hue(style), WriteMode(style));
        }
    }

    public void FloodBox(ushort boxAddress, int horizontalLocation, int verticalLocation, int breadth, int altitude, ushort style)
    {
        var box = BoxAt(boxAddress);
        // An empty or negative size draws nothing and changes no frame flag.
        if (breadth <= 0 || altitude <= 0)
            return;
        lock (VideoLatch)
        {
            // == Choose the frame ==
            // A box that spans the whole classic screen is a picture refresh: it belongs
            // to the classic frame.
            var whole = IsMain(box.DisplayIndex) && horizontalLocation <= 0 &&
                        verticalLocation <= 0 && breadth >= ClassicExtent.Width &&
                        altitude >= ClassicExtent.Height;
            // Repainting all of screen 1 returns it to the centred frame and discards the wide
            // snapshot.
            if (whole && box.DisplayIndex == 1)
            {
                backClassic = true;
                mapSaved = false;
            }
            if (whole && box.DisplayIndex == 0 && wide)
                wide = false;
            // ====
            MarkDrawing(box.DisplayIndex);
            var origin = Origin(box.DisplayIndex);
            Display(box.DisplayIndex).FloodBox(
                new Rectangle(origin.X + box.Horizontal + horizontalLocation,
                    origin.Y + box.Vertical + verticalLocation, breadth, altitude),
                Hue(style), WriteMode(style));
        }
    }

    public void SubstituteHue(ushort boxAddress, int horizontalLocation, int verticalLocation, int breadth, int altitude, byte priorHue, byte freshHue)
    {
        // Box-relative rectangle; the screen origin and box position are added before calling the
        // bitmap's SubstituteHue with both colour indices.
        lock (VideoLatch)
        {
            var box = BoxAt(boxAddress);
            var origin = Origin(box.DisplayIndex);
            Display(box.DisplayIndex).SubstituteHue(
                new Rectangle(origin.X + box.Horizontal + horizontalLocation,
                    origin.Y + box.Vertical + verticalLocation, breadth, altitude),
                priorHue, freshHue);
        }
    }

    // -----------------------------------------------------------------
    // Typefaces
    // -----------------------------------------------------------------

    public ushort ObtainCharacterWidth(ushort typefaceIndex, byte character)
    {
        // Width of one character, including the typeface's gap before it. The byte maps straight
        // to a char code from 0 to 255.
        processor.RegisterAccumulator.Word = (ushort)ObtainRenderTextSize(
            typefaceIndex, new string((char)character, 1)).Width;
        return processor.RegisterAccumulator.Word;
    }

    /// <summary>
    /// Unknown typefaces fall back to typeface 1, and unknown letters to '?', both of which must
    /// exist. Example: gap 1 with letters 5 and 6 wide gives 13. The height is the tallest letter
    /// plus StrokeGap, and an empty string gives 0 x 0.
    /// </summary>
    public Size ObtainRenderTextSize(int typefaceIndex, string words)
    {
        var breadth = 0;
        var height = 0;
        if (!typefaces.ContainsKey(typefaceIndex))
            typefaceIndex = 1;
        var typeface = typefaces[typefaceIndex];
        for (var q = 0; q < words.Length; q++)
        {
            var character = words[q];
            breadth += typeface.LetterBreadthGap;
            var letter = typeface.Letters.ContainsKey(character)
                ? typeface.Letters[character]
                : typeface.Letters['?']; // A letter not in the face: question mark
            breadth += letter.Breadth;
            height = Math.Max(height, letter.Altitude + typeface.StrokeGap);
        }
        return new Size(breadth, height);
    }

    public ushort ObtainTextHeight(ushort typefaceIndex)
    {
        // Uses the size of "?" as the line height for the typeface.
        processor.RegisterAccumulator.Word =
            (ushort)ObtainRenderTextSize(typefaceIndex, "?").Height;
        return processor.RegisterAccumulator.Word;
    }

    public void RenderText(ushort boxAddress, int horizontalLocation, int verticalLocation, string words)
    {
        var box = BoxAt(boxAddress);
        // The fallback is written back onto the box object read for this call.
        if (!typefaces.ContainsKey(box.TypefaceIndex))
            box.TypefaceIndex = 1; // Fall back to typeface 1
        var typeface = typefaces[box.TypefaceIndex];
        var target = Display(box.DisplayIndex);
        lock (VideoLatch)
        {
            var origin = Origin(box.DisplayIndex);
            // -- The text is clipped against its box --
            var boxRect = new Rectangle(
                origin.X + box.Horizontal + horizontalLocation,
                origin.Y + box.Vertical + verticalLocation,
                box.Breadth, box.Altitude);
            target.RenderText(words, typeface, boxRect,
                box.ForegroundHue, box.RearHue, (PixelWriteMode)box.DotStyle);
        }
    }

    /// <summary>
    /// The fixed seed makes the same shuffle for a given pixel count on every run. A different
    /// count replaces the cached order for all callers.
    /// </summary>
    private static int[] DissolveOrder(int dotCount)
    {
        if (dissolveOrder.Length != dotCount)
        {
            var order = Enumerable.Range(0, dotCount).ToArray();
            new Random(1991).Shuffle(order);
            dissolveOrder = order;
        }
        return dissolveOrder;
    }

    /// <summary>
    /// The low byte of a style word is the colour index.
    /// </summary>
    private static byte Hue(ushort style) => (byte)style;

    /// <summary>
    /// The high byte of a style word is the write mode.
    /// </summary>
    private static PixelWriteMode WriteMode(ushort style) =>
        (PixelWriteMode)(style >> 8);

    /// <summary>
    /// Screens 0 and 1 are the main screens that take part in wide and classic framing.
    /// </summary>
    private static bool IsMain(int displayIndex) =>
        displayIndex == 0 || displayIndex == 1;

    // The physical origin of a picture frame in its screen
    private Point Origin(int displayIndex)
    {
        // Screen 0 follows ClassicOrigin. Screen 1 shares the same centred offset only while
        // backClassic is set. Every other screen, and screen 1 outside the classic frame, starts
        // at (0,0).
        if (displayIndex == 0)
            return ClassicOrigin;
        if (displayIndex != 1 || !backClassic || !displays.TryGetValue(0, out var main))
            return Point.Empty;
        
        return new Point((main.Extent.Width - ClassicExtent.Width) / 2,
            (main.Extent.Height - ClassicExtent.Height) / 2);
    }
    
    /// <summary>
    /// Blacks out whatever part of the main screen lies outside the centred
    /// 320 x 200 classic frame.
    /// </summary>
    private void BlankSurroundings()
    {
        // Skipped in wide mode or when screen 0 is exactly 320 x 200. Callers hold the latch.
        if (wide || !displays.TryGetValue(0, out var main) || main.Extent == ClassicExtent)
            return;
        
        var origin = ClassicOrigin;
        var right = origin.X + ClassicExtent.Width;
        var bottom = origin.Y + ClassicExtent.Height;
        var extent = main.Extent;
        // Four strips with colour 0: full-width bands above and below the frame, then left and
        // right pieces only as tall as the frame, so no area is filled twice.
        main.FloodBox(new Rectangle(0, 0, extent.Width, origin.Y), 0, PixelWriteMode.Normal);
        main.FloodBox(new Rectangle(0, bottom, extent.Width, extent.Height - bottom), 0, PixelWriteMode.Normal);
        main.FloodBox(new Rectangle(0, origin.Y, origin.X, ClassicExtent.Height), 0, PixelWriteMode.Normal);
        main.FloodBox(new Rectangle(right, origin.Y, extent.Width - right, ClassicExtent.Height), 0, PixelWriteMode.Normal);
    }

    /// <summary>
    /// Drawing onto screen 1 outside widescreen puts it back into the classic frame.
    /// </summary>
    private void MarkDrawing(int displayIndex)
    {
        // Only clears the full-surface state of screen 1; it never switches it out of the classic
        // frame.
        if (displayIndex == 1 && !wide)
            backClassic = true;
    }

    /// <summary>
    /// The screen a display index names; an absent screen is an error.
    /// </summary>
    private VideoGraphicsBitmap Display(int displayIndex)
    {
        // Unlike the TryGetValue checks elsewhere, a missing screen here raises an exception for
        // the caller.
        if (!displays.TryGetValue(displayIndex, out var display))
            throw new Exception($"The screen {displayIndex} is not allocated");
        return display;
    }

    /// <summary>
    /// The box at a data-segment address.
    /// </summary>
    private CivilizationRectangle BoxAt(ushort boxAddress) 
        => new CivilizationRectangle(processor,
            CentralProcessor.AsLinearAddress(processor.SegmentData.Word, boxAddress));
}
