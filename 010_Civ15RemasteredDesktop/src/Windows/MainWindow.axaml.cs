/*
 * Runs a game session inside a desktop window. It checks the game folder, starts the engine on a
 * background thread with this window as its host, and on a roughly 16 ms timer turns the engine's
 * indexed-colour display into a bitmap on screen. Key and text events become integer tokens queued
 * on the video card, while pointer position and held buttons sit in fields exposed through
 * PointerSite and PointerClicks. The render tick and the key handlers all hold the video card's
 * VideoLatch while they touch engine data. Closing goes through a confirm overlay unless the
 * session thread ends on its own, and scale and map size are saved to settings.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Civ_1_5_Remastered.Core.Composition;
using Civ_1_5_Remastered.Core.Engine.Session;
using Civ_1_5_Remastered.Foundation.Support;

namespace Civ_1_5_Remastered.Desktop.Windows
{
    public partial class MainWindow : Window, IGameHost
    {
        /// <summary>
        /// Runs on the UI thread, so OnRenderTick may touch controls directly.
        /// </summary>
        private readonly DispatcherTimer renderTimer;
        /// <summary>
        /// Bitmap shown by ScreenImage; it is disposed and replaced whenever the chosen display's
        /// extent changes.
        /// </summary>
        private WriteableBitmap? writeableBitmap;
        /// <summary>
        /// Palette of 256 entries, copied from the display every converted frame; indexed pixels
        /// look up their colour here.
        /// </summary>
        private readonly int[] colors = new int[256];
        /// <summary>
        /// Staging buffer of opaque BGRA pixels, one int each, always currentBufferWidth ×
        /// currentBufferHeight long; it is reallocated together with writeableBitmap.
        /// </summary>
        private int[] colorBuffer = new int[320 * 200];
        /// <summary>
        /// Size of colorBuffer and writeableBitmap, also used to clamp pointer coordinates.
        /// </summary>
        private int currentBufferWidth = 320;
        private int currentBufferHeight = 200;
        /// <summary>
        /// Window size multiplier; 0 and -1 from the menu never land here, and saving stores 4 when
        /// this isn't positive.
        /// </summary>
        private int currentScale = 4;
        /// <summary>
        /// Map viewport size, clamped on load to 15..60 columns and 12..46 rows; values taken from
        /// menu tags are not clamped.
        /// </summary>
        private int mapColumns = 15;
        private int mapRows = 12;
        /// <summary>
        /// Assigned on the session thread in PlayThread and read on the UI thread; it stays null
        /// until then, so every handler checks it first.
        /// </summary>
        private GameEngine? session;
        private Thread? sessionWorker;
        /// <summary>
        /// Pointer position in display pixels, replaced as a whole on each move.
        /// </summary>
        private System.Drawing.Point pointerSite = System.Drawing.Point.Empty;
        /// <summary>
        /// Flags for mouse buttons currently held over the screen image.
        /// </summary>
        private PointerButtons pointerClicks;
        /// <summary>
        /// Volatile because both the session thread and the UI thread set and read it; once true,
        /// neither closing path runs a second time.
        /// </summary>
        private volatile bool shutting;
        /// <summary>
        /// While false, OnWindowClosing cancels the close and shows the confirm overlay instead.
        /// </summary>
        private bool confirmedExit;

        public MainWindow()
        {
            InitializeComponent();

            // A non-positive saved scale falls back to 4, and map sizes are clamped; for example,
            // a saved 100 columns becomes 60.
            var settings = Settings.ApplicationSettings.Load();
            currentScale = settings.Scale > 0 ? settings.Scale : 4;
            mapColumns = Math.Clamp(settings.MapColumns, 15, 60);
            mapRows = Math.Clamp(settings.MapRows, 12, 46);
            // Must follow InitializeComponent because it walks ViewMenu's items.
            MarkMapSizeMenu();

            // Scale 4 gives 1280 × 830, the extra 30 covering the menu bar; the window is then
            // maximized, so these sizes apply once it is in the Normal state.
            Width = 320 * currentScale;
            Height = (200 * currentScale) + 30;
            WindowState = WindowState.Maximized;

            // Matches the 320 × 200 default buffer; OnRenderTick replaces it if the display
            // reports another extent.
            writeableBitmap = new WriteableBitmap(
                new PixelSize(320, 200),
                new Vector(96, 96),
                PixelFormat.Bgra8888,
                AlphaFormat.Opaque);
            
            ScreenImage.Source = writeableBitmap;

            // Tunnel routing lets the window see keys before focused children such as the menu;
            // events already handled are skipped.
            AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
            AddHandler(TextInputEvent, OnWindowTextInput, RoutingStrategies.Tunnel, handledEventsToo: false);

            renderTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16) // ~60 FPS
            };
            // The timer starts before any session exists; each tick returns early until the
            // session thread has created the engine and its video card.
            renderTimer.Tick += OnRenderTick;
            renderTimer.Start();

            // The session starts only on Opened, so the folder overlay can be shown in a visible
            // window.
            Opened += OnWindowOpened;
            Closing += OnWindowClosing;
        }

        /// <summary>
        /// Read through IGameHost by the engine, which runs on the session thread.
        /// </summary>
        public System.Drawing.Point PointerSite => pointerSite;

        public PointerButtons PointerClicks => pointerClicks;

        public void OnDisplayCountChanged()
        {
        }

        /// <summary>
        /// Messages are written to the console only; no dialog is shown.
        /// </summary>
        public void ShowMessage(string message, string caption)
        {
            Console.WriteLine($"[{caption}] {message}");
        }

        /// <summary>
        /// Never asks the user; every retry prompt resolves to Cancel.
        /// </summary>
        public HostDialogResult ShowRetryCancel(string message, string caption)
        {
            Console.WriteLine($"[{caption}] {message} - Cancelling...");
            return HostDialogResult.Cancel;
        }

        private void OnWindowOpened(object? sender, EventArgs arguments)
        {
            StartSessionWhenGameFound();
        }

        /// <summary>
        /// Used on open and by the Retry button. A failed check shows the overlay with its message
        /// and starts nothing; success hides the overlay and starts the session thread unless one
        /// already exists.
        /// </summary>
        private void StartSessionWhenGameFound()
        {
            if (!GameFolderCheck.Verify(out var message))
            {
                GameFolderMessage.Text = message;
                GameFolderOverlay.IsVisible = true;
                return;
            }

            GameFolderOverlay.IsVisible = false;
            if (sessionWorker is null)
            {
                // Being a background thread, it does not keep the process alive after the window
                // closes.
                sessionWorker = new Thread(PlayThread)
                {
                    IsBackground = true,
                    Name = "GameSession"
                };
                sessionWorker.Start();
            }
        }

        /// <summary>
        /// Runs the whole session; Launch returns when the game ends. ApplicationExitException
        /// counts as a normal end, and any other exception is logged and, if the engine was built,
        /// written to its Journal.
        /// </summary>
        private void PlayThread()
        {
            try
            {
                session = new GameEngine(this);
                // Requested before Launch so the stored map size is in place from the start.
                session.MapViewport.Request(mapColumns, mapRows);
                session.Launch();
            }
            catch (Civ_1_5_Remastered.Machine.Hosting.ApplicationExitException)
            {
            }
            catch (Exception exception)
            {
                CrashLogger.Log(exception, "PlayThread");
                // session is still null here if the GameEngine constructor itself threw, so these
                // writes are skipped in that case.
                session?.Journal?.EmitLine(string.Empty);
                session?.Journal?.EmitLine($"Exception message: {exception.Message}");
                session?.Journal?.EmitLine($"Exception stack trace: {exception.StackTrace}");
            }

            // If the window already began closing, it has set shutting, so there is nothing left
            // to do here.
            if (shutting)
            {
                return;
            }

            // With shutting set first, OnWindowClosing returns at its first check, so this close
            // skips the confirm overlay and that handler's saving. Close is posted because the
            // window may only be closed on the UI thread.
            shutting = true;
            confirmedExit = true;
            Avalonia.Threading.Dispatcher.UIThread.Post(Close);
        }

        /// <summary>
        /// Picks a display, converts it under VideoLatch if it is marked Edited, clears that mark,
        /// then copies the result into the bitmap after the lock is released.
        /// </summary>
        private void OnRenderTick(object? sender, EventArgs arguments)
        {
            if (session?.VideoCard is null || writeableBitmap is null) return;

            var updated = false;

            lock (session.VideoCard.VideoLatch)
            {
                Civ_1_5_Remastered.Imaging.Pictures.VideoGraphicsBitmap? bitmap = null;
                // The first display marked Seen wins; if none is, the entry with key 0 is used,
                // and with neither the tick does nothing.
                foreach (var value in session.VideoCard.Displays.Values)
                {
                    if (value.Seen)
                    {
                        bitmap = value;
                        break;
                    }
                }

                if (bitmap is null && session.VideoCard.Displays.TryGetValue(0, out var fallbackBitmap))
                {
                    bitmap = fallbackBitmap;
                }

                if (bitmap is not null && bitmap.Edited)
                {
                    // A zero or negative extent falls back to 320 × 200.
                    var width = bitmap.Extent.Width > 0 ? bitmap.Extent.Width : 320;
                    var height = bitmap.Extent.Height > 0 ? bitmap.Extent.Height : 200;

                    // A size change reallocates the buffer and the bitmap and sets ScreenImage to
                    // the new pixel size, so pointer coordinates stay in display pixels.
                    if (currentBufferWidth != width || currentBufferHeight != height || writeableBitmap is null)
                    {
                        currentBufferWidth = width;
                        currentBufferHeight = height;
                        colorBuffer = new int[width * height];

                        writeableBitmap?.Dispose();
                        writeableBitmap = new WriteableBitmap(
                            new PixelSize(width, height),
                            new Vector(96, 96),
                            PixelFormat.Bgra8888,
                            AlphaFormat.Opaque);

                        ScreenImage.Width = width;
                        ScreenImage.Height = height;
                        ScreenImage.Source = writeableBitmap;
                    }

                    // Copies exactly 256 entries, so SwatchColor must hold at least that many.
                    Array.Copy(bitmap.SwatchColor, colors, colors.Length);
                    var indexedPixels = bitmap.PictureStorage;
                    var pitch = bitmap.Pitch;
                    var bufferWidth = currentBufferWidth;

                    // Pitch is the source row stride and may be larger than the width. Each row
                    // reads only the first width bytes: with pitch 320, row 2 starts at byte 640.
                    for (var row = 0; row < currentBufferHeight; row++)
                    {
                        var sourceOffset = row * pitch;
                        var destinationOffset = row * bufferWidth;
                        for (var column = 0; column < bufferWidth; column++)
                        {
                            var color = colors[indexedPixels[sourceOffset + column]];
                            // Alpha is forced to 0xFF and the low 24 bits are kept: 0x00112233
                            // becomes 0xFF112233. As a little-endian Bgra8888 int, the low byte is
                            // blue.
                            colorBuffer[destinationOffset + column] = unchecked((int)0xFF000000) | (color & 0x00FFFFFF);
                        }
                    }

                    // Clearing the flag lets later ticks skip frames nothing has changed.
                    bitmap.Edited = false;
                    updated = true;
                }
            }

            if (updated && writeableBitmap is not null)
            {
                // Done outside VideoLatch, since colorBuffer belongs to the UI thread alone. The
                // byte count is width × height × 4, which is 256000 at 320 × 200.
                using (var framebuffer = writeableBitmap.Lock())
                unsafe
                {
                    // Pinning stops the garbage collector from moving colorBuffer during the raw
                    // copy.
                    fixed (int* source = colorBuffer)
                    {
                        Buffer.MemoryCopy(
                            source,
                            (void*)framebuffer.Address,
                            currentBufferWidth * currentBufferHeight * 4,
                            currentBufferWidth * currentBufferHeight * 4);
                    }
                }

                // Asks the image to redraw with the new pixels.
                ScreenImage.InvalidateVisual();
            }
        }

        private void OnScaleMenuItemClicked(object? sender, RoutedEventArgs arguments)
        {
            // A tag of 0 means full screen, -1 means maximized, and any other number is a size
            // multiplier; a tag that fails to parse is ignored.
            if (sender is MenuItem menuItem && menuItem.Tag is not null && int.TryParse(menuItem.Tag.ToString(), out var scale))
            {
                ApplyScale(scale);
            }
        }

        // The "Map: CxR" menu carries the demand as a "{columns}x{rows}" tag.
        private void OnMapSizeMenuItemClicked(object? sender, RoutedEventArgs arguments)
        {
            if (sender is MenuItem menuItem
                && menuItem.Tag is string demand)
            {
                // Exactly two parts are required: "30x23" gives 30 columns and 23 rows. "30x"
                // fails to parse, and "30x23x1" fails the pattern.
                var parts = demand.Split('x');
                if (parts is [var columnsText, var rowsText]
                    && int.TryParse(columnsText, out var columns)
                    && int.TryParse(rowsText, out var rows))
                {
                    mapColumns = columns;
                    mapRows = rows;
                    // Forwarded live if a session exists; otherwise PlayThread passes the stored
                    // size on when it starts.
                    session?.MapViewport.Request(columns, rows);
                    MarkMapSizeMenu();
                    SaveCurrentSettings();
                }
            }
        }

        // Put the check mark on the "Map: " menu entry whose demand is the live one.
        private void MarkMapSizeMenu()
        {
            // Matching is a plain string comparison, so tags must be written exactly as
            // "{columns}x{rows}", e.g. "030x23" never matches.
            var demand = $"{mapColumns}x{mapRows}";
            foreach (var item in ViewMenu.Items)
            {
                // Only top-level entries of ViewMenu are inspected, and separators and other
                // non-MenuItem items are skipped.
                if (item is not MenuItem menuItem)
                {
                    continue;
                }

                if (menuItem.Header is string header
                    && header.StartsWith("Map:", StringComparison.Ordinal))
                {
                    // Trailing spaces and check marks are stripped before one mark is re-added, so
                    // repeated calls never pile marks up.
                    var title = header.TrimEnd(' ', '✓');
                    menuItem.Header = (menuItem.Tag as string) == demand
                        ? $"{title} ✓"
                        : title;
                }
            }
        }

        private void OnSoundMenuItemClicked(object? sender, RoutedEventArgs arguments)
        {
            // Ignored until the session and its Audio exist, and the choice is not written to
            // settings.
            if (sender is MenuItem menuItem
                && menuItem.Tag is string driverTag
                && session?.Audio is not null)
            {
                session.Audio.DriverPreference = driverTag;
            }
        }

        /// <summary>
        /// Scale 0 goes full screen and -1 maximizes, leaving full screen through Normal first;
        /// neither changes currentScale, so ToggleFullScreen can return to the last multiplier.
        /// </summary>
        private void ApplyScale(int scale, bool save = true)
        {
            if (scale == 0)
            {
                WindowState = WindowState.FullScreen;
            }
            else if (scale == -1)
            {
                if (WindowState == WindowState.FullScreen)
                {
                    WindowState = WindowState.Normal;
                }
                WindowState = WindowState.Maximized;
            }
            else
            {
                // The window is moved to Normal first so the new Width and Height take effect.
                // Scale 3, for example, gives 960 × 630.
                if (WindowState == WindowState.FullScreen || WindowState == WindowState.Maximized)
                {
                    WindowState = WindowState.Normal;
                }

                currentScale = scale;
                Width = 320 * scale;
                Height = (200 * scale) + 30; // Height padding for menu bar
            }

            if (save)
            {
                SaveCurrentSettings();
            }
        }

        /// <summary>
        /// Reached from Alt+Enter and F11. Leaving full screen restores the stored multiplier, or 4
        /// if it isn't positive, as a normal window.
        /// </summary>
        private void ToggleFullScreen()
        {
            if (WindowState == WindowState.FullScreen)
            {
                ApplyScale(currentScale > 0 ? currentScale : 4);
            }
            else
            {
                ApplyScale(0);
            }
        }

        /// <summary>
        /// Stores only the multiplier and map size; full-screen or maximized state is not saved.
        /// </summary>
        private void SaveCurrentSettings()
        {
            var settings = new Settings.ApplicationSettings
            {
                Scale = currentScale > 0 ? currentScale : 4,
                MapColumns = mapColumns,
                MapRows = mapRows
            };
            settings.Save();
        }

        /// <summary>
        /// Each character is queued as its UTF-16 code. Carriage return, newline, tab, backspace
        /// and escape are dropped; Enter, Tab, Backspace and Escape are queued by OnWindowKeyDown.
        /// </summary>
        private void OnWindowTextInput(object? sender, TextInputEventArgs arguments)
        {
            if (session?.VideoCard is null) return;

            if (!string.IsNullOrEmpty(arguments.Text))
            {
                lock (session.VideoCard.VideoLatch)
                {
                    foreach (var character in arguments.Text)
                    {
                        if (character != '\r' && character != '\n' && character != '\t' && character != '\b' && character != '\u001B')
                        {
                            session.VideoCard.Tokens.Enqueue((int)character);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Alt combinations are checked first, then Shift, then plain keys. Tokens are ints
        /// carrying a scan code in the high byte and a character in the low byte; Control is not
        /// checked, so Ctrl+A reaches the plain path like A.
        /// </summary>
        private void OnWindowKeyDown(object? sender, KeyEventArgs arguments)
        {
            if (session?.VideoCard is null) return;

            bool altDown = (arguments.KeyModifiers & KeyModifiers.Alt) != 0;
            bool shiftDown = (arguments.KeyModifiers & KeyModifiers.Shift) != 0;

            lock (session.VideoCard.VideoLatch)
            {
                // ALT combinations (PC Scan Codes in high bits)
                if (altDown)
                {
                    // Every Alt key is marked handled, including ones this switch doesn't map, so
                    // unmapped Alt combinations queue nothing.
                    arguments.Handled = true;
                    switch (arguments.Key)
                    {
                        case Key.Enter:
                            ToggleFullScreen();
                            break;
                        case Key.A:
                            // Shifting by 8 leaves the character byte zero: 0x1E << 8 is 0x1E00.
                            session.VideoCard.Tokens.Enqueue(0x1E << 8);
                            break;
                        case Key.C:
                            session.VideoCard.Tokens.Enqueue(0x2E << 8);
                            break;
                        case Key.D:
                            session.VideoCard.Tokens.Enqueue(0x20 << 8);
                            break;
                        case Key.G:
                            session.VideoCard.Tokens.Enqueue(0x22 << 8);
                            break;
                        case Key.H:
                            session.VideoCard.Tokens.Enqueue(0x23 << 8);
                            break;
                        case Key.M:
                            session.VideoCard.Tokens.Enqueue(0x32 << 8);
                            break;
                        case Key.O:
                            session.VideoCard.Tokens.Enqueue(0x18 << 8);
                            break;
                        case Key.Q:
                            session.VideoCard.Tokens.Enqueue(0x10 << 8);
                            break;
                        case Key.R:
                            session.VideoCard.Tokens.Enqueue(0x13 << 8);
                            break;
                        case Key.V:
                            session.VideoCard.Tokens.Enqueue(0x2F << 8);
                            break;
                        case Key.W:
                            session.VideoCard.Tokens.Enqueue(0x11 << 8);
                            break;
                    }
                    return;
                }

                // SHIFT combinations (PC Scan Codes in high bits)
                if (shiftDown)
                {
                    // Navigation keys with Shift keep the plain key's scan code and add a digit
                    // character: Shift+Left gives 0x4B × 256 + 0x34 = 0x4B34, while plain Left
                    // gives 0x4B00.
                    switch (arguments.Key)
                    {
                        case Key.Down:
                        case Key.NumPad2:
                            session.VideoCard.Tokens.Enqueue(0x50 * 256 + '2');
                            arguments.Handled = true;
                            return;
                        case Key.Left:
                        case Key.NumPad4:
                            session.VideoCard.Tokens.Enqueue(0x4B * 256 + '4');
                            arguments.Handled = true;
                            return;
                        case Key.Right:
                        case Key.NumPad6:
                            session.VideoCard.Tokens.Enqueue(0x4D * 256 + '6');
                            arguments.Handled = true;
                            return;
                        case Key.Up:
                        case Key.NumPad8:
                            session.VideoCard.Tokens.Enqueue(0x48 * 256 + '8');
                            arguments.Handled = true;
                            return;
                        case Key.Home:
                        case Key.NumPad7:
                            session.VideoCard.Tokens.Enqueue(0x47 * 256 + '7');
                            arguments.Handled = true;
                            return;
                        case Key.End:
                        case Key.NumPad1:
                            session.VideoCard.Tokens.Enqueue(0x4F * 256 + '1');
                            arguments.Handled = true;
                            return;
                        case Key.PageUp:
                        case Key.NumPad9:
                            session.VideoCard.Tokens.Enqueue(0x49 * 256 + '9');
                            arguments.Handled = true;
                            return;
                        case Key.PageDown:
                        case Key.NumPad3:
                            session.VideoCard.Tokens.Enqueue(0x51 * 256 + '3');
                            arguments.Handled = true;
                            return;
                        default:
                            // Any other Shift key returns here, so Shift+Enter and similar keys
                            // queue nothing from this handler; the event is marked handled only if
                            // a character was queued.
                            if (TryEnqueueAlphanumeric(arguments.Key, shift: true))
                            {
                                arguments.Handled = true;
                            }
                            return;
                    }
                }

                // Plain keys
                switch (arguments.Key)
                {
                    case Key.Enter:
                        // Enter, Escape, Space, Tab and Backspace queue their character code with
                        // a zero high byte.
                        session.VideoCard.Tokens.Enqueue(0x000D);
                        arguments.Handled = true;
                        break;
                    case Key.Escape:
                        session.VideoCard.Tokens.Enqueue(0x001B);
                        arguments.Handled = true;
                        break;
                    case Key.Space:
                        session.VideoCard.Tokens.Enqueue(0x0020);
                        arguments.Handled = true;
                        break;
                    case Key.Tab:
                        session.VideoCard.Tokens.Enqueue(0x0009);
                        arguments.Handled = true;
                        break;
                    case Key.Back:
                        session.VideoCard.Tokens.Enqueue(0x0008);
                        arguments.Handled = true;
                        break;
                    case Key.Delete:
                        // Editing, function and navigation keys queue a scan code in the high byte
                        // with a zero character byte.
                        session.VideoCard.Tokens.Enqueue(0x5300);
                        arguments.Handled = true;
                        break;
                    case Key.Insert:
                        session.VideoCard.Tokens.Enqueue(0x5200);
                        arguments.Handled = true;
                        break;
                    case Key.F1:
                        session.VideoCard.Tokens.Enqueue(0x3B00);
                        arguments.Handled = true;
                        break;
                    case Key.F2:
                        session.VideoCard.Tokens.Enqueue(0x3C00);
                        arguments.Handled = true;
                        break;
                    case Key.F3:
                        session.VideoCard.Tokens.Enqueue(0x3D00);
                        arguments.Handled = true;
                        break;
                    case Key.F4:
                        session.VideoCard.Tokens.Enqueue(0x3E00);
                        arguments.Handled = true;
                        break;
                    case Key.F5:
                        session.VideoCard.Tokens.Enqueue(0x3F00);
                        arguments.Handled = true;
                        break;
                    case Key.F6:
                        session.VideoCard.Tokens.Enqueue(0x4000);
                        arguments.Handled = true;
                        break;
                    case Key.F7:
                        session.VideoCard.Tokens.Enqueue(0x4100);
                        arguments.Handled = true;
                        break;
                    case Key.F8:
                        session.VideoCard.Tokens.Enqueue(0x4200);
                        arguments.Handled = true;
                        break;
                    case Key.F9:
                        session.VideoCard.Tokens.Enqueue(0x4300);
                        arguments.Handled = true;
                        break;
                    case Key.F10:
                        session.VideoCard.Tokens.Enqueue(0x4400);
                        arguments.Handled = true;
                        break;
                    case Key.F11:
                        // F11 toggles full screen and queues nothing.
                        ToggleFullScreen();
                        arguments.Handled = true;
                        break;
                    case Key.F12:
                        session.VideoCard.Tokens.Enqueue(0x8600);
                        arguments.Handled = true;
                        break;
                    case Key.Down:
                    case Key.NumPad2:
                        session.VideoCard.Tokens.Enqueue(0x5000);
                        arguments.Handled = true;
                        break;
                    case Key.Left:
                    case Key.NumPad4:
                        session.VideoCard.Tokens.Enqueue(0x4B00);
                        arguments.Handled = true;
                        break;
                    case Key.Right:
                    case Key.NumPad6:
                        session.VideoCard.Tokens.Enqueue(0x4D00);
                        arguments.Handled = true;
                        break;
                    case Key.Up:
                    case Key.NumPad8:
                        session.VideoCard.Tokens.Enqueue(0x4800);
                        arguments.Handled = true;
                        break;
                    case Key.Home:
                    case Key.NumPad7:
                        session.VideoCard.Tokens.Enqueue(0x4700);
                        arguments.Handled = true;
                        break;
                    case Key.End:
                    case Key.NumPad1:
                        session.VideoCard.Tokens.Enqueue(0x4F00);
                        arguments.Handled = true;
                        break;
                    case Key.PageUp:
                    case Key.NumPad9:
                        session.VideoCard.Tokens.Enqueue(0x4900);
                        arguments.Handled = true;
                        break;
                    case Key.PageDown:
                    case Key.NumPad3:
                        session.VideoCard.Tokens.Enqueue(0x5100);
                        arguments.Handled = true;
                        break;
                    case Key.NumPad5:
                        session.VideoCard.Tokens.Enqueue(0x4C00);
                        arguments.Handled = true;
                        break;
                    case Key.NumPad0:
                        session.VideoCard.Tokens.Enqueue(0x475C);
                        arguments.Handled = true;
                        break;
                    default:
                        // Unmapped keys stay unhandled so other controls can still receive them.
                        if (TryEnqueueAlphanumeric(arguments.Key, shift: false))
                        {
                            arguments.Handled = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns false, queuing nothing, when a key has no mapping, which leaves the caller's
        /// Handled unset. The punctuation mapping is fixed and does not follow the active keyboard
        /// layout.
        /// </summary>
        private bool TryEnqueueAlphanumeric(Key key, bool shift)
        {
            if (session?.VideoCard is null) return false;

            if (key >= Key.A && key <= Key.Z)
            {
                // Relies on Key.A through Key.Z being consecutive: Key.C with Shift gives 'A' + 2
                // = 'C'.
                var letter = (char)((shift ? 'A' : 'a') + (key - Key.A));
                session.VideoCard.Tokens.Enqueue((int)letter);
                return true;
            }

            if (key >= Key.D0 && key <= Key.D9)
            {
                // Indexed by digit: Shift+D2 reads index 2, which is '@'.
                var shiftedDigits = ")!@#$%^&*(";
                var digit = shift ? shiftedDigits[key - Key.D0] : (char)('0' + (key - Key.D0));
                session.VideoCard.Tokens.Enqueue((int)digit);
                return true;
            }

            switch (key)
            {
                case Key.OemMinus:
                    session.VideoCard.Tokens.Enqueue(shift ? '_' : '-');
                    return true;
                case Key.OemPlus:
                    session.VideoCard.Tokens.Enqueue(shift ? '+' : '=');
                    return true;
                case Key.OemComma:
                    session.VideoCard.Tokens.Enqueue(shift ? '<' : ',');
                    return true;
                case Key.OemPeriod:
                    session.VideoCard.Tokens.Enqueue(shift ? '>' : '.');
                    return true;
                case Key.OemQuestion:
                    session.VideoCard.Tokens.Enqueue(shift ? '?' : '/');
                    return true;
                case Key.OemSemicolon:
                    session.VideoCard.Tokens.Enqueue(shift ? ':' : ';');
                    return true;
                case Key.OemQuotes:
                    session.VideoCard.Tokens.Enqueue(shift ? '"' : '\'');
                    return true;
                case Key.OemOpenBrackets:
                    session.VideoCard.Tokens.Enqueue(shift ? '{' : '[');
                    return true;
                case Key.OemCloseBrackets:
                    session.VideoCard.Tokens.Enqueue(shift ? '}' : ']');
                    return true;
                case Key.OemPipe:
                    session.VideoCard.Tokens.Enqueue(shift ? '|' : '\\');
                    return true;
                case Key.OemTilde:
                    session.VideoCard.Tokens.Enqueue(shift ? '~' : '`');
                    return true;
                default:
                    return false;
            }
        }

        private void OnScreenPointerMoved(object? sender, PointerEventArgs arguments)
        {
            var position = arguments.GetPosition(ScreenImage);
            // Coordinates are in ScreenImage's space, whose size equals the display extent; the
            // cast truncates, so (400.7, -3) on a 320 × 200 display becomes (319, 0).
            var x = (int)Math.Clamp(position.X, 0, currentBufferWidth - 1);
            var y = (int)Math.Clamp(position.Y, 0, currentBufferHeight - 1);
            pointerSite = new System.Drawing.Point(x, y);
        }

        private void OnScreenPointerPressed(object? sender, PointerPressedEventArgs arguments)
        {
            var point = arguments.GetCurrentPoint(ScreenImage);
            if (point.Properties.IsLeftButtonPressed)
            {
                // Flags are OR'd in, so a second button pressed while one is held adds to the set.
                pointerClicks |= PointerButtons.Left;
            }
            if (point.Properties.IsRightButtonPressed)
            {
                pointerClicks |= PointerButtons.Right;
            }
        }

        private void OnScreenPointerReleased(object? sender, PointerReleasedEventArgs arguments)
        {
            var point = arguments.GetCurrentPoint(ScreenImage);
            // A flag is cleared only when its button is no longer down, so releasing right while
            // left is held keeps Left.
            if (!point.Properties.IsLeftButtonPressed)
            {
                pointerClicks &= ~PointerButtons.Left;
            }
            if (!point.Properties.IsRightButtonPressed)
            {
                pointerClicks &= ~PointerButtons.Right;
            }
        }

        /// <summary>
        /// The first close attempt is cancelled and the confirm overlay shown; confirming calls
        /// Close again, which gets through. A real close marks shutting, saves settings, stops the
        /// timer and tells the processor the application is quitting.
        /// </summary>
        private void OnWindowClosing(object? sender, WindowClosingEventArgs arguments)
        {
            if (shutting) return;

            if (!confirmedExit)
            {
                arguments.Cancel = true;
                ExitConfirmOverlay.IsVisible = true;
                return;
            }

            // Set before the processor is told to quit, so PlayThread returns at its shutting
            // check instead of posting a second Close.
            shutting = true;
            SaveCurrentSettings();
            renderTimer?.Stop();
            session?.Processor?.WhenApplicationQuits();
        }

        private void OnConfirmExitClicked(object? sender, RoutedEventArgs arguments)
        {
            confirmedExit = true;
            ExitConfirmOverlay.IsVisible = false;
            Close();
        }

        private void OnCancelExitClicked(object? sender, RoutedEventArgs arguments)
        {
            // confirmedExit stays false, so the next close attempt asks again.
            ExitConfirmOverlay.IsVisible = false;
        }

        private async void OnSearchGameClicked(object? sender, RoutedEventArgs arguments)
        {
            // Opens a fixed web search in the system browser.
            await Launcher.LaunchUriAsync(new Uri("https://www.google.com/search?q=CIVILIZATION.zip+Civilization+1991+DOS+archive.org"));
        }

        private async void OnOpenGameFolderClicked(object? sender, RoutedEventArgs arguments)
        {
            // Trims a trailing separator first so the parent is taken from the real folder name:
            // "/games/x/" becomes "/games/x", whose parent is "/games". The Uri constructor needs
            // an absolute path here.
            var executableFolder = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(GameFolderCheck.ExpectedLocation()));
            if (executableFolder is not null)
            {
                await Launcher.LaunchUriAsync(new Uri(executableFolder));
            }
        }

        private void OnRetryGameFolderClicked(object? sender, RoutedEventArgs arguments)
        {
            // Reruns the check; the sessionWorker guard keeps repeated retries from starting a
            // second thread.
            StartSessionWhenGameFound();
        }
    }
}
