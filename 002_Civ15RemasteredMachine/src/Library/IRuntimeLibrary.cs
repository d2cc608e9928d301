/*
 * Declares the runtime-library calls a machine program relies on. These are a random generator,
 * program termination and keyboard polling, byte copy and fill on 16-bit addresses, and far moves
 * between section and displacement pairs. They also cover buffered stream and raw handle file
 * operations, disk and drive queries, text helpers working on memory addresses or strings, the
 * current time and random seeding. Stream seeks and tells use 32-bit offsets, while most addresses
 * and counts are 16-bit.
 */
using Civ_1_5_Remastered.Foundation.Randomness;

namespace Civ_1_5_Remastered.Machine.Library
{
    public interface IRuntimeLibrary
    {
        RandomGenerator Dice { get; }

        void TerminateProgram(short cipher);

        short KeyAvailable();

        short ReadKey();

        /// <summary>
        /// The destination address comes first and the source second; tally is the number of bytes.
        /// </summary>
        ushort CopyBytes(ushort endpoint, ushort originAlternate, ushort tally);

        /// <summary>
        /// Takes the destination, then the byte value to repeat, then how many bytes to write.
        /// </summary>
        ushort FillBytes(ushort endpoint, byte amount, ushort tally);

        /// <summary>
        /// Source and target are each a section and displacement pair, source first.
        /// </summary>
        void MoveFarData(ushort originSection, ushort originDisplacement, ushort targetSection,
            ushort targetDisplacement, ushort tally);

        bool OperatingSystemReleaseMemory(ushort section);

        short OpenStream(string documentName, string style);

        short CloseStream(short handle);

        short ScanStreamLine(short handle, out string line);

        ushort ReadStreamWord(short handle, ushort word);

        /// <summary>
        /// The word comes before the handle here, the reverse of the other stream methods.
        /// </summary>
        void WriteStreamWord(ushort word, short handle);

        short ScanStream(short handle, string layout, ushort globalAddress);

        short SeekStream(short handle, int displacement, short originOther);

        int TellStream(short handle);

        int SeekHandle(short handle, int displacement, short originOther);

        /// <summary>
        /// This overload reads the file name from a machine address; the next takes a string plus a
        /// style.
        /// </summary>
        short OpenHandle(ushort documentNameAddress, ushort permission);

        short OpenHandle(string documentName, ushort permission, ushort style);

        short CloseHandle(short handle);

        string ReadText(short handle, int span);

        short ReadHandle(short handle, ushort stagingAddress, ushort span);

        short WriteHandle(short handle, ushort stagingAddress, ushort span);

        bool FirmwareDiskCall(ushort directive, int volume);

        void OperatingSystemQueryDrive(ushort amountAddress);

        ushort AppendText(ushort targetAddress, string originCharacters);

        ushort CopyText(ushort targetAddress, ushort originAddress);

        ushort CopyText(ushort targetAddress, string originAlternate);

        ushort TextLength(ushort charactersAddress);

        short CompareTextNoCase(string firstText, string secondText);

        ushort UppercaseText(ushort charactersAddress);

        int FindSubtext(ushort charactersFirstAddress, ushort charactersSecondAddress);

        string IntegerToText(int amount, short baseAlternate = 10);

        int CurrentTime(uint momentAddress);

        short AbsoluteValue(short amount);

        void SeedRandom(uint amount);
    }
}
