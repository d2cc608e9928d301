using Civ_1_5_Remastered.Core.Shared.Texts;

namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Text rendering across off-screen and visible screens with shadow options.
      /// </summary>
      public interface ITextPainter
      {
            /// <summary>
            /// Render text to the alternate screen.
            /// </summary>
            void RenderText(string text, int horizontalLocation, int verticalLocation, ushort style);

            /// <summary>
            /// Render text to the alternate screen (character-string overload).
            /// </summary>
            void RenderText(ushort charactersAddress, int horizontalLocation, int verticalLocation, ushort style);

            /// <summary>
            /// Draw text to primary screen using a set of letters.
            /// </summary>
            void DrawTextToPrimaryScreen(string text, int horizontalLocation, int verticalLocation, ushort style = 0);

            /// <summary>
            /// Draw text to primary screen using a set of letters (game text overload).
            /// </summary>
            void DrawTextToPrimaryScreen(GameText text, int horizontalLocation, int verticalLocation, ushort style);

            /// <summary>
            /// Render text in black to the alternate screen then render it in white to the primary screen.
            /// </summary>
            void DrawTextWithShadow(string text, int horizontalLocation, int verticalLocation, ushort style);

            /// <summary>
            /// Render text in black to the alternate screen then render it in white to the primary screen (game text overload).
            /// </summary>
            void DrawTextWithShadow(GameText text, int horizontalLocation, int verticalLocation, ushort style);

            /// <summary>
            /// Draw centered text onto primary screen using a set of letters.
            /// </summary>
            void DrawCenteredTextToPrimaryScreen(string text, int horizontalLocation, int verticalLocation, ushort style = 0);

            /// <summary>
            /// Draw centered text onto primary screen using a set of letters (game text overload).
            /// </summary>
            void DrawCenteredTextToPrimaryScreen(GameText text, int horizontalLocation, int verticalLocation, ushort style = 0);

            /// <summary>
            /// Draw a centered shadow text  black onto alternate screen and white onto primary screen.
            /// </summary>
            void DrawCenteredTextWithShadowToPrimaryScreen(string text, ushort horizontalLocation, ushort verticalLocation, ushort style);

            /// <summary>
            /// Measure text width in pixels.
            /// </summary>
            int MeasureTextWidth(string text);

            /// <summary>
            /// Measure text width in pixels (character-string overload).
            /// </summary>
            int MeasureTextWidth(ushort charactersAddress);

            /// <summary>
            /// Wait for a span of time.
            /// </summary>
            void WaitForTime(short holdMoment);
      }
