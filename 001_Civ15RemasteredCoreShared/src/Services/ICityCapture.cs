/*
 * Declares the conquest operations that the engine exposes as Conquest. GameMessage.City calls
 * ObtainCityLabel here to add a city's name to the message buffer. The interface also holds
 * plunder, tech seizure, trade routes and a wait for a key press or click.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface ICityCapture
{
	// SEIZE_CITY
	void SeizeCity(short participantIndex, short townIndex, ushort marker);

	// Destroy_Beamship
	void DestroySpaceship(short participantIndex);

	// COMPUTE_CITY_PLUNDER
	ushort ComputeCityPlunder(short townIndex);

	// Choose_Tech_To_Take
	void ChooseTechnologyToTake(short firstParticipantIndex, short secondParticipantIndex);

	// Obtain_City_Label
	void ObtainCityLabel(short townIndex);

	// kb_wait_for_char_or_click
	short WaitForKeyPressOrMouseClick();

	// FOUND_TRADE_ROUTE
	ushort FoundTradeRoute(short participantIndex, short troopIndex, short townIndex);
}
