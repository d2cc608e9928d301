/*
 * Draws framed menus into the screen box and runs a selection loop over them, returning the chosen
 * index or 0xFFFF for none. A public ShowMenu wraps the text in MenuText and hands it to the
 * private ShowMenu. That method calls RunMenu, which measures the text and draws the frame through
 * MeasureAndDrawMenuFrame, then draws the lines through DrawMenuLines; it then polls mouse and
 * keys and moves the highlight with SwapMenuOptionHue. Measuring fills shared data-segment tables:
 * line start offsets at 0x654E and one token byte per choice at 0xDC4A, which DrawMenuLines and
 * the keyboard search read later. Callers set one-shot Menu fields such as DefaultLine,
 * DisabledLines, Options and Footer before a call, and a call that runs the input loop resets them
 * afterward.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.Engine.Painting
{
    /// <summary>
    /// Drawing of dialog boxes.
    /// </summary>
    /// <remarks>
    /// Opens menus and boxes and reads the choice the player makes on the
    /// keyboard or mouse.
    /// </remarks>
    public class DialogPainter : GameComponent, IDialogPainter
    {
        public DialogPainter(IGameEngine owner)
            : base(owner)
        {
        }

        /// <summary>
        /// When true, ShowMenu treats 0x09, 0x4B00 and 0x4D00 as leaving the menu: it returns
        /// 0xFFFF and sets ChoicesIndentTokenDown.
        /// </summary>
        public bool ChoicesIndentTokens { get; set; }

        /// <summary>
        /// ShowMenu only ever sets this to true and nothing here clears it, so a caller that reads
        /// it must reset it itself.
        /// </summary>
        public bool ChoicesIndentTokenDown { get; set; }

        /// <summary>
        /// Reads the menu text from the data segment at charactersAddress; the address also appears
        /// in the journal scope names.
        /// </summary>
        public ushort ShowMenu(
            ushort charactersAddress,
            int horizontalLocation,
            int verticalLocation,
            ushort marker)
        {
            return this.ShowMenu(
                new MenuText(this.Owner, charactersAddress),
                charactersAddress,
                horizontalLocation,
                verticalLocation,
                marker);
        }

        /// <summary>
        /// Builds the menu from a managed string; the fixed 0xE8C0 reaches only the journal scope
        /// names, since the text itself comes from MenuText's own buffer.
        /// </summary>
        public ushort ShowMenu(
            string text,
            int horizontalLocation,
            int verticalLocation,
            ushort marker)
        {
            return this.ShowMenu(
                new MenuText(text),
                unchecked((ushort)0xE8C0),
                horizontalLocation,
                verticalLocation,
                marker);
        }

        /// <summary>
        /// Fills the interior one pixel in from the given corner and draws a two-hue bevel around
        /// it. It then draws an outline in hue 0 one pixel further out, covering breadth + 2 by
        /// altitude + 2. Example: at (10, 20) with breadth 30 and altitude 5, the fill and bevel
        /// start at (11, 21) and the outline spans from (10, 20) to (42, 27).
        /// </summary>
        public void FillBoxWithDoubleShadow(
            int horizontalLocation,
            int verticalLocation,
            int breadth,
            int altitude,
            ushort style)
        {
            // The motif fill is used only for style 7 while Screen.BoxMotif is nonzero; every
            // other case floods the area with the style hue.
            if (style == 7u && this.Screen.BoxMotif != (ushort)0)
            {
                this.Owner.Helpers.FillBoxWithMotif(
                    horizontalLocation + 1,
                    verticalLocation + 1,
                    breadth,
                    altitude);
            }
            else
            {
                this.Owner.Services.FloodBox(
                    this.Screen.Box,
                    horizontalLocation + 1,
                    verticalLocation + 1,
                    breadth,
                    altitude,
                    style);
            }

            // RearHues is left holding the fill style once the box is drawn.
            this.DrawingBox.RearHues = style;
            // By DrawShadowBox's argument order, hue 8 goes to the top and right edges and hue 15
            // to the bottom and left.
            this.DrawShadowBox(
                horizontalLocation + 1,
                verticalLocation + 1,
                breadth,
                altitude,
                15,
                8);
            this.DrawBox(horizontalLocation, verticalLocation, breadth + 2, altitude + 2, 0);
        }

        public void DrawBox(
            int horizontalLocation,
            int verticalLocation,
            int breadth,
            int altitude,
            ushort style)
        {
            // Draws the top, bottom, right and left edges in that order, all in one hue; the far
            // corner is at (horizontalLocation + breadth, verticalLocation + altitude).
            this.Owner.VideoCard.RenderLine(
                this.Screen.Box,
                horizontalLocation,
                verticalLocation,
                horizontalLocation + breadth,
                verticalLocation,
                style);
            this.Owner.VideoCard.RenderLine(
                this.Screen.Box,
                horizontalLocation,
                verticalLocation + altitude,
                horizontalLocation + breadth,
                verticalLocation + altitude,
                style);
            this.Owner.VideoCard.RenderLine(
                this.Screen.Box,
                horizontalLocation + breadth,
                verticalLocation,
                horizontalLocation + breadth,
                verticalLocation + altitude,
                style);
            this.Owner.VideoCard.RenderLine(
                this.Screen.Box,
                horizontalLocation,
                verticalLocation,
                horizontalLocation,
                verticalLocation + altitude,
                style);
        }

        /// <summary>
        /// Like DrawBox but two-hued: the top and right edges use firstStyle, the bottom and left
        /// use style. Draw order matters at the corners: the right edge, drawn after the bottom,
        /// can overwrite its end, and the left edge starts one row down so it leaves the top-left
        /// corner to the top edge.
        /// </summary>
        public void DrawShadowBox(
            int horizontalLocation,
            int verticalLocation,
            int breadth,
            int altitude,
            ushort style,
            ushort firstStyle)
        {
            this.Owner.VideoCard.RenderLine(
                this.Screen.Box,
                horizontalLocation,
                verticalLocation,
                horizontalLocation + breadth,
                verticalLocation,
                firstStyle);
            this.Owner.VideoCard.RenderLine(
                this.Screen.Box,
                horizontalLocation,
                verticalLocation + altitude,
                horizontalLocation + breadth,
                verticalLocation + altitude,
                style);
            this.Owner.VideoCard.RenderLine(
                this.Screen.Box,
                horizontalLocation + breadth,
                verticalLocation,
                horizontalLocation + breadth,
                verticalLocation + altitude,
                firstStyle);
            this.Owner.VideoCard.RenderLine(
                this.Screen.Box,
                horizontalLocation,
                verticalLocation + 1,
                horizontalLocation,
                verticalLocation + altitude,
                style);
        }

        /// <summary>
        /// Reads a key through Runtime.ReadKey and folds each listed pair onto one code, so
        /// ShowMenu compares against a single value; for example 0x487E and 0x4800 both return
        /// 0x4800. Any other code returns its low byte when that byte is nonzero, so 0x1C0D becomes
        /// 0x0D, while 0x2300 keeps its full value.
        /// </summary>
        public ushort ReadNavigationKey()
        {
            using var scope = this.Processor.Journal.Scope("ObtainNavigationKey()");

            ushort i = unchecked((ushort)this.Owner.Runtime.ReadKey());
            return i switch
            {
                0x4800 or 0x487E => 0x4800,
                0x4900 => 0x4900,
                0x4D00 or 0xF400 => 0x4D00,
                0x5100 => 0x5100,
                0x5000 or 0x5060 => 0x5000,
                0x4F00 => 0x4F00,
                0x4B00 or 0x4B7C => 0x4B00,
                0x4700 or 0x475C => 0x4700,
                0x4838 => 0x4838,
                0x4939 => 0x4939,
                0x4D36 or 0x4D46 => 0x4D36,
                0x5133 => 0x5133,
                0x5032 => 0x5032,
                0x4F31 => 0x4F31,
                0x4B34 or 0x4B43 => 0x4B34,
                0x4737 => 0x4737,
                // default -> low byte, or the key itself if the low byte is zero
                _ => (ushort)((i & 0xFF) != 0 ? i & 0xFF : i),
            };
        }

        /// <summary>
        /// Runs one full menu: an optional key wait, layout and drawing through RunMenu, then a
        /// loop that polls mouse and keyboard until a choice is confirmed or the menu is left. The
        /// result counts from the first choice line. It is 0xFFFF when the menu is cancelled, when
        /// the choice is out of range, for MoreBox or AnyKey menus, and when a redraw was pending.
        /// </summary>
        private ushort ShowMenu(
            MenuText text,
            ushort charactersAddress,
            int horizontalLocation,
            int verticalLocation,
            ushort marker)
        {
            using var scope = this.Processor.Journal.Scope(
                $"DisplayMenu(0x{charactersAddress:x4}, {horizontalLocation}, {verticalLocation}, {marker})");

            // A nonzero marker calls TurnLogic.WaitForKey before anything is drawn.
            if (marker != 0)
            {
                this.Owner.TurnLogic.WaitForKey();
            }

            // previousChoice 0xFFFF means no line is highlighted yet, so the first pass of the
            // loop highlights selectedChoice because the two differ.
            ushort previousChoice = 0xFFFF;
            ushort selectedChoice = 0;

            this.Menu.MouseUsed = 0;
            this.Menu.HelpTopic = 0;
            // DefaultLine 0xFFFF means no preset, which leaves the initial selection at 0.
            if (this.Menu.DefaultLine != 0xFFFF)
            {
                selectedChoice = this.Menu.DefaultLine;
            }

            // FirstChoice is reset so that measuring can record the line index of the first choice
            // line; Measuring 1 makes RunMenu measure and draw the frame.
            this.Menu.FirstChoice = 0xFFFF;
            this.Menu.Measuring = 1;

            ushort typeface = this.DrawingBox.TypefaceIndex;
            // A 9-pixel font is laid out on 8-pixel lines, and an active King.Mood forces 8 as
            // well; MeasureAndDrawMenuFrame repeats the same rule, so both agree on LineHeight.
            ushort charactersHeight = this.Owner.VideoCard.ObtainTextHeight(typeface);
            if (charactersHeight == 9)
            {
                charactersHeight--;
            }

            if (this.King.Mood != 0xFFFF)
            {
                charactersHeight = 8;
            }

            this.Menu.LineHeight = charactersHeight;
            // boxStyle is the background hue swapped with 11 when a line is highlighted; skipStyle
            // is a second hue swapped with 3, or 0xFFFF for no second swap.
            ushort boxStyle = 7;
            ushort skipStyle = 22;
            // Only a menu at exactly vertical location 139 uses 8 as its second swap hue.
            if (verticalLocation == 139)
            {
                skipStyle = 8;
            }
            else if ((verticalLocation & 1) != 0)
            {
                // For an odd vertical location MeasureAndDrawMenuFrame draws no frame, so the
                // background hue is sampled from screen 0 at the corner and again 12 pixels in on
                // both axes. If either sample is 15, 15 is used, and the second swap is turned
                // off.
                ushort dotColor = this.Owner.VideoCard.ObtainDot(0, horizontalLocation, verticalLocation);
                if (dotColor != 15)
                {
                    ushort color = this.Owner.VideoCard.ObtainDot(0, horizontalLocation + 12, verticalLocation + 12);
                    if (color == 15)
                    {
                        dotColor = color;
                    }
                }

                boxStyle = dotColor;
                skipStyle = 0xFFFF;
            }

            // Non-choice text and the confirmation flash use hue 3 on a hue-15 background and 15
            // on any other.
            this.Menu.FlashHue = boxStyle == 15 ? (ushort)3 : (ushort)15;
            // In VideoGraphicsMode 0 the second hue swap is skipped entirely.
            if (this.Screen.VideoGraphicsMode == 0)
            {
                skipStyle = 0xFFFF;
            }

            // Captured before RunMenu; measuring sets LineHeight by the same rule, so the value
            // stays the same.
            ushort highlightHeight = this.Menu.LineHeight;

            this.Owner.Startup.HideMouseCursor();
            // DefaultLine is passed as the shown choice; DrawMenuLines only consults it when
            // Measuring is 0.
            this.RunMenu(text, charactersAddress, horizontalLocation, verticalLocation, this.Menu.DefaultLine);
            this.Owner.Startup.ShowMouseCursor();

            // When Screen.DialogNeedsRedraw is set, the flag is cleared and the menu returns
            // 0xFFFF at once. This path skips the input loop and also skips the reset of the
            // one-shot Menu settings below.
            if (this.Screen.DialogNeedsRedraw != 0)
            {
                this.Screen.DialogNeedsRedraw = 0;
                selectedChoice = 0xFFFF;
            }
            else
            {
                // mouseReady latches once any button state is seen; after that every pass follows
                // the mouse, and the keyboard branch is no longer reached.
                bool mouseReady = false;
                bool done = false;
                while (!done)
                {
                    // While King.Mood is set, Audience.ChoreographKingSpeaking runs once on each
                    // pass of the loop.
                    if (this.King.Mood != 0xFFFF)
                    {
                        this.Owner.Audience.ChoreographKingSpeaking();
                    }

                    this.Menu.Measuring = 0;
                    // MenuPointerState is cleared before ReadMouseState, so it is nonzero only
                    // when that read sets it.
                    this.Owner.MenuPointerState = 0;
                    this.Owner.Startup.ReadMouseState();
                    if (this.Owner.MenuPointerState != 0 || mouseReady)
                    {
                        this.Menu.MouseUsed = 1;
                        mouseReady = true;
                        // State 2 also flags a help request, while the selection is still taken
                        // from the pointer position.
                        if (this.Owner.MenuPointerState == 2)
                        {
                            this.Menu.HelpTopic = 1;
                        }

                        // The pointer row is measured from the first text row (verticalLocation +
                        // 4), turned into a line index with LineHeight, and shifted by FirstChoice
                        // so heading lines above the choices do not count.
                        ushort mouseLine =
                            (ushort)((short)this.Owner.MenuPointerVertical - (short)verticalLocation - 4);
                        selectedChoice = (ushort)(this.DivideWords(
                                                      mouseLine,
                                                      this.Menu.LineHeight) -
                                                  (short)this.Menu.FirstChoice);
                        // A pointer left of the box or right of Menu.RightEdge selects nothing.
                        if (horizontalLocation > (short)this.Owner.MenuPointerHorizontal ||
                            (short)this.Owner.MenuPointerHorizontal > (short)this.Menu.RightEdge)
                        {
                            selectedChoice = 0xFFFF;
                        }

                        // Bit (choice & 31) of DisabledLines marks a disabled line. Hovering one
                        // keeps the previous highlight, while a button state of 0 over a line that
                        // is not disabled ends the loop with that choice.
                        if ((1 << (selectedChoice & 0x1F) & this.Menu.DisabledLines) != 0)
                        {
                            selectedChoice = previousChoice;
                        }
                        else if (this.Owner.MenuPointerState == 0)
                        {
                            done = true;
                        }
                    }
                    else if (this.Owner.Runtime.KeyAvailable() != 0)
                    {
                        ushort key = this.ReadNavigationKey();
                        if (this.ChoicesIndentTokens &&
                            (key == 0x0009 || key == 0x4B00 || key == 0x4D00))
                        {
                            this.ChoicesIndentTokenDown = true;

                            selectedChoice = 0xFFFF;
                            done = true;
                        }
                        else if (key == 0x20 || key == 0x0D)
                        {
                            // 0x20 and 0x0D confirm the current line only when it is not disabled;
                            // otherwise the key is ignored.
                            if ((1 << (selectedChoice & 0x1F) & this.Menu.DisabledLines) == 0)
                            {
                                done = true;
                            }
                        }
                        else if (key == 0x1B)
                        {
                            // 0x1B leaves the menu with no choice.
                            selectedChoice = 0xFFFF;
                            done = true;
                        }
                        else if (key == 0x2300)
                        {
                            // 0x2300 confirms the current line as a help request; HelpTopic is
                            // cleared again below if the line turns out invalid.
                            this.Menu.HelpTopic = 1;

                            done = true;
                        }
                        else if (key == 0x2F00)
                        {
                            // Attempt to emulate the original game, which does beep when switching between sound effect on/off via alt-S, but does not beep when enabling sound effect.
                            this.Owner.World.SessionPreferenceMarkers ^= 0x10;

                            if ((this.Owner.World.SessionPreferenceMarkers & 0x10) == 0)
                            {
                                this.Owner.Services.PerformSound(1, 0);
                            }
                        }
                        else if (key == 0x4800)
                        {
                            // Moving up stops at choice 0 without wrapping; a selection of 0xFFFF
                            // is -1 as a short, so the key does nothing then.
                            if ((short)selectedChoice > 0)
                            {
                                selectedChoice--;
                            }
                        }
                        else if (key == 0x5000)
                        {
                            // Moving down stops at the last choice, ChoiceCount - 1; from 0xFFFF
                            // (-1 as a short) it moves to 0.
                            if ((short)selectedChoice < (short)(this.Menu.ChoiceCount - 1))
                            {
                                selectedChoice++;
                            }
                        }
                        else
                        {
                            // Any other key jumps to the next choice after the current one whose
                            // token matches the key on the low five bits, so 0x41 and 0x61 both
                            // match a token of 0x41. From 0xFFFF the search starts at slot 0, and
                            // it stops at slot 31 without wrapping. Slots holding 0xFF have no
                            // token.
                            for (ushort i = (ushort)(selectedChoice + 1); (short)i < 32; i++)
                            {
                                byte availableChar = this.Processor.PullByte(
                                    this.Processor.SegmentData.Word,
                                    (ushort)(i + 0xDC4A));
                                if (availableChar != 0xFF)
                                {
                                    if ((availableChar & 0x1F) == (key & 0x1F))
                                    {
                                        selectedChoice = i;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Out-of-range selections, and every selection in a MoreBox or AnyKey menu,
                    // become 0xFFFF, so those menus never highlight a line and always return
                    // 0xFFFF.
                    bool invalidChoice =
                        (short)selectedChoice < 0 ||
                        (short)selectedChoice >= (short)this.Menu.ChoiceCount;
                    if (invalidChoice || this.Menu.MoreBox != 0 || this.Menu.AnyKey != 0)
                    {
                        selectedChoice = 0xFFFF;
                    }

                    // Only a change of selection repaints: the old line loses its highlight before
                    // the new one gains it, and SwapMenuOptionHue ignores 0xFFFF on either side.
                    if (selectedChoice != previousChoice)
                    {
                        this.Owner.Startup.HideMouseCursor();
                        this.SwapMenuOptionHue(
                            horizontalLocation,
                            verticalLocation,
                            previousChoice,
                            highlightHeight,
                            boxStyle,
                            skipStyle,
                            false);
                        this.SwapMenuOptionHue(
                            horizontalLocation,
                            verticalLocation,
                            selectedChoice,
                            highlightHeight,
                            boxStyle,
                            skipStyle,
                            true);
                        previousChoice = selectedChoice;
                        this.Owner.Startup.ShowMouseCursor();
                    }
                }

                // A cancelled menu drops any pending help request.
                if (selectedChoice == 0xFFFF)
                {
                    this.Menu.HelpTopic = 0;
                }
                else
                {
                    this.Owner.Startup.HideMouseCursor();
                    // In VideoGraphicsMode 0 the confirmed line flashes by changing its highlight
                    // hue 11 to FlashHue before the WaitForTime(20) pause. A help request uses
                    // 0xB, which equals the highlight hue, so its line is left as it was.
                    if (this.Screen.VideoGraphicsMode == 0)
                    {
                        byte flashHue = this.Menu.HelpTopic == 0
                            ? (byte)this.Menu.FlashHue
                            : (byte)0xB;
                        this.Owner.VideoCard.SubstituteHue(
                            this.Screen.Box,
                            horizontalLocation + 3,
                            ((short)selectedChoice + (short)this.Menu.FirstChoice) * (short)this.Menu.LineHeight + verticalLocation + 4,
                            (short)this.Menu.Width + 5,
                            (int)(short)highlightHeight,
                            (byte)11,
                            flashHue);
                    }

                    this.Owner.TextPainter.WaitForTime(20);
                    this.Owner.Startup.ShowMouseCursor();
                }

                // These one-shot settings last for a single menu, so any that a caller needs must
                // be set again before each ShowMenu; MoreBox is not reset here.
                this.Screen.DialogStyle = 0xFFFF;
                this.Menu.DefaultLine = 0xFFFF;
                this.Menu.Footer = 0;
                this.Menu.AnyKey = 0;
                this.Menu.DisabledLines = 0;
                this.Menu.Options = 0;
            }

            return selectedChoice;
        }

        /// <summary>
        /// Toggles the highlight of one choice row by swapping hues inside it: highlighting turns
        /// backHue into 11 and shadowHue into 3, and unhighlighting reverses both; choice 0xFFFF
        /// does nothing.
        /// </summary>
        private void SwapMenuOptionHue(
            int horizontalLocation,
            int verticalLocation,
            ushort choice,
            ushort highlightHeight,
            ushort backHue,
            ushort shadowHue,
            bool highlight)
        {
            if (choice == 0xFFFF)
            {
                return;
            }

            // The row begins at the text top (verticalLocation + 4) plus the choice's absolute
            // line times LineHeight. For example, choice 2 with FirstChoice 1, LineHeight 8 and
            // verticalLocation 40 gives (2 + 1) * 8 + 40 + 4 = 68. The width Menu.Width + 5,
            // starting at horizontalLocation + 3, spans the text column.
            int currentLine = ((short)choice + (short)this.Menu.FirstChoice) * (short)this.Menu.LineHeight + verticalLocation + 4;
            int currentWidth = (short)this.Menu.Width + 5;
            this.Owner.VideoCard.SubstituteHue(
                this.Screen.Box,
                horizontalLocation + 3,
                currentLine,
                currentWidth,
                (int)(short)highlightHeight,
                highlight ? (byte)backHue : (byte)11,
                highlight ? (byte)11 : (byte)backHue);
            // The second swap runs only when a shadow hue was chosen; 0xFFFF turns it off.
            if (shadowHue != 0xFFFF)
            {
                this.Owner.VideoCard.SubstituteHue(
                    this.Screen.Box,
                    horizontalLocation + 3,
                    currentLine,
                    currentWidth,
                    (int)(short)highlightHeight,
                    highlight ? (byte)shadowHue : (byte)3,
                    highlight ? (byte)3 : (byte)shadowHue);
            }
        }

        /// <summary>
        /// Clears Menu.LineOffsets, measures and frames the menu only when Menu.Measuring is 1,
        /// then draws the lines. Measuring must come first, because DrawMenuLines reads the line
        /// table and LineCount that it fills.
        /// </summary>
        private void RunMenu(
            MenuText text,
            ushort charactersAddress,
            int horizontalLocation,
            int verticalLocation,
            ushort shownChoice)
        {
            using var scope = this.Processor.Journal.Scope(
                $"OperateMenu(0x{charactersAddress:x4}, {horizontalLocation}, {verticalLocation}, {shownChoice})");

            this.Menu.LineOffsets = 0;
            if (this.Menu.Measuring == 1)
            {
                this.MeasureAndDrawMenuFrame(text, horizontalLocation, verticalLocation);
            }

            this.DrawMenuLines(text, horizontalLocation, verticalLocation, shownChoice);
        }

        /// <summary>
        /// Scans the text once to find line starts, the widest line, the choice count and
        /// per-choice tokens. It then sizes and draws the frame, an optional caption with picture,
        /// the help footer and the more box. A line is a choice when its first byte is 0x20 or
        /// 0x5F, and the byte after that becomes the choice's token.
        /// </summary>
        private void MeasureAndDrawMenuFrame(
            MenuText text,
            int horizontalLocation,
            int verticalLocation)
        {
            ushort typeface = this.DrawingBox.TypefaceIndex;
            ushort charactersHeight = this.Owner.VideoCard.ObtainTextHeight(typeface);
            if (charactersHeight == 9)
            {
                charactersHeight--;
            }

            if (this.King.Mood != 0xFFFF)
            {
                charactersHeight = 8;
            }

            this.Menu.LineHeight = charactersHeight;
            // All 32 token slots start at 0xFF, which the keyboard search in ShowMenu treats as no
            // token.
            for (ushort i = 0; i < 32; i++)
            {
                this.Processor.EmitByte(this.Processor.SegmentData.Word, (ushort)(i + 0xDC4A), 0xFF);
            }

            ushort choiceCounter = 0;
            ushort lineWidth = 0;
            ushort characterIndex = 0;
            this.Menu.LineCount = 0;
            this.Menu.Width = 0;
            while (text.Length > characterIndex)
            {
                byte ch = text[characterIndex];
                // A 0x0A ends a line: its width may widen Menu.Width, and the start of the next
                // line is stored as word LineCount of the table at 0x654E. For the text
                // "Ab\n_Go\n", the newline at index 2 stores 3 as entry 1, and the one at index 6
                // stores 7 as entry 2.
                if (ch == 0x0A)
                {
                    if ((short)lineWidth > (short)this.Menu.Width)
                    {
                        this.Menu.Width = lineWidth;
                    }

                    lineWidth = 0;
                    ushort lineCount = (ushort)(this.Menu.LineCount + 1);
                    this.Menu.LineCount = lineCount;
                    this.Processor.EmitWord(
                        this.Processor.SegmentData.Word,
                        (ushort)((lineCount << 1) + 0x654E),
                        (ushort)(characterIndex + 1));
                }
                else
                {
                    // The choice check runs while lineWidth is still 0, normally at the first byte
                    // of a line; choices beyond 32 are counted but get no token.
                    if (lineWidth == 0)
                    {
                        if (ch == 0x20 || ch == 0x5F)
                        {
                            if ((short)choiceCounter < 32)
                            {
                                byte optionToken = text[characterIndex + 1];
                                this.Processor.EmitByte(
                                    this.Processor.SegmentData.Word,
                                    (ushort)(choiceCounter + 0xDC4A),
                                    optionToken);
                            }

                            // FirstChoice keeps the line index of the first choice line, which the
                            // mouse and row arithmetic in ShowMenu and SwapMenuOptionHue rely on.
                            if (this.Menu.FirstChoice == 0xFFFF)
                            {
                                this.Menu.FirstChoice = this.Menu.LineCount;
                            }

                            choiceCounter++;
                        }
                    }

                    ushort characterTypeface = this.DrawingBox.TypefaceIndex;
                    // Line width is the sum of per-character widths in the current typeface,
                    // including the choice marker byte.
                    lineWidth += this.Owner.VideoCard.ObtainCharacterWidth(characterTypeface, ch);
                }

                characterIndex++;
            }

            // LineCount is bounded so the lines fit above row 192; for example, at
            // verticalLocation 100 with LineHeight 8, (192 - 100) / 8 allows 11 lines.
            short lineCount2 = (short)this.Owner.Helpers.ClampValue(
                (short)this.Menu.LineCount,
                0,
                (192 - verticalLocation) / (short)this.Menu.LineHeight);
            this.Menu.LineCount = (ushort)lineCount2;
            // RightEdge lies 8 pixels past the widest line; lowerEdge lies 6 below the last
            // counted line, plus 2 more with a footer.
            ushort rightEdge = (ushort)(horizontalLocation + this.Menu.Width + 8);
            this.Menu.RightEdge = rightEdge;
            ushort lowerEdge = (ushort)(this.MultiplyWords(
                                            (ushort)lineCount2,
                                            this.Menu.LineHeight) +
                                        verticalLocation + 6);
            if (this.Menu.Footer != 0)
            {
                lowerEdge += 2;
            }

            // When the text does not end in 0x0A, ChoiceCount is one less than the number of
            // choice lines counted.
            ushort length = text.Length;
            if (text[length - 1] != 0x0A)
            {
                choiceCounter--;
            }

            this.Menu.ChoiceCount = choiceCounter;
            // Only an even verticalLocation gets a frame here; for odd ones ShowMenu samples the
            // existing background instead.
            if ((verticalLocation & 1) == 0)
            {
                ushort dialogStyle = this.Screen.DialogStyle;
                // DialogStyle 0xFFFF gives a plain framed box. Any other value draws a captioned
                // frame with a picture at its left, naming the caption through a word pointer
                // table at 0x2FA6 indexed by DialogStyle.
                if (dialogStyle == 0xFFFF)
                {
                    this.FillBoxWithDoubleShadow(
                        horizontalLocation,
                        verticalLocation,
                        (short)this.Menu.RightEdge - horizontalLocation,
                        (short)lowerEdge - verticalLocation,
                        7);
                }
                else
                {
                    var dialogStyleName = this.Processor.PullText(CentralProcessor.AsLinearAddress(
                        this.Processor.SegmentData.Word,
                        this.Processor.PullWord(
                            this.Processor.SegmentData.Word,
                            (ushort)((dialogStyle << 1) + 0x2FA6))));
                    // Styles up to 2 as a signed value get " report:" appended, and for those
                    // styles the picture comes from a word table at 0xDF62 instead of being cut
                    // from PictureScreenBox.
                    if ((short)dialogStyle <= 2)
                    {
                        dialogStyleName = dialogStyleName + " report:";
                    }

                    ushort styleLabelWidth = (ushort)this.Owner.TextPainter.MeasureTextWidth(dialogStyleName);
                    ushort captionRightEdge = (ushort)(horizontalLocation + styleLabelWidth + 8);
                    // The frame widens to fit the caption when the caption is longer than the menu
                    // text.
                    if ((short)this.Menu.RightEdge < (short)captionRightEdge)
                    {
                        this.Menu.RightEdge = captionRightEdge;
                    }

                    ushort heightBelowVerticalLocation = (ushort)((short)lowerEdge - verticalLocation);
                    // The captioned frame reaches 42 pixels left of the text and 8 above it, and
                    // its height is clamped between 61 and 999.
                    short frameHeight = (short)this.Owner.Helpers.ClampValue(
                        (short)heightBelowVerticalLocation + 8,
                        61,
                        999);
                    this.FillBoxWithDoubleShadow(
                        horizontalLocation - 42,
                        verticalLocation - 8,
                        (short)this.Menu.RightEdge - horizontalLocation + 42,
                        frameHeight,
                        7);
                    // For tall frames the cut picture moves down: 70 rows below verticalLocation
                    // gives an offset of 18 and a picture top at verticalLocation + 11.
                    short pictureTopOffset = (short)(heightBelowVerticalLocation - 52);
                    if ((short)dialogStyle <= 2)
                    {
                        this.Owner.Services.DrawPictureToScreen(
                            this.Screen.Box,
                            horizontalLocation - 40,
                            verticalLocation - 5,
                            this.Processor.PullWord(
                                this.Processor.SegmentData.Word,
                                (ushort)((dialogStyle << 1) + 0xDF62)));
                    }
                    else if (pictureTopOffset > 0)
                    {
                        // Each style above 2 uses its own 40 by 60 cell of PictureScreenBox at x =
                        // 40 * style + 40 on row 140, so style 3 starts at x 160.
                        this.Owner.VideoCard.RenderImage(
                            this.Screen.PictureScreenBox,
                            40 * (short)dialogStyle + 40,
                            140,
                            40,
                            60,
                            this.Screen.Box,
                            horizontalLocation - 40,
                            pictureTopOffset - 1 +
                            verticalLocation - 6);
                    }
                    else
                    {
                        this.Owner.VideoCard.RenderImage(
                            this.Screen.PictureScreenBox,
                            40 * dialogStyle + 40,
                            140,
                            40,
                            60,
                            this.Screen.Box,
                            horizontalLocation - 40,
                            verticalLocation - 6);
                    }

                    // The caption is drawn in hue 15 just above the text area, at verticalLocation
                    // - 4.
                    this.Owner.TextPainter.DrawTextToPrimaryScreen(
                        dialogStyleName,
                        horizontalLocation + 5,
                        verticalLocation - 4,
                        15);
                    this.Owner.TextPainter.MeasureTextWidth(dialogStyleName);
                    this.Owner.VideoCard.RenderLine(
                        this.Screen.Box,
                        horizontalLocation + 5,
                        verticalLocation + 3,
                        horizontalLocation + 5,
                        verticalLocation + 3,
                        11);
                }
            }

            // The footer text is drawn in typeface 2 near the lower right corner, and the previous
            // typeface is put back so later text is unaffected.
            if (this.Menu.Footer != 0)
            {
                ushort savedTypeface = this.DrawingBox.TypefaceIndex;
                this.DrawingBox.TypefaceIndex = 2;
                this.Owner.TextPainter.DrawTextToPrimaryScreen(
                    GameTexts.TextHelpAvailable,
                    (short)this.Menu.RightEdge - 74,
                    (short)lowerEdge - 4,
                    10);
                this.DrawingBox.TypefaceIndex = savedTypeface;
            }

            // A MoreBox menu gets a 20 by 10 box in its lower right corner, with the text from
            // 0x2FCE drawn inside.
            if (this.Menu.MoreBox != 0)
            {
                this.Owner.TextPainter.RenderText(
                    0x2FCE,
                    (ushort)((ushort)this.Menu.RightEdge - 17),
                    (ushort)((ushort)lowerEdge - 8),
                    11);
                this.DrawBox(
                    (short)this.Menu.RightEdge - 20,
                    (short)lowerEdge - 10,
                    20,
                    10,
                    11);
            }
        }

        /// <summary>
        /// Draws each measured line by putting a 0 over its 0x0A, drawing it, then writing the 0x0A
        /// back, so the text is unchanged afterward. lowerChoice is the choice index of the current
        /// line: 0 when the first line is a choice and -1 otherwise. It rises by one before each
        /// following line that starts with 0x20 or 0x5F.
        /// </summary>
        private void DrawMenuLines(
            MenuText text,
            int horizontalLocation,
            int verticalLocation,
            ushort shownChoice)
        {
            byte ch = text[0];
            short lowerChoice = ch == 0x20 || ch == 0x5F ? (short)0 : (short)-1;
            this.DrawingBox.ForegroundHues = this.Menu.FlashHue;
            for (ushort lineIndex = 0; (short)lineIndex < (short)this.Menu.LineCount; lineIndex++)
            {
                bool displaysCaption = true;
                // When Menu.Measuring is 0, only lines whose choice index lies within one of
                // shownChoice are drawn.
                if (this.Menu.Measuring == 0 &&
                    this.Owner.Runtime.AbsoluteValue((short)(shownChoice - lowerChoice)) >= 2)
                {
                    displaysCaption = false;
                }

                if (displaysCaption)
                {
                    ushort lineOffset = (ushort)(lineIndex << 1);
                    // The next line's start offset minus one is the position of this line's 0x0A.
                    ushort lineEnd = this.Processor.PullWord(
                        this.Processor.SegmentData.Word,
                        (ushort)(lineOffset + 25934 + 2));
                    text[lineEnd - 1] = 0;
                    // A choice whose bit is set in Menu.Options is drawn with its first byte
                    // replaced by 0x5E, and that byte is written back as 0x20 afterward; disabled
                    // choices are tinted 3 and enabled ones 0.
                    if (lowerChoice >= 0 && (1 << (lowerChoice & 0x1F) & this.Menu.Options) != 0)
                    {
                        ushort firstChar = this.Processor.PullWord(
                            this.Processor.SegmentData.Word,
                            (ushort)(lineOffset + 25934));
                        text[firstChar] = 0x5E;
                        var tintHue = (ushort)(
                            (1 << (lowerChoice & 0x1F) & this.Menu.DisabledLines) != 0 ? 3 : 0);
                        this.Owner.TextPainter.DrawTextToPrimaryScreen(
                            text.From(firstChar),
                            horizontalLocation + 5,
                            (short)lineIndex * (short)this.Menu.LineHeight + verticalLocation + 5,
                            tintHue);
                        text[this.Processor.PullWord(
                            this.Processor.SegmentData.Word,
                            (ushort)(lineOffset + 25934))] = 0x20;
                    }
                    else
                    {
                        // Non-choice lines in fonts taller than 9 pixels get a hue-0 copy one row
                        // lower, beneath the FlashHue text drawn next.
                        if (lowerChoice < 0 && (short)this.Menu.LineHeight > 9)
                        {
                            this.Owner.TextPainter.DrawTextToPrimaryScreen(
                                text.From(this.Processor.PullWord(
                                    this.Processor.SegmentData.Word,
                                    (ushort)(lineOffset + 25934))),
                                horizontalLocation + 5,
                                (short)lineIndex * (short)this.Menu.LineHeight + verticalLocation + 6,
                                0);
                        }

                        ushort captionTint;
                        if (lowerChoice < 0)
                        {
                            captionTint = this.Menu.FlashHue;
                        }
                        else
                        {
                            captionTint = (ushort)(
                                (1 << (lowerChoice & 0x1F) & this.Menu.DisabledLines) != 0 ? 3 : 0);
                        }

                        this.Owner.TextPainter.DrawTextToPrimaryScreen(
                            text.From(this.Processor.PullWord(
                                this.Processor.SegmentData.Word,
                                (ushort)(lineOffset + 25934))),
                            horizontalLocation + 5,
                            (short)lineIndex * (short)this.Menu.LineHeight + verticalLocation + 5,
                            captionTint);
                    }

                    ushort restoredEnd = this.Processor.PullWord(
                        this.Processor.SegmentData.Word,
                        (ushort)(lineOffset + 25934 + 2));
                    text[restoredEnd - 1] = 0x0A;
                }

                // Checks the first byte of the next line, so the choice counter is advanced before
                // that line is handled.
                ushort index = this.Processor.PullWord(
                    this.Processor.SegmentData.Word,
                    (ushort)((lineIndex << 1) + 0x654E + 2));
                byte ch2 = text[index];
                if (ch2 == 0x20 || ch2 == 0x5F)
                {
                    lowerChoice++;
                }
            }
        }

        /// <summary>
        /// Gives the menu code one byte-indexed view of zero-terminated text held in one of three
        /// places. These are its own buffer built from a string, the game's Words store when the
        /// address lies within 768 bytes from 0xBA06, or processor memory in the data segment
        /// otherwise. Writes go to the same place, which is how DrawMenuLines marks and restores
        /// lines in the source text.
        /// </summary>
        private sealed class MenuText
        {
            private readonly IGameEngine game;
            private readonly ushort address;
            private readonly int bufferIndex;
            private readonly byte[] own;

            public MenuText(IGameEngine game, ushort address)
            {
                this.game = game;
                this.address = address;
                // For example, 0xBA10 maps to Words index 10, while 0xB000 and 0xBD06 fall outside
                // and use processor memory.
                int i = address - 0xBA06;
                this.bufferIndex = i >= 0 && i < 768 ? i : -1;
            }

            public MenuText(string text)
            {
                // Each character is cut to its low byte, and the extra final byte stays 0 as the
                // terminator.
                this.own = new byte[text.Length + 1];
                for (int i = 0; i < text.Length; i++)
                {
                    this.own[i] = (byte)text[i];
                }
            }

            /// <summary>
            /// Length counts bytes up to the first 0, so a 0 written into the text shortens it
            /// until the byte is restored.
            /// </summary>
            public ushort Length => (ushort)this.From(0).Length;

            public byte this[int index]
            {
                get
                {
                    if (this.own != null)
                    {
                        // Outside the own buffer, reads give 0 and writes are dropped.
                        return index >= 0 && index < this.own.Length ? this.own[index] : (byte)0;
                    }

                    return this.bufferIndex >= 0
                        ? this.game.Words[this.bufferIndex + index]
                        : this.game.Processor.PullByte(this.game.Processor.SegmentData.Word, (ushort)(this.address + index));
                }

                set
                {
                    if (this.own != null)
                    {
                        if (index >= 0 && index < this.own.Length)
                        {
                            this.own[index] = value;
                        }
                    }
                    else if (this.bufferIndex >= 0)
                    {
                        this.game.Words[this.bufferIndex + index] = value;
                    }
                    else
                    {
                        this.game.Processor.EmitByte(this.game.Processor.SegmentData.Word, (ushort)(this.address + index), value);
                    }
                }
            }

            /// <summary>
            /// Returns the text from index up to the next 0. For the own buffer the bytes are read
            /// as Latin-1, and an index outside the buffer gives an empty string.
            /// </summary>
            public string From(int index)
            {
                if (this.own != null)
                {
                    int length = index;
                    while (length >= 0 && length < this.own.Length && this.own[length] != 0)
                    {
                        length++;
                    }

                    return index >= 0 && index < this.own.Length
                        ? System.Text.Encoding.Latin1.GetString(this.own, index, length - index)
                        : string.Empty;
                }

                return this.bufferIndex >= 0
                    ? this.game.Words.TextFrom(this.bufferIndex + index)
                    : this.game.Processor.PullText(
                        CentralProcessor.AsLinearAddress(
                            this.game.Processor.SegmentData.Word,
                            (ushort)(this.address + index)));
            }
        }
    }
}
