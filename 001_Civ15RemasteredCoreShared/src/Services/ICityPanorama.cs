/*
 * Declares the city scenery screens that the engine exposes as CityScene, including the riot
 * animation.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface ICityPanorama
{
	// SHOW_CITY_SCREEN
	void ShowCityScreen(short townIndex, short improvement);

	// City_Screen
	void DrawCitySceneryForPlayer(short participantIndex);

	// RIOT_ANIMATION
	void RiotAnimation();

	// DRAW_HUM_TOWN_VU
	void DrawCitySceneryForHuman();
}
