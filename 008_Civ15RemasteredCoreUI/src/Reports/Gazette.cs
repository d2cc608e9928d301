/*
 * Draws a newspaper page across the top 100 rows of the screen for one of the human player's
 * cities. The page has a framed masthead, a randomly worded headline naming the city, corner
 * labels, a price and date line, and a story drawn from one of fourteen sections of king.txt. The
 * city is chosen first; then text is built in Owner.Words and drawn piece by piece, with
 * DrawingBox.TypefaceIndex switched for each part and left at 1. Unless called with −2, the page
 * saves the screen first, adds a crowd along its lower edge, shows a menu and then restores the
 * saved screen.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.State;

namespace Civ_1_5_Remastered.Core.UI.Reports;

/// <summary>
/// Composes and displays the in-game newspaper.
/// </summary>
public class Gazette(IGameEngine owner)
    : GameComponent(owner), IGazette
{
    private const short TownCapacity = 128;

    private static readonly GameText NewspaperTextFileNameAddress =
        new GameText(0x5178, "king.txt");

    /// <summary>
    /// Displays the newspaper dated from the perspective of a city.
    /// </summary>
    /// <param name="townIndex">The city for the story; -1 for the capital or else the first city of the player, -2 for the capital drawn over the current screen.</param>
    public void ShowNewspaper(short townIndex)
    {
        using JournalScope scope = Processor.Journal.Scope($"DisplayNewspaper({townIndex})");
        // −2 draws over the current screen with no save, crowd, menu or restore.
        bool erase = (townIndex != -2);
        if (townIndex < 0)
        {
            for (short item = 0; item < TownCapacity; item++)
            {
                City city = Owner.World.Towns[item];
                if (city.ConditionMarker != 255 && city.ParticipantIndex == Owner.World.PersonParticipantIndex)
                {
                    // With −1, the first owned city is taken and any palace city found later
                    // replaces it. With −2, only a palace city is taken, so without one townIndex
                    // stays −2.
                    if (city.Has(CityStructure.Palace) || townIndex == -1)
                    {
                        townIndex = item;
                    }
                }
            }
        }
        Owner.Startup.HideMouseCursor();
        if (erase)
        {
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        }
        // Only the top 100 rows are cleared; the rest of the screen stays visible below the page.
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 100, 15);
        DrawingBox.TypefaceIndex = 4;
        Owner.VideoCard.RenderLine(Screen.Box, 1, 1, 318, 1, 0);
        Owner.Services.FloodBox(Screen.Box, 8, 3, 304, 20, 15);
        DrawingBox.RearHues = 15;
        Owner.VideoCard.RenderLine(Screen.Box, 0, 35, 319, 35, 0);
        Owner.VideoCard.RenderLine(Screen.Box, 1, 1, 1, 35, 0);
        Owner.VideoCard.RenderLine(Screen.Box, 318, 1, 318, 35, 0);
        Owner.VideoCard.RenderLine(Screen.Box, 0, 97, 319, 97, 0);
        if (erase)
        {
            // Sixteen crowd pictures 20 pixels apart span the 320-pixel width, each raised by 0 or
            // 1 row at random.
            for (short column = 0; column < 16; column++)
            {
                Owner.Services.DrawPictureToScreenAlternate(Screen.Box, 20 * column,
                    100 - Owner.Runtime.Dice.DrawInteger(2), Icons.NewspaperCrowdPicture);
            }
        }
        Owner.BlockText.DrawTextChunk(40, 16, 40, 0);
        DrawingBox.TypefaceIndex = 5;
        Owner.Words.Clear();
        // Four headline forms: two build on the city label, and two read "The <city>" followed by
        // a suffix.
        switch (Owner.Runtime.Dice.DrawInteger(4))
        {
            case 0:
                Owner.Conquest.ObtainCityLabel(townIndex);
                Owner.Words.Append((ushort)0x5118);
                break;
            case 1:
                Owner.Conquest.ObtainCityLabel(townIndex);
                Owner.Words.Append((ushort)0x5120);
                break;
            case 2:
                Message("The ").City(townIndex).Text((ushort)0x512C);
                break;
            case 3:
                Message("The ").City(townIndex).Text((ushort)0x5138);
                break;
        }
        short titleWidth = (short)(ushort)Owner.TextPainter.MeasureTextWidth(Owner.Words.ToString());
        // A headline wider than 300 pixels is replaced by "<city> News" and measured again.
        if (titleWidth > 300)
        {
            EmptyMessage().City(townIndex).Text(" News");
            titleWidth = (short)(ushort)Owner.TextPainter.MeasureTextWidth(Owner.Words.ToString());
        }
        // Only a headline narrower than 200 pixels leaves room for the side ornaments at x 8 and
        // 268.
        if (titleWidth < 200)
        {
            Owner.TextPainter.RenderText((ushort)0x5147, 8, 11, 0);
            Owner.TextPainter.RenderText((ushort)0x514B, 268, 11, 0);
        }
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 11, 0);
        // One of two strings, chosen at random, is drawn in both top corners in typeface 3.
        Owner.Words.Set(Owner.Runtime.Dice.DrawInteger(2) != 0 ? (ushort)0x514F : (ushort)0x5156);
        DrawingBox.TypefaceIndex = 3;
        Owner.TextPainter.RenderText(Owner.Words.ToString(), 6, 3, 0);
        Owner.TextPainter.RenderText(Owner.Words.ToString(), 272, 3, 0);
        DrawingBox.TypefaceIndex = 1;
        EmptyMessage().Text("10 cents");
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 272, 28, 0);
        Owner.Words.Set("January 1, ");
        // The year is added after "January 1, " in Owner.Words before the date line is drawn.
        Owner.TurnHooks.FormatCurrentYear();
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, 28, 0);
        DrawingBox.TypefaceIndex = 2;
        // Story index 0 to 13 becomes a letter from 'A' to 'N' (65 is 'A'), selecting sections
        // *NEWSA to *NEWSN.
        short storyOffset = (short)Owner.Runtime.Dice.DrawInteger(14);
        char storyLetter = (char)(65 + storyOffset);
        string fileName = $"*NEWS{storyLetter}";
        // Words is cleared so the loaded story replaces the date text.
        Owner.Words.Clear();
        Owner.BlockText.LoadTextFromFile(NewspaperTextFileNameAddress, fileName);
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 3, 0);
        DrawingBox.TypefaceIndex = 1;
        // After the menu, the screen saved at the start is copied back.
        if (erase)
        {
            Owner.Dialogs.ShowMenu((ushort)0x5181, 80, 128, 1);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        }
        Owner.Startup.ShowMouseCursor();
    }
}
