/*
 * Declares the combat operations that the engine exposes as Combat: battle settlement, adding a
 * unit to a stack or removing it, treaty breaking, and nuclear strikes with their fallout. Units
 * are identified by participant and troop index.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface IBattles
{
	// SETTLE_BATTLE
	ushort SettleBattle(short firstParticipantIndex, short firstTroopIndex, short secondParticipantIndex, short secondTroopIndex, ushort marker);

	// ATTACH_UNIT_TO_STACK
	void AttachUnitToStack(short participantIndex, short troopIndex, ushort stackTroopIndex);

	// REMOVE_UNIT_FROM_STACK
	void RemoveUnitFromStack(short participantIndex, short troopIndex);

	// AFFIRM_BREAK_TREATY
	ushort AffirmBreakTreaty(short participantIndex);

	// Explode_Nuclear_Wpn
	void ExplodeNuclearWeapon(short participantIndex, short horizontalLocation, short verticalLocation);

	// Enact_Nuclear_Fallout
	void EnactNuclearFallout(short horizontalLocation, short verticalLocation);
}
