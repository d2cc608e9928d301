namespace Civ_1_5_Remastered.Core.Shared.State;

using Civ_1_5_Remastered.Machine.Processing;

/// <summary>
/// A local copy of a stack frame's words. Even, positive distances up to the
/// frame size and outside the excluded stack range are held here; every other
/// distance is read from and written to the processor's stack segment below
/// the frame register.
/// </summary>
public sealed class FrameWords(CentralProcessor processor, int size, int stackFrom = 0, int stackTo = 0)
{
    /// <summary>
    /// Index is distance / 2, so size / 2 + 1 words reach distance size; index 0 stays unused.
    /// </summary>
    private readonly ushort[] words = new ushort[size / 2 + 1];

    public ushort Frame(int distance)
    {
        // Sign-extends 16 bits, so 0xFFFE becomes -2, is never cached and addresses frame + 2.
        distance = (short)(ushort)distance;
        return Within(distance) ? words[distance / 2] : processor.PullWord(processor.SegmentStack.Word, (ushort)(processor.RegisterFrame.Word - distance));
    }

    public void SetFrame(int distance, ushort value)
    {
        distance = (short)(ushort)distance;
        if (Within(distance))
        {
            words[distance / 2] = value;
            return;
        }

        processor.EmitWord(processor.SegmentStack.Word, (ushort)(processor.RegisterFrame.Word - distance), value);
    }

    public byte FrameByte(int distance)
    {
        distance = (short)(ushort)distance;
        // Odd distances round up: byte 3 is at frame - 3, the high byte of the word at distance 4.
        int word = (distance + 1) & ~1;
        if (!Within(word))
        {
            return processor.PullByte(processor.SegmentStack.Word, (ushort)(processor.RegisterFrame.Word - distance));
        }

        return (distance & 1) == 0 ? (byte)words[word / 2] : (byte)(words[word / 2] >> 8);
    }

    public void SetFrameByte(int distance, byte value)
    {
        distance = (short)(ushort)distance;
        int word = (distance + 1) & ~1;
        if (!Within(word))
        {
            processor.EmitByte(processor.SegmentStack.Word, (ushort)(processor.RegisterFrame.Word - distance), value);
            return;
        }

        ushort existing = words[word / 2];
        // Only the addressed half changes; the other byte is kept.
        words[word / 2] = (ushort)((distance & 1) == 0
            ? (existing & 0xff00) | value
            : (existing & 0x00ff) | (value << 8));
    }

    /// <summary>
    /// The excluded range is inclusive; the default 0 to 0 excludes nothing extra.
    /// </summary>
    private bool Within(int distance) => distance > 0 && distance <= size && (distance & 1) == 0
         && (distance < stackFrom || distance > stackTo);
}
