namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// New game setup, player roster, and scenario randomization.
      /// </summary>
      public interface INewGameSetup
      {
            /// <summary>
            /// Setup a freshly created game.
            /// </summary>
            void ConfigureFreshGame();

            /// <summary>
            /// Create a civilization for a player slot and return its address (0 on failure).
            /// </summary>
            ushort CreateCivilization(short participantIndex);

            /// <summary>
            /// Destroys a civilization.
            /// </summary>
            void DestroyCivilization(short participantIndex, short firstParticipantIndex);

            /// <summary>
            /// Let the human player pick their tribe.
            /// </summary>
            void ShowTribeSelection();

            /// <summary>
            /// Loads the government graphics.
            /// </summary>
            void LoadGovernmentGraphics();

            /// <summary>
            /// Shows the revolution screen.
            /// </summary>
            void ShowRevolutionScreen();

            /// <summary>
            /// Clears the spaceship content of a player.
            /// </summary>
            void ClearSpaceshipContent(short participantIndex);

            /// <summary>
            /// Applies the colours of each civilization.
            /// </summary>
            void ApplyCivilizationColours();
      }
