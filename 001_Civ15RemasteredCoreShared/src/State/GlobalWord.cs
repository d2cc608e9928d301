/*
 * Holds a 16-bit value exposed as a two-byte little-endian memory overlay: place 0 is the low byte
 * and any other place is the high byte.
 */
namespace Civ_1_5_Remastered.Core.Shared.State;

using Civ_1_5_Remastered.Machine.Processing;

public sealed class GlobalWord(ushort address) : IMemoryOverlay
{
	public ushort Address { get; } = address;
	public ushort Value { get; set; }
	public int Length => 2;

	public byte Read(int place) => place == 0 ? (byte)Value : (byte)(Value >> 8);

	/// <summary>
	/// Writing one byte keeps the other. For example, with Value 0x1234, Write(1, 0xAB) gives
	/// 0xAB34.
	/// </summary>
	public void Write(int place, byte value) =>
		Value = place == 0 ? (ushort)((Value & 0xFF00) | value) : (ushort)((Value & 0x00FF) | (value << 8));
}
