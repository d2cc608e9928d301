/*
 * Declares the Civilopedia screens and lookups, exposed as Encyclopedia. Because the prerequisite
 * lookup returns ushort, its -1 comes back as 0xFFFF.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface IEncyclopedia
{
	// SHOW_CIVILOPEDIA
	void ShowCivilopedia(ushort part);

	// SHOW_CIV_ENTRY
	void ShowCivilopediaRecord(ushort scienceIndex, ushort part);

	// first prerequisite, or -1
	ushort ObtainFirstPrerequisite(ushort scienceIndex);

	// DRAW_CIV_PICT
	void DrawIcon(ushort left, ushort top, ushort breadth, ushort height, ushort centreHorizontal, ushort centreVertical);
}
