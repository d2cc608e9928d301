/*
 * Declares the diplomat actions that the engine exposes as Diplomats: arriving at a city, bribing
 * units, incite costs, city inspection and an explosion effect at map coordinates.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface IDiplomatMissions
{
	// DIPLOMAT_ARRIVES_AT_CITY
	void DiplomatArrivesAtCity(short townIndex, short participantIndex, short troopIndex);

	// BUY_UNIT
	void BuyUnit(short participantIndex, short troopIndex, short firstParticipantIndex);

	// ANIMATE_EXPLOSION
	void DrawExplosion(short horizontalLocation, short verticalLocation);

	// Compute_Incite_Cost
	void ComputeInciteCost(short townIndex, short participantIndex);

	// EXAMINE_CITY
	void ExamineCity(short townIndex);
}
