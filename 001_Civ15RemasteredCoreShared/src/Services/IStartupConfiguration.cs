namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Asks the player for number of players, levels, and gives options.
      /// </summary>
      public interface IStartupConfiguration
      {
            /// <summary>
            /// Show configuration dialog.
            /// </summary>
            void InquireConfiguration();
      }
