namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Terrain and continent lookups plus tile offsets for directions.
      /// </summary>
      public interface IMapPlanes
      {
            /// <summary>
            /// Gets the terrain at a location.
            /// </summary>
            int Terrain(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Gets the continent of a tile.
            /// </summary>
            int Continent(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Gets the horizontal offset of a direction.
            /// </summary>
            int DirectionHorizontal(int heading);

            /// <summary>
            /// Gets the vertical offset of a direction.
            /// </summary>
            int DirectionVertical(int heading);
      }
