namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Turn loop, tile queries, and turn-phase handling.
      /// </summary>
      public interface ITurnController
      {
            /// <summary>
            /// Control a player's turn.
            /// </summary>
            void HandlePlayerTurn(short participantIndex);

            /// <summary>
            /// Redraw a tile on the world map if the tile is visible.
            /// </summary>
            void RepaintTileIfVisible(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Computes the cost to move out of a tile.
            /// </summary>
            ushort ObtainTileMoveCost(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Tells whether a tile is coastal.
            /// </summary>
            ushort CheckCoastalTile(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Draw information about a unit.
            /// </summary>
            void DrawUnitInformation(short participantIndex, ushort troopIndex);

            /// <summary>
            /// Tests whether a position is on the screen.
            /// </summary>
            ushort CheckPositionOnScreen(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Waits until player presses a key.
            /// </summary>
            void WaitForKey();
      }
