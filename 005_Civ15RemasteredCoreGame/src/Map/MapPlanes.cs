/*
 * Keeps per-square map data in the video card's dot store under first argument 2, except terrain,
 * which is read as a word from global memory. Offsets pick separate layers: continent at 50 rows
 * down, low and high improvement nibbles at 100 and 150 rows, a known-improvements copy 80 columns
 * right, and owner bits 160 columns right. RevealImprovements copies the real improvement layers
 * into the known copy.
 */
using Civ_1_5_Remastered.Core.Shared.Services;

namespace Civ_1_5_Remastered.Core.Game.Map;

public sealed class MapPlanes(IGameEngine owner) : GameComponent(owner), IMapPlanes
{
	public int Terrain(int horizontalLocation, int verticalLocation)
	{
		int index = Dot(horizontalLocation, verticalLocation);
		// The dot value at the square is an index into 16-bit words starting at 11174, so an index
		// of 3 reads address 11180.
		return Processor.PullGlobalWord((ushort)(11174 + (index << 1)));
	}

	public int Continent(int horizontalLocation, int verticalLocation) => Dot(horizontalLocation, verticalLocation + 50);

	/// <summary>
	/// The high layer fills bits 4 to 7 and the low layer bits 0 to 3, so high 2 and low 5 give
	/// 0x25.
	/// </summary>
	public int Improvements(int horizontalLocation, int verticalLocation) => Dot(horizontalLocation, verticalLocation + 150) << 4 | Dot(horizontalLocation, verticalLocation + 100);

	public int LowImprovements(int horizontalLocation, int verticalLocation) => Dot(horizontalLocation, verticalLocation + 100);

	public int HighImprovements(int horizontalLocation, int verticalLocation) => Dot(horizontalLocation, verticalLocation + 150);

	public int KnownImprovements(int horizontalLocation, int verticalLocation) => (Dot(horizontalLocation + 80, verticalLocation + 150) << 4) + Dot(horizontalLocation + 80, verticalLocation + 100);

	public void RevealImprovements(int horizontalLocation, int verticalLocation)
	{
		AssignDot(horizontalLocation + 80, verticalLocation + 100, (byte)Dot(horizontalLocation, verticalLocation + 100));
		AssignDot(horizontalLocation + 80, verticalLocation + 150, (byte)Dot(horizontalLocation, verticalLocation + 150));
	}

	public void ClearImprovements(int improvements, int horizontalLocation, int verticalLocation)
	{
		// A layer is only rewritten when its nibble of the mask has a bit set, so 0x21 clears bit
		// 0 of the low layer and bit 1 of the high layer.
		if ((improvements & 0xF) != 0)
		{
			int existing = Dot(horizontalLocation, verticalLocation + 100);
			AssignDot(horizontalLocation, verticalLocation + 100, (byte)(~improvements & existing));
		}

		if ((improvements & 0xF0) != 0)
		{
			int existingHigh = Dot(horizontalLocation, verticalLocation + 150);
			// Shifting right by 4 lines the high nibble of the mask up with the bits stored in the
			// high layer.
			AssignDot(horizontalLocation, verticalLocation + 150, (byte)(~(improvements >> 4) & existingHigh));
		}
	}

	/// <summary>
	/// The short cast sign-extends the table value, which lets a heading give a negative step.
	/// </summary>
	public int DirectionHorizontal(int heading) => (short)Tables.DirectionHorizontal(heading);

	public int DirectionVertical(int heading) => (short)Tables.DirectionVertical(heading);

	public int OwnerBits(int horizontalLocation, int verticalLocation) => Dot(horizontalLocation + 160, verticalLocation);

	public void AssignOwnerBits(int horizontalLocation, int verticalLocation, int bits) => AssignDot(horizontalLocation + 160, verticalLocation, (byte)bits);

	private int Dot(int horizontalLocation, int verticalLocation) => Owner.VideoCard.ObtainDot(2, horizontalLocation, verticalLocation);

	private void AssignDot(int horizontalLocation, int verticalLocation, byte hue)
	{
		Owner.VideoCard.AssignDot(2, horizontalLocation, verticalLocation, hue);
	}
}
