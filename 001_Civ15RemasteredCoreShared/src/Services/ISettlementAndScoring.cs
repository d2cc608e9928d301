namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// City placement, city disasters, and final game scoring.
      /// </summary>
      public interface ISettlementAndScoring
      {
            /// <summary>
            /// Set up a city at a tile and return its index.
            /// </summary>
            ushort EstablishCity(short participantIndex, ushort unused, int horizontalLocation, int verticalLocation, ushort townExtent);

            /// <summary>
            /// Handle disasters in a city.
            /// </summary>
            void HandleCityDisasters(short townIndex);

            /// <summary>
            /// Shows a player's final score.
            /// </summary>
            ushort ShowFinalScore(short participantIndex, bool marker);
      }
