using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Imaging.Pictures;
namespace Civ_1_5_Remastered.Core.Engine.Painting;
/// <summary>
/// Reads picture and palette files of the game folder into the screens and the data segment, and
/// icons into picture handles for the drawing services.
/// </summary>
public class PictureLoader(IGameEngine owner) : GameComponent(owner), IPictureLoader
{
    public void LoadPictureOrColors(short displayIndex, ushort horizontalLocation, ushort verticalLocation, GameText documentName, ushort swatchAddress)
        => LoadPictureOrColors(displayIndex, horizontalLocation, verticalLocation, documentName.Read(Processor), swatchAddress);
    /// <summary>
    /// Draws the file's picture, unmasked, at the location on the display, which leaves any
    /// widescreen or snapshot framing first; display -1 takes the palette alone. Swatch address 0
    /// leaves the palette unused, 1 puts it on every display, and any other address receives it as
    /// a palette structure (VideoGraphicsBitmap.PaletteBlock). A missing or unreadable file
    /// changes nothing, and a file without a palette leaves the palette as it is.
    /// </summary>
    public void LoadPictureOrColors(short displayIndex, ushort horizontalLocation, ushort verticalLocation, string fileName, ushort swatchAddress)
    {
        using JournalScope journal = Processor.Journal.Scope($"LoadPictureOrColors({displayIndex}, {horizontalLocation}, {verticalLocation}, '{fileName}', 0x{swatchAddress:x4})");
        var picture = VideoGraphicsBitmap.ViaFile(Processor.StandardFolder + fileName.ToUpper(), out var palette);
        if (picture != null && displayIndex >= 0)
        {
            lock (Owner.VideoCard.VideoLatch)
            {
                var origin = Owner.VideoCard.PrepareClassicPicture(displayIndex);
                Owner.VideoCard.Displays[displayIndex].RenderImage(origin.X + horizontalLocation, origin.Y + verticalLocation, picture, false);
            }
        }
        if (palette == null || swatchAddress == 0)
            return;
        var hueLayout = VideoGraphicsBitmap.PaletteBlock(palette);
        if (swatchAddress == 1)
            Owner.VideoCard.AssignHuesFromHueStructure(hueLayout);
        else
            for (int place = 0; place < hueLayout.Length; place++)
                Processor.EmitGlobalByte((ushort)(swatchAddress + place), hueLayout[place]);
    }
    /// <summary>
    /// The picture handle of the file, or 65535 when it can't be read.
    /// </summary>
    public ushort LoadIcon(string documentName) => Owner.VideoCard.LoadIcon(documentName);
    public ushort LoadIcon(ushort documentNameAddress) => LoadIcon(((GameText)documentNameAddress).Read(Processor));
}
