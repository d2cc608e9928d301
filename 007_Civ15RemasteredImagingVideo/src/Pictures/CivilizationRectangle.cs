using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Imaging.Pictures;

/// <summary>
/// A screen box: an 18-byte record in emulated memory, read and written through the processor
/// on every access, so the game's own copy of it (the ScreenBoxes overlays) is the box. Words,
/// little-endian, from the record's start:
/// +0 display index; +2 horizontal and +4 vertical, the box's top-left dot in its display's
/// frame; +6 breadth and +8 altitude, the extent that clips text and dots; +10 foreground style
/// (byte +10 the hue, byte +11 the write mode, as in every style word); +12 rear style (byte +12
/// the hue); +14 flag set (TextPainter clears it while it draws to the primary screen);
/// +16 typeface index.
/// </summary>
public sealed class CivilizationRectangle
{
    private readonly CentralProcessor processor;
    private readonly ushort section;
    private readonly ushort displacement;

    public CivilizationRectangle(CentralProcessor processor, uint linearAddress)
    {
        this.processor = processor;
        section = (ushort)(linearAddress >> 4);
        displacement = (ushort)(linearAddress & 15);
    }

    public ushort DisplayIndex { get => Word(0); set => AssignWord(0, value); }

    public int Horizontal => (short)Word(2);

    public int Vertical => (short)Word(4);

    public int Breadth => (short)Word(6);

    public int Altitude => (short)Word(8);

    /// <summary>
    /// The style text is drawn in: hue in the low byte, write mode in the high byte.
    /// </summary>
    public ushort ForegroundHues { get => Word(10); set => AssignWord(10, value); }

    public ushort RearHues { get => Word(12); set => AssignWord(12, value); }

    public byte ForegroundHue => processor.PullByte(section, (ushort)(displacement + 10));

    public byte RearHue => processor.PullByte(section, (ushort)(displacement + 12));

    /// <summary>
    /// The write mode of the foreground style, its high byte.
    /// </summary>
    public ushort DotStyle => processor.PullByte(section, (ushort)(displacement + 11));

    public ushort FlagSet { get => Word(14); set => AssignWord(14, value); }

    public ushort TypefaceIndex { get => Word(16); set => AssignWord(16, value); }

    private ushort Word(int place) => processor.PullWord(section, (ushort)(displacement + place));

    private void AssignWord(int place, ushort value) =>
        processor.EmitWord(section, (ushort)(displacement + place), value);
}
