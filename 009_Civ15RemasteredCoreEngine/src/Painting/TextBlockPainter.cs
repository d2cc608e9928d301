/*
 * Builds and lays out multi-line text in Owner.Words. The private LoadTextFromFile finds a topic
 * in a text file through a 256-entry hashed offset index, falls back to a line scan, writes the
 * found offset back into the index, and appends the topic's body lines. ReflowText swaps in five
 * search/replacement pairs, ArrangeTextRow breaks lines by character count, and DrawTextChunk
 * draws the buffer line by line by pixel width. ShowTextDialog runs the first three in that order.
 * Indexes into Owner.Words are used as offsets from ImportedTextSlot, so the buffer is also read
 * as text at that address.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Machine.Processing;
namespace Civ_1_5_Remastered.Core.Engine.Painting;
public class TextBlockPainter(IGameEngine owner) : GameComponent(owner), ITextBlockPainter
{
    /// <summary>
    /// Address at which the text in Owner.Words is read; DrawTextChunk and ReflowText add buffer
    /// offsets to it.
    /// </summary>
    private const ushort ImportedTextSlot = 0xba06;
    /// <summary>
    /// Used only in journal scope text, both for string topics and for the string overload of
    /// ShrinkTextToWidth.
    /// </summary>
    private const ushort InboundTextSlot = 0xe8c0;
    /// <summary>
    /// Word-wraps in place by character count: a space becomes a newline once the line has passed
    /// breadth characters and the next character is not a space. With breadth 3, "ab cd ef" becomes
    /// "ab cd\nef\n".
    /// </summary>
    public void ArrangeTextRow(short breadth)
    {
        using var scribe = Processor.Journal.Scope($"ArrangeTextRow({breadth})");
        short characterCount = 0;
        for (int t = 0; Owner.Words.Length > t; t++)
        {
            // A caret becomes a space, and the character after it is overwritten with a newline,
            // forcing a line break.
            if (Owner.Words[t] == 0x5e)
            {
                Owner.Words[t] = 0x20;
                Owner.Words[t + 1] = 0x0a;
                characterCount = -1;
            }
            // The count is set to -1 so that the increment below makes it 0 for the break
            // character itself.
            if (Owner.Words[t] == 0x0a) characterCount = -1;
            characterCount++;
            if (characterCount > breadth && Owner.Words[t] == 0x20 && Owner.Words[t + 1] != 0x20)
            {
                Owner.Words[t] = 0x0a;
                characterCount = 0;
            }
        }
        // A final newline is added only when the last line holds characters.
        if (characterCount > 0) Owner.Words.Append("\n");
    }
    /// <summary>
    /// Draws Owner.Words one line at a time and returns the y position below the last line drawn. A
    /// line ends at a newline or caret, or once the accumulated pixel width passes peakBreadth * 8.
    /// In that case the line is cut at the last space, newline or caret seen. Drawing stops once y
    /// passes 192.
    /// </summary>
    public int DrawTextChunk(int peakBreadth, int horizontalLocation, int verticalLocation, ushort style)
    {
        using var scribe = Processor.Journal.Scope($"RenderTextChunk({peakBreadth}, {horizontalLocation}, {verticalLocation}, {style})");
        ushort columnAccumulator = 0, lineOffset = 0;
        short peakWidth = 0;
        var lineHeight = Owner.VideoCard.ObtainTextHeight(DrawingBox.TypefaceIndex);
        for (ushort t = 0; Owner.Words.Length > t; t++)
        {
            var instruction = Owner.Words[t];
            peakWidth += (short)Owner.VideoCard.ObtainCharacterWidth(DrawingBox.TypefaceIndex, instruction);
            // Remembers the most recent break position, where the line will be cut if it
            // overflows.
            if (instruction is 0x20 or 0x0a or 0x5e)
                columnAccumulator = t;
            switch (instruction)
            {
                case 0x0a:
                case 0x5e:
                    break;
                default:
                    // For example, peakBreadth 20 allows 160 pixels; narrower text keeps scanning
                    // without drawing.
                    if (peakBreadth * 8 >= peakWidth) continue;
                    break;
            }
            var originalInstruction = Owner.Words[columnAccumulator];
            // A zero written temporarily at the break ends the text read at ImportedTextSlot +
            // lineOffset. The character is restored right after drawing.
            Owner.Words[columnAccumulator] = 0x00;
            Owner.TextPainter.DrawTextToPrimaryScreen((GameText)(ushort)(ImportedTextSlot + lineOffset), horizontalLocation, verticalLocation, style);
            Owner.Words[columnAccumulator] = originalInstruction;
            verticalLocation += lineHeight;
            peakWidth = 0;
            lineOffset = (ushort)(columnAccumulator + 1);
            // For a caret, columnAccumulator equals t, so the next line starts two past the caret.
            if (Owner.Words[t] == 0x5e) lineOffset++;
            // Resumes scanning just after the break, because the loop increments t.
            t = columnAccumulator;
            if (verticalLocation > 192) break;
        }
        // Draws the unfinished tail that never reached a break or the width limit.
        if (peakWidth > 0 && verticalLocation <= 192)
        {
            Owner.TextPainter.DrawTextToPrimaryScreen((GameText)(ushort)(ImportedTextSlot + lineOffset), horizontalLocation, verticalLocation, style);
            verticalLocation += lineHeight;
        }
        return verticalLocation;
    }
    /// <summary>
    /// The topic's own address is passed along only for the journal entry.
    /// </summary>
    public ushort LoadTextFromFile(GameText documentName, GameText topic)
        => LoadTextFromFile(documentName, topic.Read(Processor), topic.Address);
    public ushort LoadTextFromFile(GameText documentName, string topic)
        => LoadTextFromFile(documentName, topic, InboundTextSlot);
    public void ShowTextDialog(GameText topic)
    {
        using var scribe = Processor.Journal.Scope($"DisplayTextDialog(0x{topic.Address:x4})");
        LoadTextFromFile(GameTexts.FileKingText, topic);
        ReflowText();
        // Substitutions run before wrapping so that wrapping at 80 characters sees the final text.
        ArrangeTextRow(80);
    }
    /// <summary>
    /// For each of five address pairs read from global words (at 0x30ae and 0x30b8 plus 2t), it
    /// replaces every occurrence of the first text in the buffer. It cuts the buffer at the match,
    /// appends eByte, then re-appends the saved tail, repeating until FindSubtext returns a
    /// negative value.
    /// </summary>
    public void ReflowText()
    {
        using var scribe = Processor.Journal.Scope("ReflowText()");
        for (int t = 0; t < 5; t++)
        {
            var preeByte = Processor.PullGlobalWord((ushort)((t << 1) + 0x30ae));
            var eByte = Processor.PullGlobalWord((ushort)((t << 1) + 0x30b8));
            while (true)
            {
                var textSkewer = Owner.Runtime.FindSubtext(ImportedTextSlot, preeByte);
                if (textSkewer < 0) break;
                ushort preTextSkew = (ushort)(ImportedTextSlot + textSkewer);
                ushort insertionSkew = Owner.Runtime.TextLength(preeByte);
                // The tail after the match is read before the buffer is cut at the match start.
                var bTextSegment = Processor.PullText(CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, (ushort)(preTextSkew + insertionSkew)));
                Owner.Words[preTextSkew - ImportedTextSlot] = 0x00;
                Owner.Words.Append(eByte);
                Owner.Words.Append(bTextSegment);
            }
        }
    }
    /// <summary>
    /// Shortens text one character at a time until its measured width fits peakBreadth, putting a
    /// dot at the new last position. "Washington" becomes "Washingt." and then "Washing." and so
    /// on. The dot is skipped when the character three from the end is a space.
    /// </summary>
    public string ShrinkTextToWidth(string text, ushort peakBreadth)
    {
        using var scribe = Processor.Journal.Scope($"ShrinkTextToWidth(0x{InboundTextSlot:x4}, {peakBreadth})");
        var textSegments = text.ToCharArray();
        var segmentOffset = textSegments.Length;
        while ((short)Owner.TextPainter.MeasureTextWidth(new string(textSegments, 0, segmentOffset)) > (short)peakBreadth && segmentOffset > 0)
        {
            if (segmentOffset < 3 || textSegments[segmentOffset - 3] != ' ')
            {
                if (segmentOffset >= 2) textSegments[segmentOffset - 2] = '.';
            }
            segmentOffset--;
        }
        return new string(textSegments, 0, segmentOffset);
    }
    /// <summary>
    /// Same shortening applied to zero-terminated text in global memory. It writes 0x2e at length-2
    /// and a new terminator at length-1 on each pass.
    /// </summary>
    public void ShrinkTextToWidth(ushort charactersAddress, ushort peakBreadth)
    {
        using var scribe = Processor.Journal.Scope($"ShrinkTextToWidth(0x{charactersAddress:x4}, {peakBreadth})");
        while ((short)Owner.TextPainter.MeasureTextWidth(charactersAddress) > (short)peakBreadth)
        {
            var breadth = Owner.Runtime.TextLength(charactersAddress);
            if (Processor.PullGlobalByte((ushort)(charactersAddress + breadth - 3)) != 0x20)
                Processor.EmitGlobalByte((ushort)(charactersAddress + breadth - 2), 0x2e);
            Processor.EmitGlobalByte((ushort)(charactersAddress + breadth - 1), 0x00);
        }
    }
    /// <summary>
    /// Appends the body of the topic to Owner.Words without clearing it. Returns the number of body
    /// lines, or 0xffff if the topic is not found.
    /// </summary>
    private ushort LoadTextFromFile(GameText documentName, string topic, ushort topicAddress)
    {
        using var scribe = Processor.Journal.Scope($"ImportTextFromFile(0x{documentName.Address:x4}, 0x{topicAddress:x4})");
        var lineText = string.Empty;
        var entryOffset = (ushort)0;
        var slot = (ushort)0;
        // Hash is the sum of each character (as a signed byte) times its index, kept to 8 bits.
        // "ab" gives 0 + 98 * 1 = 98.
        for (int t = 0; t < topic.Length; t++) slot += (ushort)((sbyte)(byte)topic[t] * t);
        slot &= 0xff;
        bool foundInIndex = false;
        ushort stream;
        while (true)
        {
            stream = (ushort)Owner.Runtime.OpenStream(documentName.Read(Processor), "rb");
            // Shifts bind looser than addition, so the entry offset is ((slot >> 5) + slot) << 1;
            // slot 98 reads the word at 202.
            Owner.Runtime.SeekStream((short)stream, (slot >> 5) + slot << 1, 0);
            entryOffset = Owner.Runtime.ReadStreamWord((short)stream, entryOffset);
            Owner.Runtime.CloseStream((short)stream);
            stream = (ushort)Owner.Runtime.OpenStream(documentName.Read(Processor), "rt");
            switch (entryOffset)
            {
                // An entry that is at most 0x1ff, or that equals 0x3030, ends probing and leaves
                // the text-mode stream open for the scan below.
                case not (<= 0x1ff or 0x3030):
                    Owner.Runtime.SeekStream((short)stream, entryOffset, 0);
                    Owner.Runtime.ScanStreamLine((short)stream, out lineText);
                    if (Owner.Runtime.CompareTextNoCase(lineText, topic) == 0)
                    {
                        foundInIndex = true;
                        // This break leaves only the switch; the break after the switch then ends
                        // the loop with foundInIndex set.
                        break;
                    }
                    // A stored offset that points at another topic moves the probe on to the next
                    // slot, wrapping from 255 to 0.
                    slot = (ushort)(slot + 1 & 0xff);
                    Owner.Runtime.CloseStream((short)stream);
                    continue;
            }
            break;
        }
        ushort characterCount = 0, lineCount = 0;
        if (!foundInIndex)
        {
            // Scans line by line from 0x200, keeping each line's start offset, until the topic
            // line matches or ScanStreamLine returns 0xffff.
            Owner.Runtime.SeekStream((short)stream, 0x200, 0);
            do
            {
                entryOffset = (ushort)Owner.Runtime.TellStream((short)stream);
                characterCount = (ushort)Owner.Runtime.ScanStreamLine((short)stream, out lineText);
            } while (Owner.Runtime.CompareTextNoCase(lineText, topic) != 0 && characterCount != 0xffff);
        }
        if (characterCount != 0xffff)
        {
            // Leaves the stream on the first line after the topic line that does not start with
            // '*'.
            do Owner.Runtime.ScanStreamLine((short)stream, out lineText);
            while (lineText.StartsWith('*'));
            // Body lines are joined with spaces up to the next line starting with '*'.
            do
            {
                Owner.Words.Append(lineText);
                Owner.Words.Append(" ");
                Owner.Runtime.ScanStreamLine((short)stream, out lineText);
                lineCount++;
            } while (!lineText.StartsWith('*'));
            // Trailing spaces and carets are trimmed so that no empty final line or forced break
            // is left.
            Owner.Words.Set(Owner.Words.ToString().TrimEnd(' ', '^'));
        }
        Owner.Runtime.CloseStream((short)stream);
        // Stores the scanned offset in the index at the slot where probing stopped, so the next
        // lookup finds it directly.
        if (!foundInIndex && characterCount != 0xffff)
        {
            stream = (ushort)Owner.Runtime.OpenStream(documentName.Read(Processor), "r+b");
            Owner.Runtime.SeekStream((short)stream, (slot >> 5) + slot << 1, 0);
            Owner.Runtime.WriteStreamWord(entryOffset, (short)stream);
            Owner.Runtime.CloseStream((short)stream);
        }
        return characterCount != 0xffff ? lineCount : (ushort)0xffff;
    }
}
