namespace Civ_1_5_Remastered.Core.Shared.Texts;

using Civ_1_5_Remastered.Machine.Processing;

/// <summary>
/// A text of the game's data segment: its DGROUP address, and the literal the callers know it
/// holds. Where both are given, the data block holds that literal at that address. Address 0 with
/// a literal is a text the data block holds nowhere the callers name, and an address alone (cast
/// from a ushort) is read from memory.
/// </summary>
public readonly struct GameText(ushort address, string text)
{
	private readonly string text = text;

	public ushort Address { get; } = address;

	/// <summary>
	/// The literal when there is one, without touching memory; otherwise the zero-terminated text
	/// at DS:Address.
	/// </summary>
	public string Read(CentralProcessor processor) =>
		text ?? processor.PullText(CentralProcessor.AsLinearAddress(processor.SegmentData.Word, Address));

	public static implicit operator GameText(ushort address) => new(address, null);

	/// <summary>
	/// Only the address survives, so casting back to GameText reads the text from memory.
	/// </summary>
	public static explicit operator ushort(GameText text) => text.Address;

	// the two civil-war topics of king.txt that CivilWar shows
	public static GameText WithdrawalForced { get; } = new(0, "*WITHDRAWALFORCED");
	public static GameText CivilWarTimesAreBad { get; } = new(0, "*CIVILWARTIMESAREBAD");

	/// <summary>
	/// The literal, empty for an address alone; the stand-in game folder tool reads the literals of
	/// the static GameText fields and properties through it.
	/// </summary>
	public override string ToString() => text ?? string.Empty;
}
