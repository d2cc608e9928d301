/*
 * Per-tile map queries for judging a city site: terrain, continent, land mass size, site value and
 * special resource, plus food, shield and trade yields for each terrain code.
 */
using Civ_1_5_Remastered.GameModel.State;

namespace Civ_1_5_Remastered.GameModel.Rules;

public interface ICitySiteMap
{
	int Terrain(int horizontalLocation, int verticalLocation);

	int Continent(int horizontalLocation, int verticalLocation);

	int LandMassSize(int horizontalLocation, int verticalLocation);

	int SiteValue(int horizontalLocation, int verticalLocation);

	bool HasSpecialResource(int horizontalLocation, int verticalLocation);

	(int Food, int Shield, int Trade) TerrainYield(int terrain);
}
