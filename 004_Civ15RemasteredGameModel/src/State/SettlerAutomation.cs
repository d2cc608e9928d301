/*
 * Automation modes that SettlerPlanner turns into tile work for settlers.
 */
namespace Civ_1_5_Remastered.GameModel.State;

public enum SettlerAutomation
{
	None,
	RoadsOnly,
	ImproveAll,
	ImproveKeepExisting,
	CleanPollution,
	ConnectCities
}
