/*
 * Declares menu and box drawing, exposed as Dialogs. ShowMenu returns the index that was chosen.
 * The box calls take a position, a size and style words. ReadNavigationKey returns a map
 * direction.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

public interface IDialogPainter
{
	/// <summary>
	/// Only settable through this interface, unlike ChoicesIndentTokenDown, which can also be read.
	/// </summary>
	bool ChoicesIndentTokens { set; }

	bool ChoicesIndentTokenDown { get; set; }

	// INDEX_MENU
	ushort ShowMenu(ushort charactersAddress, int horizontalLocation, int verticalLocation, ushort marker = 1);

	/// <summary>
	/// Unlike the address overload, which defaults marker to 1, this overload needs the marker
	/// passed explicitly.
	/// </summary>
	ushort ShowMenu(string text, int horizontalLocation, int verticalLocation, ushort marker);

	// Fill_Box_With_Double_Shadow
	void FillBoxWithDoubleShadow(int horizontalLocation, int verticalLocation, int breadth, int altitude, ushort style);

	// BOX
	void DrawBox(int horizontalLocation, int verticalLocation, int breadth, int altitude, ushort style);

	// Shadow_Box
	void DrawShadowBox(int horizontalLocation, int verticalLocation, int breadth, int altitude, ushort style, ushort firstStyle);

	// kb/mouse read returning a map direction
	ushort ReadNavigationKey();
}
