/*
 * Runs the text-entry prompts for city, leader and tribe names and the find-city-by-name lookup,
 * all sharing the Owner.Words byte buffer. Each prompt fills and frames a box, draws a caption,
 * seeds or clears Words, and calls PullTextInput. PullTextInput edits Words in place until Enter
 * or Escape and redraws the field through DrawTextInputField. After input, the callers copy Words
 * into town labels or the Names table, or match it against town labels. Prompts that overwrite the
 * full screen copy Screen.Box to BackScreenBox first and copy it back afterwards, with the mouse
 * cursor hidden in between.
 */
using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.UI.CityScreens;

/// <summary>
/// Runs the naming prompts: the city name dialog, the leader and tribe
/// name prompts and the city lookup by name. Each prompt fills a white
/// box, frames it, captions the input and hands over to PullTextInput
/// for the cursor-driven text entry.
/// </summary>
public class CityNamingScreen(IGameEngine owner) : GameComponent(owner), ICityNamingScreen
{
    public ushort ShowCityLabelPrompt(short townIndex)
    {
        // Saves the full 320x200 screen so the prompt can be erased later. Returns PullTextInput's
        // result: 1 for Enter or a pointer action, 0 for Escape.
        using var _ = Processor.Journal.Scope($"DisplayCityLabelPrompt({townIndex})");
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(
            Screen.Box, 0, 0,
            320, 200, Screen.BackScreenBox,
            0, 0);
        ushort result;
        do
        {
            Owner.Services.FloodBox(
                Screen.Box, 80, 80,
                160, 32, 15);
            Owner.Dialogs.DrawBox(80, 80, 160, 32, 11);
            Owner.TextPainter.DrawTextToPrimaryScreen(
                GameTexts.TextCityName,
                88,
                82,
                0);
            // Prepares Words for this town through the message helper before the input field pads
            // and shows it.
            EmptyMessage().City(townIndex);
            // The prompt repeats while Words is empty after trailing-space trimming, so a blank
            // entry re-asks even when Escape was pressed.
            result = PullTextInput(88, 96, 12);
        } while (Owner.Words.Length == 0);

        if (result != 0)
        {
            // The label is rewritten only on Enter. Thirteen bytes are copied: the 12 typed cells
            // and the zero that PullTextInput puts at Words[12]. The stored label string must
            // therefore hold at least 13 characters, or the indexing throws.
            uint labelIndex = Owner.World.Towns[townIndex].LabelIndex;
            var label = Owner.World.TownLabels[labelIndex].ToCharArray();
            for (int index = 0; index < 13; index++)
            {
                label[index] = (char)Owner.Words[index];
            }
            Owner.World.TownLabels[labelIndex] = new string(label);
        }
        Owner.VideoCard.RenderImage(
            Screen.BackScreenBox, 0, 0,
            320, 200, Screen.Box,
            0, 0);
        Owner.Startup.ShowMouseCursor();
        return result;
    }

    public void ShowFoundCityMessage()
    {
        using var _ = Processor.Journal.Scope("DisplayFoundCityMessage()");
        short participantIndex = Owner.World.PersonParticipantIndex;
        Owner.Startup.HideMouseCursor();
        Owner.Services.FloodBox(
            Screen.Box, 158, 88,
            160, 32, 15);
        Owner.Dialogs.DrawBox(158, 88, 160, 32, 11);
        Owner.TextPainter.DrawTextToPrimaryScreen(
            GameTexts.TextYourName,
            166,
            90,
            0);
        Owner.Words.Set(Tables.LeaderName(participantIndex));
        // The return value is ignored, so Escape still stores whatever Words holds, including the
        // seeded leader name or any edits made to it.
        PullTextInput(166, 104, 13);
        Owner.Names.Set(Tables.LeaderName(participantIndex), Owner.Words.ToString());
        Owner.Startup.ShowMouseCursor();
    }

    public void ShowCityFoundedMessage()
    {
        using var _ = Processor.Journal.Scope("DisplayCityFoundedMessage()");
        short participantIndex = Owner.World.PersonParticipantIndex;
        Owner.Startup.HideMouseCursor();
        Owner.Services.FloodBox(
            Screen.Box, 158, 88,
            160, 32, 15);
        Owner.Dialogs.DrawBox(158, 88, 160, 32, 11);
        Owner.TextPainter.DrawTextToPrimaryScreen(
            GameTexts.TextNameOfYourTribe,
            166,
            90,
            0);
        // Seeds the field with the current plural tribe name and allows at most 11 characters.
        Owner.Words.Set(Tables.CivilizationPlural(participantIndex));
        PullTextInput(166, 104, 11);
        Owner.Names.Set(Tables.CivilizationPlural(participantIndex), Owner.Words.ToString());
        // The singular name comes from the plural by dropping one trailing lowercase 's': "Romans"
        // becomes "Roman". A name without a trailing 's' is stored unchanged, and an empty one is
        // skipped by the index check.
        int trimIndex = Owner.Words.Length - 1;
        if (trimIndex >= 0 && Owner.Words[trimIndex] == (byte)'s')
        {
            Owner.Words[trimIndex] = 0;
        }
        Owner.Names.Set(Tables.CivilizationName(participantIndex), Owner.Words.ToString());
        // Writes a zero byte ten bytes past the singular-name address.
        Processor.EmitGlobalByte(
            (ushort)(Tables.CivilizationName(participantIndex) + 10),
            0);
        Owner.Startup.ShowMouseCursor();
    }

    public void ShowNewCityLocation()
    {
        using var _ = Processor.Journal.Scope("DisplayNewCityLocation()");
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(
            Screen.Box, 0, 0,
            320, 200, Screen.BackScreenBox,
            0, 0);
        // 0xFFFF means no live town matched the typed text.
        ushort townIndex = ShowLabelInputBox(0x53CE);
        short participantIndex = Owner.World.PersonParticipantIndex;
        // The view is centred on the town only if the chart-sight bit for the human participant is
        // set at the town's tile. An unseen town is reported the same way as an unknown one.
        if (townIndex != 0xFFFF &&
            (Owner.World.ChartSight[
                Owner.World.Towns[townIndex].Place.X,
                Owner.World.Towns[townIndex].Place.Y] &
                (1 << participantIndex)) != 0)
        {
            Owner.MapOperations.FocusMapView(
                participantIndex,
                Owner.World.Towns[townIndex].Place.X - Viewport.MiddleColumn,
                Owner.World.Towns[townIndex].Place.Y - Viewport.MiddleRow);
        }
        else
        {
            // Only the failure branch restores the saved screen after the message is dismissed.
            Owner.Services.FloodBox(
                Screen.Box, 64, 78,
                224, 10, 15);
            Owner.TextPainter.DrawTextToPrimaryScreen(
                GameTexts.TextUnknownCity,
                82,
                80,
                0);
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.VideoCard.RenderImage(
                Screen.BackScreenBox, 0, 0,
                320, 200, Screen.Box,
                0, 0);
        }
        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>
    /// Matches the typed text against town labels and returns the first live town whose label
    /// starts with it. Returns 0xFFFF when nothing matches.
    /// </summary>
    public ushort ShowLabelInputBox(ushort charactersAddress)
    {
        using var _ = Processor.Journal.Scope(
            $"DisplayLabelInputBox(0x{charactersAddress:x4})");
        Owner.Services.FloodBox(
            Screen.Box, 64, 78,
            224, 24, 15);
        Owner.Dialogs.DrawBox(64, 78, 224, 24, 0);
        Owner.TextPainter.DrawTextToPrimaryScreen((GameText)charactersAddress, 66, 80, 0);
        // Words starts empty, so the field opens blank. Escape is not checked, and the search runs
        // on whatever was typed.
        Owner.Words.Clear();
        PullTextInput(66, 89, 16);
        string buffer = Owner.Words.ToString();
        int length = Owner.Words.Length;
        ushort result = 0xFFFF;
        // Labels are compared in order, and only the first length characters of each label are
        // used. Typing "ro" matches a label "Rome", and an empty entry matches every label. A
        // matching label that no live town uses does not end the search, because the outer loop
        // goes on until result is set.
        for (int label = 0; label < 256 && result == 0xFFFF; label++)
        {
            string townLabel = Owner.World.TownLabels[label];
            string prefix = townLabel.Length > length
                ? townLabel[..length]
                : townLabel;
            if (string.Compare(buffer, prefix, StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                for (int town = 0; town < 128; town++)
                {
                    var current = Owner.World.Towns[town];
                    // A ConditionMarker of 255 marks an unused town slot, so such slots are
                    // skipped. The break leaves only the inner loop; the outer loop's result test
                    // then stops the scan.
                    if (current.ConditionMarker != 255 && current.LabelIndex == label)
                    {
                        result = (ushort)town;
                        break;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>The keyboard-driven cursor loop of the naming screen.</summary>
    public ushort PullTextInput(short horizontalLocation, short verticalLocation, ushort breadth)
    {
        using var _ = Processor.Journal.Scope(
            $"PullTextInput({horizontalLocation}, {verticalLocation}, {breadth})");
        // The white fill is 7 pixels per cell, while the frame is 8 per cell plus 8, one pixel
        // higher and 13 tall.
        Owner.Services.FloodBox(
            Screen.Box, horizontalLocation, verticalLocation,
            7 * breadth, 11, 15);
        Owner.Dialogs.DrawBox(
            horizontalLocation, verticalLocation - 1,
            breadth * 8 + 8, 13, 0);
        DrawingBox.RearHues = 15;
        Writing.Cursor = 0;
        // Stays true until the first key is handled. The first printable key then blanks the whole
        // field, so typing replaces a seeded name, while arrows or Insert first keep it for
        // editing.
        bool typePending = true;
        // Pads Words with spaces up to breadth and terminates it at breadth. With breadth 12 and
        // "Rome", this gives "Rome" plus 8 spaces and a zero at index 12.
        for (ushort pad = Owner.Words.Length; (short)pad < (short)breadth; pad++)
        {
            Owner.Words[pad] = (byte)' ';
        }
        Owner.Words[breadth] = 0;
        DrawTextInputField(horizontalLocation, verticalLocation, breadth);
        ushort result = 1;
        while (true)
        {
            // With no key waiting, the cursor cell is swapped between hues 15 and 11 with 10-tick
            // waits, which makes it blink. The mouse state is then polled.
            if (Owner.Runtime.KeyAvailable() == 0 && Owner.MenuPointerState == 0)
            {
                Owner.VideoCard.SubstituteHue(
                    Screen.Box, Writing.CursorColumn,
                    verticalLocation + 1, Writing.CursorWidth, 10, 15, 11);
                Owner.TextPainter.WaitForTime(10);
                Owner.VideoCard.SubstituteHue(
                    Screen.Box, Writing.CursorColumn,
                    verticalLocation + 1, Writing.CursorWidth, 10, 11, 15);
                if (Owner.Runtime.KeyAvailable() == 0)
                {
                    Owner.TextPainter.WaitForTime(10);
                }
                Owner.Startup.ReadMouseState();
                continue;
            }
            // A nonzero MenuPointerState is taken as Enter.
            ushort key = Owner.MenuPointerState != 0 ? (ushort)13 : (ushort)Owner.Runtime.ReadKey();
            // Extended keys arrive with a zero low byte and their scan code in the high byte; the
            // scan code is kept plus 128 so they stay apart from printable 32–127.
            if ((key & 0xFF) == 0)
            {
                key = (ushort)((key >> 8) + 128);
            }
            if (key == 13)
            {
                break;
            }
            if (key == 27)
            {
                result = 0;
                break;
            }
            // Scan codes 75 and 77 (left and right arrows) become 203 and 205. The cursor stays
            // within 0 to breadth-1.
            if (key == 203 && Writing.Cursor != 0)
            {
                Writing.Cursor--;
            }
            if (key == 205 && breadth - 1 > Writing.Cursor)
            {
                Writing.Cursor++;
            }
            // Insert (scan code 82, so 210) copies the text from the cursor one byte to the right,
            // blanks the cursor cell and re-terminates at breadth. The character pushed past the
            // last cell is lost.
            if (key == 210)
            {
                string rest = Processor.PullText(
                    Machine.Processing.CentralProcessor.AsLinearAddress(
                        Processor.SegmentData.Word,
                        (ushort)(Writing.Cursor + 0xBA06)));
                Owner.Runtime.CopyText(
                    (ushort)(Writing.Cursor + 0xBA07), rest);
                Owner.Words[Writing.Cursor] = (byte)' ';
                Owner.Words[breadth] = 0;
            }
            // Delete (scan code 83, so 211) shifts the text after the cursor one byte left and
            // refills the last cell with a space.
            if (key == 211)
            {
                Owner.Runtime.CopyText(
                    (ushort)(Writing.Cursor + 0xBA06),
                    (ushort)(Writing.Cursor + 0xBA07));
                Owner.Words[breadth - 1] = (byte)' ';
                Owner.Words[breadth] = 0;
            }
            // Backspace does the same shift one position earlier, dropping the character before
            // the cursor, and then moves the cursor back.
            if (key == 8 && Writing.Cursor != 0)
            {
                Owner.Runtime.CopyText(
                    (ushort)(Writing.Cursor + 0xBA05),
                    (ushort)(Writing.Cursor + 0xBA06));
                Owner.Words[breadth - 1] = (byte)' ';
                Owner.Words[breadth] = 0;
                Writing.Cursor--;
            }
            // Printable keys overwrite rather than insert. With "Rome" and the cursor at 1, typing
            // 'A' gives "RAme". At the last cell the cursor stays put, so further keys keep
            // replacing that cell.
            if (key < 128 && key >= 32)
            {
                if (typePending)
                {
                    for (int blank = 0; blank < breadth; blank++)
                    {
                        Owner.Words[blank] = (byte)' ';
                    }
                }
                ushort cursor = Writing.Cursor;
                Owner.Words[cursor] = (byte)key;
                if (breadth - 1 > cursor)
                {
                    Writing.Cursor++;
                }
            }
            typePending = false;
            DrawTextInputField(horizontalLocation, verticalLocation, breadth);
        }
        // Trailing spaces are turned into zeros, so the caller sees the trimmed text and its
        // length.
        for (short trail = (short)(breadth - 1);
             trail >= 0 && Owner.Words[trail] == ' '; trail--)
        {
            Owner.Words[trail] = 0;
        }
        Owner.TurnLogic.WaitForKey();
        return result;
    }

    /// <summary>
    /// Draws each cell as a single character at proportional spacing. It also records the cursor
    /// cell's x position and glyph width for the blink in PullTextInput.
    /// </summary>
    public void DrawTextInputField(
        short horizontalLocation, short verticalLocation, ushort breadth)
    {
        using var _ = Processor.Journal.Scope(
            $"RenderTextInputField({horizontalLocation}, {verticalLocation}, {breadth})");
        horizontalLocation += 2;
        verticalLocation += 2;
        for (short cell = 0; cell < breadth; cell++)
        {
            Owner.Services.FloodBox(
                Screen.Box, horizontalLocation, verticalLocation, 8, 8, 15);
            // Cells at or beyond Words.Length are only blanked and do not advance x. If the cursor
            // sits there, CursorColumn keeps its old value.
            if (Owner.Words.Length > cell)
            {
                // Zeroing the next byte for the render call makes it draw just one character; the
                // byte is restored right after.
                ushort dotIndex = (ushort)(cell + 1);
                byte terminator = Owner.Words[dotIndex];
                Owner.Words[dotIndex] = 0;
                Owner.TextPainter.RenderText(
                    (ushort)(0xBA06 + cell),
                    horizontalLocation, verticalLocation, 0);
                Owner.Words[dotIndex] = terminator;
                ushort typeface = DrawingBox.TypefaceIndex;
                byte glyph = Owner.Words[cell];
                if (cell == (short)Writing.Cursor)
                {
                    Writing.CursorColumn = (ushort)horizontalLocation;
                    Writing.CursorWidth =
                        Owner.VideoCard.ObtainCharacterWidth(typeface, glyph);
                }
                horizontalLocation +=
                    (short)Owner.VideoCard.ObtainCharacterWidth(typeface, glyph);
            }
        }
    }
}
