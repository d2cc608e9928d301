namespace Civ_1_5_Remastered.Foundation.DOS
{
    /// <summary>
    /// The text-mode display's 8×16 character font, drawn into a raw 8-bit dot buffer by character
    /// cell: column c and row r cover dots 8c to 8c+7 of rows 16r to 16r+15. The glyphs are the
    /// project's own: printable ASCII and the double-line box characters, 8 rows of 8 dots each,
    /// every row drawn twice; any other code draws a blank cell.
    /// </summary>
    public static class ClassicRomTypeface
    {
        /// <summary>
        /// The codes after printable ASCII that have glyphs: the double-line box parts.
        /// </summary>
        private const string BoxCodes = "\u00BA\u00BB\u00BC\u00C8\u00C9\u00CD";

        /// <summary>
        /// Eight bytes a glyph, one per row from the top, the highest bit leftmost: codes 32 to 126,
        /// then BoxCodes.
        /// </summary>
        private static readonly byte[] Glyphs = Convert.FromHexString(
                "00000000000000001010101010001000282800000000000028287C287C282800103C50381478100060640810204C0C00" +
                "304850205448340010102000000000000810202020100800201008080810200000105438541000000010107C10100000" +
                "00000000001010200000007C000000000000000000001000000408102040000038444C54644438001030101010103800" +
                "3844040810207C007C08100804443800081828487C0808007C4078040444380018204078444438007C04081020202000" +
                "38444438444438003844443C0408300000001000001000000000100000101020081020402010080000007C007C000000" +
                "2010080408102000384404081000100038445C545C4038003844447C4444440078444478444478003844404040443800" +
                "70484444444870007C40407840407C007C404078404040003844405C44443C004444447C444444003810101010103800" +
                "1C0808080848300044485060504844004040404040407C00446C545444444400444464544C4444003844444444443800" +
                "7844447840404000384444445448340078444478504844003C404038040478007C101010101010004444444444443800" +
                "44444444442810004444445454542800444428102844440044442810101010007C04081020407C003820202020203800" +
                "004020100804000038080808080838001028440000000000000000000000007C2010080000000000000038043C443C00" +
                "404058644444780000003840404438000404344C44443C00000038447C403800182420702020200000003C44443C0438" +
                "404058644444440010003010101038000800180808084830404048506050480030101010101038000000685454444400" +
                "00005864444444000000384444443800000078444478404000003C44443C0404000058644040400000003C4038047800" +
                "202070202024180000004444444C340000004444442810000000444454542800000044281028440000004444443C0438" +
                "00007C0810207C000810102010100800101010101010100020101008101020000000205408000000" +
                // The box characters, in the order of BoxCodes.
                "24242424242424240000FC0404E424242424E40404FC000024242720203F000000003F20202724240000FF0000FF0000");

        /// <summary>
        /// Draws one character cell. A null rearHue leaves the dots behind the glyph as they are.
        /// </summary>
        public static void RenderCharacter(byte[] pixels, int pitch, byte character, int column, int row, byte foregroundHue, byte? rearHue)
        {
            var box = BoxCodes.IndexOf((char)character);
            var glyph = character >= 32 && character < 127 ? character - 32 : box >= 0 ? 95 + box : -1;
            for (var line = 0; line < 16; line++)
            {
                var dots = glyph < 0 ? 0 : Glyphs[glyph * 8 + line / 2];
                var place = (row * 16 + line) * pitch + column * 8;
                for (var dot = 0; dot < 8; dot++)
                {
                    if ((dots & (0x80 >> dot)) != 0)
                        pixels[place + dot] = foregroundHue;
                    else if (rearHue.HasValue)
                        pixels[place + dot] = rearHue.Value;
                }
            }
        }

        /// <summary>
        /// Draws text in consecutive cells from a column, each character taken as its code.
        /// </summary>
        public static void RenderText(byte[] pixels, int pitch, string text, int column, int row, byte foregroundHue, byte? rearHue)
        {
            for (var index = 0; index < text.Length; index++)
                RenderCharacter(pixels, pitch, (byte)text[index], column + index, row, foregroundHue, rearHue);
        }

        /// <summary>
        /// Draws text centred in a row of pitch / 8 cells; an odd spare cell goes to the right.
        /// </summary>
        public static void RenderCenteredText(byte[] pixels, int pitch, string text, int row, byte foregroundHue, byte rearHue)
        {
            RenderText(pixels, pitch, text, (pitch / 8 - text.Length) / 2, row, foregroundHue, rearHue);
        }
    }
}
