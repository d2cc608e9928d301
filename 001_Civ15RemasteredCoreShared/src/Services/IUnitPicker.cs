namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Pops up a screen where the player can choose a unit.
      /// </summary>
      public interface IUnitPicker
      {
            /// <summary>
            /// Performs WhichArmy taking you to a screen where you may choose a unit.
            /// </summary>
            void ShowWhichArmy();

            /// <summary>
            /// Pops up a screen where the player can get information about a unit.
            /// </summary>
            void ShowUnitInformation(short participantIndex, short troopIndex);
      }
