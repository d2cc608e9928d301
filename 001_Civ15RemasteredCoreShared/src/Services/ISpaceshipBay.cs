namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Spaceship parts and launch.
      /// </summary>
      public interface ISpaceshipBay
      {
            /// <summary>
            /// Compute the probability of success of a spaceship.
            /// </summary>
            ushort ComputeSpaceshipSuccess(short participantIndex, short partKind);

            /// <summary>
            /// Attaches a part to a player's spaceship.
            /// </summary>
            void AttachSpaceshipPart(short participantIndex, ushort partKind);

            /// <summary>
            /// Lets the player choose a nation to view.
            /// </summary>
            void ChooseNationToView();

            /// <summary>
            /// Fires the civilization's spaceship.
            /// </summary>
            void FireSpaceship(short participantIndex);
      }
