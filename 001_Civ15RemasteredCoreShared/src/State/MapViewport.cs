namespace Civ_1_5_Remastered.Core.Shared.State;

/// <summary>
/// Map view size in tiles. A request takes effect only on Apply.
/// </summary>
public sealed class MapViewport
{
	public int Columns { get; private set; } = 15;
	public int Rows { get; private set; } = 12;

	/// <summary>
	/// Tiles are 16 pixels wide beside an 80-pixel panel, so the default 15 columns give 320 and 12
	/// rows give 8 + 192 = 200.
	/// </summary>
	public int ScreenWidth => 80 + (Columns * 16);
	public int ScreenHeight => 8 + (Rows * 16);
	public int Bottom => ScreenHeight;
	public int MiddleColumn => Columns / 2;
	public int MiddleRow => Rows / 2;

	// the modern processor driver polls on another thread and may ask between two correct views
	private volatile int requestedColumns = 15;
	private volatile int requestedRows = 12;

	// the furthest the view can scroll, having grown down the map
	public int LastTopRow => 50 - Rows;

	// whether a larger range than the original's is shown
	public bool Enlarged => Columns != 15 || Rows != 12;

	public bool Pending => requestedColumns != Columns || requestedRows != Rows;

	public void Request(int columns, int rows)
	{
		// Clamped to at least the original 15 by 12, so LastTopRow is never below 4.
		requestedColumns = Math.Clamp(columns, 15, 60);
		requestedRows = Math.Clamp(rows, 12, 46);
	}

	// between two player turns, called where no map cache nor window plane is live
	public bool Apply()
	{
		if (!Pending)
			return false;
		Columns = requestedColumns;
		Rows = requestedRows;
		return true;
	}
}
