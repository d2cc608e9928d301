using System;
using System.Linq;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Foundation.Support;

namespace Civ_1_5_Remastered.Core.UI.Menus;

/// <summary>
/// The drop-down menus under the captions of the top line. A chosen line either hands its key code
/// to TurnController through Turn.ChosenOrder or opens its screen here.
/// </summary>
public class MenuBar(IGameEngine owner) : GameComponent(owner), IMenuBar
{
    /// <summary>
    /// Codes no key produces, for the lines carried out here instead of in TurnController.
    /// </summary>
    private const ushort OptionsCode = 0xFF00;
    private const ushort RetireCode = 0xFF01;
    private const ushort CensusCode = 0xFF02;
    private const ushort SpaceshipsCode = 0xFF03;
    private const ushort ForcesCode = 0xFF04;

    /// <summary>
    /// The x of each caption WorldEvents.ClearStatusLine draws: Game, Orders, Advisors, World and
    /// Civilopedia, the order of Alt+G, O, A, W and C.
    /// </summary>
    private static readonly short[] CaptionPlaces = [8, 64, 128, 192, 240];

    /// <summary>
    /// The lines of each menu with their codes: keys that TurnController.CarryOutOrder and
    /// CarryOutKey handle, the codes above, or a Civilopedia section (0xFFFF for all of it).
    /// </summary>
    private static readonly (string Label, ushort Code)[][] Menus =
    [
        [
            ("Tax Rate", '+'), ("Luxuries Rate", '-'), ("Find City", '/'), ("Options", OptionsCode),
            ("Save Game", 'S'), ("Revolution", 65534), ("Retire", RetireCode), ("Quit", 0x1000),
        ],
        [
            ("Skip Turn", ' '), ("Wait", 'w'), ("Sentry", 's'), ("Fortify", 'f'), ("Go To", 'g'),
            ("Home City", 'h'), ("Build City", 'b'), ("Build Road", 'r'), ("Build Irrigation", 'i'),
            ("Build Mine", 'm'), ("Clean Up Pollution", 'p'), ("Pillage", 'P'), ("Unload", 'u'),
            ("Automate Settlers", 'a'), ("Upgrade Unit", 'e'), ("Disband Unit", 'D'),
        ],
        [
            ("City Status", 0x3B00), ("Unit Counts", 0x3C00), ("Military Report", 0x3D00),
            ("Attitude Report", 0x3E00), ("Trade Report", 0x3F00), ("Science Report", 0x4000),
            ("War Advisor", 0x8600),
        ],
        [
            ("Wonders of the World", 0x4100), ("Top Five Cities", 0x4200), ("Civilization Score", 0x4300),
            ("World Map", 0x4400), ("Demographics", CensusCode), ("Spaceships", SpaceshipsCode),
            ("Forces and Losses", ForcesCode),
        ],
        [
            ("Complete", 0xFFFF), ("Civilization Advances", 0), ("City Improvements", 1),
            ("Military Units", 2), ("Terrain Types", 3), ("Game Concepts", 4),
        ],
    ];

    /// <summary>
    /// The preference bit of each Options line, as SessionPreferenceMarkers holds them.
    /// </summary>
    private static readonly (string Label, short Bit)[] Preferences =
    [
        ("Instant Advice", 0x1), ("End of Turn", 0x4), ("Animations", 0x8), ("Sound", 0x10),
        ("Enemy Moves", 0x20), ("Civilopedia Text", 0x40), ("Palace", 0x80),
    ];

    /// <summary>
    /// Opens menu marker (0 to 4), or for -1 the one whose caption lies left of the pointer. Tab,
    /// Left or Right closes it and opens the next one, wrapping. Turn.ChosenOrder ends as the
    /// chosen key code, or 65535 when nothing is left for TurnController to do. At "End of Turn"
    /// (troop 128) the Orders lines are disabled.
    /// </summary>
    public void ManageMenuBar(short participantIndex, short troopIndex, short marker)
    {
        using JournalScope _ = Processor.Journal.Scope($"ManageMenuBar({participantIndex}, {troopIndex}, {marker})");
        Turn.ChosenOrder = 65535;
        int menu = marker;
        if (menu < 0)
        {
            menu = CaptionPlaces.Length - 1;
            while (menu > 0 && (short)Owner.MenuPointerHorizontal < CaptionPlaces[menu])
            {
                menu--;
            }
        }
        ushort line;
        while (true)
        {
            string text = string.Concat(Menus[menu].Select(item => " " + item.Label + "\n"));
            int breadth = Menus[menu].Max(item => Owner.TextPainter.MeasureTextWidth(" " + item.Label));
            Owner.Words.Set(text);
            if (menu == 1 && troopIndex >= 128)
            {
                Menu.DisabledLines = 0xFFFF;
            }
            Owner.Dialogs.ChoicesIndentTokens = true;
            Owner.Dialogs.ChoicesIndentTokenDown = false;
            line = Owner.TurnHooks.ShowDialog(47622, Math.Min(CaptionPlaces[menu], 308 - breadth), 8);
            Owner.Dialogs.ChoicesIndentTokens = false;
            if (line != 65535 || !Owner.Dialogs.ChoicesIndentTokenDown)
            {
                break;
            }
            menu = (menu + 1) % CaptionPlaces.Length;
        }
        if (line == 65535)
        {
            return;
        }
        // Right click or Alt+H on a line asks for help on it: the topic is the line's text.
        if (Menu.HelpTopic != 0)
        {
            Owner.Words.Set(Menus[menu][line].Label);
            Owner.HelpSystem.ShowHelpTopic(47622);
            return;
        }
        ushort code = Menus[menu][line].Code;
        if (menu == 4)
        {
            Owner.Encyclopedia.ShowCivilopedia(code);
            return;
        }
        switch (code)
        {
            case OptionsCode:
                ChangeOptions();
                break;
            case RetireCode:
                // Quit's question keeps a pending request when answered yes, and "Keep Playing"
                // drops it.
                Turn.GameEndRequest = 2;
                Turn.ChosenOrder = 0x1000;
                break;
            case CensusCode:
                Owner.Atlas.ShowCensus(participantIndex);
                break;
            case SpaceshipsCode:
                Owner.RocketScreen.ChooseNationToView();
                break;
            case ForcesCode:
                Owner.RealmInformation.ShowCivilizationScoreList();
                break;
            default:
                Turn.ChosenOrder = code;
                break;
        }
    }

    /// <summary>
    /// Lists the preferences, the ones on marked, and flips the chosen one until Escape.
    /// </summary>
    private void ChangeOptions()
    {
        ushort line = 0;
        while (line != 65535)
        {
            Owner.Words.Set("Options:\n" + string.Concat(Preferences.Select(item => " " + item.Label + "\n")));
            Menu.Options = 0;
            for (int index = 0; index < Preferences.Length; index++)
            {
                if ((Owner.World.SessionPreferenceMarkers & Preferences[index].Bit) != 0)
                {
                    Menu.Options |= (ushort)(1 << index);
                }
            }
            Menu.DefaultLine = line;
            line = Owner.TurnHooks.ShowDialog(47622, 100, 40);
            if (line != 65535)
            {
                Owner.World.SessionPreferenceMarkers ^= Preferences[line].Bit;
            }
        }
    }
}
