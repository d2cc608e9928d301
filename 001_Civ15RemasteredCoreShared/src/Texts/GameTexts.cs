/*
 * Supplies the fixed texts that game code passes to the picture and palette loaders, the
 * topic-file lookups and the screen captions. Each text is a GameText built once, when the class
 * is first used, from an address and its characters. Every property is get-only and returns that
 * same instance on every read. Most entries have address 0 and are used only for their characters.
 * The last four also name a data-segment address, where the CodeTexts store writes the same
 * characters so that code holding only the address can read them.
 */
namespace Civ_1_5_Remastered.Core.Shared.Texts;

/// <summary>
/// The named texts of the callers: picture, palette and topic file names, the topics looked up in
/// those files, and captions. The data block holds none of them at an address the callers name, so
/// each is a literal (address 0). A name ending in Second, Third... is the same text again. The
/// four dialogs that callers pass to ShowDialog by address sit in the CodeTexts store, which writes
/// them there when it is attached.
/// </summary>
public static class GameTexts
{
	// picture and palette files
	public static GameText FileArchPicture { get; } = new(0, "arch.pic");
	/// <summary>
	/// Names are written in lower case with the .pic extension; the picture loader's test loads a
	/// file stored as LDRSCENE.PIC by the name ldrscene.pic.
	/// </summary>
	public static GameText FileBirthPicture { get; } = new(0, "birth.pic");
	public static GameText FileBirthFirstPicture { get; } = new(0, "birth1.pic");
	public static GameText FileCityBackgroundPicture { get; } = new(0, "citybackground.pic");
	public static GameText FileDiffsPicture { get; } = new(0, "diffs.pic");
	public static GameText FileHillPicture { get; } = new(0, "hill.pic");
	/// <summary>
	/// Each of these four hill properties is initialised by its own new(...). They hold the same
	/// address 0 and the same name, so editing one line here leaves the other three unchanged.
	/// </summary>
	public static GameText FileHillPictureSecond { get; } = new(0, "hill.pic");
	public static GameText FileHillPictureThird { get; } = new(0, "hill.pic");
	public static GameText FileHillPictureFourth { get; } = new(0, "hill.pic");
	/// <summary>
	/// Names ending in .pal are palettes rather than pictures. The loader's test shows a palette
	/// being read into a swatch at a data-segment address instead of being drawn.
	/// </summary>
	public static GameText FileHillPalette { get; } = new(0, "hill.pal");
	public static GameText FileIconPagePalette { get; } = new(0, "iconpage.pal");
	public static GameText FileLogoPicture { get; } = new(0, "logo.pic");
	public static GameText FileLogoPictureSecond { get; } = new(0, "logo.pic");
	public static GameText FileMapPicture { get; } = new(0, "map.pic");
	public static GameText FileNukeFirstPicture { get; } = new(0, "nuke1.pic");
	public static GameText FilePlanetFirstPicture { get; } = new(0, "planet1.pic");
	public static GameText FilePlanetSecondPicture { get; } = new(0, "planet2.pic");
	public static GameText FilePopPicture { get; } = new(0, "pop.pic");
	public static GameText FileRiotPicture { get; } = new(0, "riot.pic");
	public static GameText FileRiotSecondPicture { get; } = new(0, "riot2.pic");
	public static GameText FileSettlersPicture { get; } = new(0, "settlers.pic");
	public static GameText FileSlamPicture { get; } = new(0, "slam.pic");
	public static GameText FileSlamPictureSecond { get; } = new(0, "slam.pic");
	public static GameText FileSlamPalette { get; } = new(0, "slam.pal");
	public static GameText FileSpaceStructuresPicture { get; } = new(0, "spacestructures.pic");
	public static GameText FileSpaceStructuresPictureSecond { get; } = new(0, "spacestructures.pic");
	public static GameText FileSpaceshipPartsPicture { get; } = new(0, "spaceshipparts.pic");
	public static GameText FileSpaceshipPictureSecond { get; } = new(0, "spaceship.pic");
	public static GameText FileSpaceshipPalette { get; } = new(0, "spaceship.pal");
	public static GameText FileSpritesPicture { get; } = new(0, "sprites.pic");
	public static GameText FileSpritesPictureSecond { get; } = new(0, "sprites.pic");
	public static GameText FileTerrainPicture { get; } = new(0, "terrain.pic");

	// topic files
	public static GameText FileKingText { get; } = new(0, "king.txt");
	public static GameText FileKingTextSecond { get; } = new(0, "king.txt");
	public static GameText FileKingTextThird { get; } = new(0, "king.txt");

	/// <summary>
	/// Topics, in the form of the headings of the topic files. ShowTextDialog looks them up in
	/// king.txt, ShowHelpPopup in help.txt and ShowHelpForHuman in error.txt.
	/// </summary>
	public static GameText TopicAddCity { get; } = new(0, "*ADDCITY");
	/// <summary>
	/// Every topic text is an asterisk followed by the heading in capitals. The asterisk is part of
	/// the heading form the lookups use, so a new topic needs it too.
	/// </summary>
	public static GameText TopicAmphibious { get; } = new(0, "*AMPHIBIOUS");
	public static GameText TopicArch { get; } = new(0, "*ARCH");
	public static GameText TopicAtWar { get; } = new(0, "*ATWAR");
	public static GameText TopicAttitude { get; } = new(0, "*ATTITUDE");
	public static GameText TopicCancel { get; } = new(0, "*CANCEL");
	public static GameText TopicCityHintOne { get; } = new(0, "*CITYHINTONE");
	public static GameText TopicCityHintTwo { get; } = new(0, "*CITYHINTTWO");
	public static GameText TopicCityHintThree { get; } = new(0, "*CITYHINTTHREE");
	public static GameText TopicCityHintFour { get; } = new(0, "*CITYHINTFOUR");
	public static GameText TopicCityHintFive { get; } = new(0, "*CITYHINTFIVE");
	public static GameText TopicCityHintSix { get; } = new(0, "*CITYHINTSIX");
	public static GameText TopicCityMaximum { get; } = new(0, "*CITYMAXIMUM");
	public static GameText TopicDisorder { get; } = new(0, "*DISORDER");
	public static GameText TopicExchange { get; } = new(0, "*EXCHANGE");
	public static GameText TopicFighter { get; } = new(0, "*FIGHTER");
	public static GameText TopicFirstCivilization { get; } = new(0, "*FIRSTCIVILIZATION");
	public static GameText TopicFirstMove { get; } = new(0, "*FIRSTMOVE");
	public static GameText TopicFirstProduct { get; } = new(0, "*FIRSTPRODUCT");
	public static GameText TopicFirstUnitOne { get; } = new(0, "*FIRSTUNITONE");
	public static GameText TopicFirstUnitTwo { get; } = new(0, "*FIRSTUNITTWO");
	public static GameText TopicFuel { get; } = new(0, "*FUEL");
	public static GameText TopicGape { get; } = new(0, "*GAPE");
	public static GameText TopicGiveCash { get; } = new(0, "*GIVECASH");
	public static GameText TopicGiveCivilization { get; } = new(0, "*GIVECIVILIZATION");
	public static GameText TopicGiveMore { get; } = new(0, "*GIVEMORE");
	public static GameText TopicGrovel { get; } = new(0, "*GROVEL");
	public static GameText TopicHelpOne { get; } = new(0, "*HELPONE");
	/// <summary>
	/// The Second properties repeat *HELPONE and *HELPTWO exactly, so either property of a pair
	/// names the same heading in the file.
	/// </summary>
	public static GameText TopicHelpOneSecond { get; } = new(0, "*HELPONE");
	public static GameText TopicHelpTwo { get; } = new(0, "*HELPTWO");
	public static GameText TopicHelpTwoSecond { get; } = new(0, "*HELPTWO");
	public static GameText TopicInitialization { get; } = new(0, "*INITIALIZATION");
	public static GameText TopicLeader { get; } = new(0, "*LEADER");
	public static GameText TopicMercenary { get; } = new(0, "*MERCENARY");
	public static GameText TopicMobilize { get; } = new(0, "*MOBILIZE");
	public static GameText TopicMonarchy { get; } = new(0, "*MONARCHY");
	public static GameText TopicNoContact { get; } = new(0, "*NOCONTACT");
	public static GameText TopicNoIrrigation { get; } = new(0, "*NOIRRIGATION");
	public static GameText TopicNoWater { get; } = new(0, "*NOWATER");
	public static GameText TopicNomine { get; } = new(0, "*NOMINE");
	public static GameText TopicOccupy { get; } = new(0, "*OCCUPY");
	public static GameText TopicPeace { get; } = new(0, "*PEACE");
	public static GameText TopicPillage { get; } = new(0, "*PILLAGE");
	public static GameText TopicProvoke { get; } = new(0, "*PROVOKE");
	public static GameText TopicRevolution { get; } = new(0, "*REVOLUTION");
	public static GameText TopicSchism { get; } = new(0, "*SCHISM");
	public static GameText TopicSettlers { get; } = new(0, "*SETTLERS");
	/// <summary>
	/// Five properties carry the same *SETTLERS heading. A change to the heading text has to be
	/// made on all five lines.
	/// </summary>
	public static GameText TopicSettlersSecond { get; } = new(0, "*SETTLERS");
	public static GameText TopicSettlersThird { get; } = new(0, "*SETTLERS");
	public static GameText TopicSettlersFourth { get; } = new(0, "*SETTLERS");
	public static GameText TopicSettlersFifth { get; } = new(0, "*SETTLERS");
	public static GameText TopicTakeCivilization { get; } = new(0, "*TAKECIVILIZATION");
	public static GameText TopicThreat { get; } = new(0, "*THREAT");
	public static GameText TopicTreaty { get; } = new(0, "*TREATY");
	public static GameText TopicTribute { get; } = new(0, "*TRIBUTE");
	public static GameText TopicTrireme { get; } = new(0, "*TRIREME");
	public static GameText TopicUnfortunate { get; } = new(0, "*UNFORTUNATE");
	public static GameText TopicUnitMaximum { get; } = new(0, "*UNITMAXIMUM");
	public static GameText TopicZoneOfControl { get; } = new(0, "*ZONEOFCONTROL");

	// captions
	public static GameText TextAllows { get; } = new(0, "Allows:");
	public static GameText TextAllowsSecond { get; } = new(0, "Allows:");
	public static GameText TextAnnualIncome { get; } = new(0, "Annual Income");
	public static GameText TextApprovalRating { get; } = new(0, "Approval Rating");
	public static GameText TextAttitudeSurvey { get; } = new(0, "ATTITUDE SURVEY");
	public static GameText TextAttitudeSurveySecond { get; } = new(0, "ATTITUDE SURVEY");
	public static GameText TextBuildingNewWorld { get; } = new(0, "Building New World");
	public static GameText TextBuy { get; } = new(0, "BUY");
	public static GameText TextCityName { get; } = new(0, "City Name...");
	public static GameText TextCityResources { get; } = new(0, "City Resources");
	public static GameText TextCityStatus { get; } = new(0, "CITY STATUS");
	public static GameText TextCityStatusSecond { get; } = new(0, "CITY STATUS");
	public static GameText TextCityTrade { get; } = new(0, "City Trade");
	public static GameText TextCivilizationPowerGraph { get; } = new(0, "Civilization Power Graph");
	public static GameText TextCivilizationScore { get; } = new(0, "CIVILIZATION SCORE");
	public static GameText TextDisease { get; } = new(0, "Disease");
	public static GameText TextEncyclopaediaOfCivilization { get; } = new(0, "ENCYCLOPAEDIA OF CIVILIZATION");
	public static GameText TextEncyclopaediaOfCivilizationSecond { get; } = new(0, "ENCYCLOPAEDIA OF CIVILIZATION");
	public static GameText TextEndOfTurn { get; } = new(0, "End of Turn");
	public static GameText TextEndOfTurnSecond { get; } = new(0, "End of Turn");
	public static GameText TextEndOfTurnThird { get; } = new(0, "End of Turn");
	public static GameText TextExit { get; } = new(0, "EXIT");
	public static GameText TextExitSecond { get; } = new(0, "EXIT");
	public static GameText TextFamilySize { get; } = new(0, "Family Size");
	public static GameText TextFirstIfGovernmentIsRepublicDemocracy { get; } = new(0, "+1 if Government is Republic/Democracy");
	public static GameText TopicFirstIfGovernmentIsDespotismAnarchy { get; } = new(0, "*-1 if Government is Despotism/Anarchy");
	public static GameText TextFoodStorage { get; } = new(0, "Food Storage");
	public static GameText TextForeignAffairs { get; } = new(0, "Foreign Affairs");
	/// <summary>
	/// The single letters F and G, and the plus sign further down, are one-character captions,
	/// unlike the word and phrase captions around them.
	/// </summary>
	public static GameText TextFortressLetter { get; } = new(0, "F");
	public static GameText TextGotoLetter { get; } = new(0, "G");
	public static GameText TextGrossProduct { get; } = new(0, "Gross Product");
	public static GameText TextHappy { get; } = new(0, "HAPPY");
	public static GameText TextHelpAvailable { get; } = new(0, "Help Available");
	public static GameText TextInformation { get; } = new(0, "INFO");
	public static GameText TextIntelligenceReport { get; } = new(0, "INTELLIGENCE REPORT");
	public static GameText TextIntelligenceReportSecond { get; } = new(0, "INTELLIGENCE REPORT");
	public static GameText TextLandArea { get; } = new(0, "Land Area");
	public static GameText TextLifeExpectancy { get; } = new(0, "Life Expectancy");
	public static GameText TextLiteracy { get; } = new(0, "Literacy");
	public static GameText TextMaintenanceCosts { get; } = new(0, "Maintenance Costs");
	public static GameText TextManufacturedGoods { get; } = new(0, "Manufactured Goods");
	public static GameText TextMap { get; } = new(0, "MAP");
	public static GameText TextMilitaryLosses { get; } = new(0, "MILITARY LOSSES");
	public static GameText TextMilitaryService { get; } = new(0, "Military Service");
	public static GameText TextMilitaryStatus { get; } = new(0, "MILITARY STATUS");
	public static GameText TextMore { get; } = new(0, "MORE");
	public static GameText TextMoreSecond { get; } = new(0, "MORE");
	public static GameText TextNameOfYourTribe { get; } = new(0, "Name of your Tribe...");
	public static GameText TextNewCabinet { get; } = new(0, "New Cabinet");
	public static GameText TextNoEmbassyEstablished { get; } = new(0, "No embassy established");
	public static GameText TextNothing { get; } = new(0, "Nothing");
	public static GameText TextPlus { get; } = new(0, "+");
	public static GameText TextPollution { get; } = new(0, "Pollution");
	public static GameText TextPopulation { get; } = new(0, "Population");
	public static GameText TextPressEnter { get; } = new(0, "Press Enter");
	public static GameText TextProductivity { get; } = new(0, "Productivity");
	public static GameText TextRename { get; } = new(0, "RENAME");
	public static GameText TextScienceReport { get; } = new(0, "SCIENCE REPORT");
	public static GameText TextScoringCompleted { get; } = new(0, "Scoring Completed");
	public static GameText TextTechnologies { get; } = new(0, "Technologies");
	public static GameText TextToContinue { get; } = new(0, "to continue");
	public static GameText TextTradeReport { get; } = new(0, "TRADE REPORT");
	public static GameText TextTradeReportSecond { get; } = new(0, "TRADE REPORT");
	public static GameText TextUnknownCity { get; } = new(0, "Unknown City");
	public static GameText TextView { get; } = new(0, "VIEW");
	public static GameText TextWonders { get; } = new(0, "Wonders");
	public static GameText TextYourName { get; } = new(0, "Your Name...");

	// dialogs shown by address (CodeTexts store)
	public static GameText TextLeadersRandomized { get; } = new(0xCBD0, "Leaders randomized.\n");
	public static GameText TextCityAtError { get; } = new(0xCBF0, "CityAt error\n");
	public static GameText TextNoNewTechnologyFound { get; } = new(0xCC10, "No new technology found.\n");
	/// <summary>
	/// This text is four newline-ended lines: a question, then three lines that each begin with a
	/// space.
	/// </summary>
	public static GameText TextSeeReplayNoReplayQuickReplayCompleteReplay { get; } = new(0xCC30, "See Replay?\n No Replay\n Quick Replay\n Complete Replay\n");
}
