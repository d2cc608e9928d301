// Stand-in: the data block of the stand-in CIV.EXE, written by the game folder stand-in tool.
namespace Civ_1_5_Remastered.Stubs.GameFolderStandIn;

using System.Text;

/// <summary>
/// The 0xB84E bytes that GameEngine.ProgramContent copies from the unpacked program and writes
/// to 0x35CF:0000. DS 0x3B01 starts 0x5320 bytes in, so DS offset d is index 0x5320 + d, and the
/// block ends at DS 0x652D. Every byte is written once: a second write of another value throws,
/// which is how overlapping texts and tables are caught.
/// </summary>
internal sealed class DataBlock
{
    public const int Length = 0xB84E;
    private const ushort BlockSegment = 0x35CF;
    private const ushort DataSegment = 0x3B01;
    public const int DataIndex = (DataSegment - BlockSegment) * 16;

    // Strings that no caller reads at a fixed address (pointer targets) go here, between the
    // patched words at 0x5A8E..0x5AA1 and the program path that PrepareMachine writes at 0x6156.
    private const ushort PoolStart = 0x5AA2;
    private const ushort PoolEnd = 0x6156;
    private ushort poolCursor = PoolStart;

    private readonly bool[] written = new bool[Length];

    public byte[] Content { get; } = new byte[Length];

    public static int SegmentIndex(ushort segment, int offset) => (segment - BlockSegment) * 16 + offset;

    public void Put(int index, ReadOnlySpan<byte> bytes)
    {
        for (var place = 0; place < bytes.Length; place++)
        {
            if (written[index + place] && Content[index + place] != bytes[place])
                throw new InvalidOperationException($"Block index 0x{index + place:X} (DS 0x{index + place - DataIndex:X4}) is written twice");
            Content[index + place] = bytes[place];
            written[index + place] = true;
        }
    }

    public bool IsWritten(ushort address) => written[DataIndex + address];

    public void Byte(ushort address, byte value) => Put(DataIndex + address, [value]);

    public void Word(ushort address, ushort value) => Put(DataIndex + address, [(byte)value, (byte)(value >> 8)]);

    /// <summary>
    /// The text and its zero terminator at a DS address.
    /// </summary>
    public void Text(ushort address, string text) => Put(DataIndex + address, Encoding.ASCII.GetBytes(text + "\0"));

    /// <summary>
    /// Puts the text in the pool and returns its DS address.
    /// </summary>
    public ushort PoolText(string text)
    {
        var address = poolCursor;
        if (address + text.Length + 1 > PoolEnd)
            throw new InvalidOperationException("The text pool is full");
        Text(address, text);
        poolCursor = (ushort)(address + text.Length + 1);
        return address;
    }

    /// <summary>
    /// Throws when a text the callers read at a fixed address lies in the pool.
    /// </summary>
    public static void CheckOutsidePool(ushort address, string text)
    {
        if (address + text.Length >= PoolStart && address < PoolEnd)
            throw new InvalidOperationException($"The text at DS 0x{address:X4} lies in the stand-in's text pool");
    }

    /// <summary>
    /// The room for a text at the address: the bytes up to the next written byte, at most limit.
    /// </summary>
    public int Room(ushort address, int limit)
    {
        var room = 0;
        while (room < limit && DataIndex + address + room < Length && !written[DataIndex + address + room])
            room++;
        return room;
    }
}
