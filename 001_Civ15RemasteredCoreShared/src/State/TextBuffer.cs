/*
 * Manages the zero-terminated text at data offset 0xBA06 that GameMessage builds and dialogs show.
 * After Attach, a 0x300-byte overlay array backs it and short writes go straight into the array.
 * When the buffer is not attached, or a text would not fit with its terminator, the runtime's copy
 * and append routines do the work instead. Reads find the zero byte in the array, and fall back to
 * the processor when the buffer is not attached or the array holds no zero byte.
 */
namespace Civ_1_5_Remastered.Core.Shared.State;

using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Machine.Processing;

public sealed class TextBuffer(IGameEngine game)
{
	// DGROUP:ba06's text buffer
	public ushort Length
	{
		get
		{
			var terminator = End();
			// End returns -1 both when not attached and when the array has no zero byte; in either
			// case the runtime measures the text in memory.
			return terminator >= 0 ? (ushort)terminator : game.Runtime.TextLength(0xBA06);
		}
	}

	public byte this[int index]
	{
		// When attached, indexes inside the array use it; any other index falls back to processor
		// memory at 0xBA06 plus the index.
		get => attached && index >= 0 && index < store.Length
			? store[index]
			: game.Processor.PullGlobalByte((ushort)(0xBA06 + index));
		set
		{
			if (attached && index >= 0 && index < store.Length)
				store[index] = value;
			else
				game.Processor.EmitGlobalByte((ushort)(0xBA06 + index), value);
		}
	}

	private bool attached;
	private readonly byte[] store = new byte[0x300];

	public ushort Set(string text) => Write(0, text);
	public ushort Set(ushort textAddress) => Write(0, TextAt(textAddress));
	/// <summary>
	/// When not attached, End gives -1, so Write fails its place test and calls AppendText, because
	/// place is not 0.
	/// </summary>
	public ushort Append(string text) => Write(End(), text);
	public ushort Append(ushort textAddress) => Append(TextAt(textAddress));

	public ushort Uppercase() => Set(ToString().ToUpper());

	/// <summary>
	/// Zeroes only the first byte, so older text stays behind it, but End then finds 0 and the next
	/// Append starts at the front.
	/// </summary>
	public void Clear() => this[0] = 0;

	public void Attach()
	{
		game.Processor.Storage.AttachOverlay(
			CentralProcessor.AsLinearAddress(game.Processor.SegmentData.Word, 0xBA06),
			store);
		attached = true;
	}

	public override string ToString() => TextFrom(0);

	public string TextFrom(int index)
	{
		// Searches for the zero from index onward; without one, or when not attached, the text is
		// read through the processor instead.
		var terminator = attached && index >= 0 && index < store.Length
			? Array.IndexOf(store, (byte)0, index)
			: -1;
		if (terminator < 0)
			return game.Processor.PullText(
				CentralProcessor.AsLinearAddress(game.Processor.SegmentData.Word,
					(ushort)(0xBA06 + index)));
		var chars = new char[terminator - index];
		for (var characterIndex = index; characterIndex < terminator; characterIndex++)
			chars[characterIndex - index] = (char)store[characterIndex];
		return new string(chars);
	}

	// where the text ends within the buffer
	private int End() => attached ? Array.IndexOf(store, (byte)0) : -1;

	private string TextAt(ushort textAddress) =>
		game.Processor.PullText(CentralProcessor.AsLinearAddress(game.Processor.SegmentData.Word, textAddress));

	private ushort Write(int place, string text)
	{
		// Requires the text plus its terminator to fit. At place 0, a text of 0x2FF characters
		// fits, with its zero at the last index, but 0x300 characters goes to the runtime.
		if (!attached || place < 0 || place + text.Length >= store.Length)
			// a text the overlay no longer reaches is copied by the machine proper
			return place == 0
				? game.Runtime.CopyText(0xBA06, text)
				: game.Runtime.AppendText(0xBA06, text);
		for (var index = 0; index < text.Length; index++)
			store[place + index] = (byte)text[index];
		// Writes a zero after the text, so an Append over longer old text cuts off the rest.
		store[place + text.Length] = 0;
		return 0xBA06;
	}
}
