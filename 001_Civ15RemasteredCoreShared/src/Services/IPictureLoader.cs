using Civ_1_5_Remastered.Core.Shared.Texts;

namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Loads encoded pictures from asset documents and draws HUD icons.
      /// </summary>
      public interface IPictureLoader
      {
            /// <summary>
            /// Loads and displays a picture at a rectangular location.
            /// </summary>
            void LoadPictureOrColors(short displayIndex, ushort horizontalLocation, ushort verticalLocation, GameText documentName, ushort swatchAddress = 0);

            /// <summary>
            /// Loads and displays a picture at a rectangular location from a document name string.
            /// </summary>
            void LoadPictureOrColors(short displayIndex, ushort horizontalLocation, ushort verticalLocation, string fileName, ushort swatchAddress = 0);

            /// <summary>
            /// Loads an icon picture by document name.
            /// </summary>
            ushort LoadIcon(string documentName);

            /// <summary>
            /// Loads an icon picture by the address of its document name.
            /// </summary>
            ushort LoadIcon(ushort documentNameAddress);
      }
