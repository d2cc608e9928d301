// Stand-in: packs the stand-in data block as the CIV.EXE that PackedProgram.Unpack accepts.
namespace Civ_1_5_Remastered.Stubs.GameFolderStandIn;

using System.Text;

/// <summary>
/// The packed layout PackedProgram.Unpack reads: a 32-byte header whose word 8 counts header
/// paragraphs and word 0x16 body paragraphs; the body, decoded backward from its end (commands
/// 0xB0/0xB1 fill, 0xB2/0xB3 copy, each after its length word, bit 0 on the last); then a
/// trailer with the unpacked size in paragraphs at +12 and "RB" at +14, the text "Packed file is
/// corrupt", and 16 empty relocation groups. The unpacked image is 0x254E0 zero bytes, the block
/// (GameEngine.ProgramContent copies it from there), and zero bytes up to a whole paragraph.
/// </summary>
internal static class ProgramFile
{
    private const int BlockOffset = 0x254E0;
    private const int HeaderParagraphs = 2;

    public static byte[] Pack(byte[] block)
    {
        var body = new List<byte>();
        // Fills of at most 0xFFFF zero bytes, the last one run (first in the file) marked.
        var fills = new List<int>();
        for (var remaining = BlockOffset; remaining > 0; remaining -= fills[^1])
            fills.Add(Math.Min(remaining, 0xFFFF));
        for (var fill = 0; fill < fills.Count; fill++)
            body.AddRange([0, (byte)fills[fill], (byte)(fills[fill] >> 8), (byte)(fill == 0 ? 0xB1 : 0xB0)]);
        var copied = block.Length + (16 - (BlockOffset + block.Length) % 16) % 16;
        body.AddRange(block);
        body.AddRange(new byte[copied - block.Length]);
        body.AddRange([(byte)copied, (byte)(copied >> 8), 0xB2]);
        while (body.Count % 16 != 0)
            body.Add(0xFF);

        var unpackedParagraphs = (BlockOffset + copied) / 16;
        var file = new List<byte>(new byte[HeaderParagraphs * 16]);
        file.AddRange(body);
        file.AddRange(new byte[12]);
        file.AddRange([(byte)unpackedParagraphs, (byte)(unpackedParagraphs >> 8), (byte)'R', (byte)'B']);
        file.AddRange(Encoding.ASCII.GetBytes("Packed file is corrupt"));
        file.AddRange(new byte[16 * 2]);

        var header = new byte[HeaderParagraphs * 16];
        header[0] = (byte)'M';
        header[1] = (byte)'Z';
        SetWord(header, 2, file.Count % 512);
        SetWord(header, 4, (file.Count + 511) / 512);
        SetWord(header, 8, HeaderParagraphs);
        SetWord(header, 0x16, body.Count / 16);
        var content = file.ToArray();
        header.CopyTo(content, 0);
        return content;
    }

    private static void SetWord(byte[] content, int place, int value)
    {
        content[place] = (byte)value;
        content[place + 1] = (byte)(value >> 8);
    }
}
