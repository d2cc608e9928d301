/*
 * Indexes city buildings 0 to 20 in declaration order; the later names are aliases holding those
 * same values.
 */
namespace Civ_1_5_Remastered.GameModel.State;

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
	NuclearPlant,
	// Other names the callers use for the members above; each caller's use shows the building.
	MarketPlace = Marketplace,
	GrandTown = Palace,
	PalaceOne = Palace,
	Walls = CityWalls,
	PalaceWalls = CityWalls,
	/// <summary>
	/// Because aliases share values, a switch can't list two of them as separate cases, and a value
	/// may print under any of its names.
	/// </summary>
	Pyramids = CityWalls,
	Sewer = Aqueduct,
	CircusRomanum = Aqueduct,
	HospitalUnitedNations = Granary,
	TheatreHall = MassTransit,
	HangingGardens = MassTransit,
	PoliceStation = Colosseum,
	SatRadioNetwork = Cathedral,
	Sdi = StrategicDefense,
	SdiDefense = StrategicDefense,
	Harbour = HydroPlant
}
