namespace Civ_1_5_Remastered.Core.Shared.State;

using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Machine.Processing;

/// <summary>
/// The five code texts that ReflowText puts in place of the placeholders named by the words at
/// DGROUP:0x30AE, and the other texts the program keeps in data memory itself. They live in a
/// store of 0x300 bytes at DGROUP:0xCA00, uninitialised data between the last palette swatch
/// (0xC5BE..0xC8C3) and the words from 0xD206, which nothing else reads or writes: code text i at
/// 0xCA00 + 64i, the government names and titles from 0xCB40 and 0xCB88 (GameTables), then the
/// four dialogs of GameTexts from 0xCBD0.
/// </summary>
public sealed class CodeTexts(IGameEngine game)
{
	private const ushort StoreAddress = 0xCA00;
	private const int SlotLength = 64;
	private readonly byte[] store = new byte[0x300];

	public void Set(int index, string text) => Write((ushort)(StoreAddress + SlotLength * index), text);

	public void Set(int index, ushort textAddress) =>
		Set(index, game.Processor.PullText(CentralProcessor.AsLinearAddress(game.Processor.SegmentData.Word, textAddress)));

	/// <summary>
	/// Attaches the store, writes the texts it keeps and points the replacement words at
	/// DGROUP:0x30B8..0x30C0 at the five code texts. The globals are attached after this, so their
	/// words take these values from memory.
	/// </summary>
	public void Attach()
	{
		game.Processor.Storage.AttachOverlay(
			CentralProcessor.AsLinearAddress(game.Processor.SegmentData.Word, StoreAddress),
			store);
		for (var index = 0; index < 5; index++)
			game.Processor.EmitGlobalWord((ushort)(0x30B8 + 2 * index), (ushort)(StoreAddress + SlotLength * index));
		for (var regimeKind = 0; regimeKind < GameTables.GovernmentNames.Length; regimeKind++)
		{
			Write(game.Tables.GovernmentName(regimeKind), GameTables.GovernmentNames[regimeKind]);
			Write(game.Tables.GovernmentTitle(regimeKind), GameTables.GovernmentTitles[regimeKind]);
		}
		foreach (var dialog in (GameText[])[GameTexts.TextLeadersRandomized, GameTexts.TextCityAtError,
			GameTexts.TextNoNewTechnologyFound, GameTexts.TextSeeReplayNoReplayQuickReplayCompleteReplay])
			Write(dialog.Address, dialog.Read(game.Processor));
	}

	/// <summary>
	/// Writes the text and its zero terminator to data memory (the store, once attached), each
	/// char keeping its low byte.
	/// </summary>
	private void Write(ushort address, string text)
	{
		for (var index = 0; index <= text.Length; index++)
			game.Processor.EmitGlobalByte((ushort)(address + index), index < text.Length ? (byte)text[index] : (byte)0);
	}
}
