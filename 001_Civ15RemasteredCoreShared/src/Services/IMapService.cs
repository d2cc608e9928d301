namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Drawing, terrain, continents, and per-tile ownership/improvement flags.
      /// </summary>
      public interface IMapService
      {
            /// <summary>
            /// Gets the map planes for terrain, continents and directions.
            /// </summary>
            IMapPlanes Chart { get; }

            /// <summary>
            /// Focuses the map view of a player on a tile.
            /// </summary>
            void FocusMapView(short participantIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Draws a tile on the world map.
            /// </summary>
            ushort DrawMapTile(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Draws a unit on the world map.
            /// </summary>
            ushort DrawUnitOnWorldMap(short participantIndex, short troopIndex);

            /// <summary>
            /// Draws a unit's health bar at a tile.
            /// </summary>
            void DrawHealthBar(int horizontalLocation, int verticalLocation, int completeStrikeMarks, int strikeMarks);

            /// <summary>
            /// Draws a unit sprite on the world map at a tile.
            /// </summary>
            void DrawUnitSprite(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Redraws a tile on the world map.
            /// </summary>
            void RepaintMapTile(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Checks a position against the map limits.
            /// </summary>
            ushort CheckMapLimits(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Gets the terrain type at a tile.
            /// </summary>
            ushort ObtainTerrainType(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Gets the owner bits at a tile.
            /// </summary>
            ushort ObtainTileOwnerBits(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Assigns a player as the city owner of a tile.
            /// </summary>
            void MapAssignCityOwner(short participantIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Places a unit onto a tile.
            /// </summary>
            void PlaceUnitOnTile(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Removes a unit from a tile.
            /// </summary>
            void RemoveUnitFromTile(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Gets the unit index occupying a tile.
            /// </summary>
            ushort ObtainUnitAtTile(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Gets the owner index at a tile.
            /// </summary>
            ushort ObtainTileOwner(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Marks a tile as owned.
            /// </summary>
            void TagTileOwned(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Checks whether a tile contains a road.
            /// </summary>
            ushort ContainsRoad(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Gets persisted improvements from a tile.
            /// </summary>
            ushort ObtainTileImprovements(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Keeps a tile's improvements as known.
            /// </summary>
            void KeepKnownTileImprovements(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Assigns improvements to a tile's improvement list.
            /// </summary>
            void AssignTileImprovements(ushort improvements, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Removes improvements from a tile.
            /// </summary>
            void RemoveTileImprovements(ushort improvements, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Finds the city index at a tile.
            /// </summary>
            ushort FindCityAtTile(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Checks whether a tile has a special resource.
            /// </summary>
            ushort ContainsSpecialResource(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Checks whether a tile contains a hut.
            /// </summary>
            ushort ContainsHut(ushort terrain, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Gets the continent identifier for a tile.
            /// </summary>
            ushort ObtainContinentIdentifier(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Gets the land mass size for a tile.
            /// </summary>
            ushort ObtainLandMassSize(int horizontalLocation, int verticalLocation);
      }
