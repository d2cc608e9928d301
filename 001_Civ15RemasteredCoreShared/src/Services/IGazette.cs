namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Renders the gazette newspaper view for a city's current state.
      /// </summary>
      public interface IGazette
      {
            /// <summary>
            /// Shows the gazette covering a city's current state.
            /// </summary>
            void ShowNewspaper(short townIndex);
      }
