namespace Civ_1_5_Remastered.Core.Shared.State;

/// <summary>
/// Raw bytes of three mouse globals. The properties view them as little-endian words or as single
/// bytes.
/// </summary>
public sealed class PointerState
{
	// place              DGROUP:d37a    8 bytes  mouse state saved across the map fast loop
	// shift              DGROUP:d426    2 bytes  mouse column shift and driver-resident flag
	// cursor             DGROUP:d4f6    2 bytes  cursor suppress counter and visible flag
	public byte[] Place { get; } = new byte[8];
	public byte[] Shift { get; } = new byte[2];
	public byte[] Cursor { get; } = new byte[2];

	/// <summary>
	/// Low byte first, so Vertical is bytes 2 and 3 of Place.
	/// </summary>
	private static ushort Word(byte[] bytes, int place) => (ushort)(bytes[place] | (bytes[place + 1] << 8));

	private static void SetWord(byte[] bytes, int place, ushort value)
	{
		bytes[place] = (byte)value;
		bytes[place + 1] = (byte)(value >> 8);
	}

	// first word slot DGROUP:d37a, second 0xd37c, third 0xd37e, fourth 0xd380
	public ushort Horizontal
	{
		get => Word(Place, 0);
		set => SetWord(Place, 0, value);
	}
	public ushort Vertical
	{
		get => Word(Place, 2);
		set => SetWord(Place, 2, value);
	}
	public ushort Buttons
	{
		get => Word(Place, 4);
		set => SetWord(Place, 4, value);
	}
	public ushort Clicks
	{
		get => Word(Place, 6);
		set => SetWord(Place, 6, value);
	}

	// byte-named since CONTROLER writes single bytes
	public byte ColumnShift
	{
		get => Shift[0];
		set => Shift[0] = value;
	}
	// assetsx/gamdos: 0x01 while the mouse driver runs
	public byte DriverActive
	{
		get => Shift[1];
		set => Shift[1] = value;
	}
	// the cursor is shown while zero; MOUSE_HIDE adds one for each switch-off
	public byte RefreshLatch
	{
		get => Cursor[0];
		set => Cursor[0] = value;
	}
	/// <summary>
	/// The second byte of the cursor pair, beside the suppress counter.
	/// </summary>
	public byte PointerShown
	{
		get => Cursor[1];
		set => Cursor[1] = value;
	}
}
