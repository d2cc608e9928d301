namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Utility helpers for randomness, coordinate math, distance, and map queries.
      /// </summary>
      public interface IGameHelpers
      {
            /// <summary>
            /// Seeds the pseudo-random number generator with entropy.
            /// </summary>
            void SeedRandomizer();

            /// <summary>
            /// Clamps a value between a lower and an upper bound.
            /// </summary>
            int ClampValue(int amount, int floorAmount, int peakAmount);

            /// <summary>
            /// Finds the city at a position.
            /// </summary>
            ushort FindCityAtPosition(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Finds the nearest city to a tile.
            /// </summary>
            ushort FindNearestCity(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Finds the nearest unit to a tile.
            /// </summary>
            ushort FindNearestUnit(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Merges a horizontal and a vertical coordinate into one value.
            /// </summary>
            int MergeCoordinates(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Computes a distance from horizontal and vertical offsets.
            /// </summary>
            ushort ComputeDistanceFromOffsets(int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Computes a metric distance between two tiles.
            /// </summary>
            int ObtainDistance(int horizontalLocation, int firstHorizontalSpot, int verticalLocation, int firstVerticalSpot);

            /// <summary>
            /// Sums the population of all cities owned by a player.
            /// </summary>
            ushort ComputePlayerPopulation(short participantIndex);

            /// <summary>
            /// Formats a population count.
            /// </summary>
            void FormatPopulation(int inhabitants);

            /// <summary>
            /// Fills an axis-aligned rectangle with a motif pattern.
            /// </summary>
            void FillBoxWithMotif(int horizontalLocation, int verticalLocation, int breadth, int altitude);

            /// <summary>
            /// Loads a color palette from a document and assigns it to the screen.
            /// </summary>
            void PullAndAssignColors(ushort documentNameAddress);

            /// <summary>
            /// Releases a dynamically allocated resource by address.
            /// </summary>
            void ReleaseResource(ushort resource, ushort charactersAddress);

            /// <summary>
            /// Configures the hue-cycle animation.
            /// </summary>
            void SetupHueCycling();

            /// <summary>
            /// Starts the hue-cycle animation.
            /// </summary>
            void LaunchHueCycling();

            /// <summary>
            /// Stops the hue-cycle animation.
            /// </summary>
            void HaltHueCycling();
      }
