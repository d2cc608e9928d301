namespace Civ_1_5_Remastered.Core.Shared.Tables;

/// <summary>
/// The remastered unit table differs from the stock one in the frigate's price alone. Save files
/// keep the stock price, so their 952-byte unit table stays that of the original program.
/// </summary>
public static class RemasterUnitTable
{
	// the unit table (DS 4394, 28 records of 34 bytes) as an index into GameTables.Content
	private const int UnitTableIndex = 4394 - 642;
	private const int UnitTableLength = 28 * 34;
	// the price word, in tens of shields, of the frigate (kind 18) within the unit table
	private const int FrigatePricePlace = 18 * 34 + 24;
	private const int RemasteredFrigatePrice = 5;

	/// <summary>
	/// Sets the remastered price in the live table and returns a copy of the unit table as it was
	/// before.
	/// </summary>
	public static byte[] Apply(GameTables tables)
	{
		var original = tables.Content[UnitTableIndex..(UnitTableIndex + UnitTableLength)];
		SetFrigatePrice(tables, RemasteredFrigatePrice);
		return original;
	}

	/// <summary>
	/// The frigate price of a unit table that Apply returned.
	/// </summary>
	public static int SavedPrice(byte[] original) =>
		original[FrigatePricePlace] | (original[FrigatePricePlace + 1] << 8);

	public static void SetFrigatePrice(GameTables tables, int price)
	{
		tables.Content[UnitTableIndex + FrigatePricePlace] = (byte)price;
		tables.Content[UnitTableIndex + FrigatePricePlace + 1] = (byte)(price >> 8);
	}
}
