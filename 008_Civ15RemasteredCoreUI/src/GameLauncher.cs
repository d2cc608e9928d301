using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;

namespace Civ_1_5_Remastered.Core.UI;

/// <summary>
/// Starts the game: setup screen, intro, title menu, a new or loaded world, then the rounds until
/// the game ends. Also keeps the pointer state for the menus, the cursor hide depth and the disk
/// prompts. The engine builds this before every other part, so the constructor keeps only the
/// owner.
/// </summary>
public class GameLauncher(IGameEngine owner) : GameComponent(owner), IGameLauncher
{
    /// <summary>
    /// Title menu lines in the order of the intro keys N, L, E, U and C (choices 0 to 4); the hall
    /// of fame has no intro key.
    /// </summary>
    private const string TitleMenuText =
        " New Game\n Load a Saved Game\n EARTH\n EUROPE\n Customize World\n View Hall of Fame\n";

    /// <summary>
    /// The four customize questions, in the order WorldBuilder's words sit in memory. Each offers
    /// the values 0 to 2.
    /// </summary>
    private static readonly string[] WorldSettingTexts =
    [
        "Land Mass:\n Small\n Normal\n Large\n",
        "Temperature:\n Cool\n Temperate\n Warm\n",
        "Climate:\n Arid\n Normal\n Wet\n",
        "Age:\n Young\n Normal\n Old\n",
    ];

    /// <summary>
    /// Plays one whole game. The intro also starts sound, the clock and the random seed, and a key
    /// pressed during it picks the title choice. After the loop the sound, the clock and the
    /// mouse driver are stopped; the engine ends the program.
    /// </summary>
    public void RunGame()
    {
        using JournalScope _ = Processor.Journal.Scope("RunGame()");
        Owner.StartupPreferences.InquireConfiguration();
        if (Mouse.Present != 0)
        {
            Owner.Services.PrepareMouse();
        }
        Owner.Prologue.ShowMainIntro();
        // A load cancelled or the hall of fame brings the title menu back.
        while (!StartChosenGame())
        {
            Menu.MainMenuChoice = 65535;
        }
        Owner.NewGameWizard.LoadGovernmentGraphics();
        Owner.Helpers.SetupHueCycling();
        Owner.TurnHooks.ShowCivilizationScenery();
        Owner.Services.AssignMouseCursorImage(0, 0, Mouse.Picture);
        ShowMouseCursor();
        Turn.GameEndRequest = 0;
        do
        {
            Owner.TurnHooks.HandleGameEnd();
        } while (Turn.GameEndRequest == 0);
        Owner.Services.HaltSound();
        Owner.Services.HaltTimer();
        Owner.Services.DeactivateMouse();
    }

    /// <summary>
    /// Sets MenuPointerState to the held buttons (1 left, 2 right) or a click since the last read,
    /// so a short click still counts once, and the pointer position in screen pixels. With
    /// keyboard only the state is always 0.
    /// </summary>
    public void ReadMouseState()
    {
        if (Mouse.Present == 0)
        {
            Owner.MenuPointerState = 0;
            return;
        }
        ushort clicks = Owner.Services.TakeMouseClick();
        Owner.MenuPointerState = (ushort)((Owner.Pointer.Buttons | clicks) & 3);
        Owner.MenuPointerHorizontal = Owner.Pointer.Horizontal;
        Owner.MenuPointerVertical = Owner.Pointer.Vertical;
    }

    /// <summary>
    /// Undoes one hide; the cursor is drawn once no hide is left. Shows never take the depth
    /// below 0.
    /// </summary>
    public void ShowMouseCursor()
    {
        if (Mouse.ShowLevel != 0)
        {
            Mouse.ShowLevel--;
        }
        if (Mouse.ShowLevel == 0)
        {
            Owner.Services.DrawMouseCursor();
        }
    }

    /// <summary>
    /// Hides nest: the first hide blanks the cursor, each one adds to the depth.
    /// </summary>
    public void HideMouseCursor()
    {
        if (Mouse.ShowLevel++ == 0)
        {
            Owner.Services.BlankMouseCursor();
        }
    }

    /// <summary>
    /// Shows the cursor whatever the depth, keeping the depth for HideMouseCursorToSavedLevel.
    /// </summary>
    public void ShowMouseCursorFully()
    {
        Mouse.SavedShowLevel = Mouse.ShowLevel;
        Mouse.ShowLevel = 0;
        Owner.Services.DrawMouseCursor();
    }

    /// <summary>
    /// Puts back the depth ShowMouseCursorFully saved and blanks the cursor if it was hidden.
    /// </summary>
    public void HideMouseCursorToSavedLevel()
    {
        Mouse.ShowLevel = Mouse.SavedShowLevel;
        if (Mouse.ShowLevel != 0)
        {
            Owner.Services.BlankMouseCursor();
        }
    }

    /// <summary>
    /// Every game file lies in the one game folder, so no disk is ever asked for: the disk is
    /// noted as the one in use and reported present (1), whatever the marker.
    /// </summary>
    public ushort AskForDisk(ushort diskIndex, ushort marker)
    {
        using JournalScope _ = Processor.Journal.Scope($"AskForDisk({diskIndex}, {marker})");
        Files.DiskInUse = diskIndex;
        return 1;
    }

    /// <summary>
    /// Takes the intro's choice, or asks on the title menu, and sets up that game. Returns false
    /// when no game was set up: the load was cancelled, the hall of fame was shown or the menu was
    /// left with Escape.
    /// </summary>
    private bool StartChosenGame()
    {
        ushort choice = Menu.MainMenuChoice != 65535
            ? Menu.MainMenuChoice
            : ShowOverTitleScreen(TitleMenuText, 65535);
        switch (choice)
        {
            case 65535:
                return false;
            case 1:
                if (Owner.SaveLoad.LoadGameFromMenu(65535) == 65535)
                {
                    return false;
                }
                // Sprites are not saved, and the save holds no map view, so the first unit
                // repaints the main screen.
                Owner.NewGameWizard.ShowTribeSelection();
                Screen.RepaintRequest = 1;
                return true;
            case 5:
                Owner.Legends.LoadHallOfFame();
                // Without a highlighted record the answer is always 0, so there is nothing to
                // clear.
                Owner.Legends.ShowHallOfFame(65535);
                return false;
        }
        // New world (0), EARTH (2), Europe (3) or customized (4). Unless customized, every world
        // setting takes the middle of its three values.
        NewWorld.EarthGame = (ushort)(choice switch { 2 => 1, 3 => 2, _ => 0 });
        NewWorld.LandMass = 1;
        NewWorld.Temperature = 1;
        NewWorld.Climate = 1;
        NewWorld.WorldAge = 1;
        if (choice == 4)
        {
            NewWorld.LandMass = AskWorldSetting(0);
            NewWorld.Temperature = AskWorldSetting(1);
            NewWorld.Climate = AskWorldSetting(2);
            NewWorld.WorldAge = AskWorldSetting(3);
        }
        // The map goes to the picture screen first, the sprites are cut over it, and the wizard
        // draws its portraits from the difficulty picture on the back screen.
        Owner.WorldSetup.OpeningSequence();
        Owner.NewGameWizard.ShowTribeSelection();
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileDiffsPicture, 1);
        Owner.NewGameWizard.ConfigureFreshGame();
        return true;
    }

    /// <summary>
    /// One customize question; Escape keeps the middle value.
    /// </summary>
    private ushort AskWorldSetting(int setting)
    {
        ushort value = ShowOverTitleScreen(WorldSettingTexts[setting], 1);
        return value == 65535 ? (ushort)1 : value;
    }

    /// <summary>
    /// Puts the title screen that the intro left on the back screen back on the main screen and
    /// shows a menu over it, returning the chosen line or 65535.
    /// </summary>
    private ushort ShowOverTitleScreen(string text, ushort defaultLine)
    {
        HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        ShowMouseCursor();
        Owner.Words.Set(text);
        Menu.DefaultLine = defaultLine;
        return Owner.Dialogs.ShowMenu(47622, 104, 120, 1);
    }
}
