namespace Civ_1_5_Remastered.Core.Shared.Tables;

using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Machine.Processing;

/// <summary>
/// The program image's tables from DGROUP:642. GameEngine attaches Content there as an overlay,
/// which takes over the data block's bytes, so Content is the one live copy. Records, by DS
/// address: terrain 24 x 19 bytes from 642 (+0 name, +12 move cost, +13 defence, +14 food, +15
/// shields, +16 trade; 12 to 23 repeat 0 to 11 with a special resource), terrain improvements 12 x
/// 12 from 1098 (words +0 irrigation, +4 mining, +8 and +10 settler columns), technologies 72 x 22
/// from 1242 (+0 name, +20 and +21 prerequisites), improvements 46 x 30 from 2970 (+0 name, +24
/// cost, +26 upkeep, +28 technology; 1 to 24 buildings, 25 to 45 wonders), unit kinds 28 x 34 from
/// 4394 (+0 name, +12 obsoleting technology, +14 domain, +16 moves, +20 attack, +22 defence, +24
/// cost, +28 capacity, +30 role, +32 technology), leaders 16 x 58 from 5346 (+0 leader, +16
/// plural, +32 civilization, +48 to +52 traits, +54 and +56 sounds), direction words from 6274
/// (horizontal) and 6372 (vertical), primary and secondary colour words from 6470 and 6486.
/// Every text member gives a DS address. The ...At forms take an offset into the table in place of
/// an index: the record's stride times its index, or twice the index for word tables and for the
/// participant and regime tables.
/// </summary>
public sealed class GameTables(IGameEngine game)
{
	private const ushort ContentAddress = 642;
	private const ushort TerrainAddress = 642;
	private const ushort TerrainImprovementAddress = 1098;
	private const ushort TechnologyAddress = 1242;
	private const ushort BuildingAddress = 2970;
	private const ushort UnitAddress = 4394;
	private const ushort LeaderAddress = 5346;
	private const ushort DirectionHorizontalAddress = 6274;
	private const ushort DirectionVerticalAddress = 6372;
	private const ushort PlayerColourAddress = 6470;
	private const ushort PlayerSecondaryColourAddress = 6486;
	// the picture handles that NewGameSetup cuts from the sprite sheets, in uninitialised data
	private const ushort SpritePictureAddress = 0xD4CE;

	/// <summary>
	/// The names of the eight participants lie in the NameTexts area as three contiguous blocks,
	/// the order in which a save file holds them: leaders 14 bytes each from 0x111, civilization
	/// plurals 12 bytes each from 0x181 and civilization names 11 bytes each from 0x1E1.
	/// </summary>
	private const ushort LeaderNameAddress = 0x111;
	private const ushort CivilizationPluralAddress = 0x181;
	private const ushort CivilizationNameAddress = 0x1E1;

	/// <summary>
	/// The government names and titles of regimes 0 to 5, 12 bytes apart from 0xCB40 and 0xCB88.
	/// The data block holds them nowhere the callers name, so they sit in the CodeTexts store, which
	/// writes them there when it is attached. NameEmpress rewrites the titles of regimes 1 and 2.
	/// </summary>
	internal static readonly string[] GovernmentNames =
		["Anarchy", "Despotism", "Monarchy", "Communism", "Republic", "Democracy"];
	internal static readonly string[] GovernmentTitles =
		["Chief", "Emperor", "Emperor", "Premier", "President", "President"];
	private const ushort GovernmentNameAddress = 0xCB40;
	private const ushort GovernmentTitleAddress = 0xCB88;

	/// <summary>
	/// 5952 bytes, DS 642 up to the screen box overlay at 6594.
	/// </summary>
	public byte[] Content { get; } = new byte[5952];

	/// <summary>
	/// The byte at a DS address inside the tables.
	/// </summary>
	public byte Byte(ushort address) => Content[address - ContentAddress];

	public static ushort TerrainText(int terrain) => (ushort)(TerrainAddress + 19 * terrain);
	public static ushort TerrainTextAt(ushort recordOffset) => (ushort)(TerrainAddress + recordOffset);
	public byte TerrainField(int terrain, int field) => Byte((ushort)(TerrainText(terrain) + field));
	public byte TerrainFieldAt(ushort recordOffset, int field) => Byte((ushort)(TerrainTextAt(recordOffset) + field));

	public ushort TerrainImprovementWord(int terrain, ushort field) =>
		Word(TerrainImprovementAddress + 12 * terrain + field);

	public static ushort TechnologyText(int technologyIndex) => (ushort)(TechnologyAddress + 22 * technologyIndex);

	public static ushort BuildingRecordText(int recordIndex) => (ushort)(BuildingAddress + 30 * recordIndex);
	public static ushort BuildingRecordTextAt(ushort recordOffset) => (ushort)(BuildingAddress + recordOffset);

	/// <summary>
	/// Structure codes start at 0 with the first building, which is record 1.
	/// </summary>
	public static ushort BuildingText(int structureCode) => BuildingRecordText(structureCode + 1);

	/// <summary>
	/// Wonder 1 is record 25.
	/// </summary>
	public static ushort WonderText(int wonderIndex) => BuildingRecordText(24 + wonderIndex);

	public ushort BuildingWord(int structureIndex, int field) => Word(BuildingRecordText(structureIndex) + field);
	public ushort BuildingWordAt(int recordOffset, int field) => Word(BuildingAddress + recordOffset + field);

	public static ushort UnitText(int unitKind) => (ushort)(UnitAddress + 34 * unitKind);
	public static ushort UnitTextAt(ushort recordOffset) => (ushort)(UnitAddress + recordOffset);
	public ushort UnitKindWord(int kind, int field) => Word(UnitText(kind) + field);
	public ushort UnitKindWordAt(ushort kindBase, int field) => Word(UnitTextAt(kindBase) + field);

	public static ushort LeaderText(int chiefVisuals, int field) => (ushort)(LeaderAddress + 58 * chiefVisuals + field);
	public static ushort LeaderTextAt(ushort leaderRow, int field) => (ushort)(LeaderAddress + leaderRow + field);
	public ushort LeaderWord(int chiefVisuals, int field) => LeaderWordAt((ushort)(58 * chiefVisuals), field);

	/// <summary>
	/// Leaders 16 and 17, the Polish and the Japanese, have no record (their rows would fall in the
	/// direction table): both sound words give their songs, 100 and 101, and the trait words 0.
	/// </summary>
	public ushort LeaderWordAt(ushort leaderRow, int field) =>
		leaderRow < 58 * 16 ? Word(LeaderTextAt(leaderRow, field))
		: field >= 54 ? (ushort)(100 + leaderRow / 58 - 16)
		: (ushort)0;

	public ushort DirectionHorizontal(int direction) => DirectionHorizontalAt(2 * direction);
	public ushort DirectionHorizontalAt(int tableOffset) => Word(DirectionHorizontalAddress + tableOffset);
	public ushort DirectionVertical(int direction) => DirectionVerticalAt(2 * direction);
	public ushort DirectionVerticalAt(int tableOffset) => Word(DirectionVerticalAddress + tableOffset);

	public ushort PlayerColour(int participantIndex) => PlayerColourAt(2 * participantIndex);
	public ushort PlayerColourAt(int nameSlot) => Word(PlayerColourAddress + nameSlot);
	public ushort PlayerSecondaryColourAt(int nameSlot) => Word(PlayerSecondaryColourAddress + nameSlot);

	public ushort LeaderName(int participantIndex) => (ushort)(LeaderNameAddress + 14 * participantIndex);
	public ushort LeaderNameAt(int nameSlot) => LeaderName(nameSlot >> 1);
	public ushort CivilizationPlural(int participantIndex) => (ushort)(CivilizationPluralAddress + 12 * participantIndex);
	public ushort CivilizationPluralAt(int nameSlot) => CivilizationPlural(nameSlot >> 1);
	public ushort CivilizationName(int participantIndex) => (ushort)(CivilizationNameAddress + 11 * participantIndex);
	public ushort CivilizationNameAt(int nameSlot) => CivilizationName(nameSlot >> 1);

	public ushort GovernmentName(int regimeKind) => (ushort)(GovernmentNameAddress + 12 * regimeKind);
	public ushort GovernmentTitle(int regimeKind) => (ushort)(GovernmentTitleAddress + 12 * regimeKind);
	public ushort GovernmentTitleAt(int tableOffset) => GovernmentTitle(tableOffset >> 1);

	/// <summary>
	/// The picture handle words lie in uninitialised data, so they are read through the processor.
	/// </summary>
	public ushort SpritePicture(long spriteIndex) => SpritePictureAt((ushort)(2 * spriteIndex));
	public ushort SpritePictureAt(ushort tableOffset) =>
		game.Processor.PullGlobalWord((ushort)(SpritePictureAddress + tableOffset));

	// a little-endian word at a DS address inside the tables
	private ushort Word(int address) =>
		(ushort)(Content[address - ContentAddress] | (Content[address - ContentAddress + 1] << 8));
}
