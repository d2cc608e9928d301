namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Research, production, and city production management.
      /// </summary>
      public interface IResearchOffice
      {
            /// <summary>
            /// Gets a value indicating whether the last production pick was cancelled.
            /// </summary>
            bool LastPickCancelled { get; }

            /// <summary>
            /// Process all cities of a player.
            /// </summary>
            void HandleAllCities(short participantIndex);

            /// <summary>
            /// Finalize a city's production.
            /// </summary>
            void FinalizeProduction(short townIndex, ushort horizontalLocation, ushort verticalLocation);

            /// <summary>
            /// Draw the advisor scenery.
            /// </summary>
            void DrawAdvisorScenery();

            /// <summary>
            /// Restore the screen after the advisor scenery.
            /// </summary>
            void RecoverAdvisorScenery();

            /// <summary>
            /// Call after Buy so that the screen properly updates.
            /// </summary>
            void RenewCityScreen(short townIndex);

            /// <summary>
            /// Pick production.
            /// </summary>
            ushort PickCityProduction(short participantIndex, short townIndex);

            /// <summary>
            /// Uncover technology.
            /// </summary>
            ushort UncoverTechnology(short participantIndex, short firstParticipantIndex);

            /// <summary>
            /// Hand out a technology.
            /// </summary>
            void EarnTechnology(short participantIndex, short scienceIndex, short firstParticipantIndex);

            /// <summary>
            /// Tell if player has technology.
            /// </summary>
            ushort PlayerKnowsTechnology(short participantIndex, short scienceIndex);

            /// <summary>
            /// Return information about a technology.
            /// </summary>
            ushort ObtainTechnologyInformation(short participantIndex, ushort scienceIndex);
      }
