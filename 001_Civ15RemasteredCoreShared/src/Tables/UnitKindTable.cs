namespace Civ_1_5_Remastered.Core.Shared.Tables;

using Civ_1_5_Remastered.Machine.Processing;

/// <summary>
/// Unit kind records read straight from emulated memory, for views that hold a processor but no
/// GameTables. Memory at the records is the GameTables overlay, so both read the same table.
/// </summary>
public static class UnitKindTable
{
	/// <summary>
	/// The word at fieldOffset of the kind's 34-byte record.
	/// </summary>
	public static ushort Field(CentralProcessor processor, int kind, int fieldOffset) =>
		processor.PullWord(processor.SegmentData.Word, (ushort)(GameTables.UnitText(kind) + fieldOffset));
}
