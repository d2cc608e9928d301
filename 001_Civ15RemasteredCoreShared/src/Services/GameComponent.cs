/*
 * Gives each game subsystem shared access to the engine that owns it: the emulated processor, the
 * grouped global variables, the tables, the viewport and helpers that start a message in the text
 * buffer. A derived class passes its engine to the constructor, which caches the processor. Most
 * other properties read through Owner on each access, so they follow whatever objects the engine
 * currently exposes. The arithmetic helpers run on the processor's own registers, so results match
 * the game's signed 16-bit word math and leave the registers as the game would.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Machine.Processing;

// base of each assetsx routine object; concrete subsystems add the call their object makes
public abstract class GameComponent
{
	/// <summary>
	/// Created on the first read of Troops, then reused for the component's lifetime.
	/// </summary>
	private UnitMemory unitTable;

	protected GameComponent(IGameEngine owner)
	{
		Owner = owner;
		// Read once here; later reads of Processor return this instance, not the engine's current
		// one.
		Processor = owner.Processor;
	}

	protected IGameEngine Owner { get; }
	protected CentralProcessor Processor { get; }

	protected UnitMemory Troops => unitTable ??= new UnitMemory(Processor);
	protected GameGlobals.CityTurnVariables CityTurn => Owner.Globals.CityTurn;
	protected GameGlobals.MenuVariables Menu => Owner.Globals.Menu;
	protected GameGlobals.KingVariables King => Owner.Globals.King;
	protected GameGlobals.PalaceVariables Palace => Owner.Globals.Palace;
	protected GameGlobals.StoryVariables Story => Owner.Globals.Story;
	protected GameGlobals.NewWorldVariables NewWorld => Owner.Globals.NewWorld;
	protected GameGlobals.SpaceshipVariables Spaceship => Owner.Globals.Spaceship;
	protected GameGlobals.ReplayVariables Replay => Owner.Globals.Replay;
	protected GameGlobals.MouseVariables Mouse => Owner.Globals.Mouse;
	protected GameGlobals.StackVariables Stack => Owner.Globals.Stack;
	protected GameGlobals.FileVariables Files => Owner.Globals.Files;
	protected GameGlobals.MapViewVariables MapView => Owner.Globals.MapView;
	protected GameGlobals.ScreenVariables Screen => Owner.Globals.Screen;
	protected GameGlobals.WritingVariables Writing => Owner.Globals.Writing;
	protected GameGlobals.ScoringVariables Scoring => Owner.Globals.Scoring;
	protected GameGlobals.SearchVariables Search => Owner.Globals.Search;
	protected GameGlobals.IconVariables Icons => Owner.Globals.Icons;
	protected GameGlobals.TurnVariables Turn => Owner.Globals.Turn;
	protected MapViewport Viewport => Owner.MapViewport;
	protected GameTables Tables => Owner.Tables;

	/// <summary>
	/// A new rectangle is built on each read from the data segment and Screen.Box, so a changed
	/// Screen.Box is seen on the next access.
	/// </summary>
	protected CivilizationRectangle DrawingBox =>
		new(Processor, CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, Screen.Box));

	// the game multiplies with IMUL and divides with signed CWD then IDIV, both on the
	// accumulator and its extension register
	protected ushort MultiplyWords(ushort multiplicand, ushort multiplier)
	{
		Processor.RegisterAccumulator.Word = multiplicand;
		Processor.MultiplySignedWord(Processor.RegisterAccumulator, Processor.RegisterData, multiplier);
		// Only the low word of the 32-bit product comes back; the high word left in the data
		// register is dropped. For example, 300 times 300 is 90000, or 0x15F90, so this returns
		// 0x5F90.
		return Processor.RegisterAccumulator.Word;
	}

	protected ushort DivideWords(ushort dividend, ushort divisor)
	{
		Processor.RegisterAccumulator.Word = dividend;
		// Fills the data register with the dividend's sign so the 32-bit dividend equals the
		// signed 16-bit value. For example, 0xFFF6 (-10) divided by 3 gives 0xFFFD (-3), because
		// the quotient truncates toward zero.
		Processor.SignExtendWord(Processor.RegisterAccumulator, Processor.RegisterData);
		Processor.DivideSignedWord(Processor.RegisterAccumulator, Processor.RegisterData, divisor);
		return Processor.RegisterAccumulator.Word;
	}

	/// <summary>
	/// Both overloads overwrite the buffer from its start and return a builder to chain Text,
	/// Number, City and Style before Dialog.
	/// </summary>
	protected GameMessage Message(string text) => GameMessage.Start(Owner, text);
	protected GameMessage Message(ushort textAddress) => GameMessage.Start(Owner, textAddress);

	// the game's sprintf(&dfa4_text_buf, "") — first byte 0, not the whole buffer
	protected GameMessage EmptyMessage() => GameMessage.Empty(Owner);

	// THIEVES_PICT_Table word, read straight from DGROUP
	protected ushort CitizenPicture(int kind) => Processor.PullGlobalWord(
		(ushort)(0x6E96 + (kind * sizeof(ushort))));
}
