namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Audiences with foreign rulers.
      /// </summary>
      public interface IRulerAudience
      {
            /// <summary>
            /// Launch an audience with a foreign ruler.
            /// </summary>
            void LaunchAudience(short participantIndex, int horizontalLocation, int verticalLocation, ushort occasion);

            /// <summary>
            /// Finish the audience.
            /// </summary>
            void FinishAudience();

            /// <summary>
            /// Welcome an emissary and return the result.
            /// </summary>
            ushort WelcomeEmissary(short participantIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Animate the foreign king speaking.
            /// </summary>
            void ChoreographKingSpeaking();

            /// <summary>
            /// Show a king's dialog and let the player react.
            /// </summary>
            ushort ShowKingDialog(ushort charactersAddress, ushort horizontalLocation, ushort verticalLocation);
      }
