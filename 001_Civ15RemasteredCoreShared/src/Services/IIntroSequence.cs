namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Intro and tutorial screens shown at startup or after the title screen.
      /// </summary>
      public interface IIntroSequence
      {
            /// <summary>
            /// Shows the main intro.
            /// </summary>
            void ShowMainIntro();

            /// <summary>
            /// Shows the screen of a player's civilization.
            /// </summary>
            void ShowCivilizationScreen(short participantIndex);

            /// <summary>
            /// Shows the terrain tutorial screens.
            /// </summary>
            void ShowTerrainTutorial();

            /// <summary>
            /// Shows the interface tutorial screens explaining how to play the game.
            /// </summary>
            void ShowInterfaceTutorial();
      }
