/*
 * Saves and loads a whole game as four files that share one base name in Processor.StandardFolder:
 * a .MAP picture taken from display 2, a .SVE binary of little-endian fields and raw
 * emulated-memory blocks, and optional .HP and .EXT side files for World.Vitals and World.Extras.
 * LoadGameContent and SaveGameContent walk the same field order, so any change to one must be
 * mirrored in the other. The menu methods pick a drive with AskForSaveDrive and build the file
 * name in the data segment, with the drive letter at 16838 and the slot label from 16840. They
 * then call LoadGame or SaveGame, which read that name back. LoadGame with a nonzero marker only
 * previews a slot into Words to build the slot lists. Autosaves rotate through 20 AUTOnn slots and
 * are told apart from manual slots by adding 256 to the slot code.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Foundation.Binary;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Library;
using Civ_1_5_Remastered.Machine.Processing;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.GameModel.State;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Civ_1_5_Remastered.Core.Engine.Session;

/// <summary>
/// Engine component that holds the menu state that must persist between calls: which list
/// ShowImportList shows and the frigate price captured at load time.
/// </summary>
public class SaveGameStore : GameComponent, ISaveGameStore
{
	/// <summary>
	/// Picks the autosave list (true) or the manual-slot list (false) in ShowImportList; it flips
	/// when the first menu line is chosen and keeps its value for the next time the list opens.
	/// </summary>
	private bool displayBackups;

	/// <summary>
	/// Frigate price reported by RemasterUnitTable.SavedPrice when a game is loaded;
	/// SaveGameContent puts it back into the tables while the unit-table block at 4394 is written.
	/// The value 4 is used if a save happens before any load.
	/// </summary>
	private int originalFrigatePrice = 4;

	public ushort FetchBay { get; set; } = 65535;

	/// <summary>
	/// True only while LoadGameFromSlot loads an autosave; LoadGame reads it to set
	/// Files.MidTurnSave to 2 instead of 1.
	/// </summary>
	public bool FetchingBackup { get; set; }

	public SaveGameStore(IGameEngine owner) : base(owner)
	{
	}

	/// <summary>
	/// Writes an autosave into one of 20 rotating slots chosen from the turn count, so turn 47 goes
	/// to bay 7 (AUTO07.SVE) and turn 67 overwrites it.
	/// </summary>
	public void PerformBackup()
	{
		int bay = Owner.World.RoundTally % 20;
		// C# % keeps the sign of the dividend, so a negative RoundTally such as -3 gives -3, and
		// adding 20 maps it to bay 17.
		if (bay < 0)
		{
			bay += 20;
		}
		SaveGameContent(AutosaveLabel(bay) + ".SVE");
	}

	/// <summary>
	/// Returns true when every file was read, and false after showing the exception text in a
	/// dialog. World fields are assigned as they are read, so a failure partway leaves the earlier
	/// fields and display 2 already replaced.
	/// </summary>
	public bool LoadGameContent(string route)
	{
		route = route.ToUpper();
		// The journal scope is disposed in the outer finally, so it closes on success, on a caught
		// error and on a rethrow alike.
		JournalScope scope = Processor.Journal.Scope($"ImportGameContent('{route}')");
		bool result;
		try
		{
			// Only the bare name is kept from the converted route; every companion file is then
			// looked up in Processor.StandardFolder under that name with its own extension.
			string documentIdentifier = Path.GetFileNameWithoutExtension(RuntimeLibrary.ObtainOperatingSystemFileLabel(route));
			try
			{
				// The .MAP is loaded before the .SVE is opened, so a missing or unreadable map
				// aborts the load before any World field changes.
				VideoGraphicsBitmap videoGraphicsBitmap = VideoGraphicsBitmap.ViaFile(Path.Combine(Processor.StandardFolder, documentIdentifier + ".MAP"), out var _);
				if (videoGraphicsBitmap == null)
				{
					throw new Exception("Can't read Map file '" + documentIdentifier + ".MAP'");
				}
				// Display 2 must already exist; it is replaced, never added.
				if (!Owner.VideoCard.Displays.ContainsKey(2))
				{
					throw new InvalidOperationException("This collection doesn't contain key '2'");
				}
				Owner.VideoCard.Displays[2] = videoGraphicsBitmap;
				// FileMode.Open throws when the .SVE is missing; by then display 2 already holds
				// the new map.
				using (FileStream fileStream = new FileStream(Path.Combine(Processor.StandardFolder, documentIdentifier + ".SVE"), FileMode.Open))
				{
					// Header of eight words at byte offsets 0 to 14. LoadGame's preview relies on
					// offsets 2 (PersonParticipantIndex), 8 (Season) and 10 (HardnessTier), so the
					// order must not change.
					Owner.World.RoundTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.PersonParticipantIndex = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.ParticipantMarkers = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.ChanceRoot = LittleEndianStream.PullWordOrZero(fileStream);
					Owner.World.Season = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.HardnessTier = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.LiveRealms = LittleEndianStream.PullSignedWordOrZero(fileStream);
					// Only the human participant's value is stored, indexed by the
					// PersonParticipantIndex read two words earlier, so that word must come first.
					Owner.World.Participants[Owner.World.PersonParticipantIndex].PresentInquiryIndex = LittleEndianStream.PullSignedWordOrZero(fileStream);
					// Raw name tables copied straight into emulated memory. The leader block (112
					// bytes) starts at file offset 16 and the plural block (96 bytes) at 128,
					// which matches the strides 14 and 12 that LoadGame's preview seeks by.
					PullContent(fileStream, Tables.LeaderNameAt(0), 112);
					PullContent(fileStream, Tables.CivilizationPluralAt(0), 96);
					PullContent(fileStream, Tables.CivilizationNameAt(0), 88);
					// Per-participant values are stored as parallel blocks, first all Gold words,
					// then all InquiryHeadway words and so on, not as one record per participant.
					for (int i = 0; i < Owner.World.Participants.Length; i++)
					{
						Owner.World.Participants[i].Gold = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int j = 0; j < Owner.World.Participants.Length; j++)
					{
						Owner.World.Participants[j].InquiryHeadway = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int k = 0; k < Owner.World.Participants.Length; k++)
					{
						for (int l = 0; l < Owner.World.Participants[k].LiveTroops.Length; l++)
						{
							Owner.World.Participants[k].LiveTroops[l] = LittleEndianStream.PullSignedWordOrZero(fileStream);
						}
					}
					for (int m = 0; m < Owner.World.Participants.Length; m++)
					{
						for (int n = 0; n < Owner.World.Participants[m].TroopsInsideMaking.Length; n++)
						{
							Owner.World.Participants[m].TroopsInsideMaking[n] = LittleEndianStream.PullSignedWordOrZero(fileStream);
						}
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].FoundScienceTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					// This and several later loops use fixed counts (8 participants, 5 markers, 16
					// landmasses) rather than array lengths; the arrays must be at least that
					// large, and the file layout depends on the counts.
					for (int participant = 0; participant < 8; participant++)
					{
						for (int marker = 0; marker < 5; marker++)
						{
							Owner.World.Participants[participant].FoundScienceMarkers[marker] = LittleEndianStream.PullWordOrZero(fileStream);
						}
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].RegimeKind = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						for (int landmass = 0; landmass < Owner.World.Participants[participant].Landmasses.Length; landmass++)
						{
							Owner.World.Participants[participant].Landmasses[landmass].Approach = LittleEndianStream.PullSignedWordOrZero(fileStream);
						}
					}
					for (int participant = 0; participant < 8; participant++)
					{
						for (int other = 0; other < 8; other++)
						{
							Owner.World.Participants[participant].Relations[other] = LittleEndianStream.PullWordOrZero(fileStream);
						}
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].TownTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].TroopTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].SoilTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].ColonistTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].GrandTownExtent = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].MartialMight = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].Standing = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].LevyRatio = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].Tally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].TouchParticipantTimeLeft = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].HorizontalBegin = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].ChiefVisuals = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < 8; participant++)
					{
						for (int landmass = 0; landmass < 16; landmass++)
						{
							Owner.World.Participants[participant].Landmasses[landmass].Assault = LittleEndianStream.PullSignedWordOrZero(fileStream);
						}
					}
					for (int participant = 0; participant < 8; participant++)
					{
						for (int landmass = 0; landmass < 16; landmass++)
						{
							Owner.World.Participants[participant].Landmasses[landmass].Guard = LittleEndianStream.PullSignedWordOrZero(fileStream);
						}
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						for (int landmass = 0; landmass < Owner.World.Participants[participant].Landmasses.Length; landmass++)
						{
							Owner.World.Participants[participant].Landmasses[landmass].TownTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
						}
					}
					// Raw 256-byte block loaded into the current data segment at offset 56574; the
					// three-argument PullContent always targets Processor.SegmentData.
					PullContent(fileStream, 56574, 256);
					for (int landmass = 0; landmass < 16; landmass++)
					{
						Owner.World.Landmasses[landmass].ConstructionSpotTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					// Four-argument form: 1200 bytes into segment 14194, offset 0. The same
					// segment gets another 1440 bytes at offset 5856 further on.
					PullContent(fileStream, 14194, 0, 1200);
					for (int plot = 0; plot < Owner.World.TrucePlotContent.Length; plot++)
					{
						Owner.World.TrucePlotContent[plot] = LittleEndianStream.PullByteOrZero(fileStream);
					}
					// Each City.ReadFrom consumes one town record from the stream, so the record
					// length is set by City, not here.
					for (int town = 0; town < Owner.World.Towns.Length; town++)
					{
						Owner.World.Towns[town] = City.ReadFrom(fileStream);
					}
					// Loads the 952-byte unit table at 4394, then reapplies the remastered unit
					// table over it and keeps the frigate price it reports. SaveGameContent
					// restores that price before writing this block back.
					PullContent(fileStream, 4394, 952);
					originalFrigatePrice = RemasterUnitTable.SavedPrice(RemasterUnitTable.Apply(Owner.Tables));
					// 8 participants × 128 units share 12288 bytes, which is 12 bytes per record.
					// ReadExactly throws if the file is shorter.
					byte[] unitRecords = new byte[12288];
					fileStream.ReadExactly(unitRecords, 0, 12288);
					using (MemoryStream memoryStream = new MemoryStream(unitRecords))
					{
						for (int participant = 0; participant < 8; participant++)
						{
							for (int troop = 0; troop < 128; troop++)
							{
								// Unit.ReadFrom reads from the in-memory copy, not from the file,
								// so the file position advances only once, by the full 12288
								// bytes.
								Owner.World.Participants[participant].Troops[troop] = GameModel.State.Unit.ReadFrom(memoryStream);
							}
						}
						// The same bytes are rewound and also copied into emulated memory at
						// 33236. SaveGameContent writes units from that memory copy, not from
						// Participants[].Troops.
						memoryStream.Position = 0L;
						PullContent(memoryStream, 33236, 12288);
					}
					// ChartSight is stored column by column: dimension 0 is the outer loop and
					// each byte is reinterpreted as sbyte, so 0xFF becomes -1.
					for (int column = 0; column < Owner.World.ChartSight.GetLength(0); column++)
					{
						for (int row = 0; row < Owner.World.ChartSight.GetLength(1); row++)
						{
							Owner.World.ChartSight[column, row] = (sbyte)LittleEndianStream.PullByteOrZero(fileStream);
						}
					}
					// Tactical sites take four 128-byte passes: Live, Strategy, all X coordinates,
					// then all Y coordinates.
					for (int participant = 0; participant < 8; participant++)
					{
						for (int site = 0; site < 16; site++)
						{
							Owner.World.Participants[participant].TacticalSites[site].Live = (sbyte)LittleEndianStream.PullByteOrZero(fileStream);
						}
					}
					for (int participant = 0; participant < 8; participant++)
					{
						for (int site = 0; site < 16; site++)
						{
							Owner.World.Participants[participant].TacticalSites[site].Strategy = LittleEndianStream.PullByteOrZero(fileStream);
						}
					}
					for (int participant = 0; participant < 8; participant++)
					{
						for (int site = 0; site < 16; site++)
						{
							// Place is rebuilt as a whole Point with the other coordinate kept,
							// since X and Y come from separate passes; the X pass runs before any
							// Y is known.
							Owner.World.Participants[participant].TacticalSites[site].Place = new Point((sbyte)LittleEndianStream.PullByteOrZero(fileStream), Owner.World.Participants[participant].TacticalSites[site].Place.Y);
						}
					}
					for (int participant = 0; participant < 8; participant++)
					{
						for (int site = 0; site < 16; site++)
						{
							Owner.World.Participants[participant].TacticalSites[site].Place = new Point(Owner.World.Participants[participant].TacticalSites[site].Place.X, (sbyte)LittleEndianStream.PullByteOrZero(fileStream));
						}
					}
					for (int science = 0; science < Owner.World.ScienceLeadingFoundVia.Length; science++)
					{
						Owner.World.ScienceLeadingFoundVia[science] = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < 8; participant++)
					{
						for (int other = 0; other < 8; other++)
						{
							Owner.World.Participants[participant].TroopsRuined[other] = LittleEndianStream.PullSignedWordOrZero(fileStream);
						}
					}
					// Each town label is exactly 13 bytes, each widened to a char, with any
					// padding bytes kept in the string. The save writes characters 0 to 12 of each
					// label, so every label must have at least 13 characters.
					for (int label = 0; label < Owner.World.TownLabels.Length; label++)
					{
						char[] letters = new char[13];
						for (int letter = 0; letter < 13; letter++)
						{
							letters[letter] = (char)LittleEndianStream.PullByteOrZero(fileStream);
						}
						Owner.World.TownLabels[label] = new string(letters);
					}
					// The span word is read, but RerunContent is always filled to its full array
					// length regardless of its value.
					Owner.World.RerunContentSpan = LittleEndianStream.PullSignedWordOrZero(fileStream);
					for (int entry = 0; entry < Owner.World.RerunContent.Length; entry++)
					{
						Owner.World.RerunContent[entry] = LittleEndianStream.PullByteOrZero(fileStream);
					}
					for (int wonder = 0; wonder < Owner.World.MarvelTownIndex.Length; wonder++)
					{
						Owner.World.MarvelTownIndex[wonder] = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						for (int kind = 0; kind < Owner.World.Participants[participant].MissingTroops.Length; kind++)
						{
							Owner.World.Participants[participant].MissingTroops[kind] = LittleEndianStream.PullSignedWordOrZero(fileStream);
						}
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						for (int science = 0; science < Owner.World.Participants[participant].ScienceObtainedSince.Length; science++)
						{
							Owner.World.Participants[participant].ScienceObtainedSince[science] = (sbyte)LittleEndianStream.PullByteOrZero(fileStream);
						}
					}
					Owner.World.DirtyCellTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.SmogImpactTier = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.WorldHeatingTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.SessionPreferenceMarkers = LittleEndianStream.PullSignedWordOrZero(fileStream);
					// Raw 260-byte block into the data segment at 56132, between the pollution
					// words and HighestScienceTally.
					PullContent(fileStream, 56132, 260);
					Owner.World.HighestScienceTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					// Like PresentInquiryIndex, this value and StarshipVictoryRatio below are
					// stored only for the human participant.
					Owner.World.Participants[Owner.World.PersonParticipantIndex].ComingScienceTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.DiagonalMarkers = LittleEndianStream.PullSignedWordOrZero(fileStream);
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].ResearchLevyRatio = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					Owner.World.FollowingCollectionRound = LittleEndianStream.PullSignedWordOrZero(fileStream);
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].RunningSagaStanding = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					// Second block into segment 14194, at offset 5856, 1440 bytes long.
					PullContent(fileStream, 14194, 5856, 1440);
					Owner.World.StarshipMarkers = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.Participants[Owner.World.PersonParticipantIndex].StarshipVictoryRatio = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.ComputerStarshipVictoryRatio = LittleEndianStream.PullSignedWordOrZero(fileStream);
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].StarshipArrivalSeason = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					PullContent(fileStream, 55582, 24);
					PullContent(fileStream, 45602, 24);
					// All X bytes, then all Y bytes. The save always writes 256 of each, so a
					// round trip stays aligned only when TownPlaces holds 256 entries.
					for (int place = 0; place < Owner.World.TownPlaces.Length; place++)
					{
						Owner.World.TownPlaces[place].X = (sbyte)LittleEndianStream.PullByteOrZero(fileStream);
					}
					for (int place = 0; place < Owner.World.TownPlaces.Length; place++)
					{
						Owner.World.TownPlaces[place].Y = (sbyte)LittleEndianStream.PullByteOrZero(fileStream);
					}
					Owner.World.CastleTier = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.TruceRoundTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					Owner.World.ComputerRivalTally = LittleEndianStream.PullSignedWordOrZero(fileStream);
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].StarshipInhabitants = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
					{
						Owner.World.Participants[participant].StarshipLiftoffSeason = LittleEndianStream.PullSignedWordOrZero(fileStream);
					}
					// Last field of the .SVE; the .HP and .EXT files follow as separate files.
					Owner.World.ParticipantIdentifierMarkers = LittleEndianStream.PullSignedWordOrZero(fileStream);
				}
				// The .HP file is optional: when it is missing, or when Import returns false,
				// Vitals is wiped instead of left over from the previous game.
				string vitalsPath = Path.Combine(Processor.StandardFolder, documentIdentifier + ".HP");
				bool vitalsRead = false;
				if (File.Exists(vitalsPath))
				{
					using FileStream vitalsStream = new FileStream(vitalsPath, FileMode.Open, FileAccess.Read);
					vitalsRead = Owner.World.Vitals.Import(vitalsStream);
				}
				if (!vitalsRead)
				{
					Owner.World.Vitals.WipeAll();
				}
				// Same rule for the .EXT file and Extras: no file or a failed import means
				// WipeAll.
				string extrasPath = Path.Combine(Processor.StandardFolder, documentIdentifier + ".EXT");
				bool extrasRead = false;
				if (File.Exists(extrasPath))
				{
					using FileStream extrasStream = new FileStream(extrasPath, FileMode.Open, FileAccess.Read);
					extrasRead = Owner.World.Extras.Import(extrasStream);
				}
				if (!extrasRead)
				{
					Owner.World.Extras.WipeAll();
				}
				// Saves without a recorded map kind are checked against EUROPE.PIC.
				if (Owner.World.Extras.World == 0 && LooksLikeEurope())
				{
					Owner.World.Extras.World = 2;
				}
				// Europe games get their map repaired from EUROPE.PIC.
				if (EuropeMap.Played(Owner.World.Extras.World))
				{
					RepairEuropeMap();
				}
				// Runs only after the .SVE and the side files were all read without an exception.
				Owner.NewGameWizard.ApplyCivilizationColours();
				Processor.EmitGlobalByte(14664, 14);
				Processor.EmitGlobalByte(14665, 15);
				result = true;
			}
			catch (Exception ex)
			{
				// Any exception, including a missing file or a short read, ends up here; the
				// message is shown at (100, 80) and the method returns false.
				Message(ex.Message).Dialog(100, 80);
				result = false;
			}
			return result;
		}
		finally
		{
			scope.Dispose();
		}
	}

	/// <summary>
	/// Mirror of LoadGameContent: it writes .MAP, .SVE, .HP and .EXT, in that order, under one base
	/// name. Files are created or truncated one by one, so a failure partway leaves the earlier
	/// ones already rewritten.
	/// </summary>
	public bool SaveGameContent(string route)
	{
		route = route.ToUpper();
		// Disposed in the outer finally, as in LoadGameContent.
		JournalScope scope = Processor.Journal.Scope($"StoreGameContent('{route}')");
		bool result;
		try
		{
			string text = Path.GetFileNameWithoutExtension(RuntimeLibrary.ObtainOperatingSystemFileLabel(route));
			try
			{
				Owner.VideoCard.Displays[2].Store(Path.Combine(Processor.StandardFolder, text + ".MAP"), false);
				using FileStream fileStream = new FileStream(Path.Combine(Processor.StandardFolder, text + ".SVE"), FileMode.Create);
				// Writes the same eight-word header read at load, at byte offsets 0 to 14.
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.RoundTally);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.PersonParticipantIndex);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.ParticipantMarkers);
				LittleEndianStream.EmitWord(fileStream, Owner.World.ChanceRoot);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Season);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.HardnessTier);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.LiveRealms);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[Owner.World.PersonParticipantIndex].PresentInquiryIndex);
				EmitContent(fileStream, Tables.LeaderNameAt(0), 112);
				EmitContent(fileStream, Tables.CivilizationPluralAt(0), 96);
				EmitContent(fileStream, Tables.CivilizationNameAt(0), 88);
				for (int i = 0; i < Owner.World.Participants.Length; i++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[i].Gold);
				}
				for (int j = 0; j < Owner.World.Participants.Length; j++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[j].InquiryHeadway);
				}
				for (int k = 0; k < Owner.World.Participants.Length; k++)
				{
					for (int l = 0; l < Owner.World.Participants[k].LiveTroops.Length; l++)
					{
						LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[k].LiveTroops[l]);
					}
				}
				for (int m = 0; m < Owner.World.Participants.Length; m++)
				{
					for (int n = 0; n < Owner.World.Participants[m].TroopsInsideMaking.Length; n++)
					{
						LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[m].TroopsInsideMaking[n]);
					}
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].FoundScienceTally);
				}
				for (int participant = 0; participant < 8; participant++)
				{
					for (int marker = 0; marker < 5; marker++)
					{
						LittleEndianStream.EmitWord(fileStream, Owner.World.Participants[participant].FoundScienceMarkers[marker]);
					}
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].RegimeKind);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					for (int landmass = 0; landmass < Owner.World.Participants[participant].Landmasses.Length; landmass++)
					{
						LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].Landmasses[landmass].Approach);
					}
				}
				for (int participant = 0; participant < 8; participant++)
				{
					for (int other = 0; other < 8; other++)
					{
						LittleEndianStream.EmitWord(fileStream, Owner.World.Participants[participant].Relations[other]);
					}
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].TownTally);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].TroopTally);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].SoilTally);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].ColonistTally);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].GrandTownExtent);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].MartialMight);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].Standing);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].LevyRatio);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].Tally);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].TouchParticipantTimeLeft);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].HorizontalBegin);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].ChiefVisuals);
				}
				for (int participant = 0; participant < 8; participant++)
				{
					for (int landmass = 0; landmass < 16; landmass++)
					{
						LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].Landmasses[landmass].Assault);
					}
				}
				for (int participant = 0; participant < 8; participant++)
				{
					for (int landmass = 0; landmass < 16; landmass++)
					{
						LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].Landmasses[landmass].Guard);
					}
				}
				for (int participant = 0; participant < 8; participant++)
				{
					for (int landmass = 0; landmass < 16; landmass++)
					{
						LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].Landmasses[landmass].TownTally);
					}
				}
				// Raw blocks are written back from the same memory addresses PullContent loaded
				// them into, so they must be written at the same position in the stream.
				EmitContent(fileStream, 56574, 256);
				for (int landmass = 0; landmass < 16; landmass++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Landmasses[landmass].ConstructionSpotTally);
				}
				EmitContent(fileStream, 14194, 0, 1200);
				for (int plot = 0; plot < Owner.World.TrucePlotContent.Length; plot++)
				{
					fileStream.WriteByte(Owner.World.TrucePlotContent[plot]);
				}
				for (int town = 0; town < Owner.World.Towns.Length; town++)
				{
					Owner.World.Towns[town].WriteTo(fileStream);
				}
				// Temporarily puts the loaded frigate price back so the 952-byte unit table is
				// written with it. Apply then reinstates the remastered values for continued play;
				// swapping these steps would store the remastered price.
				RemasterUnitTable.SetFrigatePrice(Owner.Tables, originalFrigatePrice);
				EmitContent(fileStream, 4394, 952);
				RemasterUnitTable.Apply(Owner.Tables);
				// Units are written from the memory copy at 33236, not from Participants[].Troops.
				EmitContent(fileStream, 33236, 12288);
				for (int column = 0; column < Owner.World.ChartSight.GetLength(0); column++)
				{
					for (int row = 0; row < Owner.World.ChartSight.GetLength(1); row++)
					{
						fileStream.WriteByte((byte)Owner.World.ChartSight[column, row]);
					}
				}
				for (int participant = 0; participant < 8; participant++)
				{
					for (int site = 0; site < 16; site++)
					{
						fileStream.WriteByte((byte)Owner.World.Participants[participant].TacticalSites[site].Live);
					}
				}
				for (int participant = 0; participant < 8; participant++)
				{
					for (int site = 0; site < 16; site++)
					{
						fileStream.WriteByte((byte)Owner.World.Participants[participant].TacticalSites[site].Strategy);
					}
				}
				for (int participant = 0; participant < 8; participant++)
				{
					for (int site = 0; site < 16; site++)
					{
						// Coordinates are cast back to byte, so -1 is stored as 0xFF and restored
						// as -1 by the sbyte cast at load.
						fileStream.WriteByte((byte)Owner.World.Participants[participant].TacticalSites[site].Place.X);
					}
				}
				for (int participant = 0; participant < 8; participant++)
				{
					for (int site = 0; site < 16; site++)
					{
						fileStream.WriteByte((byte)Owner.World.Participants[participant].TacticalSites[site].Place.Y);
					}
				}
				for (int science = 0; science < Owner.World.ScienceLeadingFoundVia.Length; science++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.ScienceLeadingFoundVia[science]);
				}
				for (int participant = 0; participant < 8; participant++)
				{
					for (int other = 0; other < 8; other++)
					{
						LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].TroopsRuined[other]);
					}
				}
				for (int label = 0; label < Owner.World.TownLabels.Length; label++)
				{
					for (int entry = 0; entry < 13; entry++)
					{
						// Writes exactly 13 characters per label, each truncated to its low byte.
						fileStream.WriteByte((byte)Owner.World.TownLabels[label][entry]);
					}
				}
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.RerunContentSpan);
				for (int entry = 0; entry < Owner.World.RerunContent.Length; entry++)
				{
					fileStream.WriteByte(Owner.World.RerunContent[entry]);
				}
				for (int wonder = 0; wonder < Owner.World.MarvelTownIndex.Length; wonder++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.MarvelTownIndex[wonder]);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					for (int kind = 0; kind < Owner.World.Participants[participant].MissingTroops.Length; kind++)
					{
						LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].MissingTroops[kind]);
					}
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					for (int science = 0; science < Owner.World.Participants[participant].ScienceObtainedSince.Length; science++)
					{
						fileStream.WriteByte((byte)Owner.World.Participants[participant].ScienceObtainedSince[science]);
					}
				}
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.DirtyCellTally);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.SmogImpactTier);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.WorldHeatingTally);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.SessionPreferenceMarkers);
				EmitContent(fileStream, 56132, 260);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.HighestScienceTally);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[Owner.World.PersonParticipantIndex].ComingScienceTally);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.DiagonalMarkers);
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].ResearchLevyRatio);
				}
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.FollowingCollectionRound);
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].RunningSagaStanding);
				}
				EmitContent(fileStream, 14194, 5856, 1440);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.StarshipMarkers);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[Owner.World.PersonParticipantIndex].StarshipVictoryRatio);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.ComputerStarshipVictoryRatio);
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].StarshipArrivalSeason);
				}
				EmitContent(fileStream, 55582, 24);
				EmitContent(fileStream, 45602, 24);
				// Fixed count of 256, where the load loop uses TownPlaces.Length.
				for (int place = 0; place < 256; place++)
				{
					fileStream.WriteByte((byte)Owner.World.TownPlaces[place].X);
				}
				for (int place = 0; place < 256; place++)
				{
					fileStream.WriteByte((byte)Owner.World.TownPlaces[place].Y);
				}
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.CastleTier);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.TruceRoundTally);
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.ComputerRivalTally);
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].StarshipInhabitants);
				}
				for (int participant = 0; participant < Owner.World.Participants.Length; participant++)
				{
					LittleEndianStream.EmitSignedWord(fileStream, Owner.World.Participants[participant].StarshipLiftoffSeason);
				}
				LittleEndianStream.EmitSignedWord(fileStream, Owner.World.ParticipantIdentifierMarkers);
				// Closing here releases the .SVE before the side files are created; the using
				// declaration alone would keep it open until the try block ends.
				fileStream.Close();
				using (FileStream destination = new FileStream(Path.Combine(Processor.StandardFolder, text + ".HP"), FileMode.Create))
				{
					Owner.World.Vitals.Store(destination);
				}
				using (FileStream destination2 = new FileStream(Path.Combine(Processor.StandardFolder, text + ".EXT"), FileMode.Create))
				{
					Owner.World.Extras.Store(destination2);
				}
				result = true;
			}
			catch (Exception ex)
			{
				// The exception text goes into Words and is shown with ShowMenu.
				Owner.Words.Set(ex.Message);
				Owner.Dialogs.ShowMenu(47622, 4, 64);
				// The save dialog then says "Game NOT saved", with its line for 13 (no write
				// access) or 28 (disk full: errno 28 here, Windows error 112).
				Files.FileError = (ushort)(ex is UnauthorizedAccessException ? 13 : (ex.HResult & 0xFFFF) is 28 or 112 ? 28 : 1);
				result = false;
			}
			return result;
		}
		finally
		{
			scope.Dispose();
		}
	}

	private void PullContent(Stream source, ushort stagingAddress, ushort span)
	{
		// Converts data-segment offset stagingAddress to a linear address and fills span bytes
		// there from the stream.
		ReadIntoMemory(source, CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, stagingAddress), span);
	}

	private void PullContent(Stream source, ushort stagingSection, ushort stagingAddress, ushort span)
	{
		ReadIntoMemory(source, CentralProcessor.AsLinearAddress(stagingSection, stagingAddress), span);
	}

	/// <summary>
	/// ReadExactly throws EndOfStreamException on a short file, which makes LoadGameContent fail
	/// instead of loading partial bytes.
	/// </summary>
	private void ReadIntoMemory(Stream source, uint location, ushort span)
	{
		byte[] content = new byte[span];
		source.ReadExactly(content, 0, span);
		Processor.Storage.EmitChunk(location, content, 0, span);
	}

	/// <summary>
	/// Copies span bytes out of emulated memory at the linear address and appends them to the
	/// stream.
	/// </summary>
	private void WriteFromMemory(Stream sink, uint location, ushort span)
	{
		byte[] content = new byte[span];
		Processor.Storage.ReadChunk(location, content, 0, span);
		sink.Write(content, 0, span);
	}

	private void EmitContent(Stream sink, ushort stagingAddress, ushort span)
	{
		WriteFromMemory(sink, CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, stagingAddress), span);
	}

	private void EmitContent(Stream sink, ushort stagingSection, ushort stagingAddress, ushort span)
	{
		WriteFromMemory(sink, CentralProcessor.AsLinearAddress(stagingSection, stagingAddress), span);
	}

	/// <summary>
	/// Patches display 2 against EUROPE.PIC over an 80×50 area. A missing or unreadable picture
	/// leaves the map untouched, and the picture is disposed on every path.
	/// </summary>
	private void RepairEuropeMap()
	{
		string text = Path.Combine(Processor.StandardFolder, "EUROPE.PIC");
		if (!File.Exists(text))
		{
			return;
		}
		VideoGraphicsBitmap videoGraphicsBitmap = VideoGraphicsBitmap.ViaFile(text, out var _);
		try
		{
			if (videoGraphicsBitmap == null)
			{
				return;
			}
			// 1) On rows 48 and 49, dots that read 15 or 7 but differ from
			// EUROPE.PIC take the picture's value back.
			for (int y = 48; y < 50; y++)
			{
				for (int x = 0; x < 80; x++)
				{
					// Rows 48 and 49 are the last two rows of the 80×50 area; only dots that
					// currently read 15 or 7 are candidates.
					byte dotIsland = (byte)Owner.VideoCard.ObtainDot(2, x, y);
					byte pic = videoGraphicsBitmap.ObtainDot(x, y);
					if (dotIsland != 15 && dotIsland != 7)
					{
						continue;
					}
					if (pic == dotIsland)
					{
						continue;
					}
					// Any picture value other than 1 is copied over directly; value 1 needs the
					// two further checks below.
					if (pic != 1)
					{
						Owner.Services.AssignDot(2, x, y, (ushort)pic);
						continue;
					}
					// For x = 5, y = 48, this checks the dot at (165, 48) for bit 8, then the dot
					// above at (5, 47). If both checks pass, it writes 1 and copies the dot at (5,
					// 97) into (5, 98).
					if ((Owner.VideoCard.ObtainDot(2, x + 160, y) & 8) != 0)
					{
						continue;
					}
					if (Owner.VideoCard.ObtainDot(2, x, y - 1) != 1)
					{
						continue;
					}
					Owner.Services.AssignDot(2, x, y, 1);
					Owner.Services.AssignDot(2, x, y + 50, Owner.VideoCard.ObtainDot(2, x, y - 1 + 50));
				}
			}
			// 2) Restore the picture's 9 dots wherever the terrain is
			// neither type 10 nor type 11.
			for (int y2 = 0; y2 < 50; y2++)
			{
				for (int x2 = 0; x2 < 80; x2++)
				{
					// Terrain types 10 and 11 keep their current dot; every other cell where the
					// picture has 9 gets 9.
					ushort id = Owner.MapOperations.ObtainTerrainType(x2, y2);
					if (videoGraphicsBitmap.ObtainDot(x2, y2) == 9 && id != 10u && id != 11u)
					{
						Owner.Services.AssignDot(2, x2, y2, 9);
					}
				}
			}
		}
		finally
		{
			// VideoGraphicsBitmap is released through IDisposable whether the repair finished,
			// returned early or threw.
			if (videoGraphicsBitmap != null)
			{
				((IDisposable)videoGraphicsBitmap).Dispose();
			}
		}
	}

	// Counts the map cells on which the loaded terrain (type 10) and
	// EUROPE.PIC (dot 1) agree; 3400 of the 4000 cells mark a Europe game.
	private bool LooksLikeEurope()
	{
		string text = Path.Combine(Processor.StandardFolder, "EUROPE.PIC");
		if (!File.Exists(text))
		{
			return false;
		}
		VideoGraphicsBitmap videoGraphicsBitmap = VideoGraphicsBitmap.ViaFile(text, out var _);
		try
		{
			if (videoGraphicsBitmap == null)
			{
				return false;
			}
			// A cell counts when both sides say ocean or both say not ocean, so agreement on land
			// counts too. 3400 out of 80×50 = 4000 cells is 85%.
			int matches = 0;
			for (int i = 0; i < 50; i++)
			{
				for (int j = 0; j < 80; j++)
				{
					bool mapOcean = Owner.MapOperations.ObtainTerrainType(j, i) == 10;
					bool pictureOcean = videoGraphicsBitmap.ObtainDot(j, i) == 1;
					if (mapOcean == pictureOcean)
					{
						matches++;
					}
				}
			}
			return matches >= 3400;
		}
		finally
		{
			if (videoGraphicsBitmap != null)
			{
				((IDisposable)videoGraphicsBitmap).Dispose();
			}
		}
	}

	/// <summary>
	/// File name, without extension, of an autosave slot.
	/// </summary>
	private static string AutosaveLabel(int bay) => $"AUTO{bay:00}";

	/// <summary>
	/// Peek just enough of a slot to know its turn, to sort the backups
	/// newest to oldest: the save starts with a two-byte RoundTally.
	/// </summary>
	private int PullAutosaveTurn(int bay)
	{
		// A slot only counts when both .SVE and .MAP exist, since LoadGameContent fails without
		// the map. The catch turns any I/O error into -1.
		string path = Path.Combine(Processor.StandardFolder, AutosaveLabel(bay) + ".SVE");
		try
		{
			if (File.Exists(path) && File.Exists(Path.ChangeExtension(path, ".MAP")))
			{
				using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read))
				{
					int low = s.ReadByte();
					int high = s.ReadByte();
					if (low >= 0 && high >= 0)
					{
						// A save starts with RoundTally as a little-endian signed word, so bytes
						// 0x2C, 0x01 give 300. A negative turn comes back as is. Both it and the
						// -1 for a missing .SVE or .MAP, a file under two bytes or any I/O error
						// are dropped by ShowImportList's turn >= 0 test.
						return (short)(low | (high << 8));
					}
				}
			}
		}
		catch
		{
		}
		return -1;
	}

	private void AssignAutosaveFileLabel(int bay)
	{
		// Writes the label with a trailing zero byte at data-segment 16840, e.g. "AUTO07.SVE" plus
		// the zero is 11 bytes at 16840 to 16850. LoadGame reads the name from 16838, so it picks
		// up the drive letter stored there first.
		string text = AutosaveLabel(bay) + ".SVE\0";
		for (int i = 0; i < text.Length; i++)
		{
			Processor.EmitByte(Processor.SegmentData.Word, (ushort)(16840 + i), (byte)text[i]);
		}
	}

	private void AssignManualFileLabel(int bay)
	{
		// Slots 10 to 19 give two-digit names such as CIVIL12.SVE, one byte longer than slots 0 to
		// 9.
		string text = $"CIVIL{bay}.SVE\0";
		for (int i = 0; i < text.Length; i++)
		{
			Processor.EmitByte(Processor.SegmentData.Word, (ushort)(16840 + i), (byte)text[i]);
		}
	}

	private ushort ShowImportList()
	{
		List<int> bays;
		int length;
		while (true)
		{
			bays = new List<int>();
			if (displayBackups)
			{
				Owner.Words.Set("\u008cLoad Game: Autosaves\n Show Saved Games...\n");
				List<(int, int)> list = new List<(int, int)>();
				for (int i = 0; i < 20; i++)
				{
					// Bays whose turn is negative, or that are missing either file, are left out
					// of the list.
					int turn = PullAutosaveTurn(i);
					if (turn >= 0)
					{
						list.Add((i, turn));
					}
				}
				// Newest first: bays (3, turn 120) and (9, turn 140) are listed as 9 then 3.
				// List.Sort is not stable, so the order of equal turns is not fixed.
				list.Sort(((int, int) first, (int, int) second) => second.Item2.CompareTo(first.Item2));
				for (int j = 0; j < list.Count; j++)
				{
					AssignAutosaveFileLabel(list[j].Item1);
					// Each preview appends one description line to Words, in the same order as the
					// entries added to bays.
					LoadGame(16838, 1);
					// Bit 8 marks an autosave, so bay 9 becomes 265; LoadGameFromSlot tests that
					// bit and uses the low byte.
					bays.Add(256 + list[j].Item1);
				}
				if (list.Count == 0)
				{
					Owner.Words.Append(" (no autosaves yet)\n");
					// The placeholder line maps to 65535, so choosing it redraws the list instead
					// of loading.
					bays.Add(65535);
				}
				// Puts a manual label back at 16840, because the loop above left the last autosave
				// name there.
				AssignManualFileLabel(Math.Clamp((int)Files.LastSaveSlot, 0, 19));
			}
			else
			{
				Owner.Words.Set("\u008cLoad Game: Saved Games\n Show Autosaves...\n");
				for (int k = 0; k < 20; k++)
				{
					if (k < 10)
					{
						// Byte 16845 is label position 5, the digit after "CIVIL"; it is set
						// before the label is written.
						Processor.EmitGlobalByte(16845, (byte)(48 + k));
					}
					AssignManualFileLabel(k);
					// The preview returns 0 when the file cannot be opened; that line still shows
					// " (EMPTY)" but maps to 65535.
					bays.Add((LoadGame(16838, 1) != 0) ? k : 65535);
				}
			}
			length = bays.Count + 2;
			// Centres the menu around row 100 on an even row no higher than 4. With 20 slots,
			// length 22 gives (184 / 2) = 92, so the row is 8; with one autosave, length 3 gives
			// row 84.
			int row = Math.Max(4, (100 - ((length * 8) + 8) / 2) & 0xFFFE);
			Owner.Startup.ShowMouseCursor();
			Menu.DefaultLine = 1;
			Owner.Dialogs.ChoicesIndentTokens = true;
			Owner.Dialogs.ChoicesIndentTokenDown = false;
			ushort selection = Owner.Dialogs.ShowMenu(47622, 48, row);
			Owner.Dialogs.ChoicesIndentTokens = false;
			Owner.Startup.HideMouseCursor();
			if (selection == 0 || (selection == 65535 && Owner.Dialogs.ChoicesIndentTokenDown))
			{
				displayBackups = !displayBackups;
				Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 15);
				continue;
			}
			if (selection == 65535)
			{
				break;
			}
			// A selection past the list or on a placeholder falls through and the menu is shown
			// again.
			if (selection <= bays.Count && bays[selection - 1] != 65535)
			{
				return (ushort)bays[selection - 1];
			}
		}
		return 65535;
	}

	private void AppendDriveLetter(ushort place)
	{
		// Writes 'A' + SaveDrive, so drive 2 is 'C', at place plus the current Words length.
		// Callers pass 47621 and 47619, one and three below the 47622 given to ShowMenu, so the
		// letter replaces the last or third-last character written.
		Processor.EmitGlobalByte((ushort)(Owner.Words.Length + place), (byte)((byte)Files.SaveDrive + 65));
	}

	/// <summary>
	/// Loads the game in a manual slot, or the autosave named by the low
	/// byte when bit 8 of the slot is set.
	/// </summary>
	public ushort LoadGameFromSlot(ushort bay)
	{
		ushort result;
		// Bay 265 loads AUTO09.SVE with FetchingBackup set and then restores the manual label. A
		// plain bay first becomes LastSaveSlot, even if the load then fails.
		if ((bay & 256) != 0)
		{
			AssignAutosaveFileLabel(bay & 255);
			FetchingBackup = true;
			result = LoadGame(16838, 0);
			FetchingBackup = false;
			AssignManualFileLabel(Math.Clamp((int)Files.LastSaveSlot, 0, 19));
		}
		else
		{
			Files.LastSaveSlot = bay;
			if (bay < 10)
			{
				Processor.EmitGlobalByte(16845, (byte)(48 + bay));
			}
			AssignManualFileLabel(bay);
			// Returns LoadGame's result: 1 when loaded, 0 when LoadGameContent failed.
			result = LoadGame(16838, 0);
		}
		return result;
	}

	/// <summary>
	/// Only picks a slot and does not load it. The screen is copied to the back screen first and
	/// restored afterwards, and the result is a slot code or 65535 when the drive prompt or the
	/// list is cancelled.
	/// </summary>
	public ushort ChooseGameToImport()
	{
		using JournalScope scope = Processor.Journal.Scope("ChooseGameToImport()");
		ushort bay = 65535;
		Files.LoadingGame = 1;
		Owner.Startup.HideMouseCursor();
		Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
		if (AskForSaveDrive() != 65535)
		{
			bay = ShowImportList();
		}
		Owner.Startup.AskForDisk(0, 1);
		Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
		Owner.Startup.ShowMouseCursor();
		return bay;
	}

	/// <summary>
	/// Loads the game in the given slot, or in one picked from the list
	/// when the marker is 65535. Returns 65535 when nothing was loaded.
	/// </summary>
	public ushort LoadGameFromMenu(ushort marker)
	{
		using JournalScope scope = Processor.Journal.Scope($"ImportGameFromMenu({marker})");
		ushort result = 65535;
		Files.LoadingGame = 1;
		Owner.Startup.HideMouseCursor();
		// A cancelled drive prompt returns 65535 without asking for the disk again.
		if (AskForSaveDrive() == 65535)
		{
			Owner.Startup.ShowMouseCursor();
		}
		else
		{
			if (marker == 65535)
			{
				result = ShowImportList();
			}
			else
			{
				result = marker;
			}
			// A failed load also reports 65535, so callers see only success with a slot code or
			// nothing.
			if (result != 65535 && LoadGameFromSlot(result) == 0)
			{
				result = 65535;
			}
			Owner.Startup.AskForDisk(0, 1);
			Owner.Startup.ShowMouseCursor();
		}
		return result;
	}

	/// <summary>
	/// The name at documentNameAddress is rewritten in emulated memory to end in SVE: "CIVIL3.SAV"
	/// has its extension replaced, and a name without a dot gets ".SVE" appended. Returns 1 on
	/// success and 0 on failure.
	/// </summary>
	public ushort LoadGame(ushort documentNameAddress, ushort marker)
	{
		using JournalScope scope = Processor.Journal.Scope($"ImportGame(0x{documentNameAddress:x4}, {marker})");
		string text = Processor.PullText(CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, documentNameAddress));
		if (!text.EndsWith(".SVE", StringComparison.OrdinalIgnoreCase))
		{
			int dot = text.LastIndexOf('.');
			if (dot >= 0)
			{
				Owner.Runtime.CopyText((ushort)(documentNameAddress + dot + 1), "SVE");
			}
			else
			{
				Owner.Runtime.CopyText((ushort)(documentNameAddress + text.Length), ".SVE");
			}
		}
		ushort result = 1;
		// A nonzero marker only previews the file. It appends a one-line description to Words and
		// returns 0 when the file cannot be opened. Marker 0 loads the game and returns 0 when the
		// load fails.
		if (marker != 0)
		{
			// Preview: reads the header words at offsets 2, 8 and 10 into globals, then the leader
			// name at 14 × player + 16 and the plural at 12 × player + 128. For player 3 these
			// offsets are 58 and 164.
			Files.LoadFile = (ushort)Owner.Runtime.OpenHandle(documentNameAddress, 32768);
			short handle = (short)Files.LoadFile;
			if (handle == -1)
			{
				Owner.Words.Append(" (EMPTY)\n");
			}
			else
			{
				Owner.Runtime.SeekHandle(handle, 2, 0);
				Owner.Runtime.ReadHandle(handle, Owner.Globals.Files.SavedHumanPlayerAddress, 2);
				Owner.Runtime.SeekHandle(handle, 8, 0);
				Owner.Runtime.ReadHandle(handle, Owner.Globals.Files.SavedYearAddress, 2);
				Owner.Words.Append(" ");
				Owner.Runtime.SeekHandle(handle, 10, 0);
				Owner.Runtime.ReadHandle(handle, Owner.Globals.Files.SavedDifficultyAddress, 2);
				// The difficulty label comes from the word table at 13218 indexed by twice the
				// saved difficulty, the same table SaveGame uses with HardnessTier.
				Owner.Words.Append(Processor.PullGlobalWord((ushort)((Files.SavedDifficulty << 1) + 13218)));
				Owner.Words.Append(" ");
				Owner.Runtime.SeekHandle(handle, 14 * (short)Files.SavedHumanPlayer + 16, 0);
				string leader = Owner.Runtime.ReadText(handle, 14);
				Owner.Words.Append(leader);
				Owner.Runtime.SeekHandle(handle, 12 * (short)Files.SavedHumanPlayer + 128, 0);
				string plural = Owner.Runtime.ReadText(handle, 12);
				Owner.Words.Append(", ");
				Owner.Words.Append(plural);
				Owner.Words.Append("/");
				short year = (short)Files.SavedYear;
				Owner.Words.Append(Owner.Runtime.IntegerToText(Math.Abs(year), 10));
				// The year is printed as its absolute value with an era suffix, so -3000 becomes
				// "3000 BC".
				Owner.Words.Append((year < 0) ? " BC\n" : " AD\n");
			}
			// CloseHandle is called even when the open failed and the handle is -1.
			Owner.Runtime.CloseHandle(handle);
			if (handle == -1)
			{
				result = 0;
			}
		}
		else
		{
			// The name is read again after the extension fix, so the load always opens a .SVE
			// path.
			if (!LoadGameContent(Processor.PullText(CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, documentNameAddress))))
				return 0;
			Owner.Startup.AskForDisk(0, 1);
			DrawingBox.DisplayIndex = 2;
			// Continent sizes are recomputed with drawing pointed at display 2, which holds the
			// loaded map, and then pointed back at display 0.
			Owner.WorldSetup.ReckonContinentSizes(0);
			DrawingBox.DisplayIndex = 0;
			Files.ImportPlayerIndex = 8;
			Files.MidTurnSave = (ushort)(FetchingBackup ? 2 : 1);
			Files.LoadedGameMark = 65533;
			// 32766 is 0x7FFE, so bits 0 and 15 are cleared and the rest kept: 0x8003 becomes
			// 0x0002.
			Owner.World.StarshipMarkers &= 32766;
		}
		return result;
	}

	/// <summary>
	/// Lists the 20 manual slots, takes slot from the menu when it is 65535, saves and then shows a
	/// result box. The screen is saved to and restored from the back screen around all of it.
	/// </summary>
	public void ShowStoreGameDialog(ushort slot)
	{
		using JournalScope scope = Processor.Journal.Scope($"DisplayStoreGameDialog({slot})");
		Files.FileError = 0;
		Files.LoadingGame = 0;
		Owner.Startup.HideMouseCursor();
		Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
		if (AskForSaveDrive() != 65535)
		{
			Owner.Words.Set("\u008cSelect Save File...\n");
			for (int i = 0; i < 20; i++)
			{
				if (i < 10)
				{
					Processor.EmitGlobalByte(16845, (byte)(i + 48));
				}
				AssignManualFileLabel(i);
				LoadGame(16838, 1);
			}
			// The highlighted line is the last slot used, clamped to 0..19; the menu line number
			// is used directly as the slot.
			Menu.DefaultLine = (ushort)Owner.Helpers.ClampValue((short)Files.LastSaveSlot, 0, 19);
			if (slot == 65535)
			{
				Owner.Startup.ShowMouseCursor();
				int lines = 21;
				// 21 lines give (176 / 2) = 88, so the menu starts at row 12, by the same centring
				// rule as ShowImportList.
				int top = Math.Max(4, (100 - ((lines * 8) + 8) / 2) & 0xFFFE);
				slot = Owner.Dialogs.ShowMenu(47622, 48, top);
				Owner.Startup.HideMouseCursor();
			}
			if (slot != 65535)
			{
				Files.LastSaveSlot = slot;
				if (slot < 10)
				{
					Processor.EmitGlobalByte(16845, (byte)(slot + 48));
				}
				AssignManualFileLabel(slot);
				// SaveGame always returns 1, so the result box always appears; success or failure
				// is read from Files.FileError, which SaveGameContent sets on error and which was
				// cleared at the start.
				if (SaveGame(16838) != 0)
				{
					if (Files.FileError == 0)
					{
						Owner.Words.Set(" Game has been saved.\n");
					}
					else
					{
						Owner.Words.Set(" Game NOT saved.\n");
						// Colour 12 fills the area where the result box is drawn at (64, 127).
						Owner.Services.FloodBox(Screen.Box, 64, 127, 192, 34, 12);
					}
					if (Files.FileError == 13)
					{
						Owner.Words.Append(" Write access denied.\n");
					}
					if (Files.FileError == 28)
					{
						Owner.Words.Append(" Disk Full.\n");
					}
					Owner.Words.Append(" Press key to continue.\n");
					Menu.AnyKey = 1;
					Owner.Dialogs.ShowMenu(47622, 64, 127);
				}
			}
		}
		Owner.Startup.AskForDisk(0, 1);
		Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
		Owner.Startup.ShowMouseCursor();
	}

	public ushort SaveGame(ushort documentNameAddress)
	{
		using JournalScope scope = Processor.Journal.Scope($"StoreGame(0x{documentNameAddress:x4})");
		// Tables take the participant index doubled as an offset, e.g. participant 3 gives 6.
		ushort participantOffset = (ushort)(Owner.World.PersonParticipantIndex << 1);
		Screen.DialogNeedsRedraw = 1;
		Message(" ").Text(documentNameAddress).Text("\n ")
			.Text(Processor.PullGlobalWord((ushort)((Owner.World.HardnessTier << 1) + 13218)))
			.Text(" ")
			.Text(Tables.LeaderNameAt(participantOffset))
			.Text("\n ")
			.Text(Tables.CivilizationPluralAt(participantOffset))
			.Text("/");
		Owner.TurnHooks.FormatCurrentYear();
		Owner.Words.Append("\n ... save in progress.\n");
		Menu.AnyKey = 1;
		// The "save in progress" box is shown before the files are written, and the method returns
		// 1 whatever SaveGameContent reports.
		Owner.Dialogs.ShowMenu(47622, 64, 86);
		SaveGameContent(Processor.PullText(CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, documentNameAddress)));
		return 1;
	}

	public ushort AskForSaveDrive()
	{
		using JournalScope scope = Processor.Journal.Scope("QueryForStoreDrive()");
		// 65535 means no drive chosen yet; the drive is queried and the stored value is then
		// decremented by one.
		if (Files.SaveDrive == 65535)
		{
			Owner.Runtime.OperatingSystemQueryDrive(17284);
			Files.SaveDrive--;
		}
		Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 15);
		if (Files.LoadingGame == 0)
		{
			// The busy indicator is drawn only when saving.
			Owner.UnitOperations.DrawBusyIndicator();
		}
		ushort key;
		do
		{
			Owner.Words.Set((Files.LoadingGame != 0) ? "  Which drive contains your\n    saved game files?\n\n            " : "  Which drive contains your\n     Save Game disk?\n\n            ");
			AppendDriveLetter(47621);
			Owner.Words.Append(":\n\n    Press drive letter and\nReturn when disk is inserted.\n");
			Owner.Words.Append("    Press Escape to cancel.\n");
			Owner.BlockText.DrawTextChunk(99, 80, 72, 0);
			key = Owner.Dialogs.ReadNavigationKey();
			// Letters A to F, in either case, select drives 0 to 5; other keys only redraw the
			// prompt. Escape sets 65535 and ends the loop, and Return ends it keeping the current
			// choice.
			for (ushort drive = 0; drive < 6; drive++)
			{
				if (key == 65 + drive || key == 97 + drive)
				{
					Files.SaveDrive = drive;
				}
			}
			if (key == 27)
			{
				Files.SaveDrive = 65535;
			}
			Owner.Services.FloodBox(Screen.Box, 80, 88, 160, 24, 15);
		}
		while (key != 13 && key != 27);
		Owner.Services.FloodBox(Screen.Box, 8, 8, 304, 184, 15);
		ushort chosen = Files.SaveDrive;
		// A chosen drive with no disk shows a message with its letter and returns 65535, like a
		// cancel.
		if (chosen != 65535 && CheckDrive(chosen) == 0)
		{
			Owner.Words.Set("No Disk in Drive A.\n");
			AppendDriveLetter(47619);
			Owner.Dialogs.ShowMenu(47622, 100, 80);
			return 65535;
		}
		// Stores the lowercase letter at 16838, the start of the file name that LoadGame and
		// SaveGame read, e.g. drive 2 gives 'c'.
		Processor.EmitGlobalByte(16838, (byte)((byte)Files.SaveDrive + 97));
		return Files.SaveDrive;
	}

	/// <summary>
	/// Returns 1 when a disk is present, 0 otherwise. Only drives 0 and 1 are probed; every other
	/// drive counts as present.
	/// </summary>
	public ushort CheckDrive(ushort driveIndex)
	{
		using JournalScope scope = Processor.Journal.Scope($"VerifyDrive({driveIndex})");
		ushort present = 1;
		if ((short)driveIndex <= 1)
		{
			present = 0;
			// Makes up to three probes with firmware call 4; after each failed probe, call 0 is
			// issued with argument 0 before the next try.
			for (int i = 0; i < 3 && present == 0; i++)
			{
				if (Owner.Runtime.FirmwareDiskCall(4, driveIndex))
				{
					present = 1;
					continue;
				}
				Owner.Runtime.FirmwareDiskCall(0, 0);
			}
		}
		return present;
	}
}
