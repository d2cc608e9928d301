namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Game menu, command palette, and keyboard shortcut handling.
      /// </summary>
      public interface IMenuBar
      {
            /// <summary>
            /// Trigger the command-style menu from the top bar.
            /// </summary>
            void ManageMenuBar(short participantIndex, short troopIndex, short marker);
      }
