/*
 * Shows help, advice and error pop-ups that take their text from help.txt or error.txt by a
 * starred topic key. Each pop-up saves the screen, fills and frames a box, draws a header and the
 * loaded text through BlockText.DrawTextChunk, and waits for a key or click. It then restores the
 * screen and the mouse cursor. ShowTileInformation and ShowImprovementHints inspect a unit's tile
 * and choose which topic, if any, to show. Words is cleared or set before each load and text draw.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.UI.Help;

/// <summary>
/// Displays the help and advisor pop-ups. Each method saves the screen,
/// fills a box, loads the topic text from a help file and hands the body
/// copy to DrawTextChunk, then waits for a key or click and restores
/// the screen.
/// </summary>
public class HelpPopups(IGameEngine owner) : GameComponent(owner), IHelpPopups
{
    /// <summary>
    /// Each GameText pairs a data offset with its text: the help and error file names, the starred
    /// topic keys and the pop-up header.
    /// </summary>
    private static readonly GameText HelpFileNameAddress = new(0x34B2, "help.txt");
    private static readonly GameText HelpFileNameSecondAddress = new(0x34DE, "help.txt");
    private static readonly GameText HelpFileNameThirdAddress = new(0x3501, "error.txt");
    private static readonly GameText HelpCitySiteTopicAddress = new(0x34BB, "*BUILDCITY");
    private static readonly GameText HelpIrrigateTopicAddress = new(0x34C6, "*MINING");
    private static readonly GameText HelpIrrigateSecondTopicAddress = new(0x34CE, "*IRRIGATE");
    private static readonly GameText HelpMineTopicAddress = new(0x34D8, "*ROAD");
    private static readonly GameText HelpAdviceHeaderAddress = new(0x34E7, "--- Civilization Note ---");
    private static readonly GameText HelpAdviceHeaderSecondAddress = new(0x350B, "--- Civilization Note ---");

    public void ShowHelpTopic(ushort charactersAddress)
    {
        using var _ = Processor.Journal.Scope(
            $"DisplayHelpTopic(0x{charactersAddress:x4})");
        // The topic text is uppercased in place and prefixed with '*' to form the lookup key, so
        // "city" becomes "*CITY". The same key is drawn as the bottom caption.
        ushort topicAddress = Owner.Runtime.UppercaseText(charactersAddress);
        string textBuffer = "*" + Processor.PullText(
            Machine.Processing.CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, topicAddress));
        Owner.Words.Clear();
        // A zero result from the load leaves the screen untouched, but Menu.HelpTopic is reset
        // either way.
        if (Owner.BlockText.LoadTextFromFile(HelpFileNameAddress, textBuffer) != 0)
        {
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(
                Screen.Box, 0, 0,
                320, 200, Screen.BackScreenBox,
                0, 0);
            Owner.Services.FloodBox(
                Screen.Box, 0, 0,
                320, 200, 2);
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                textBuffer,
                160,
                192,
                0);
            Owner.BlockText.DrawTextChunk(32, 32, 32, 15);
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.VideoCard.RenderImage(
                Screen.BackScreenBox, 0, 0,
                320, 200, Screen.Box,
                0, 0);
            Owner.Startup.ShowMouseCursor();
        }
        Menu.HelpTopic = 0;
    }

    public void ShowTileInformation(short participantIndex, ushort troopIndex)
    {
        using var _ = Processor.Journal.Scope(
            $"DisplayTileInfo({participantIndex}, {troopIndex})");
        // The index is compared as signed, and fields 1 and 2 of the unit record give its map x
        // and y.
        if ((short)troopIndex < 128)
        {
            var troopAccess = new Shared.State.UnitMemory(Processor);
            sbyte horizontalLocation = troopAccess.PullSigned(participantIndex, (short)troopIndex, 1);
            sbyte verticalLocation = troopAccess.PullSigned(participantIndex, (short)troopIndex, 2);
            ushort terrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
            // The flag starts true only when terrain fields 14 and 15 add up to at least 2.
            bool coastal =
                (short)((sbyte)Tables.TerrainField(terrain, 14) +
                (sbyte)Tables.TerrainField(terrain, 15)) >= 2;
            // Reads values from screen 2, 80 columns to the right of the tile. The flag stays set
            // only if this tile's value is at least 10 and none of its eight neighbours is
            // greater; equal neighbours are allowed.
            short here = (short)Owner.VideoCard.ObtainDot((ushort)2, horizontalLocation + 80, verticalLocation);
            if (here < 10) coastal = false;
            var chart = Owner.MapOperations.Chart;
            for (int direction = 1; direction <= 8; direction++)
            {
                if ((short)Owner.VideoCard.ObtainDot((ushort)2,
                    horizontalLocation + chart.DirectionHorizontal(direction) + 80,
                    verticalLocation + chart.DirectionVertical(direction)) > here)
                {
                    coastal = false;
                }
            }
            if (coastal)
            {
                // Centres the view on the unit before suggesting a city there.
                Owner.MapOperations.FocusMapView(
                    Owner.World.PersonParticipantIndex,
                    horizontalLocation - Viewport.MiddleColumn,
                    verticalLocation - Viewport.MiddleRow);
                ShowHelpPopup(HelpCitySiteTopicAddress);
            }
            else
            {
                ShowImprovementHints(
                    participantIndex, horizontalLocation, verticalLocation, terrain);
            }
        }
    }

    public void ShowHelpPopup(GameText topic, bool always = false)
    {
        using var _ = Processor.Journal.Scope(
            $"DisplayHelpPopup(0x{topic.Address:x4})");
        // Unless forced by always, the pop-up appears only when bit 0 of the session preferences
        // is set and Season is negative; && binds tighter than ||.
        if (always || (Owner.World.SessionPreferenceMarkers & 1) != 0 && Owner.World.Season < 0)
        {
            Owner.Words.Clear();
            ushort lineCount = Owner.BlockText.LoadTextFromFile(HelpFileNameSecondAddress, topic);
            Owner.BlockText.ReflowText();
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(
                Screen.Box, 0, 0,
                320, 200, Screen.BackScreenBox,
                0, 0);
            // Box height is 6 pixels per line plus 10: five loaded lines give 40.
            short height = (short)(6 * lineCount + 10);
            Owner.Services.FloodBox(
                Screen.Box, 56, 16,
                208, height, 2);
            Owner.Dialogs.DrawBox(56, 16, 208, height, 10);
            // Typeface 2 is used for both the header and the body, then set back to 1.
            DrawingBox.TypefaceIndex = 2;
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                HelpAdviceHeaderAddress,
                160,
                19,
                0);
            Owner.BlockText.DrawTextChunk(32, 64, 25, 15);
            DrawingBox.TypefaceIndex = 1;
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.VideoCard.RenderImage(
                Screen.BackScreenBox, 0, 0,
                320, 200, Screen.Box,
                0, 0);
            Owner.Startup.ShowMouseCursor();
        }
    }

    public void ShowNotePopup(string header, string text)
    {
        using var _ = Processor.Journal.Scope($"DisplayNotePopup({header})");
        Owner.Words.Set(text);
        // The line count is one more than the number of newlines, so "a\nb" gives 2 and a height
        // of 22. The text is drawn as given, without ReflowText, and the pop-up has no preference
        // check.
        int lineCount = 1;
        foreach (char ch in text) lineCount += ch == '\n' ? 1 : 0;
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(
            Screen.Box, 0, 0,
            320, 200, Screen.BackScreenBox,
            0, 0);
        short height = (short)(6 * lineCount + 10);
        Owner.Services.FloodBox(
            Screen.Box, 56, 16,
            208, height, 2);
        Owner.Dialogs.DrawBox(56, 16, 208, height, 10);
        DrawingBox.TypefaceIndex = 2;
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(header, 160, 19, 0);
        Owner.BlockText.DrawTextChunk(32, 64, 25, 15);
        DrawingBox.TypefaceIndex = 1;
        Owner.Conquest.WaitForKeyPressOrMouseClick();
        Owner.VideoCard.RenderImage(
            Screen.BackScreenBox, 0, 0,
            320, 200, Screen.Box,
            0, 0);
        Owner.Startup.ShowMouseCursor();
    }

    public void ShowHelpPopupForHuman(GameText topic)
    {
        using var _ = Processor.Journal.Scope(
            $"DisplayHelpPopupForHuman(0x{topic.Address:x4})");
        // Appears only on the human participant's turn, loads from error.txt, and uses fill hue 4
        // and frame hue 12.
        if (Turn.Player == (ushort)Owner.World.PersonParticipantIndex)
        {
            Owner.Words.Clear();
            ushort lineCount = Owner.BlockText.LoadTextFromFile(HelpFileNameThirdAddress, topic);
            Owner.BlockText.ReflowText();
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(
                Screen.Box, 0, 0,
                320, 200, Screen.BackScreenBox,
                0, 0);
            short height = (short)(6 * lineCount + 10);
            Owner.Services.FloodBox(
                Screen.Box, 56, 16,
                208, height, 4);
            Owner.Dialogs.DrawBox(56, 16, 208, height, 12);
            DrawingBox.TypefaceIndex = 2;
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                HelpAdviceHeaderSecondAddress,
                160,
                19,
                0);
            Owner.BlockText.DrawTextChunk(32, 64, 25, 15);
            DrawingBox.TypefaceIndex = 1;
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.VideoCard.RenderImage(
                Screen.BackScreenBox, 0, 0,
                320, 200, Screen.Box,
                0, 0);
            Owner.Startup.ShowMouseCursor();
        }
    }

    private void ShowImprovementHints(
        short participantIndex, int horizontalLocation, int verticalLocation, ushort terrain)
    {
        ushort town = Owner.Helpers.FindNearestCity(horizontalLocation, verticalLocation);
        // Hints apply only when the nearest city belongs to this participant and
        // Search.FoundDistance is 1.
        if (town != 0xFFFF &&
            Owner.World.Towns[town].ParticipantIndex == participantIndex &&
            Search.FoundDistance == 1)
        {
            byte improvements = (byte)Owner.MapOperations.ObtainTileImprovements(
                horizontalLocation, verticalLocation);
            EmptyMessage().City((short)town);
            // The city's name is placed in Codes slot 0 before any topic is loaded.
            Owner.Codes.Set(0, Owner.Words.ToString());
            // Bits 1 and 2 of the improvements value must both be clear for terrain 4 (topic
            // "*MINING") and for terrain 1 on a tile CheckCoastalTile accepts (topic "*IRRIGATE").
            if (terrain == 4 && (improvements & 0b0110) == 0)
            {
                ShowHelpPopup(HelpIrrigateTopicAddress);
            }
            if (terrain == 1 &&
                Owner.TurnLogic.CheckCoastalTile(horizontalLocation, verticalLocation) != 0 &&
                (improvements & 0b0110) == 0)
            {
                ShowHelpPopup(HelpIrrigateSecondTopicAddress);
            }
            else if (Tables.TerrainField(terrain, 12) == 1 &&
                (improvements & 0b1000) == 0 && terrain != 11 &&
                Owner.World.Participants[participantIndex].LiveTroops[0] < 2)
            {
                ShowHelpPopup(HelpMineTopicAddress);
            }
        }
    }
}
