namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// World map, figures, civilization graphs, wonders, and epic chronicle screens.
      /// </summary>
      public interface IWorldStatistics
      {
            /// <summary>
            /// Shows the world map.
            /// </summary>
            void ShowWorldMap(ushort marker);

            /// <summary>
            /// Shows the game figures.
            /// </summary>
            void ShowGameFigures();

            /// <summary>
            /// Shows the civilization graph.
            /// </summary>
            void ShowCivilizationGraph();

            /// <summary>
            /// Show the Wonders Of The World graphic.
            /// </summary>
            void ShowWondersOfTheWorld();

            /// <summary>
            /// Shows the epic chronicle.
            /// </summary>
            void ShowEpicChronicle();

            /// <summary>
            /// Shows the census of a player.
            /// </summary>
            void ShowCensus(short participantIndex);
      }
