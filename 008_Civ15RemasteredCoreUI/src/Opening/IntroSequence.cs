/*
 * Plays the opening credits movie and its title-menu choice, the starship landing scene for a
 * civilization, and two tutorials, all drawn on the shared screen boxes with the shared Words text
 * buffer and sound services. ShowMainIntro runs its passes in a fixed order: disk and path checks,
 * graphics mode, screen reservation, picture loading with the credits stream, two music-paced
 * scrolls, the key-to-menu choice, and a close that releases the logo. ShowCivilizationScreen
 * swaps in a fresh FrameWords workspace and landing-text buffer. It flies the ship while text
 * pieces split at '^' appear beneath it, shows the landing picture and the remaining pieces, then
 * restores the workspace it replaced. The tutorials fill Codes slots, draw text pages or pointer
 * lines with captions, and wait for input. The credits stream the intro opens stays in
 * Owner.CreditsStream until the landing scene closes it.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;

namespace Civ_1_5_Remastered.Core.UI.Opening;

/// <summary>
/// The intro movie, the per-civilization landing scene and the two
/// tutorials that start a game.
/// </summary>
public class IntroSequence : GameComponent, IIntroSequence
{
    /// <summary>Scratch values shared between the intro passes.</summary>
    private ushort introScreenCount;
    /// <summary>
    /// Holds the word read at Screen.Box while DrawCreditLine or ShowColorGraphicsScreen changes
    /// it. Each restores the word before returning, so no value carries from one call to the next.
    /// </summary>
    private ushort introSavedFlag;
    /// <summary>
    /// One counter reused by several passes: the disk number, the screen index, the hue cycle
    /// number, the scroll column and the wait count. Each pass resets it first, so no pass may rely
    /// on the value another left.
    /// </summary>
    private ushort introColumn;
    private ushort introPathFound;
    /// <summary>
    /// Picture handle cut from the logo picture in LoadIntroPictures, drawn by ShowTitleLogo and
    /// CloseIntro, and released at the very end of CloseIntro.
    /// </summary>
    private ushort introLogo;

    /// Frame-indexed workspace of the landing scene.
    private FrameWords screenFrame;

    /// The landing scene's text.
    private byte[] screenText = new byte[512];

    /// <summary>
    /// Scroll columns at which ScrollCredits acts: 50 and 160 clear the credit line, 10 switches
    /// the typeface, and every listed column reads the next line. All are even, which matters for
    /// the column skipping described in ScrollCredits.
    /// </summary>
    private static readonly ushort[] CreditColumns =
        { 10, 50, 70, 120, 160, 170, 190, 210, 230, 250, 270, 290, 310 };
    /// <summary>
    /// Scroll columns at which ScrollPlanet acts: 50, 116 and 310 clear the credit line, and every
    /// other listed column reads the next line. All are even.
    /// </summary>
    private static readonly ushort[] PlanetColumns =
        { 10, 30, 50, 64, 84, 116, 130, 150, 170, 190, 210, 230, 250, 270, 290, 310 };

    public IntroSequence(IGameEngine owner) : base(owner)
    {
    }

    // ------------------------------------------------------------ intro

    /// <summary>
    /// The opening movie: the title logo and credit crawl, then the
    /// choice a key press made, if any.
    /// </summary>
    public void ShowMainIntro()
    {
        using JournalScope _ = Processor.Journal.Scope("DisplayMainIntro()");
        FindIntroDisks();
        DetectGraphicsDriver();
        ReserveIntroScreens();
        LoadIntroPictures();
        // The credits pass must come before the planet pass, because the planet slides in over the
        // back-screen picture the credits pass leaves. Both also read successive lines from the
        // stream that LoadIntroPictures opens.
        ScrollCredits();
        ScrollPlanet();
        // The choice is taken after the scrolls because a key pressed during either scroll ends
        // that scroll early.
        TakeIntroChoice();
        CloseIntro();
    }

    // ----------------------------------------------------- civ screen

    /// <summary>
    /// The landing scene for a civilization — only the human player's own is
    /// interactive.
    /// </summary>
    public void ShowCivilizationScreen(short participantIndex)
    {
        using JournalScope _ = Processor.Journal.Scope($"DisplayCivilizationScreen({participantIndex})");

        // The workspace and text of any enclosing call are kept and put back at the end, so a
        // nested call does not leave its own buffers in the fields.
        FrameWords enclosingFrame = screenFrame;
        byte[] enclosingText = screenText;

        screenFrame = new FrameWords(Processor, 582);
        // A new 512-byte buffer on each call. SetScreenText and ScreenTextFrom treat it as
        // zero-terminated text.
        screenText = new byte[512];

        LoadShipPictures();
        PrepareLandingText(participantIndex);
        FlyShip();
        ShowLanding(participantIndex);
        DrawClosingText();
        CloseLanding(participantIndex);

        // Restored last, after CloseLanding, because every pass above reads and writes the
        // swapped-in workspace.
        screenFrame = enclosingFrame;
        screenText = enclosingText;
    }

    // --------------------------------------------------------- tutorials

    /// <summary>
    /// The arch tutorial: the ruler's name and the latest known technology
    /// are filled into the arch text, whose pages are shown one by one.
    /// </summary>
    public void ShowTerrainTutorial()
    {
        using JournalScope _ = Processor.Journal.Scope("DisplayTerrainTutorial()");

        Owner.Helpers.HaltHueCycling();
        // Disk 6 is asked for before the arch picture loads and disk 0 afterwards, the same
        // pattern LoadShipPictures and ShowLanding follow around their pictures.
        Owner.Startup.AskForDisk(6, 1);
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
        Owner.Services.PerformSound(35, 0);
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileArchPicture, 1);
        Owner.Startup.AskForDisk(0, 1);
        // Copies the whole loaded back screen to Box. Each page later restores rows 6 to 25 from
        // this same back screen to erase the previous page.
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);

        /* the ruler's name ahead of the arch pages */
        short participantIndex = Owner.World.PersonParticipantIndex;
        // The ruler's name is uppercased and stored in Codes slot 0 for the arch text to quote.
        Owner.Words.Set(Tables.LeaderName(participantIndex));
        Owner.Words.Uppercase();
        Owner.Codes.Set(0, Owner.Words.ToString());

        /* and the name of each technology it knows, after Irrigation */
        Owner.Words.Set("Irrigation");
        short technologyIndex;
        // Runs over technology indices 0 to 71 and calls Words.Set for each one the player knows.
        // If none is known, the word set just above remains. Codes slot 3 takes whatever Words
        // holds after the loop.
        for (technologyIndex = 0; technologyIndex < 72; technologyIndex++)
            if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, technologyIndex) != 0)
                Owner.Words.Set(GameTables.TechnologyText(technologyIndex));
        Owner.Codes.Set(3, Owner.Words.ToString());
        Owner.Words.Clear();

        // Loads the arch topic, then reflows it. The page walk below then scans Words for '^'
        // separators.
        Owner.BlockText.LoadTextFromFile(GameTexts.FileKingTextThird, GameTexts.TopicArch);
        Owner.BlockText.ReflowText();
        DrawingBox.TypefaceIndex = 6;

        /* walk the arch pages, drawing each in turn */
        short textLength = (short)Owner.Words.Length;
        // Starting at -1 makes the first page begin at offset 0.
        short textPosition = -1;
        do
        {
            // Each page starts one byte past the previous separator, at offset 47622 in global
            // storage. The page is drawn from there as a GameText.
            ushort startPosition = (ushort)(47622 + textPosition + 1);
            do textPosition++;
            while (Owner.Words[textPosition] != '^' && textPosition < textLength);

            // A page that runs to the end of the text with no closing '^' ends the walk and is not
            // drawn.
            if (textPosition >= textLength) break;
            // Writes a zero over the '^' so the page drawn from startPosition stops at it.
            Processor.EmitGlobalByte((ushort)(47622 + textPosition), 0);

            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 6, 320, 20, Screen.Box, 0, 6);
            ushort playerColor = 9;
            // When VideoGraphicsMode is nonzero, the page gets an outline at rows 7 and 9 in
            // colours 15 and 13 and its face in colour 14 at row 8. Otherwise a single shadow at
            // row 9 in colour 1 sits under colour 9.
            if (Screen.VideoGraphicsMode != 0)
            {
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen((GameText)startPosition, 160, 7, 15);
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen((GameText)startPosition, 160, 9, 13);
                playerColor = 14;
            }
            else
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen((GameText)startPosition, 160, 9, 1);

            Owner.TextPainter.DrawCenteredTextToPrimaryScreen((GameText)startPosition, 160, 8, playerColor);
            // Skips the 200-unit pause when the page's last character is '!' or a key is waiting.
            if (Owner.Words[textPosition - 1] != '!' && Owner.Runtime.KeyAvailable() == 0)
                Owner.TextPainter.WaitForTime(200);
        } while (textPosition < textLength);

        Owner.Services.PerformSound(1, 0);
        // Between two plays of sound 1 comes a sound picked by Tables.LeaderWord from the
        // participant's ChiefVisuals and the value 54.
        Owner.Services.PerformSound(
            Tables.LeaderWord(Owner.World.Participants[participantIndex].ChiefVisuals, 54), 0);
        Owner.TextPainter.WaitForTime(300);
        Owner.Services.PerformSound(1, 0);
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
        // After the screen is cleared, the game scenery is redrawn and the typeface is set back to
        // 1, the one the rest of the game draws with.
        Owner.TurnHooks.ShowCivilizationScenery();
        DrawingBox.TypefaceIndex = 1;
    }

    /// <summary>
    /// The interface tutorial: pointers aim at each tile around the view's
    /// centre, the menu bar, the map window and the active unit, each
    /// explained in turn, and the tutorial waits for a key or click before
    /// going on.
    /// </summary>
    public void ShowInterfaceTutorial()
    {
        using JournalScope _ = Processor.Journal.Scope("DisplayInterfaceTutorial()");

        Owner.Startup.HideMouseCursor();
        // The tile at the middle of the viewport, in map coordinates. The eight neighbours below
        // are taken around it.
        short viewColumn = (short)(MapView.Horizontal + Viewport.MiddleColumn);
        short viewRow = (short)(MapView.Vertical + Viewport.MiddleRow);
        IMapPlanes mapPlanes = Owner.MapOperations.Chart;

        /* each tile neighbouring the viewport centre, with its terrain's caption */
        for (int direction = 1; direction <= 8; direction++)
        {
            // Only the column passes through Routing.TunePosition; the row is used as computed.
            int column = Owner.Routing.TunePosition(mapPlanes.DirectionHorizontal(direction) + viewColumn);
            short row = (short)(mapPlanes.DirectionVertical(direction) + viewRow);
            ushort terrainType = Owner.MapOperations.ObtainTerrainType(column, row);
            Owner.Words.Set(GameTables.TerrainText(terrainType));
            if (Owner.MapOperations.ContainsSpecialResource(column, row) != 0)
                Owner.Words.Set((ushort)(terrainType * 19 + 870));
            // The hut check comes last, so "Village" replaces both the terrain caption and the
            // resource caption.
            if (Owner.MapOperations.ContainsHut(terrainType, column, row) != 0)
                Owner.Words.Set("Village");

            // The arrow starts 16 pixels per step from (200, 112) and the caption sits 64 pixels
            // across and 48 down per step from (170, 100). For a neighbour one column right and
            // one row up, the line runs from (216, 96) to (234, 58) and the caption is shown at
            // (234, 52).
            DrawTutorialPointer(
                mapPlanes.DirectionHorizontal(direction) * 16 + 200,
                mapPlanes.DirectionVertical(direction) * 16 + 112,
                mapPlanes.DirectionHorizontal(direction) * 64 + 170,
                mapPlanes.DirectionVertical(direction) * 48 + 100);
        }

        /* the menu bar, the map window and the active unit */
        Owner.Words.Set("Menu Bar");
        // Three fixed pointers follow the eight tiles. Each sets its caption in Words before
        // DrawTutorialPointer appends the line break and shows it.
        DrawTutorialPointer(160, 6, 200, 16);
        Owner.Words.Set("Map Window");
        DrawTutorialPointer(48, 32, 88, 24);
        Owner.Words.Set("Active Unit");
        DrawTutorialPointer(40, 128, 88, 170);

        Owner.Startup.ShowMouseCursor();
        Owner.Conquest.WaitForKeyPressOrMouseClick();
    }

    /// <summary>The pointer a tutorial pass traces from its arrow to its caption.</summary>
    public void DrawTutorialPointer(int firstHorizontalSpot, int firstVerticalSpot,
        int secondHorizontalSpot, int secondVerticalSpot)
    {
        using JournalScope _ = Processor.Journal.Scope(
            $"RenderTutorialPointer({firstHorizontalSpot}, {firstVerticalSpot}, {secondHorizontalSpot}, {secondVerticalSpot})");

        Owner.VideoCard.RenderLine(Screen.Box, firstHorizontalSpot, firstVerticalSpot,
            secondHorizontalSpot, secondVerticalSpot + 6, 15);
        Owner.Words.Append("\n");
        Screen.DialogNeedsRedraw = 1;
        // Shows the caption as a menu built from global storage at 47622, placed at the second
        // spot. DialogNeedsRedraw is set first so the dialog is drawn again.
        Owner.Dialogs.ShowMenu(47622, secondHorizontalSpot, secondVerticalSpot, 1);
    }

    // ---------------------------------------------------- intro passes

    /// <summary>Finds the first missing disk, then waits until the game's path is present.</summary>
    private void FindIntroDisks()
    {
        // Asks for disks 1 to 7 without waiting. The first one whose AskForDisk returns zero stops
        // the scan. For example, if disks 1 and 2 answer and disk 3 does not, FirstMissingDisk
        // ends at 3; if all seven answer, it ends at 8.
        Files.FirstMissingDisk = 1;
        introColumn = 1;
        do
        {
            if (Owner.Startup.AskForDisk(introColumn, 0) == 0)
                break;

            Files.FirstMissingDisk = (ushort)(introColumn + 1);
            introColumn++;
        } while ((short)introColumn < 8);

        introPathFound = 0;
        // Spins until PathPresent returns anything other than 65535. The loop has no other exit.
        do
        {
            ushort foundPosition = Owner.Services.PathPresent(12874);
            introPathFound = (ushort)(foundPosition != 65535 ? 1 : 0);
        } while (introPathFound == 0);
    }

    /// <summary>Reads the graphics mode from the startup option.</summary>
    private void DetectGraphicsDriver()
    {
        // The startup option byte is compared with letters in either case. 'm' or 'M' sets
        // VideoGraphicsMode to 1, 'e' or 'E' sets EnhancedGraphicsMode to 1, and any other byte
        // leaves both at 0.
        bool monochrome = Processor.PullGlobalByte(6690) == 'm' || Processor.PullGlobalByte(6690) == 'M';
        Screen.VideoGraphicsMode = (ushort)(monochrome ? 1 : 0);

        bool enhanced = Processor.PullGlobalByte(6690) == 'e' || Processor.PullGlobalByte(6690) == 'E';
        Screen.EnhancedGraphicsMode = (ushort)(enhanced ? 1 : 0);

        DrawingBox.TypefaceIndex = 1;
    }

    /// <summary>Reserves the screens the intro draws on.</summary>
    private void ReserveIntroScreens()
    {
        Screen.ReserveFailed = 0;
        // Reserves three screens when VideoGraphicsMode is nonzero and four otherwise. Every
        // handle overwrites Story.IntroReservedScreen, so only the last one is kept.
        introScreenCount = (ushort)(Screen.VideoGraphicsMode != 0 ? 3 : 4);

        introColumn = 0;
        while ((short)introColumn < (short)introScreenCount)
        {
            Story.IntroReservedScreen = Owner.VideoCard.ReserveScreen(introColumn);
            // A zero handle sets ReserveFailed and the loop keeps going. The flag is never cleared
            // again here, so one failure in any round leaves it at 1.
            if (Story.IntroReservedScreen == 0)
                Screen.ReserveFailed = 1;

            introColumn++;
        }
    }

    /// <summary>Loads the intro's pictures, opens the credits and starts the music.</summary>
    private void LoadIntroPictures()
    {
        Owner.Services.PrepareSoundDriver();
        Owner.Services.LaunchTimer();
        Owner.Helpers.SeedRandomizer();
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
        if (Screen.VideoGraphicsMode == 0)
            Owner.Services.FloodBox(Screen.SpriteScreenBox, 0, 0, 320, 200, 0);

        Owner.VideoCard.AssignHuesByIndexArray(6654);
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileLogoPicture, 1);
        // Cuts rows 64 to 143 of screen 1, a 320 by 80 strip, into the logo picture before the
        // next picture loads over that screen.
        introLogo = Owner.VideoCard.ScreenToPicture(1, 0, 64, 320, 80);

        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileBirthPicture, 1);
        // Copies the 24-row strip at row 76 down to row 176 of the back screen. The same is then
        // done on the picture screen, and the scrolls later slide that strip in.
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 76, 320, 24, Screen.BackScreenBox, 0, 176);

        Owner.ImageToolkit.LoadPictureOrColors(2, 0, 0, GameTexts.FileBirthFirstPicture, 1);
        Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 0, 76, 320, 24, Screen.PictureScreenBox, 0, 176);
        Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, GameTexts.FileLogoPictureSecond, 1);

        Owner.Services.FloodBox(Screen.Box, 0, 12, 320, 176, 0);
        Owner.Services.AssignHueCycleSpan(1, 14, 146, 152);

        if (Screen.VideoGraphicsMode != 0)
            for (introColumn = 1; introColumn <= 3; introColumn++)
                Owner.Services.ActivateHueCycle(introColumn);

        Owner.World.SessionPreferenceMarkers |= 16;
        // The stream is opened for reading text. ScrollCredits and ScrollPlanet scan one line per
        // listed column, and CloseLanding closes it.
        Owner.CreditsStream = (ushort)Owner.Runtime.OpenStream("credits.txt", "rt");
        Owner.Services.RestoreTimer();
        Owner.Services.PerformSound(3, 0);
        Owner.Words.Clear();
    }

    /// <summary>Scrolls the first scene in, showing the credit lines as their columns come up.</summary>
    private void ScrollCredits()
    {
        introColumn = 0;
        while ((short)introColumn < 320)
        {
            // At column c the left c columns of each picture band are placed at x = 320 - c, so
            // the picture slides in from the right. The rest of the bottom strip is cleared first.
            ushort startPos = (ushort)(320 - introColumn);
            Owner.Services.FloodBox(Screen.BackScreenBox, 0, 176, 320 - (short)introColumn, 24, 0);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 64, (int)introColumn, 24, Screen.BackScreenBox, (int)startPos, 176);

            foreach (ushort testColumn in CreditColumns)
            {
                if (introColumn != testColumn)
                    continue;

                // Columns 50 and 160 only clear Words, which removes the credit line; no new line
                // is read at those columns.
                if (testColumn == 50 || testColumn == 160)
                {
                    Owner.Words.Clear();
                    continue;
                }

                if (testColumn == 10)
                    DrawingBox.TypefaceIndex = 5;

                // Scans the next credit line up to its newline into global storage at 47622. The
                // Words length test below then decides whether a line is drawn this pass.
                Owner.Runtime.ScanStream((short)Owner.CreditsStream, "%[^\n]\n", 47622);
            }

            if (Owner.Words.Length != 0)
                DrawCreditLine();

            FlickerColorGraphicsScreen();

            startPos = (ushort)(320 - introColumn);
            // The top 64 rows go to Box at y 12, the credit strip at row 176 goes to y 76, and the
            // next 88 rows go to y 100.
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, (int)introColumn, 64, Screen.Box, (int)startPos, 12);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 176, 320, 24, Screen.Box, 0, 76);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 88, (int)introColumn, 88, Screen.Box, (int)startPos, 100);

            ShowColorGraphicsScreen();

            /* keep pace with the song, one column per unit of its pulse */
            if (MusicPassedColumn(0) && (introColumn & 1) == 0)
                introColumn++;

            // Waits in single time units until the song reaches the column's mark or a key is
            // pressed.
            while (!MusicReachedColumn(0) && Owner.Runtime.KeyAvailable() == 0)
                Owner.TextPainter.WaitForTime(1);

            /* stop scrolling the credits on a key */
            if (Owner.Runtime.KeyAvailable() != 0)
                introColumn = 999;

            introColumn++;
        }
    }


    /// <summary>Scrolls the planet scene in over the first, with the remaining credit lines.</summary>
    private void ScrollPlanet()
    {
        introColumn = 0;
        while ((short)introColumn < 320)
        {
            // At column c the back-screen bands from column c onward are drawn at x 0, and the
            // left c columns of the picture screen fill in at x = 320 - c. The second picture
            // slides over the first from the right.
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, (int)introColumn, 64, 320 - (int)introColumn, 24, Screen.BackScreenBox, 0, 176);
            if (introColumn != 0)
                Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 0, 64, (int)introColumn, 24, Screen.BackScreenBox, 320 - (int)introColumn, 176);

            foreach (ushort testColumn in PlanetColumns)
            {
                if (introColumn == testColumn)
                {
                    switch (testColumn)
                    {
                        case 50:
                        case 116:
                        case 310:
                            {
                                Owner.Words.Clear();
                                // Inside the switch, continue moves to the next listed column.
                                // Columns 50, 116 and 310 therefore clear the line without
                                // scanning a new one.
                                continue;
                            }

                        default:
                            break;
                    }

                    Owner.Runtime.ScanStream((short)Owner.CreditsStream, "%[^\n]\n", 47622);
                }
            }

            if (Owner.Words.Length != 0)
                DrawCreditLine();

            FlickerColorGraphicsScreen();

            if (introColumn < 320)
                Owner.VideoCard.RenderImage(Screen.BackScreenBox, (int)introColumn, 0, 320 - (int)introColumn, 64, Screen.Box, 0, 12);

            if (introColumn != 0)
                Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 0, 0, (int)introColumn, 64, Screen.Box, 320 - (int)introColumn, 12);

            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 176, 320, 24, Screen.Box, 0, 76);

            if (introColumn < 320)
                Owner.VideoCard.RenderImage(Screen.BackScreenBox, (int)introColumn, 88, 320 - (int)introColumn, 88, Screen.Box, 0, 100);

            if (introColumn != 0)
                Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 0, 88, (int)introColumn, 88, Screen.Box, 320 - (int)introColumn, 100);

            ShowColorGraphicsScreen();

            // Same pacing as ScrollCredits, but the marks are offset by 6720. Column 0 waits for
            // song position 1680, and column 100 waits for (2100 + 6720) / 4 = 2205.
            if (MusicPassedColumn(6720) && (introColumn & 1) == 0)
                introColumn++;

            while (Owner.Runtime.KeyAvailable() == 0 && !MusicReachedColumn(6720))
                Owner.TextPainter.WaitForTime(1);

            if (Owner.Runtime.KeyAvailable() != 0)
                introColumn = 999;

            introColumn++;
        }
    }

    /// <summary>The song position that matches the current column, counted from <paramref name="start"/>.</summary>
    private short MusicColumnMark(ushort start)
    {
        // The mark is (21 * column + start) / 4 in 16-bit signed arithmetic. Column 40 with start
        // 0 gives 840 / 4 = 210. The largest value used, 21 * 319 + 6720 = 13419, fits in a short.
        return (short)(((short)(21 * introColumn) + start) / 4);
    }

    /// <summary>Whether the song has passed the current column's mark.</summary>
    private bool MusicPassedColumn(ushort start)
    {
        var musicPosition = (short)Owner.Services.ReadSongPosition();
        // A strict test: the song must be beyond the mark. MusicReachedColumn also accepts
        // equality, so the catch-up skip fires only when the song is ahead.
        return MusicColumnMark(start) < musicPosition;
    }

    /// <summary>Whether the song has come up to the current column's mark.</summary>
    private bool MusicReachedColumn(ushort start)
    {
        var musicPosition = (short)Owner.Services.ReadSongPosition();
        return MusicColumnMark(start) <= musicPosition;
    }

    /// <summary>Draws the credit line just scanned.</summary>
    private void DrawCreditLine()
    {
        ushort segmentPosition = Screen.Box;
        introSavedFlag = Processor.PullWord(Processor.SegmentData.Word, segmentPosition);
        // The word at Screen.Box is set to 1 while the credit line is drawn, then put back from
        // introSavedFlag.
        Processor.EmitWord(Processor.SegmentData.Word, segmentPosition, 1);

        // Three passes draw the line at rows 184, 182 and 183. The face at 183 goes last, over a
        // darker row below it and a lighter one above.
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 184,
            (ushort)(Screen.VideoGraphicsMode != 0 ? 252 : 7));
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 182,
            (ushort)(Screen.VideoGraphicsMode != 0 ? 248 : 15));
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 183,
            (ushort)(Screen.VideoGraphicsMode != 0 ? 250 : 15));

        segmentPosition = Screen.Box;
        Processor.EmitWord(Processor.SegmentData.Word, segmentPosition, introSavedFlag);
    }

    /// <summary>Alternates the screen word between 0 and 3 on each pass.</summary>
    private void FlickerColorGraphicsScreen()
    {
        // Only acts when VideoGraphicsMode is 0. A nonzero word becomes 0 and a zero word becomes
        // 3, so the value flips on every pass.
        if (Screen.VideoGraphicsMode != 0) return;
        ushort segmentPosition = Screen.Box;
        ushort savedWord = Processor.PullWord(Processor.SegmentData.Word, segmentPosition);
        ushort replacement = (ushort)(savedWord != 0 ? 0 : 3);
        Processor.EmitWord(Processor.SegmentData.Word, segmentPosition, replacement);
    }

    /// <summary>Puts the sprite dot out and shows the screen again.</summary>
    private void ShowColorGraphicsScreen()
    {
        if (Screen.VideoGraphicsMode != 0) return;
        ushort segmentPosition = Screen.Box;
        introSavedFlag = Processor.PullWord(Processor.SegmentData.Word, segmentPosition);
        // The word is zeroed while the dot is set to (0, 0, 0), then put back. ShowScreen receives
        // the restored value.
        Processor.EmitWord(Processor.SegmentData.Word, segmentPosition, 0);
        Owner.Services.AssignDot(0, 0, 0);

        segmentPosition = Screen.Box;
        Processor.EmitWord(Processor.SegmentData.Word, segmentPosition, introSavedFlag);
        Owner.Services.ShowScreen(introSavedFlag);
    }

    /// <summary>
    /// Turns a key pressed during the intro into a title menu choice; with
    /// no key, the title logo is shown.
    /// </summary>
    private void TakeIntroChoice()
    {
        // 65534 marks "no key pressed". 65535 marks a key that maps to no choice, and that value
        // stays if the key is none of the letters below.
        Menu.MainMenuChoice = 65534;
        if (Owner.Runtime.KeyAvailable() != 0)
        {
            Menu.MainMenuChoice = 65535;
            switch (Owner.Dialogs.ReadNavigationKey())
            {
                // The ASCII codes of N, L, E, U and C in either case map to choices 0 to 4.
                case 78:
                case 110:
                    Menu.MainMenuChoice = 0;
                    break;

                case 76:
                case 108:
                    Menu.MainMenuChoice = 1;
                    break;

                case 69:
                case 101:
                    Menu.MainMenuChoice = 2;
                    break;

                case 85:
                case 117:
                    Menu.MainMenuChoice = 3;
                    break;

                case 67:
                case 99:
                    Menu.MainMenuChoice = 4;
                    break;
            }
        }

        // Only the no-key case shows the title logo, and ShowTitleLogo itself ends by setting the
        // choice to 65535.
        if (Menu.MainMenuChoice == 65534)
            ShowTitleLogo();
    }

    /// <summary>
    /// Waits for the song, wipes the title logo in from the left, waits for
    /// a key and leaves the choice open.
    /// </summary>
    private void ShowTitleLogo()
    {
        do
        {
            if (Owner.Runtime.KeyAvailable() != 0) break;
            Owner.TextPainter.WaitForTime(1);
        } while ((short)Owner.Services.ReadSongPosition() < 3328);

        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        // The current screen is copied to the back screen and the logo is drawn on it at row 64.
        // The wipe below then copies 4-pixel columns of it, 80 in all, onto Box.
        Owner.Services.DrawPictureToScreen(Screen.BackScreenBox, 0, 64, introLogo);

        if (Screen.VideoGraphicsMode != 0)
        {
            Owner.Services.AssignHueCycleSpan(4, 14, 224, 239);
            Owner.Services.ActivateHueCycle(4);
        }

        introColumn = 0;
        do
        {
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, (int)introColumn, 64, 4, 80, Screen.Box, (int)introColumn, 64);
            Owner.TextPainter.WaitForTime(1);
            introColumn += 4;
        } while ((short)introColumn < 320);

        introColumn = 0;
        // A pause of at most 100 waits of 5 units that a key cuts short. WaitForKey is then called
        // either way.
        while ((short)introColumn < 100)
        {
            if (Owner.Runtime.KeyAvailable() != 0) break;
            Owner.TextPainter.WaitForTime(5);
            introColumn++;
        }

        Owner.TurnLogic.WaitForKey();
        Menu.MainMenuChoice = 65535;
    }

    /// <summary>Stops the intro's hue cycles, leaves the logo on screen and releases it.</summary>
    private void CloseIntro()
    {
        // When VideoGraphicsMode is nonzero, hue cycles 1 to 4 are stopped; otherwise only
        // DisplayIndex is reset.
        if (Screen.VideoGraphicsMode != 0)
            for (introColumn = 1; introColumn <= 4; introColumn++)
                Owner.Services.DeactivateHueCycle(introColumn);
        else
            DrawingBox.DisplayIndex = 0;

        Owner.Services.FloodBox(Screen.BackScreenBox, 0, 0, 320, 200, 0);
        Owner.Services.DrawPictureToScreen(Screen.BackScreenBox, 0, 64, introLogo);

        // The back screen with the logo is copied to Box only after DrawScreenToMainScreen is
        // called with 1 and 20.
        Owner.VideoCard.DrawScreenToMainScreen(1, 20);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Services.ShowScreen(0);

        DrawingBox.TypefaceIndex = 1;
        // The logo is released last, after both draws that use it.
        Owner.Helpers.ReleaseResource(introLogo, 0);
    }

    // ------------------------------------------------ civ screen passes

    /// <summary>
    /// Copies <paramref name="text"/> into the landing-text buffer, terminated
    /// by a zero byte when it fits.
    /// </summary>
    private void SetScreenText(string text)
    {
        // Characters are stored by their low 8 bits, and a zero goes after the text when it fits.
        // "ABC" fills bytes 0 to 2 with a zero at 3; a text of 512 or more characters fills the
        // whole buffer with no zero.
        for (int index = 0; index <= text.Length && index < screenText.Length; index++)
            screenText[index] = index < text.Length ? (byte)text[index] : (byte)0;
    }

    /// <summary>The NUL-terminated string from <paramref name="index"/> on.</summary>
    private string ScreenTextFrom(int index)
    {
        int end = index;
        // Scans up to a zero byte or the end of the buffer. An index outside 0 to 511, such as
        // 65535 from a cursor of -1, yields an empty string.
        while (end >= 0 && end < screenText.Length && screenText[end] != 0)
            end++;

        return index >= 0 && index < screenText.Length
            ? System.Text.Encoding.Latin1.GetString(screenText, index, end - index)
            : string.Empty;
    }

    /// <summary>Cuts the ship's frames from their sheet and sets up the planet.</summary>
    private void LoadShipPictures()
    {
        Owner.Startup.AskForDisk(6, 1);
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FilePlanetSecondPicture, 0);
        screenFrame.SetFrame(574, 0);
        do
        {
            // The sheet is a grid of 50-pixel cells, six per row, each cut at 49 by 49 from one
            // pixel in. Cell 7 is cut at (51, 51).
            ushort savedCell = Owner.VideoCard.ScreenToPicture(1,
                (ushort)(screenFrame.Frame(574) % 6 * 50 + 1),
                (ushort)(screenFrame.Frame(574) / 6 * 50 + 1), 49, 49);
            ushort frameOffset = (ushort)(screenFrame.Frame(574) << 1);
            // Cell n's handle goes to slot 568 - 2n, so the 24 handles fill slots 568 down to 522.
            screenFrame.SetFrame(568 - frameOffset, savedCell);
            screenFrame.SetFrame(574, (ushort)(screenFrame.Frame(574) + 1));
        } while ((short)screenFrame.Frame(574) < 24);

        Owner.Helpers.HaltHueCycling();

        if (Screen.VideoGraphicsMode != 0)
        {
            // Slot 582 holds the fill colour the flight clears with: 236 when VideoGraphicsMode is
            // nonzero, 0 otherwise.
            screenFrame.SetFrame(582, 236);
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 236);
        }
        else
        {
            screenFrame.SetFrame(582, 0);
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
        }

        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FilePlanetFirstPicture, 1);
        // The picture's rows 24 to 199 are moved up to row 0. The next copy then reads rows 32 to
        // 55 of the moved image, which are the picture's rows 56 to 79, into the strip at row 176.
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 24, 320, 176, Screen.BackScreenBox, 0, 0);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 32, 320, 24, Screen.BackScreenBox, 0, 176);

        Owner.Startup.AskForDisk(0, 1);
        if (Screen.VideoGraphicsMode == 0)
            Owner.Services.FloodBox(Screen.SpriteScreenBox, 0, 0, 320, 200, 0);

        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, screenFrame.Frame(582));
        Owner.Services.FloodBox(Screen.Box, 0, 12, 320, 176, screenFrame.Frame(582));
    }

    /// <summary>
    /// Fills in the names and numbers the landing text quotes, loads that
    /// text, sets up the scene's counters and starts the music.
    /// </summary>
    private void PrepareLandingText(short participantIndex)
    {
        ushort regimeKind = (ushort)Owner.World.Participants[Owner.World.PersonParticipantIndex].RegimeKind;
        // Codes slot 0 gets the government title, a space and the human player's leader name. Slot
        // 1 gets this participant's civilization name.
        Message(Tables.GovernmentTitle(regimeKind)).Text(" ");
        Owner.Words.Append(Tables.LeaderName(Owner.World.PersonParticipantIndex));
        Owner.Codes.Set(0, Owner.Words.ToString());
        Owner.Codes.Set(1, Tables.CivilizationName((ushort)participantIndex));

        // Slots 2 to 4 take the starship's inhabitants and liftoff season for this participant,
        // and the current season, each written as a number.
        EmptyMessage().Number(Owner.World.Participants[participantIndex].StarshipInhabitants);
        Owner.Codes.Set(2, Owner.Words.ToString());
        EmptyMessage().Number(Owner.World.Participants[participantIndex].StarshipLiftoffSeason);
        Owner.Codes.Set(3, Owner.Words.ToString());
        EmptyMessage().Number(Owner.World.Season);
        Owner.Codes.Set(4, Owner.Words.ToString());

        Owner.BlockText.LoadTextFromFile(GameTexts.FileKingTextSecond,
            (GameText)(ushort)(participantIndex != Owner.World.PersonParticipantIndex ? 13049 : 13042));
        Owner.BlockText.ReflowText();
        SetScreenText(Owner.Words.ToString());
        DrawingBox.TypefaceIndex = 6;

        // The dot starts at x = -10 (65526) and y = 92. The cursor and piece start both begin at
        // -1, and slot 576 keeps the length of the reflowed text in Words.
        screenFrame.SetFrame(578, 65526);
        screenFrame.SetFrame(580, 92);
        screenFrame.SetFrame(516, 65535);
        screenFrame.SetFrame(572, 65535);
        screenFrame.SetFrame(576, (ushort)Owner.Words.Length);
        Owner.Services.PerformSound(3, 0);
        Owner.Words.Clear();
    }

    /// <summary>The ship's flight, column by column across the screen.</summary>
    private void FlyShip()
    {
        screenFrame.SetFrame(574, 0);
        while ((short)screenFrame.Frame(574) < 320)
        {
            Owner.Services.RestoreTimer();
            if ((short)screenFrame.Frame(574) < 320)
                Owner.Services.FloodBox(Screen.BackScreenBox, 0, 176, 320 - (short)screenFrame.Frame(574), 24, screenFrame.Frame(582));

            if (screenFrame.Frame(574) != 0)
                Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 20, (int)screenFrame.Frame(574), 24, Screen.BackScreenBox, (int)(ushort)(320 - screenFrame.Frame(574)), 176);

            // A new text piece is cut at columns 0, 22, 44 and so on. DrawShipFrame's skip keeps
            // every even column reachable, so none of these multiples is missed.
            if ((short)screenFrame.Frame(574) % 22 == 0)
                CutNextTextPart(true);

            short textLength = (short)screenFrame.Frame(576);
            // The current piece is drawn only while the cursor is still before the end of the
            // text.
            if ((short)screenFrame.Frame(516) < textLength)
                DrawLandingTextPart();

            DrawShipFrame();
            screenFrame.SetFrame(574, (ushort)(screenFrame.Frame(574) + 1));
        }
    }

    /// <summary>
    /// Walks to the next '^' of the text, or to its end, and ends the piece
    /// there with a zero byte.
    /// </summary>
    private void CutNextTextPart(bool inBuffer)
    {
        // The piece starts one past the cursor, and the cursor then moves forward. A cursor of
        // 65535 wraps to 0, so the first piece starts at 0.
        screenFrame.SetFrame(572, (ushort)(screenFrame.Frame(516) + 1));

        ushort cursor;
        do
        {
            screenFrame.SetFrame(516, (ushort)(screenFrame.Frame(516) + 1));
            cursor = screenFrame.Frame(516);
        } while (PullTextByte(inBuffer, cursor) != '^'
                 && (short)cursor < (short)screenFrame.Frame(576));

        // The '^' is replaced by zero only when the cursor stopped before the end. For "AB^CD" of
        // length 5, the first cut zeroes byte 2 to give "AB"; the second starts at 3, runs to 5
        // and writes nothing, leaving "CD".
        if (inBuffer)
        { if ((short)cursor < (short)screenFrame.Frame(576)) EmitTextByte(inBuffer, cursor, 0); }
        else
        { if ((short)screenFrame.Frame(516) < (short)screenFrame.Frame(576)) EmitTextByte(inBuffer, screenFrame.Frame(516), 0); }
    }

    /// <summary>The speech buffer when <paramref name="inBuffer"/> is set, the landing text otherwise.</summary>
    private byte PullTextByte(bool inBuffer, ushort index)
    {
        if (!inBuffer)
            return index < screenText.Length ? screenText[index] : (byte)0;

        return Owner.Words[(int)index];
    }

    /// <summary>Stores a byte into that buffer; the landing text's buffer ends at 511.</summary>
    private void EmitTextByte(bool inBuffer, ushort index, byte letter)
    {
        if (inBuffer)
        {
            Owner.Words[(int)index] = letter;
            return;
        }

        if (index < screenText.Length)
            screenText[index] = letter;
    }

    /// <summary>Draws the current piece of the landing text with its shadow.</summary>
    private void DrawLandingTextPart()
    {
        ushort saveSegment = Screen.Box;
        // The word at Screen.Box is kept in slot 570 and set to 1 while the piece is drawn in
        // shadow at row 184 and face at row 183, then put back.
        screenFrame.SetFrame(570, Processor.PullWord(Processor.SegmentData.Word, saveSegment));
        Processor.EmitWord(Processor.SegmentData.Word, saveSegment, 1);

        ushort playerColor = (ushort)(Screen.VideoGraphicsMode != 0 ? 56 : 7);
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.TextFrom(screenFrame.Frame(572)), 160, 184, playerColor);
        playerColor = (ushort)(Screen.VideoGraphicsMode != 0 ? 60 : 15);
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.TextFrom(screenFrame.Frame(572)), 160, 183, playerColor);

        saveSegment = Screen.Box;
        Processor.EmitWord(Processor.SegmentData.Word, saveSegment, screenFrame.Frame(570));
    }

    /// <summary>
    /// Draws the ship's next frame and the scrolling scene, moves the dot on
    /// odd columns and waits for the timer.
    /// </summary>
    private void DrawShipFrame()
    {
        // The ship frame counts 1 to 22 and then wraps to 0, so slots 568 down to 524 are drawn in
        // turn.
        screenFrame.SetFrame(520, (ushort)(screenFrame.Frame(520) + 1));
        if ((short)screenFrame.Frame(520) >= 23)
            screenFrame.SetFrame(520, 0);

        Owner.Services.DrawPictureToScreen(Screen.BackScreenBox, 135, 51, screenFrame.Frame(568 - (screenFrame.Frame(520) << 1)));
        FlickerColorGraphicsScreen();

        if ((short)screenFrame.Frame(574) < 320)
            Owner.Services.FloodBox(Screen.Box, 0, 12, 320 - 1, 20, screenFrame.Frame(582));
        if (screenFrame.Frame(574) != 0)
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, (int)screenFrame.Frame(574), 20, Screen.Box, (int)(ushort)(320 - screenFrame.Frame(574)), 12);

        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 176, 320, 24, Screen.Box, 0, 32);
        if ((short)screenFrame.Frame(574) < 320)
            Owner.Services.FloodBox(Screen.Box, 0, 56, 320 - (short)screenFrame.Frame(574), 132, screenFrame.Frame(582));
        if (screenFrame.Frame(574) != 0)
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 44, (int)screenFrame.Frame(574), 132, Screen.Box, (int)(ushort)(320 - screenFrame.Frame(574)), 56);

        // On odd columns slot 578 gains an extra step and the dot is set at (578 - column, 92) in
        // colour 15. At column 1, slot 578 goes from -9 to -8 and the dot lands at x = -9.
        if ((screenFrame.FrameByte(574) & 1) != 0)
        {
            screenFrame.SetFrame(578, (ushort)(screenFrame.Frame(578) + 1));
            Owner.Services.AssignDot((short)screenFrame.Frame(578) - (short)screenFrame.Frame(574),
                (short)screenFrame.Frame(580), 15);
        }
        screenFrame.SetFrame(578, (ushort)(screenFrame.Frame(578) + 1));

        if (Screen.VideoGraphicsMode == 0)
        {
            ushort savedSegment = Screen.Box;
            screenFrame.SetFrame(570, Processor.PullWord(Processor.SegmentData.Word, savedSegment));
            Processor.EmitWord(Processor.SegmentData.Word, savedSegment, 0);
            Owner.Services.AssignDot(0, 0, 0);

            savedSegment = Screen.Box;
            ushort savedWord = screenFrame.Frame(570);
            Processor.EmitWord(Processor.SegmentData.Word, savedSegment, savedWord);
            Owner.Services.ShowScreen(savedWord);
        }

        // More than 12 timer beats on an even column skip a column, so the flight can catch up.
        if ((short)Owner.Timer.Beats > 12 && (screenFrame.FrameByte(574) & 1) == 0)
            screenFrame.SetFrame(574, (ushort)(screenFrame.Frame(574) + 1));

        // The loop body does nothing. It ends only once Timer.Beats reads 8 or more as a signed
        // value.
        do { } while ((short)Owner.Timer.Beats < 8);
    }

    /// <summary>
    /// Keeps the rest of the text and shows the landing picture — the palace
    /// for another civilization, the space structures for the player's own.
    /// </summary>
    private void ShowLanding(short participantIndex)
    {
        // Releases the handle in slot 568, ship cell 0.
        Owner.Helpers.ReleaseResource(screenFrame.Frame(568), 0);
        DrawingBox.DisplayIndex = 0;
        Owner.Services.ShowScreen(0);

        // The text after the cursor becomes the landing text and the length shrinks by cursor + 1.
        // A length of 300 with the cursor at 120 leaves the text from offset 121 with length 179,
        // and the cursor goes back to -1.
        SetScreenText(Owner.Words.TextFrom((ushort)(screenFrame.Frame(516) + 1)));
        ushort pieceLength = (ushort)(screenFrame.Frame(516) + 1);
        screenFrame.SetFrame(576, (ushort)(screenFrame.Frame(576) - pieceLength));
        screenFrame.SetFrame(516, 65535);

        if (participantIndex != Owner.World.PersonParticipantIndex)
        {
            Owner.Throne.LoadPalaceGraphics(1);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            return;
        }

        Owner.Startup.AskForDisk(6, 1);
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileSpaceStructuresPicture, 0);
        Owner.Services.PerformSound(1, 0);
        if (Screen.VideoGraphicsMode != 0)
            Owner.Services.FillColors(5, 0, 0, 0);

        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
        Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, GameTexts.FileSpaceStructuresPictureSecond, 1);
        Owner.Startup.AskForDisk(0, 1);
        Owner.Services.PerformSound(34, 0);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);

        if (Screen.VideoGraphicsMode == 0) return;

        // Six hue spans are set up and cycles 1 to 6 started, only for the player's own landing
        // when VideoGraphicsMode is nonzero. CloseLanding stops them under the same test.
        Owner.Services.AssignHueCycleSpan(1, 15, 16, 31);
        Owner.Services.AssignHueCycleSpan(2, 100, 32, 34);
        Owner.Services.AssignHueCycleSpan(3, 42, 35, 40);
        Owner.Services.AssignHueCycleSpan(4, 300, 41, 47);
        Owner.Services.AssignHueCycleSpan(5, 60, 48, 53);
        Owner.Services.AssignHueCycleSpan(6, 37, 54, 63);

        screenFrame.SetFrame(574, 1);
        do
        {
            Owner.Services.ActivateHueCycle(screenFrame.Frame(574));
            screenFrame.SetFrame(574, (ushort)(screenFrame.Frame(574) + 1));
        } while ((short)screenFrame.Frame(574) <= 6);
    }

    /// <summary>Shows the remaining text piece by piece, blinking a dot after each.</summary>
    private void DrawClosingText()
    {
        do
        {
            // Cuts from the landing buffer rather than Words. A last piece that reaches the end
            // without a '^' is cut but not drawn, because the test below fails.
            CutNextTextPart(false);

            if ((short)screenFrame.Frame(516) < (short)screenFrame.Frame(576))
            {
                Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 32, Screen.Box, 0, 0);
                // Each piece has a shadow at row 5 in colour 11 under its face at row 4 in colour
                // 15. The dot at (280, 32) then blinks on and off for 80 units each.
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(ScreenTextFrom(screenFrame.Frame(572)), 160, 5, 11);
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(ScreenTextFrom(screenFrame.Frame(572)), 160, 4, 15);
                Owner.Services.AssignDot(280, 32, 15);
                Owner.TextPainter.WaitForTime(80);
                Owner.Services.AssignDot(280, 32, 0);
                Owner.TextPainter.WaitForTime(80);
            }
        } while ((short)screenFrame.Frame(516) < (short)screenFrame.Frame(576));
    }

    /// <summary>Waits for a key or click, stops the hue cycles and restores the game screen.</summary>
    private void CloseLanding(short participantIndex)
    {
        Owner.Conquest.WaitForKeyPressOrMouseClick();
        if (participantIndex == Owner.World.PersonParticipantIndex && Screen.VideoGraphicsMode != 0)
            for (screenFrame.SetFrame(574, 1); (short)screenFrame.Frame(574) <= 6; screenFrame.SetFrame(574, (ushort)(screenFrame.Frame(574) + 1)))
                Owner.Services.DeactivateHueCycle(screenFrame.Frame(574));

        DrawingBox.DisplayIndex = 0;
        Owner.Services.PerformSound(1, 0);
        // The credits stream opened by LoadIntroPictures is closed here, at the end of the landing
        // scene.
        Owner.Runtime.CloseStream((short)Owner.CreditsStream);
        DrawingBox.TypefaceIndex = 1;

        if (Screen.VideoGraphicsMode == 0)
        {
            // When VideoGraphicsMode is 0, the sprites picture is loaded into screen 3 with disk 7
            // requested, then disk 0 is requested again.
            Owner.Startup.AskForDisk(7, 1);
            Owner.ImageToolkit.LoadPictureOrColors(3, 0, 0, GameTexts.FileSpritesPicture, 0);
            Owner.Startup.AskForDisk(0, 1);
        }

        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
        Owner.TurnHooks.ShowCivilizationScenery();
        Owner.Helpers.SetupHueCycling();
    }
}
