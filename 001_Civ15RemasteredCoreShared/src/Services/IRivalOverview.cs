namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Rival civilization overview and score list view.
      /// </summary>
      public interface IRivalOverview
      {
            /// <summary>
            /// Shows an overview of a civilization.
            /// </summary>
            void ShowCivilizationOverview(short participantIndex);

            /// <summary>
            /// Shows a list of civilizations' scores.
            /// </summary>
            void ShowCivilizationScoreList();
      }
