/*
 * Writes NUL-terminated names into a 342-byte region that starts at data offset 0x111. After
 * Attach, an overlay array holds the region and writes go to the array. Before Attach, or for an
 * index outside the array, each byte goes to the processor at 0x111 plus the index.
 */
namespace Civ_1_5_Remastered.Core.Shared.State;

using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Machine.Processing;

public sealed class NameTexts(IGameEngine game)
{
	private bool attached;
	private readonly byte[] store = new byte[342];

	public ushort Set(ushort nameAddress, string text)
	{
		// Loops one past the text to write the terminating zero. nameAddress is an absolute
		// offset, so 0x120 with "Rome" fills indices 15 to 19. Each character keeps only its low
		// byte.
		for (var index = 0; index <= text.Length; index++)
			Poke(nameAddress - 0x111 + index, index < text.Length ? (byte)text[index] : (byte)0);
		return nameAddress;
	}

	public ushort Set(ushort nameAddress, ushort textAddress) =>
		Set(nameAddress, game.Processor.PullText(CentralProcessor.AsLinearAddress(game.Processor.SegmentData.Word, textAddress)));

	public void Attach()
	{
		game.Processor.Storage.AttachOverlay(
			CentralProcessor.AsLinearAddress(game.Processor.SegmentData.Word, 0x111),
			store);
		attached = true;
	}

	private void Poke(int index, byte value)
	{
		// Even when attached, an index outside the array still goes to the processor.
		if (attached && index >= 0 && index < store.Length)
			store[index] = value;
		else
			game.Processor.EmitGlobalByte((ushort)(0x111 + index), value);
	}
}
