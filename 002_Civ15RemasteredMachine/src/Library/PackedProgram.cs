/*
 * Expands an EXEPACK-compressed MZ executable image and applies its segment relocations for a
 * given load segment. Header fields locate the EXEPACK header, and the packed image is copied into
 * a buffer of the unpacked size. Commands read backwards from the end of the packed data then fill
 * that buffer from its end toward the front. Relocations come from the table that follows the
 * stub's corruption message.
 */
using System;
using System.IO;

namespace Civ_1_5_Remastered.Machine.Library
{
    public static class PackedProgram
    {
        private static readonly byte[] CorruptMessage = System.Text.Encoding.ASCII.GetBytes("Packed file is corrupt");

        public static byte[] Unpack(byte[] executable, ushort loadSegment)
        {
            const int headerOffset = 0x16;

            // Header sizes are in 16-byte paragraphs, so a value of 0x20 means 512 bytes.
            int exeHeaderSize = Word(executable, 8) * 16;
            int realSize = Word(executable, headerOffset) * 16;
            int headerPosition = exeHeaderSize + realSize;
            const int magicValue = 0x4252; // "RB"

            if(Word(executable, headerPosition + 14) != magicValue)
                throw new InvalidDataException($"The program is not packed with EXEPACK");

            int extractedSize = Word(executable, headerPosition + 12) * 16;
            byte[] extracted = new byte[extractedSize];
            Array.Copy(executable, exeHeaderSize, extracted, 0, realSize);

            int sourceIndex = realSize;
            int destIndex = extracted.Length;

            // 0xFF bytes at the end of the packed data are padding before the last command.
            while(extracted[sourceIndex - 1] == 0xFF)
                --sourceIndex;

            byte instr;

            // Each command is read backwards: its opcode byte first, then the 16-bit length stored
            // before it. Bit 0 of the opcode marks the final command, and the other bits choose
            // fill or copy.
            do
            {
                instr = extracted[--sourceIndex];
                sourceIndex -= 2;
                int length = Word(extracted, sourceIndex);
                switch(instr & 0xFE)
                {
                    case 0xB0: // "Output len copies of byte following length"
                        byte dupByte = extracted[--sourceIndex];
                        for(int i = 0; i < length; i++)
                            extracted[--destIndex] = dupByte;
                        break;

                    case 0xB2: // "Copy the following len bytes"
                        for(int i = 0; i < length; i++)
                            extracted[--destIndex] = extracted[--sourceIndex];
                        break;

                    default:
                        throw new InvalidDataException($"Unknown EXEPACK command 0x{instr:x2}");
                }
            } while((instr & 0x01) == 0);

            // The relocation table starts right after the message text in the executable.
            int relocTable = System.MemoryExtensions.IndexOf<byte>(executable.AsSpan(headerPosition), CorruptMessage)
                           + headerPosition + CorruptMessage.Length;

            // Sixteen groups, one per 64 KB segment, each a count followed by that many offsets.
            for(int seg = 0; seg < 16; seg++)
            {
                int count = Word(executable, relocTable);
                relocTable += 2;
                for(int i = 0; i < count; i++)
                {
                    int dest = seg * 0x10000 + Word(executable, relocTable);
                    relocTable += 2;
                    // Adds the load segment to the stored segment word and keeps only the low 16
                    // bits, so 0x0010 with load segment 0x0100 becomes 0x0110.
                    int value = Word(extracted, dest) + loadSegment;
                    extracted[dest] = (byte)value;
                    extracted[dest + 1] = (byte)(value >> 8);
                }
            }

            return extracted;
        }

        /// <summary>
        /// Reads a little-endian 16-bit value at the given index.
        /// </summary>
        private static int Word(byte[] content, int at)
        {
            return content[at] + content[at + 1] * 0x100;
        }
    }
}
