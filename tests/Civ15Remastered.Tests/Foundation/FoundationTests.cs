/*
 * Tests that the seeded dice repeat and stay in range, and that little-endian words round-trip and
 * read as zero past the end of the stream.
 */
using System.IO;
using Civ_1_5_Remastered.Foundation.Binary;
using Civ_1_5_Remastered.Foundation.Randomness;

namespace Civ15Remastered.Tests.Foundation
{
    public class FoundationTests
    {
        [Fact]
        public void DiceRepeatTheirDrawsForOneSeedAndStayInRange()
        {
            var first = new RandomGenerator(1234);
            var second = new RandomGenerator(1234);
            for(int i = 0; i < 200; i++)
            {
                int draw = first.DrawInteger(24);
                Assert.Equal(draw, second.DrawInteger(24));
                Assert.InRange(draw, 0, 23);
            }
            Assert.Equal(0, first.DrawInteger(0));
        }

        [Fact]
        public void LittleEndianWordsRoundTripAndReadZeroPastTheEnd()
        {
            var flow = new MemoryStream();
            LittleEndianStream.EmitSignedWord(flow, -2);
            LittleEndianStream.EmitWord(flow, 0x1234);
            // -2 is written as FE FF and 0x1234 as 34 12, low byte first.
            Assert.Equal(new byte[] { 0xFE, 0xFF, 0x34, 0x12 }, flow.ToArray());
            flow.Position = 0;
            Assert.Equal(-2, LittleEndianStream.PullSignedWordOrZero(flow));
            Assert.Equal(0x34, LittleEndianStream.PullByteOrZero(flow));
            // Reads need not match the widths that were written. After reading the byte 0x34, the
            // word takes 0x12 plus a byte past the end that reads as 0, giving 0x0012. The next
            // byte is past the end and also reads 0.
            Assert.Equal(0x0012, LittleEndianStream.PullWordOrZero(flow));
            Assert.Equal(0, LittleEndianStream.PullByteOrZero(flow));
        }
    }
}
