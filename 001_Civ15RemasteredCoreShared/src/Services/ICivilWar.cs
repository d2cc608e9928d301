/*
 * Declares civilization splitting and capital distance, exposed as Secession.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface ICivilWar
{
	// DIVIDE_CIVILIZATION
	ushort DivideCivilization(short participantIndex);

	// COMPUTE_DIST_FROM_CAP
	ushort ComputeDistanceToCapital(short participantIndex);
}
