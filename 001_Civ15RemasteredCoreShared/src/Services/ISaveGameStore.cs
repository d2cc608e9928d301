namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Storing and loading games, backups, and the current slot bay.
      /// </summary>
      public interface ISaveGameStore
      {
            /// <summary>
            /// Gets or sets the saved-game slot.
            /// </summary>
            ushort FetchBay { get; set; }

            /// <summary>
            /// Make a backup.
            /// </summary>
            void PerformBackup();

            /// <summary>
            /// Menu to select one of previously saved games.
            /// </summary>
            ushort ChooseGameToImport();

            /// <summary>
            /// Load a saved game from a slot.
            /// </summary>
            ushort LoadGameFromSlot(ushort bay);

            /// <summary>
            /// Load a game from the menu.
            /// </summary>
            ushort LoadGameFromMenu(ushort marker);

            /// <summary>
            /// Dialog to select slot to save a game to, and save the game.
            /// </summary>
            void ShowStoreGameDialog(ushort slot);
      }
