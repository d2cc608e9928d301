namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// World events, dialog handling, and end-of-game housekeeping.
      /// </summary>
      public interface IWorldEvents
      {
            /// <summary>
            /// Show a dialog at a location.
            /// </summary>
            ushort ShowDialog(ushort charactersAddress, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Handle game end.
            /// </summary>
            void HandleGameEnd();

            /// <summary>
            /// Clear the status line.
            /// </summary>
            void ClearStatusLine();

            /// <summary>
            /// Draws the status bar.
            /// </summary>
            void DrawStatusBar();

            /// <summary>
            /// Draws a player's palace.
            /// </summary>
            void DrawPalace(short participantIndex, short castleTier, short horizontalLocation, short verticalLocation);

            /// <summary>
            /// Print the current year.
            /// </summary>
            void FormatCurrentYear();

            /// <summary>
            /// Redraws the main screen.
            /// </summary>
            void RepaintMainScreen();

            /// <summary>
            /// Fills a box with a shadow.
            /// </summary>
            void FillBoxWithShadow(int horizontalLocation, int verticalLocation, int breadth, int altitude);

            /// <summary>
            /// Shows the civilization scenery.
            /// </summary>
            void ShowCivilizationScenery();

            /// <summary>
            /// Gets the palace level for a rating.
            /// </summary>
            short ObtainPalaceLevel(short rating);
      }
