/*
 * Draws text, given as strings or read from data-segment addresses, through Owner.VideoCard onto
 * Screen.Box, with shadowed and centered variants, and measures widths in the current typeface.
 * Each drawing variant passes through RenderText, which sets the foreground hues from style and
 * doubles x when Writing.DoubleWidthText is nonzero. The primary-screen variants clear
 * DrawingBox.FlagSet for the draw. WaitForTime idles the processor until a timer count is reached.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Machine.Processing;
namespace Civ_1_5_Remastered.Core.Engine.Painting;
public class TextPainter(IGameEngine owner) : GameComponent(owner), ITextPainter
{
    public void RenderText(string text, int horizontalLocation, int verticalLocation, ushort style)
    {
        DrawingBox.ForegroundHues = style;
        if (Writing.DoubleWidthText != 0) horizontalLocation <<= 1;
        Owner.VideoCard.RenderText(Screen.Box, horizontalLocation, verticalLocation, text);
    }
    public void RenderText(ushort charactersAddress, int horizontalLocation, int verticalLocation, ushort style)
        => RenderText(TextAt(charactersAddress), horizontalLocation, verticalLocation, style);
    public void DrawTextToPrimaryScreen(string text, int horizontalLocation, int verticalLocation, ushort style)
    {
        DrawingBox.FlagSet = 0x0000;
        RenderText(text, horizontalLocation, verticalLocation, style);
        // FlagSet is set back to 1 rather than to whatever value it held before.
        DrawingBox.FlagSet = 0x0001;
    }
    public void DrawTextToPrimaryScreen(GameText text, int horizontalLocation, int verticalLocation, ushort style)
        => DrawTextToPrimaryScreen(text.Read(Processor), horizontalLocation, verticalLocation, style);
    public void DrawTextWithShadow(string text, int horizontalLocation, int verticalLocation, ushort style)
    {
        // The shadow is drawn first, in style 0 and one pixel lower, so the styled text lands on
        // top.
        DrawTextToPrimaryScreen(text, horizontalLocation, verticalLocation + 1, 0x00);
        DrawTextToPrimaryScreen(text, horizontalLocation, verticalLocation, style);
    }
    public void DrawTextWithShadow(GameText text, int horizontalLocation, int verticalLocation, ushort style)
        => DrawTextWithShadow(text.Read(Processor), horizontalLocation, verticalLocation, style);
    public void DrawCenteredTextToPrimaryScreen(string text, int horizontalLocation, int verticalLocation, ushort style)
    {
        // The text is shifted left by half its width: width 40 at x 100 starts the text at 80.
        horizontalLocation -= (ushort)MeasureTextWidth(text) / 2;
        DrawingBox.FlagSet = 0x0000;
        RenderText(text, horizontalLocation, verticalLocation, style);
        DrawingBox.FlagSet = 0x0001;
    }
    public void DrawCenteredTextToPrimaryScreen(GameText text, int horizontalLocation, int verticalLocation, ushort style)
        => DrawCenteredTextToPrimaryScreen(text.Read(Processor), horizontalLocation, verticalLocation, style);
    public void DrawCenteredTextWithShadowToPrimaryScreen(string text, ushort horizontalLocation,
         ushort verticalLocation, ushort style)
    {
        // This shadow sits one pixel right and one pixel down. Because x is a ushort, a half-width
        // larger than x wraps around instead of going negative.
        horizontalLocation -= (ushort)((ushort)MeasureTextWidth(text) >> 1);
        DrawingBox.FlagSet = 0x0000;
        RenderText(text, horizontalLocation + 1, verticalLocation + 1, 0x00);
        RenderText(text, horizontalLocation, verticalLocation, style);
        DrawingBox.FlagSet = 0x0001;
    }
    public int MeasureTextWidth(string text)
        => Owner.VideoCard.ObtainRenderTextSize(DrawingBox.TypefaceIndex, text).Width;
    public int MeasureTextWidth(ushort charactersAddress)
        => MeasureTextWidth(TextAt(charactersAddress));
    public void WaitForTime(short holdMoment)
    {
        // After RestoreTimer, the loop idles the processor until Timer.Beats, read as a signed
        // short, reaches holdMoment.
        Owner.Services.RestoreTimer();
        while ((short)Owner.Timer.Beats < holdMoment) Processor.Idle();
    }
    /// <summary>
    /// Resolves the near address against the current data segment and reads the text stored there.
    /// </summary>
    private string TextAt(ushort charactersAddress)
        => Processor.PullText(CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, charactersAddress));
}
