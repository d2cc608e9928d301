/*
 * Declares the diplomacy operations that the engine exposes as Politics. These cover peace
 * treaties, government changes and the nearest city of a player to a map point. Flag assignment
 * and clearing take a pair of participants and a bit mask of flags.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface IForeignAffairs
{
	// ADJUST_FOR_PEACE_TREATIES
	void HandlePeaceTreaties(short participantIndex);

	// SWITCH_GOVERNMENTS
	void SwitchGovernment(short participantIndex, short regimeKind);

	// BARGAIN_TREATY_PEACE
	void BargainPeaceTreaty(short firstParticipantIndex, short secondParticipantIndex, int horizontalLocation, int verticalLocation);

	// ASSIGN_WAR_DIPLO_FLAGS
	void AssignDiplomacyFlags(short firstParticipantIndex, short secondParticipantIndex, ushort markers);

	// CLEAR_WAR_DIPLO_FLAGS
	void ClearDiplomacyFlags(short firstParticipantIndex, short secondParticipantIndex, ushort markers);

	// FIND_NEAREST_CITY_OF_PLAYER
	ushort FindNearestCityOfPlayer(short participantIndex, int horizontalLocation, int verticalLocation);
}
