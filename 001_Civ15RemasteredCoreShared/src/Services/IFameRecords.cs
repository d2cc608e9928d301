/*
 * Declares Hall of Fame loading, saving and display, plus the game-end and top-city screens,
 * exposed as Legends.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface IFameRecords
{
	// Load_Hall_Of_Fame
	void LoadHallOfFame();

	// Save_Hall_Of_Fame
	void SaveHallOfFame();

	// HALL_OF_FAME_SCREEN
	ushort ShowHallOfFame(ushort newPlace);

	// Attach_Hall_Of_Fame_Record
	ushort AttachHallOfFameRecord();

	// Game_End_Screen
	void ShowGameResultsScreen(ushort rankGiven, ushort score);

	// Show_Greatest_Civ_3
	void ShowTopCities();
}
