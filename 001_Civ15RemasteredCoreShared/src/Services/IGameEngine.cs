/*
 * Collects every service, state object and driver of the game behind one interface, which
 * components receive in their constructor. Services are reached by property, such as Combat,
 * Conquest or Dialogs, so one subsystem calls another through the engine and never holds a direct
 * reference. Shared state such as Globals, Tables, Words and MapViewport lives here too, so every
 * component reads and writes the same instances. Only the credits stream and the menu pointer
 * members can be set.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

using Civ_1_5_Remastered.Acoustics.Output;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Imaging.Video;
using Civ_1_5_Remastered.Machine.Library;
using Civ_1_5_Remastered.Machine.Processing;

public interface IGameEngine
{
	/// <summary>
	/// The emulated processor whose memory holds the game's data segment; buffers and tables that
	/// have no attached overlay fall back to reading and writing it directly.
	/// </summary>
	CentralProcessor Processor { get; }
	GameState World { get; }

	/// <summary>
	/// Four separate call journals: a general one, and one each for interrupts, video and the
	/// prologue.
	/// </summary>
	CallJournal Journal { get; }
	CallJournal InterruptJournal { get; }
	CallJournal VideoJournal { get; }
	CallJournal PrologueJournal { get; }

	IGameLauncher Startup { get; }
	IPlatformServices Services { get; }
	IWorldEvents TurnHooks { get; }
	IDialogPainter Dialogs { get; }
	ITurnController TurnLogic { get; }
	IGameHelpers Helpers { get; }
	ITextPainter TextPainter { get; }
	IPictureLoader ImageToolkit { get; }
	ITextBlockPainter BlockText { get; }
	IMapService MapOperations { get; }
	IUnitRoster UnitOperations { get; }
	IRoutePlanner Routing { get; }
	ICityCapture Conquest { get; }
	IComputerPlayer Computer { get; }
	IResearchOffice Advisors { get; }
	ICities CityOperations { get; }
	IBattles Combat { get; }
	IForeignAffairs Politics { get; }
	IMenuBar MenuSystem { get; }
	IIntroSequence Prologue { get; }
	IRulerAudience Audience { get; }
	IWorldBuilder WorldSetup { get; }
	IHelpPopups HelpSystem { get; }
	ISaveGameStore SaveLoad { get; }
	IFameRecords Legends { get; }
	INewGameSetup NewGameWizard { get; }
	ICityNamingScreen CityNaming { get; }
	IAdvisorScreens Briefings { get; }
	IEncyclopedia Encyclopedia { get; }
	IGazette Paper { get; }
	ICityPanorama CityScene { get; }
	ISpaceshipBay RocketScreen { get; }
	IDiplomatMissions Diplomats { get; }
	IReplayViewer Replayer { get; }
	IRivalOverview RealmInformation { get; }
	IWorldStatistics Atlas { get; }
	ISettlementAndScoring Founding { get; }
	IPalaceBuilder Throne { get; }
	IUnitPicker ArmyPicker { get; }
	ICivilWar Secession { get; }
	IStartupConfiguration StartupPreferences { get; }
	IRuntimeLibrary Runtime { get; }
	TimerState Timer { get; }
	PointerState Pointer { get; }
	HueCycles HueCycles { get; }
	GameTables Tables { get; }
	GameGlobals Globals { get; }
	MapViewport MapViewport { get; }
	/// <summary>
	/// The text buffer that GameMessage writes into and that dialogs display.
	/// </summary>
	TextBuffer Words { get; }
	CodeTexts Codes { get; }
	NameTexts Names { get; }

	VideoGraphicsDriver VideoCard { get; }

	IAudioOutput Audio { get; }

	// K_TownArray
	System.Drawing.Point[] TownDeltas { get; }

	// credits_stream and the menu pointer
	ushort CreditsStream { get; set; }
	/// <summary>
	/// Settable, like CreditsStream, unlike the read-only services above.
	/// </summary>
	ushort MenuPointerState { get; set; }
	ushort MenuPointerHorizontal { get; set; }
	ushort MenuPointerVertical { get; set; }
}
