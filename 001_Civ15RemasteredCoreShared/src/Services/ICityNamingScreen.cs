/*
 * Declares the prompts and messages that the engine exposes as CityNaming, shown when a city is
 * founded.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface ICityNamingScreen
{
	// Show_New_City_Label_Box
	ushort ShowCityLabelPrompt(short townIndex);

	// Show_New_City_Log
	void ShowFoundCityMessage();

	// Show_City_Founded_Log
	void ShowCityFoundedMessage();

	// Show_New_City_Location
	void ShowNewCityLocation();
}
