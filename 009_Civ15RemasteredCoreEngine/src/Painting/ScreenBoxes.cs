/*
 * Holds four 18-byte content buffers and a shared static table of four ushort address values.
 */
namespace Civ_1_5_Remastered.Core.Engine.Painting
{
    public sealed class ScreenBoxes
    {
        public byte[][] Content { get; } = new byte[4][] {
            new byte[18], new byte[18],
            new byte[18], new byte[18]
        };
        public static ushort[] Addresses { get; } = [152, 6594, 6614, 6634];
    }
}
