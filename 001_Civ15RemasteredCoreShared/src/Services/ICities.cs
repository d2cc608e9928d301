/*
 * Declares the city operations that the engine exposes as CityOperations: whether a tile may be
 * worked, wonder effects, smog, citizen types and drawing, conflict handling and calming unrest.
 * Several of these return a ushort result instead of a bool.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

using Civ_1_5_Remastered.Core.Shared.Texts;

public interface ICities
{
	// MAY_CITY_WORK_TILE
	ushort MayCityWorkTile(int horizontalLocation, int verticalLocation, ushort resource);

	// PLAYER_HAS_MIRACLE
	ushort PlayerEnjoysWonderEffect(short participantIndex, short miracleIdentifier);

	// Attach_Smog
	void AttachSmog(int horizontalLocation, int verticalLocation);

	// CIT_TYPE_TABLE
	ushort ObtainCitizenType(ushort citizen);

	// FILL_CITY_SPECIALS
	ushort DrawCitizenIcons(short townIndex, short horizontalLocation, short verticalLocation,
		ushort specialists, ushort breadth);

	// DrawTransArrow
	void DrawResourceIcon(short horizontalLocationOrigin, short horizontalLocationTo, short verticalLocationTo);

	/// <summary>
	/// Takes two coordinate pairs, the label as GameText, and a style word.
	/// </summary>
	void DrawLabelBox(int horizontalLocation, int verticalLocation, int firstHorizontalSpot,
		int firstVerticalSpot, GameText label, ushort style);

	// CITY_CONFLICT
	ushort HandleCity(short townIndex, short marker);

	// PLACATE_CITY
	bool CalmCity(short townIndex);
}
