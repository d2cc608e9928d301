namespace Civ_1_5_Remastered.Core.Shared.State;

using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Machine.Processing;

/// <summary>
/// Unit records of 12 bytes from DGROUP:0x81D4. Byte 1 is horizontal, byte 2 vertical, byte 3 the
/// kind and byte 10 the follower.
/// </summary>
public sealed class UnitMemory(CentralProcessor processor)
{
	// assetsx/gamstart.mem_unit_tbl1_32: records of 12 bytes from DGROUP:81d4
	private byte[] records;

	// one 1536-byte array instead of eight, to find the overlay in one dictionary query;
	// a record can sit past 0x600 where it belongs to the array below, but the contiguous
	// bytes beyond those 1536 are another array or the running game's own memory
	private byte[] Records => records ??= processor.Storage.OverlayAt(
		CentralProcessor.AsLinearAddress(processor.SegmentData.Word, 0x81D4));

	/// <summary>
	/// Each participant owns 1536 bytes, which is 128 records. For example, participant 2, troop 3
	/// gives 3072 + 36 = 3108.
	/// </summary>
	public static ushort Offset(int participantIndex, int troopIndex) => unchecked(
		(ushort)((1536 * participantIndex) +
		         (12 * troopIndex)));

	/// <summary>
	/// Wraps at 16 bits like any DGROUP offset.
	/// </summary>
	public static ushort Address(int participantIndex, int troopIndex) => unchecked(
		(ushort)(0x81D4 + (1536 * participantIndex) +
		         (12 * troopIndex)));

	public sbyte PullSigned(int participantIndex, int troopIndex, int offset) =>
		(sbyte)Pull(participantIndex, troopIndex, offset);

	public byte Pull(int participantIndex, int troopIndex, int offset) =>
		PullAt(Offset(participantIndex, troopIndex), offset);

	public void Assign(int participantIndex, int troopIndex, int offset, byte amount) =>
		AssignAt(Offset(participantIndex, troopIndex), offset, amount);

	// for loops that keep one record to hand and walk along the array
	public byte PullAt(int recordOffset, int offset)
	{
		// Records keeps only a non-null array, so while no overlay is found the lookup repeats on
		// every access.
		var bytes = Records;
		var place = unchecked((ushort)(recordOffset + offset));
		// Bytes past the overlay, or all bytes when none is found, come from DGROUP at 0x81D4 plus
		// the offset.
		return bytes != null && place < bytes.Length
			? bytes[place]
			: processor.PullByte(processor.SegmentData.Word, unchecked((ushort)(0x81D4 + recordOffset + offset)));
	}

	public void AssignAt(int recordOffset, int offset, byte amount)
	{
		var bytes = Records;
		var place = unchecked((ushort)(recordOffset + offset));
		if (bytes != null && place < bytes.Length)
			bytes[place] = amount;
		else
			processor.EmitByte(processor.SegmentData.Word, unchecked((ushort)(0x81D4 + recordOffset + offset)), amount);
	}

	/// <summary>
	/// A kind of -1 marks an empty slot, which is what Exists tests.
	/// </summary>
	public sbyte TroopKind(int participantIndex, int troopIndex) =>
		PullSigned(participantIndex, troopIndex, 3);

	// the follower index, byte 10 of the record
	public sbyte Following(int participantIndex, int troopIndex) => PullSigned(participantIndex, troopIndex, 10);

	public void AssignFollowing(int participantIndex, int troopIndex, byte following) =>
		Assign(participantIndex, troopIndex, 10, following);

	// FIND_UNIT_HEADER and GET_UNIT_FIELD_BYTE
	public ushort KindField(int participantIndex, int troopIndex, int fieldOffset) =>
		UnitKindTable.Field(processor, TroopKind(participantIndex, troopIndex), fieldOffset);

	// UnitSlotIsUsable
	public bool Exists(int participantIndex, int troopIndex) => !(PullSigned(participantIndex, troopIndex, 3) == -1);

	/// <summary>
	/// Both places are compared as signed bytes.
	/// </summary>
	public bool StandsAt(int participantIndex, int troopIndex, int horizontalLocation, int verticalLocation) =>
		PullSigned(participantIndex, troopIndex, 1) == horizontalLocation
		&& PullSigned(participantIndex, troopIndex, 2) == verticalLocation;
}
