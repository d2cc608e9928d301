namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Runs the replay viewer and shows the conqueror screen.
      /// </summary>
      public interface IReplayViewer
      {
            /// <summary>
            /// Given a round number, returns year of that round.
            /// </summary>
            ushort ObtainReplayYear(ushort round);

            /// <summary>
            /// Show the conqueror screen.
            /// </summary>
            void ShowConquerorScreen();

            /// <summary>
            /// Show the replay viewer.
            /// </summary>
            void ShowReplay();
      }
