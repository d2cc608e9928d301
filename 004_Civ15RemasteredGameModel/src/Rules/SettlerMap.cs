/*
 * Map queries that SettlerPlanner reads for each tile, including the improvement bits and
 * per-terrain irrigation and mining effects, plus the jobs it can assign.
 */
namespace Civ_1_5_Remastered.GameModel.Rules;

public interface ISettlerMap
{
	int Terrain(int horizontalLocation, int verticalLocation);

	int Improvements(int horizontalLocation, int verticalLocation);

	int Continent(int horizontalLocation, int verticalLocation);

	bool HasWater(int horizontalLocation, int verticalLocation);

	bool HasSpecialResource(int horizontalLocation, int verticalLocation);

	int IrrigationEffect(int terrain);

	int MiningEffect(int terrain);
}

public enum SettlerWork
{
	None,
	Road,
	Railroad,
	Irrigate,
	Mine,
	CleanPollution
}
