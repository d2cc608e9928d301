namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Application entry point, mouse handling, and disk prompts.
      /// </summary>
      public interface IGameLauncher
      {
            /// <summary>
            /// Launches the game.
            /// </summary>
            void RunGame();

            /// <summary>
            /// Fetches the latest mouse state from the input driver.
            /// </summary>
            void ReadMouseState();

            /// <summary>
            /// Shows the mouse cursor.
            /// </summary>
            void ShowMouseCursor();

            /// <summary>
            /// Hides the mouse cursor entirely.
            /// </summary>
            void HideMouseCursor();

            /// <summary>
            /// Shows the mouse cursor fully.
            /// </summary>
            void ShowMouseCursorFully();

            /// <summary>
            /// Hides the mouse cursor down to its saved level.
            /// </summary>
            void HideMouseCursorToSavedLevel();

            /// <summary>
            /// Asks the player to swap disks.
            /// </summary>
            ushort AskForDisk(ushort diskIndex, ushort marker);
      }
