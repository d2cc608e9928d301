/*
 * Keeps a local array of 0x344 bytes. Places inside the array read and write it directly, and
 * places past it go to processor storage at segment 0x35CF with the same offset. Words are
 * little-endian pairs built from two byte accesses. A word at 0x343 therefore straddles both: its
 * low byte comes from the array and its high byte from storage.
 */
namespace Civ_1_5_Remastered.Core.Shared.State;

using Civ_1_5_Remastered.Machine.Processing;

public sealed class HueCycles
{
	private readonly CentralProcessor processor;

	public byte[] Content { get; } = new byte[0x344];

	public HueCycles(CentralProcessor processor) => this.processor = processor;

	public byte Byte(ushort place) =>
		place < Content.Length
			? Content[place]
			: processor.Storage.PullByte(0x35CF, place);

	public void SetByte(ushort place, byte value)
	{
		if (place < Content.Length)
			Content[place] = value;
		else
			processor.Storage.EmitByte(0x35CF, place, value);
	}

	public ushort Word(ushort place) => (ushort)(Byte(place) | (Byte((ushort)(place + 1)) << 8));

	public void SetWord(ushort place, ushort value)
	{
		SetByte(place, (byte)value);
		SetByte((ushort)(place + 1), (byte)(value >> 8));
	}
}
