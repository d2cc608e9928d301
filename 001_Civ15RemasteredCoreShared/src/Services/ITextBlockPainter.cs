using Civ_1_5_Remastered.Core.Shared.Texts;

namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Word-wrapped text blocks plus flowing-text dialog toolkit.
      /// </summary>
      public interface ITextBlockPainter
      {
            /// <summary>
            /// Arrange a row of text within a breadth.
            /// </summary>
            void ArrangeTextRow(short breadth);

            /// <summary>
            /// Draw a chunk of text on one line.
            /// </summary>
            int DrawTextChunk(int peakBreadth, int horizontalLocation, int verticalLocation, ushort style);

            /// <summary>
            /// Load text from file document and topic.
            /// </summary>
            ushort LoadTextFromFile(GameText documentName, GameText topic);

            /// <summary>
            /// Load text from file document and topic (string overload).
            /// </summary>
            ushort LoadTextFromFile(GameText documentName, string topic);

            /// <summary>
            /// Flowing text dialog.
            /// </summary>
            void ShowTextDialog(GameText topic);

            /// <summary>
            /// Reflow text.
            /// </summary>
            void ReflowText();

            /// <summary>
            /// Shrinks text down to a maximum breadth.
            /// </summary>
            string ShrinkTextToWidth(string text, ushort peakBreadth);

            /// <summary>
            /// Shrinks text down to a maximum breadth (character-string overload).
            /// </summary>
            void ShrinkTextToWidth(ushort charactersAddress, ushort peakBreadth);
      }
