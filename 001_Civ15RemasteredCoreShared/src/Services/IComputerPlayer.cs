/*
 * Declares the computer player's turn logic, exposed as Computer. OperateComputerTurn runs a whole
 * turn. The other members handle city defenders and production, moving units, and strategic
 * locations. Those locations are set, cleared and disabled for each participant by coordinates,
 * and one member refreshes production for a whole continent.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface IComputerPlayer
{
	// OPERATE_COMP_TURN
	void OperateComputerTurn(short participantIndex);

	// POST_CITY_DEFENDERS
	void PostCityDefenders(short townIndex);

	// REIMPOSE_STRATEGIC_LOCATIONS
	void ReimposeStrategicLocations(short participantIndex);

	// Send_Unit_To_Strategic_Location
	void SendUnitToStrategicLocation(short participantIndex, short horizontalLocation, short verticalLocation, short live, short strategy);

	// Clear_Strategic_Locations
	void ClearStrategicLocations(short participantIndex);

	// Disable_Strategic_Location
	void DisableStrategicLocation(short participantIndex, ushort role, int horizontalLocation, int verticalLocation, ushort reach);

	// RECOMPUTE_CITY_PRODUCTION
	void RefreshCityProduction(short participantIndex, ushort continent);

	// CHOOSE_CITY_PRODUCTION
	void PickNewCityProduction(short townIndex);

	// TRANSACT_COMP_TROOP_SHIFT
	ushort ShiftComputerUnit(short participantIndex, short troopIndex);
}
