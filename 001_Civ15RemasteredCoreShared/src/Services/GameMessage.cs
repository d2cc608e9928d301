namespace Civ_1_5_Remastered.Core.Shared.Services;

using Civ_1_5_Remastered.Core.Shared.Texts;

// the game writes a message into the screen printing buffer, then shows it
public readonly struct GameMessage
{
	/// <summary>
	/// Holds only the engine, so every copy of a message writes the same shared buffer, at the
	/// moment each call is made.
	/// </summary>
	private readonly IGameEngine game;

	private GameMessage(IGameEngine game) => this.game = game;

	public static GameMessage Start(IGameEngine game, string text)
	{
		// sprintf(&dfa4_text_buf, fmt, ...)
		game.Words.Set(text);
		return new GameMessage(game);
	}

	public static GameMessage Start(IGameEngine game, ushort textAddress)
	{
		game.Words.Set(textAddress);
		return new GameMessage(game);
	}

	public static GameMessage Empty(IGameEngine game)
	{
		// Only the first byte is zeroed.
		game.Processor.EmitGlobalByte(0xBA06, 0);
		return new GameMessage(game);
	}

	// STRCAT_SUBSTR2 of a game string or a lowercase word from the wordlist
	public GameMessage Text(string text)
	{
		game.Words.Append(text);
		return this;
	}

	public GameMessage Text(ushort textAddress)
	{
		game.Words.Append(textAddress);
		return this;
	}

	// DirectAppendString with the game's own integer to text
	public GameMessage Number(int amount)
	{
		game.Words.Append(game.Runtime.IntegerToText(amount, 10));
		return this;
	}

	// special.ASM GET_CITY_NAME
	public GameMessage City(short townIndex)
	{
		game.Conquest.ObtainCityLabel(townIndex);
		return this;
	}

	// dfa4_text_buf's style head
	public GameMessage Style(ushort style)
	{
		// Sets a shared screen global rather than anything in the buffer text.
		game.Globals.Screen.DialogStyle = style;
		return this;
	}

	// INDEX_MENU: the message and an OK box, where the choice is the index, -1 once dismissed
	public ushort Dialog(int horizontalLocation, int verticalLocation) =>
		game.TurnHooks.ShowDialog(0xBA06, horizontalLocation, verticalLocation);
}
