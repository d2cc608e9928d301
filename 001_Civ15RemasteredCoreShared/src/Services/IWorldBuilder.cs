namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// World generation, continent sizing, and climate effects.
      /// </summary>
      public interface IWorldBuilder
      {
            /// <summary>
            /// Runs the opening sequence.
            /// </summary>
            void OpeningSequence();

            /// <summary>
            /// Calculates the sizes of the continents.
            /// </summary>
            void ReckonContinentSizes(ushort marker);

            /// <summary>
            /// Enacts global warming.
            /// </summary>
            void EnactGlobalWarming(short worldHeatingTally);
      }
