namespace Civ_1_5_Remastered.Core.Shared.State;

public static class LeaderPortraits
{
	public static bool IsAdded(int portrait) => portrait is >= 14 and <= 21;
	/// <summary>
	/// True for 14 and 16 through 21; 15 is the one added portrait excluded.
	/// </summary>
	public static bool IsCasimir(int portrait) => IsAdded(portrait) && portrait != 15;

	public static int ForScenery(int portrait, int regime, bool modern)
	{
		// Only portrait 14 is remapped. For example, regime 0 gives 17 when modern and 20
		// otherwise, and any regime not listed gives 19 or 14.
		if (portrait != 14)
			return portrait;
		return regime switch
		{
			3 => 18,
			0 or 1 => modern ? 17 : 20,
			4 or 5 => modern ? 16 : 21,
			_ => modern ? 19 : 14
		};
	}

	/// <summary>
	/// Portrait 14 reaches the IsCasimir arm and gets (0x7B, 0x1B); numbers below 14 or above 21
	/// throw.
	/// </summary>
	public static (short Horizontal, short Vertical) Face(int portrait) => portrait switch
	{
		15 => (0x7B, 0x1B),
		16 => (0x7B, 0x18),
		17 or 18 => (0x7B, 0x1C),
		_ when IsCasimir(portrait) => (0x7B, 0x1B),
		_ => throw new ArgumentOutOfRangeException(nameof(portrait))
	};

	public static int FontLeader(int leader) => leader switch
	{
		16 => 1,
		17 => 13,
		_ => leader
	};

	/// <summary>
	/// Returns -1 when the person plays Poland, or when the person holds slot 1 and lastSlot is
	/// below 2. For example, personSlot 1 and lastSlot 5 return draw(4) + 2.
	/// </summary>
	public static int PolandSlot(bool personPlaysPoland, int personSlot, int lastSlot, System.Func<int, int> draw)
	{
		if (personPlaysPoland)
			return -1;
		if (personSlot != 1)
			return 1;
		return lastSlot >= 2 ? draw(lastSlot - 1) + 2 : -1;
	}

	// DisplayLeaderPicture: portraits past the four from CIVPIC3 draw from block 7
	public static int CityBlock(int slot, bool reborn) => reborn ? slot + 6 : slot - 1;

	// DisplayLeaderPicture: whether the rival draws with the reborn assets
	public static bool IsReborn(int leader, bool identity, bool human) =>
		!human && ((leader == 16) != identity);

	// the disk the leader picture earns
	public static ushort Disk(int portrait) => (ushort)(System.Math.Min(portrait, 13) / 7 + 4);

	/// <summary>
	/// The IsCasimir check comes first, so 14 and 16 through 21 map to 2; only 15 reaches the next
	/// arm.
	/// </summary>
	public static int StandIn(int portrait) => portrait switch
	{
		_ when IsCasimir(portrait) => 2,
		15 => 10,
		_ => portrait
	};
}
