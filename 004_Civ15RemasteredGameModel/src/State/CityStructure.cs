namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>
/// Values follow declaration order from Palace = 0, so reordering changes every number.
/// </summary>
public enum CityStructure
{
	Palace,
	Barracks,
	Granary,
	Temple,
	Marketplace,
	Library,
	Courthouse,
	CityWalls,
	Aqueduct,
	Bank,
	Cathedral,
	University,
	MassTransit,
	Colosseum,
	Factory,
	ManufacturingPlant,
	StrategicDefense,
	RecyclingCenter,
	PowerPlant,
	HydroPlant,
	NuclearPlant
}
