/*
 * Two bytes per part, counting from 26666: part 3 gives 26672.
 */
namespace Civ_1_5_Remastered.GameModel.Rules;

public static class SpaceshipPictureRules
{
	public static ushort PictureAddress(int part) => (ushort)(26666 + 2 * part);
}
