using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Civ_1_5_Remastered.Foundation.Randomness;
using Civ_1_5_Remastered.Machine.Hosting;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Machine.Library
{
    /// <summary>
    /// The C runtime and operating-system services the game calls. Addresses are offsets in the
    /// current data segment unless a member says otherwise, and memory goes through the
    /// processor, so overlays hold their bytes. Files are opened by their name in the game
    /// folder (StandardFolder): the drive and directories are dropped and the name is
    /// upper-cased, as the folder's files are named; a name that differs only in case is found
    /// too. Streams and handles share one numbering: a failed stream opens as 0, a failed handle
    /// as -1.
    /// </summary>
    public class RuntimeLibrary : IRuntimeLibrary
    {
        /// <summary>
        /// The lowest number a file gets; the operating system keeps 0 to 4 for its own.
        /// </summary>
        private const short FirstDocument = 5;

        private readonly CentralProcessor processor;
        private readonly IMachineHost host;
        private readonly Dictionary<short, FileStreamItem> documents = new Dictionary<short, FileStreamItem>();
        private RandomGenerator dice = new RandomGenerator(1);

        /// <summary>
        /// Touches nothing of the host: the host is not complete while the engine builds the
        /// library.
        /// </summary>
        public RuntimeLibrary(CentralProcessor processor, IMachineHost host)
        {
            this.processor = processor;
            this.host = host;
        }

        public static string ObtainOperatingSystemFileLabel(string documentName)
        {
            return OperatingSystemPaths.ObtainOperatingSystemFileLabel(documentName);
        }

        /// <summary>
        /// The game's random numbers; SeedRandom replaces it with a generator of the new seed.
        /// </summary>
        public RandomGenerator Dice
        {
            get { return this.dice; }
        }

        /// <summary>
        /// exit(): closes every file, writes out the journals, quits the processor and unwinds
        /// the game thread with ApplicationExitException.
        /// </summary>
        public void TerminateProgram(short cipher)
        {
            foreach(FileStreamItem document in this.documents.Values)
                document.Flow.Dispose();
            this.documents.Clear();
            this.processor.Journal.Flush();
            this.host.InterruptJournal?.Flush();
            this.processor.Quit(cipher);
            throw new ApplicationExitException();
        }

        /// <summary>
        /// kbhit(): lets pending events in, then 1 when a key is queued (it stays queued), else 0.
        /// </summary>
        public short KeyAvailable()
        {
            this.processor.PumpMessages();
            lock(this.host.InputLatch)
            {
                return (short)(this.host.InputTokens.Count > 0 ? 1 : 0);
            }
        }

        /// <summary>
        /// Waits, idling, for a key and takes it from the queue: scan code in the high byte,
        /// character in the low byte.
        /// </summary>
        public short ReadKey()
        {
            while(true)
            {
                lock(this.host.InputLatch)
                {
                    if(this.host.InputTokens.Count > 0)
                        return (short)this.host.InputTokens.Dequeue();
                }
                this.processor.Idle();
            }
        }

        /// <summary>
        /// memcpy() inside the data segment, byte by byte upward; returns the target.
        /// </summary>
        public ushort CopyBytes(ushort endpoint, ushort originAlternate, ushort tally)
        {
            for(int index = 0; index < tally; index++)
                this.processor.EmitGlobalByte((ushort)(endpoint + index), this.processor.PullGlobalByte((ushort)(originAlternate + index)));
            return endpoint;
        }

        /// <summary>
        /// memset() inside the data segment; returns the target.
        /// </summary>
        public ushort FillBytes(ushort endpoint, byte amount, ushort tally)
        {
            for(int index = 0; index < tally; index++)
                this.processor.EmitGlobalByte((ushort)(endpoint + index), amount);
            return endpoint;
        }

        /// <summary>
        /// movedata(): copies from one segment and offset to another, byte by byte upward.
        /// </summary>
        public void MoveFarData(ushort originSection, ushort originDisplacement, ushort targetSection,
            ushort targetDisplacement, ushort tally)
        {
            for(int index = 0; index < tally; index++)
                this.processor.EmitByte(targetSection, (ushort)(targetDisplacement + index),
                    this.processor.PullByte(originSection, (ushort)(originDisplacement + index)));
        }

        /// <summary>
        /// Frees a block; the game's blocks are the pictures the host keeps, so the host releases
        /// it. False when it held no such block.
        /// </summary>
        public bool OperatingSystemReleaseMemory(ushort section)
        {
            return this.host.ReleasePicture(section);
        }

        /// <summary>
        /// fopen(): "r" reads an existing file, "w" creates or empties one, "a" appends, "+" after
        /// "r" or "w" adds the other direction; with "t" line ends read as 10, otherwise bytes
        /// pass unchanged. Returns the stream, or 0 when it can't be opened.
        /// </summary>
        public short OpenStream(string documentName, string style)
        {
            bool update = style.Contains('+');
            FileMode mode = style[0] switch
            {
                'w' => FileMode.Create,
                'a' => FileMode.Append,
                _ => FileMode.Open
            };
            FileAccess access = update ? FileAccess.ReadWrite : style[0] == 'r' ? FileAccess.Read : FileAccess.Write;
            short handle = this.Open(documentName, mode, access, style.Contains('t') ? FileStreamType.Text : FileStreamType.Binary);
            return handle < 0 ? (short)0 : handle;
        }

        /// <summary>
        /// fclose(): 0, or -1 for a stream that is not open.
        /// </summary>
        public short CloseStream(short handle)
        {
            return this.CloseHandle(handle);
        }

        /// <summary>
        /// Reads one line without its line end and leaves the stream at the next line's start.
        /// Returns the line's length, or -1 (with an empty line) at the end of the file.
        /// </summary>
        public short ScanStreamLine(short handle, out string line)
        {
            line = string.Empty;
            if(!this.documents.TryGetValue(handle, out FileStreamItem document))
                return -1;
            var characters = new StringBuilder();
            short letter;
            while((letter = document.PullCharacter()) != -1 && letter != 10)
                characters.Append((char)letter);
            if(letter == 10)
                this.FinishLine(handle, document);
            else if(characters.Length == 0)
                return -1;
            line = characters.ToString();
            return (short)line.Length;
        }

        /// <summary>
        /// Reads a little-endian word; returns the given word when fewer than 2 bytes are left.
        /// </summary>
        public ushort ReadStreamWord(short handle, ushort word)
        {
            if(!this.documents.TryGetValue(handle, out FileStreamItem document))
                return word;
            short low = document.PullCharacter();
            short high = document.PullCharacter();
            return low == -1 || high == -1 ? word : (ushort)(low | (high << 8));
        }

        /// <summary>
        /// Writes a little-endian word at the stream's position.
        /// </summary>
        public void WriteStreamWord(ushort word, short handle)
        {
            if(!this.documents.TryGetValue(handle, out FileStreamItem document))
                return;
            document.Flow.WriteByte((byte)word);
            document.Flow.WriteByte((byte)(word >> 8));
        }

        /// <summary>
        /// fscanf() with the one layout the game passes, "%[^\n]\n": the characters up to the
        /// line end go to the address with a terminating zero, then blank space is skipped.
        /// Returns 1, 0 for an empty line, or -1 at the end of the file.
        /// </summary>
        public short ScanStream(short handle, string layout, ushort globalAddress)
        {
            short length = this.ScanStreamLine(handle, out string line);
            if(length == -1)
                return -1;
            if(length > 0)
                this.CopyText(globalAddress, line);
            FileStreamItem document = this.documents[handle];
            short letter;
            while((letter = document.PullCharacter()) == ' ' || (letter >= 9 && letter <= 13))
            {
            }
            if(letter != -1)
            {
                document.Flow.Position--;
                this.documents[handle] = new FileStreamItem(document.Flow, document.Kind);
            }
            return (short)(length > 0 ? 1 : 0);
        }

        /// <summary>
        /// fseek(): origin 0, 1 or 2 counts from the start, the position or the end. Returns 0,
        /// or -1 when it fails.
        /// </summary>
        public short SeekStream(short handle, int displacement, short originOther)
        {
            return (short)(this.SeekHandle(handle, displacement, originOther) < 0 ? -1 : 0);
        }

        /// <summary>
        /// ftell(): the byte position, or -1 for a stream that is not open.
        /// </summary>
        public int TellStream(short handle)
        {
            return this.documents.TryGetValue(handle, out FileStreamItem document) ? (int)document.Flow.Position : -1;
        }

        /// <summary>
        /// lseek(): returns the new position, or -1 when it fails. The stream reads afresh from
        /// there.
        /// </summary>
        public int SeekHandle(short handle, int displacement, short originOther)
        {
            if(!this.documents.TryGetValue(handle, out FileStreamItem document) || originOther < 0 || originOther > 2)
                return -1;
            try
            {
                int position = (int)document.Flow.Seek(displacement, (SeekOrigin)originOther);
                this.documents[handle] = new FileStreamItem(document.Flow, document.Kind);
                return position;
            }
            catch(IOException)
            {
                return -1;
            }
        }

        /// <summary>
        /// open() with the name read from the data segment.
        /// </summary>
        public short OpenHandle(ushort documentNameAddress, ushort permission)
        {
            return this.OpenHandle(this.processor.PullText(
                CentralProcessor.AsLinearAddress(this.processor.SegmentData.Word, documentNameAddress)), permission, 0);
        }

        /// <summary>
        /// open(): bits 0 and 1 of the permission ask for reading (0), writing (1) or both (2);
        /// 0x100 creates a missing file, 0x200 empties it, 0x400 with 0x100 fails on an existing
        /// one. Bytes pass unchanged (the game always asks for binary, 0x8000). The style, the
        /// new file's attributes, is not used. Returns the handle, or -1 when it can't be opened.
        /// </summary>
        public short OpenHandle(string documentName, ushort permission, ushort style)
        {
            bool create = (permission & 0x100) != 0;
            bool truncate = (permission & 0x200) != 0;
            FileMode mode = create && (permission & 0x400) != 0 ? FileMode.CreateNew
                : create ? (truncate ? FileMode.Create : FileMode.OpenOrCreate)
                : truncate ? FileMode.Truncate : FileMode.Open;
            FileAccess access = (permission & 3) switch
            {
                1 => FileAccess.Write,
                2 => FileAccess.ReadWrite,
                _ => FileAccess.Read
            };
            return this.Open(documentName, mode, access, FileStreamType.Binary);
        }

        /// <summary>
        /// close(): 0, or -1 for a handle that is not open (the game closes -1 on purpose).
        /// </summary>
        public short CloseHandle(short handle)
        {
            if(!this.documents.Remove(handle, out FileStreamItem document))
                return -1;
            document.Flow.Dispose();
            return 0;
        }

        /// <summary>
        /// Reads span bytes and gives the text up to the first zero among them.
        /// </summary>
        public string ReadText(short handle, int span)
        {
            byte[] content = this.Read(handle, span);
            int finish = Array.IndexOf(content, (byte)0);
            return Encoding.Latin1.GetString(content, 0, finish < 0 ? content.Length : finish);
        }

        /// <summary>
        /// read(): up to span bytes into the data segment. Returns the count (0 at the end of the
        /// file), or -1 for a handle that is not open.
        /// </summary>
        public short ReadHandle(short handle, ushort stagingAddress, ushort span)
        {
            if(!this.documents.ContainsKey(handle))
                return -1;
            byte[] content = this.Read(handle, span);
            for(int index = 0; index < content.Length; index++)
                this.processor.EmitGlobalByte((ushort)(stagingAddress + index), content[index]);
            return (short)content.Length;
        }

        /// <summary>
        /// write(): span bytes from the data segment. Returns the count, or -1 when it fails.
        /// </summary>
        public short WriteHandle(short handle, ushort stagingAddress, ushort span)
        {
            if(!this.documents.TryGetValue(handle, out FileStreamItem document))
                return -1;
            byte[] content = new byte[span];
            for(int index = 0; index < span; index++)
                content[index] = this.processor.PullGlobalByte((ushort)(stagingAddress + index));
            try
            {
                document.Flow.Write(content, 0, span);
                document.Flow.Flush();
            }
            catch(Exception exception) when(exception is IOException || exception is NotSupportedException)
            {
                return -1;
            }
            return (short)span;
        }

        /// <summary>
        /// The firmware's disk service (0 resets, 4 verifies): there are no drives to fail, so
        /// it always succeeds.
        /// </summary>
        public bool FirmwareDiskCall(ushort directive, int volume)
        {
            return true;
        }

        /// <summary>
        /// Writes the current drive, counted from 1, to the word at the address: 3, drive C.
        /// </summary>
        public void OperatingSystemQueryDrive(ushort amountAddress)
        {
            this.processor.EmitGlobalWord(amountAddress, 3);
        }

        /// <summary>
        /// strcat(): appends the characters and a zero to the text at the address; returns the
        /// address.
        /// </summary>
        public ushort AppendText(ushort targetAddress, string originCharacters)
        {
            this.CopyText((ushort)(targetAddress + this.TextLength(targetAddress)), originCharacters);
            return targetAddress;
        }

        /// <summary>
        /// strcpy() inside the data segment. The source is read whole first, so the two may
        /// overlap. Returns the target.
        /// </summary>
        public ushort CopyText(ushort targetAddress, ushort originAddress)
        {
            this.CopyText(targetAddress, this.processor.PullText(
                CentralProcessor.AsLinearAddress(this.processor.SegmentData.Word, originAddress)));
            return targetAddress;
        }

        /// <summary>
        /// Writes the characters, one byte each, and a zero; returns the target.
        /// </summary>
        public ushort CopyText(ushort targetAddress, string originAlternate)
        {
            for(int index = 0; index < originAlternate.Length; index++)
                this.processor.EmitGlobalByte((ushort)(targetAddress + index), (byte)originAlternate[index]);
            this.processor.EmitGlobalByte((ushort)(targetAddress + originAlternate.Length), 0);
            return targetAddress;
        }

        /// <summary>
        /// strlen(): the bytes before the first zero.
        /// </summary>
        public ushort TextLength(ushort charactersAddress)
        {
            ushort length = 0;
            while(length < 0xFFFF && this.processor.PullGlobalByte((ushort)(charactersAddress + length)) != 0)
                length++;
            return length;
        }

        /// <summary>
        /// stricmp(): compares with letters folded to lower case; below 0, 0 or above 0.
        /// </summary>
        public short CompareTextNoCase(string firstText, string secondText)
        {
            for(int index = 0; ; index++)
            {
                int first = index < firstText.Length ? FoldCase(firstText[index]) : 0;
                int second = index < secondText.Length ? FoldCase(secondText[index]) : 0;
                if(first != second || first == 0)
                    return (short)(first - second);
            }
        }

        /// <summary>
        /// strupr(): upper-cases the letters a to z in place; returns the address.
        /// </summary>
        public ushort UppercaseText(ushort charactersAddress)
        {
            for(ushort address = charactersAddress; ; address++)
            {
                byte letter = this.processor.PullGlobalByte(address);
                if(letter == 0)
                    return charactersAddress;
                if(letter >= 'a' && letter <= 'z')
                    this.processor.EmitGlobalByte(address, (byte)(letter - 32));
            }
        }

        /// <summary>
        /// strstr(), as an offset: where the second text first occurs in the first, or -1.
        /// </summary>
        public int FindSubtext(ushort charactersFirstAddress, ushort charactersSecondAddress)
        {
            ushort section = this.processor.SegmentData.Word;
            return this.processor.PullText(CentralProcessor.AsLinearAddress(section, charactersFirstAddress)).IndexOf(
                this.processor.PullText(CentralProcessor.AsLinearAddress(section, charactersSecondAddress)), StringComparison.Ordinal);
        }

        /// <summary>
        /// itoa(): base 10 with a leading '-' for negative amounts; other bases, 2 to 36, write
        /// the amount as unsigned in lower-case digits.
        /// </summary>
        public string IntegerToText(int amount, short baseAlternate = 10)
        {
            if(baseAlternate == 10)
                return amount.ToString(CultureInfo.InvariantCulture);
            var digits = new StringBuilder();
            uint rest = (uint)amount;
            do
            {
                digits.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(rest % (uint)baseAlternate)]);
                rest /= (uint)baseAlternate;
            } while(rest != 0);
            return digits.ToString();
        }

        /// <summary>
        /// time(): seconds since 1970 (UTC), also stored as a double word at the linear address
        /// unless it is 0.
        /// </summary>
        public int CurrentTime(uint momentAddress)
        {
            int moment = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if(momentAddress != 0)
            {
                this.processor.Storage.EmitWord(momentAddress, (ushort)moment);
                this.processor.Storage.EmitWord(momentAddress + 2, (ushort)(moment >> 16));
            }
            return moment;
        }

        /// <summary>
        /// abs(): -32768 stays -32768.
        /// </summary>
        public short AbsoluteValue(short amount)
        {
            return (short)(amount < 0 ? -amount : amount);
        }

        /// <summary>
        /// srand(): the same seed gives the same dice afterwards.
        /// </summary>
        public void SeedRandom(uint amount)
        {
            this.dice = new RandomGenerator(amount);
        }

        private static int FoldCase(char letter)
        {
            return letter >= 'A' && letter <= 'Z' ? letter + 32 : letter;
        }

        /// <summary>
        /// The file's route in the game folder: the label upper-cased, or the file whose name
        /// differs from it only in case.
        /// </summary>
        private string Locate(string documentName)
        {
            string label = ObtainOperatingSystemFileLabel(documentName).ToUpperInvariant();
            string route = Path.Combine(this.processor.StandardFolder, label);
            string folder = this.processor.StandardFolder.Length == 0 ? "." : this.processor.StandardFolder;
            if(File.Exists(route) || !Directory.Exists(folder))
                return route;
            foreach(string candidate in Directory.EnumerateFiles(folder))
            {
                if(string.Equals(Path.GetFileName(candidate), label, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }
            return route;
        }

        private short Open(string documentName, FileMode mode, FileAccess access, FileStreamType kind)
        {
            FileStream flow;
            try
            {
                flow = new FileStream(this.Locate(documentName), mode, access, FileShare.ReadWrite);
            }
            catch(Exception exception) when(exception is IOException || exception is UnauthorizedAccessException ||
                                            exception is ArgumentException)
            {
                return -1;
            }
            short handle = FirstDocument;
            while(this.documents.ContainsKey(handle))
                handle++;
            this.documents[handle] = new FileStreamItem(flow, kind);
            return handle;
        }

        private byte[] Read(short handle, int span)
        {
            if(!this.documents.TryGetValue(handle, out FileStreamItem document) || span <= 0)
                return Array.Empty<byte>();
            byte[] content = new byte[span];
            int count = 0;
            short letter;
            while(count < span && (letter = document.PullCharacter()) != -1)
                content[count++] = (byte)letter;
            Array.Resize(ref content, count);
            return content;
        }

        /// <summary>
        /// After a text line's end, takes the other half of a CR LF (or LF CR) pair too, so the
        /// position is the next line's start, and starts the stream's line-end state afresh.
        /// </summary>
        private void FinishLine(short handle, FileStreamItem document)
        {
            if(document.Kind != FileStreamType.Text)
                return;
            FileStream flow = document.Flow;
            flow.Position--;
            int ending = flow.ReadByte();
            int next = flow.ReadByte();
            if(next != -1 && (next == ending || (next != '\r' && next != '\n')))
                flow.Position--;
            this.documents[handle] = new FileStreamItem(flow, document.Kind);
        }
    }
}
