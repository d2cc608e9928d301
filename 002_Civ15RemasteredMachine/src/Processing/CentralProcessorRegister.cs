/*
 * Holds a 32-bit register value exposed as byte and word views, where each setter replaces only
 * its own bits and keeps the rest.
 */
namespace Civ_1_5_Remastered.Machine.Processing
{
    public class CentralProcessorRegister
    {
        private uint quantity;

        public CentralProcessorRegister()
        {
        }

        public byte LowByte
        {
            get { return (byte)(this.quantity & 0xFF); }
            // For example, 0x12345678 with LowByte set to 0xAB becomes 0x123456AB.
            set { this.quantity = (this.quantity & 0xFFFFFF00) | value; }
        }

        public byte HighByte
        {
            set { this.quantity = (this.quantity & 0xFFFF00FF) | ((uint)value << 8); }
        }

        public ushort Word
        {
            get { return (ushort)(this.quantity & 0xFFFF); }
            set { this.quantity = (this.quantity & 0xFFFF0000) | value; }
        }

        public ushort UpperWord
        {
            get { return (ushort)((this.quantity & 0xFFFF0000) >> 16); }
        }

        /// <summary>
        /// Prints the upper and lower halves, such as "0x1234:0x5678".
        /// </summary>
        public override string ToString()
        {
            return $"0x{UpperWord:x4}:0x{Word:x4}";
        }
    }
}
