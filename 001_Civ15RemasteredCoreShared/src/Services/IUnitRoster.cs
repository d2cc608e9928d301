using System;

namespace Civ_1_5_Remastered.Core.Shared.Services;

/// <summary>
      /// Unit lifecycle, navigation, combat, and stack queries.
      /// </summary>
      public interface IUnitRoster
      {
            /// <summary>
            /// Create units from a city's unit list.
            /// </summary>
            void CreateUnitsFromCityList(short townIndex);

            /// <summary>
            /// Keep a city's units in its unit list.
            /// </summary>
            void KeepUnitsInCityList(short townIndex);

            /// <summary>
            /// Shift a unit from a position.
            /// </summary>
            void ShiftUnit(int horizontalLocation, int verticalLocation, short participantIndex, short troopIndex, ushort marker);

            /// <summary>
            /// Animate a unit's move.
            /// </summary>
            void ChoreographUnitMove(short participantIndex, short troopIndex, ushort cursorHorizontal, ushort cursorVertical);

            /// <summary>
            /// Creates a new unit in a given location for a given player.
            /// </summary>
            ushort CreateUnit(short participantIndex, short kind, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Destroys a unit.
            /// </summary>
            void DestroyUnit(short participantIndex, short troopIndex);

            /// <summary>
            /// Tells what type a unit will be upgraded to.
            /// </summary>
            short UpgradeKind(short participantIndex, short troopIndex);

            /// <summary>
            /// Gets the amount of gold required to upgrade a unit.
            /// </summary>
            short UpgradeCost(short participantIndex, short troopIndex);

            /// <summary>
            /// Upgrades a unit.
            /// </summary>
            bool UpgradeUnit(short participantIndex, short troopIndex);

            /// <summary>
            /// Finds the leader of a stack.
            /// </summary>
            ushort FindStackLeader(short participantIndex, short troopIndex);

            /// <summary>
            /// Find the best guardian in a stack.
            /// </summary>
            ushort FindBestGuardianInStack(short participantIndex, short troopIndex);

            /// <summary>
            /// Get stack counts of units by domain (e.g. land, sea) depending upon a specified mode.
            /// </summary>
            ushort CountUnitsByDomainInStack(short participantIndex, short troopIndex, ushort mode);

            /// <summary>
            /// Given a specific stack, determines how many units of a certain type.
            /// </summary>
            ushort CountUnitsOfTypeInStack(short participantIndex, short troopIndex, ushort kind);

            /// <summary>
            /// Determines how many units in a stack have a given flag set.
            /// </summary>
            ushort CountUnitsWithFlagInStack(short participantIndex, short troopIndex, ushort group);

            /// <summary>
            /// Counts the special units in a stack.
            /// </summary>
            ushort CountSpecialUnitsInStack(short participantIndex, short troopIndex);

            /// <summary>
            /// Visits all units in a stack running a given operation against them.
            /// </summary>
            void VisitEachUnitInStack(short participantIndex, short troopIndex, int functionAddress);

            /// <summary>
            /// Visits all units in a stack running a given callback against them.
            /// </summary>
            void ForEachUnitInStack(short participantIndex, short troopIndex, Action<short, short> visit);

            /// <summary>
            /// Scrolls the map so a view on it will center upon a given patch of ground.
            /// </summary>
            void PanMapToPosition(short participantIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Tells whether a player may occupy a tile.
            /// </summary>
            ushort MayOccupyTile(short participantIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Checks whether a tile is occupied.
            /// </summary>
            ushort CheckTileOccupation(short participantIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Determines whether a tile is adjacent to a foreign unit.
            /// </summary>
            ushort ContainsAdjacentForeignUnit(short participantIndex, int horizontalLocation, int verticalLocation);

            /// <summary>
            /// Visits a hut with a unit.
            /// </summary>
            void VisitHut(short participantIndex, short troopIndex);

            /// <summary>
            /// Animates a unit's combat.
            /// </summary>
            void ChoreographUnitCombat(short participantIndex, short troopIndex, ushort direction);

            /// <summary>
            /// Shows the battle screen.
            /// </summary>
            ushort ShowBattleScreen(short participantIndex, short troopIndex);

            /// <summary>
            /// Finds the closest city owned by the same player as a given unit.
            /// </summary>
            ushort FindNearestFriendlyCity(short participantIndex, short troopIndex);

            /// <summary>
            /// Adds one item to the end of the replay log.
            /// </summary>
            void AttachReplayContent(ushort rerunIndex, byte firstContent);

            /// <summary>
            /// Adds two items to the end of the replay log.
            /// </summary>
            void AttachReplayContent(ushort rerunIndex, byte firstContent, byte secondContent);

            /// <summary>
            /// Adds three items to the end of the replay log.
            /// </summary>
            void AttachReplayContent(ushort rerunIndex, byte firstContent, byte secondContent, byte thirdContent);

            /// <summary>
            /// Adds four items to the end of the replay log.
            /// </summary>
            void AttachReplayContent(ushort rerunIndex, byte firstContent, byte secondContent, byte thirdContent, byte fourthContent);

            /// <summary>
            /// Draws the busy indicator.
            /// </summary>
            void DrawBusyIndicator();
      }
