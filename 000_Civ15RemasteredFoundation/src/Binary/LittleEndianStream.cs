using System.IO;

namespace Civ_1_5_Remastered.Foundation.Binary
{
    /// <summary>
    /// Little-endian bytes and words on a stream, as the save files hold them. A read past the
    /// end gives zero for the missing bytes.
    /// </summary>
    public static class LittleEndianStream
    {
        public static byte PullByteOrZero(Stream flow)
        {
            int value = flow.ReadByte();
            return value < 0 ? (byte)0 : (byte)value;
        }

        public static ushort PullWordOrZero(Stream flow)
        {
            int low = PullByteOrZero(flow);
            int high = PullByteOrZero(flow);
            return (ushort)(low | (high << 8));
        }

        public static short PullSignedWordOrZero(Stream flow)
        {
            return (short)PullWordOrZero(flow);
        }

        public static void EmitWord(Stream flow, ushort value)
        {
            flow.WriteByte((byte)value);
            flow.WriteByte((byte)(value >> 8));
        }

        public static void EmitSignedWord(Stream flow, short value)
        {
            EmitWord(flow, (ushort)value);
        }
    }
}
