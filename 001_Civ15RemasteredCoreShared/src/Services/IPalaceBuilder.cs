namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Displays the palace and loads the palace pictures.
      /// </summary>
      public interface IPalaceBuilder
      {
            /// <summary>
            /// Displays the player's palace.
            /// </summary>
            void DisplayPalace();

            /// <summary>
            /// Loads the palace graphics.
            /// </summary>
            void LoadPalaceGraphics(ushort marker);
      }
