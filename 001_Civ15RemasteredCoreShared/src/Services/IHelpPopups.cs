using Civ_1_5_Remastered.Core.Shared.Texts;

namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Help popups, diagnostic displays, and modal note boxes.
      /// </summary>
      public interface IHelpPopups
      {
            /// <summary>
            /// Shows a help topic popup and waits for a click.
            /// </summary>
            void ShowHelpTopic(ushort charactersAddress);

            /// <summary>
            /// Shows information about the tile a unit stands on.
            /// </summary>
            void ShowTileInformation(short participantIndex, ushort troopIndex);

            /// <summary>
            /// Shows an auto help popup if the option is on (or forced).
            /// </summary>
            void ShowHelpPopup(GameText topic, bool always = false);

            /// <summary>
            /// Shows an auto help popup for the human player.
            /// </summary>
            void ShowHelpPopupForHuman(GameText topic);

            /// <summary>
            /// Shows a modal note box with a header and body text.
            /// </summary>
            void ShowNotePopup(string header, string text);
      }
