namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Route planning for GOTO orders.
      /// </summary>
      public interface IRoutePlanner
      {
            /// <summary>
            /// Carries out the GOTO order of a unit.
            /// </summary>
            ushort CarryOutGoto(short participantIndex, short troopIndex);

            /// <summary>
            /// Computes the cost of a route between two tiles, up to a cost limit.
            /// </summary>
            ushort ComputeRouteCost(int horizontalLocation, int verticalLocation, int firstHorizontalSpot, int firstVerticalSpot, ushort marker, ushort costLimit);

            /// <summary>
            /// Tunes a horizontal coordinate to the map.
            /// </summary>
            int TunePosition(int horizontalLocation);
      }
