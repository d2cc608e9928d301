/*
 * Wraps a FileStream with its FileStreamType and hands out one character at a time. Binary streams
 * pass bytes through unchanged. Any other kind folds line endings, so a CR, an LF, or a CR LF or
 * LF CR pair reaches the caller as a single 10. A one-slot putback character, when set, is
 * returned before the stream is read again.
 */
using System.IO;

namespace Civ_1_5_Remastered.Machine.Library
{
    public class FileStreamItem
    {
        private readonly FileStreamType kind;
        private readonly FileStream flow;
        private char finalFinishLetter = '\r';
        /// <summary>
        /// -1 means the slot is empty, and reading PutbackCharacter clears it again.
        /// </summary>
        private short putbackCharacter = -1;
        /// <summary>
        /// Set after a line-end character is turned into 10, so that a following different line-end
        /// character is dropped as the second half of a pair.
        /// </summary>
        private bool strokeFinish = false;

        public FileStreamItem(FileStream flow, FileStreamType sort)
        {
            this.flow = flow;
            this.kind = sort;
        }

        public FileStreamType Kind
        {
            get { return this.kind; }
        }
        public FileStream Flow
        {
            get { return this.flow; }
        }
        public short PutbackCharacter
        {
            // Reads and consumes the stored character.
            get { short f = putbackCharacter; putbackCharacter = -1; return f; }
        }

        public short PullCharacter()
        {
            switch(this.kind)
            {
                case FileStreamType.Binary:
                    if(this.putbackCharacter != -1)
                        return this.PutbackCharacter;
                    return (short)this.flow.ReadByte();
                default:
                    // Loops only when a line-end character is dropped. For "\r\n", the '\r'
                    // returns 10, then the '\n' clears strokeFinish and the next byte is read
                    // instead.
                    do
                    {
                        int input;
                        if(this.putbackCharacter != -1)
                            input = this.PutbackCharacter;
                        else
                            input = this.flow.ReadByte();
                        // End of stream from ReadByte gives -1 in every mode.
                        if(input == -1)
                            return (short)(-1);
                        char inputChar = (char)input;
                        if((inputChar == '\r') || (inputChar == '\n'))
                        {
                            if(this.strokeFinish)
                            {
                                // A repeat of the same line-end character, such as a second '\n',
                                // is returned as itself, and strokeFinish stays set.
                                if(this.finalFinishLetter == inputChar)
                                    return (short)inputChar;
                                else
                                    this.strokeFinish = false;
                            }
                            else
                            {
                                strokeFinish = true;
                                this.finalFinishLetter = inputChar;
                                return (short)10;
                            }
                        }
                        else
                            return (short)inputChar;
                    } while(true);
            }
        }
    }
}
