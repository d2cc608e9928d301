/*
 * Draws the advisor report screens: science, trade, military, intelligence, attitude, city status,
 * unit census, losses and the war advisor. Each public Show method starts with ShowReportPreamble,
 * which saves the full primary screen into the back-screen box and paints a three-line heading. It
 * then writes the body one piece of text at a time through the shared Owner.Words buffer and the
 * Message, EmptyMessage and Text chains that fill it. FinishReportScreen waits for input and
 * copies the saved screen back. Per-city numbers come from calling HandleCity(town, -1) and then
 * reading the static CityTurn figures. The war advisor keeps talkedThisRound across calls so that
 * each rival can be met only once per round.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.UI.Reports;

/// <summary>
/// The advisor report screens (science, trade, military, intelligence,
/// attitude, war, city status, unit census), all drawn on a common report
/// preamble.
/// </summary>
public class AdvisorScreens : GameComponent, IAdvisorScreens
{
	/// <summary>
	/// Who was already talked to this round —
	/// at most one meeting per round.
	/// </summary>
	private readonly short[] talkedThisRound = new short[8]
		{ -1, -1, -1, -1, -1, -1, -1, -1 };

	public AdvisorScreens(IGameEngine owner) : base(owner)
	{
	}

	/// <summary>
	/// Paint a report screen after hiding the mouse cursor.
	/// </summary>
	public void ShowReportPreamble(GameText title, ushort style)
	{
		// The journal scope stays open until the method returns, so every call made below is
		// recorded under this entry; the text is identified by its address in hex.
		using var journal = Processor.Journal.Scope(
			$"DisplayReportPreamble(0x{title.Address:x4}, {style})");
		Owner.Startup.HideMouseCursor();
		// Copies the whole 320x200 primary screen into the back-screen box before it is painted
		// over. FinishReportScreen copies it back the other way, so the two calls must stay paired
		// around every report.
		Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200,
			Screen.BackScreenBox, 0, 0);
		DrawReportPreamble(title, style);
	}

	/// <summary>
	/// Flood the back screen with the given style colour, add the
	/// advisor's heading and the person-participant leader line.
	/// </summary>
	public void DrawReportPreamble(GameText title, ushort style)
	{
		using var journal = Processor.Journal.Scope(
			$"RenderReportPreamble(0x{title.Address:x4}, {style})");
		Player person = Owner.World.Participants[Owner.World.PersonParticipantIndex];
		// The participant index shifted left by one (participant 3 gives 6); this is the form the
		// CivilizationPluralAt and LeaderNameAt lookups below are given.
		int personIndex2 = (int)Owner.World.PersonParticipantIndex << 1;
		// The screen is flooded with the style colour. The heading then takes three centred rows
		// at y 2, 10 and 18, and report bodies begin at y 24 or below.
		Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, style);
		Owner.TextPainter.DrawCenteredTextToPrimaryScreen(title, 160, 2, 15);
		// RegimeKind is grouped in pairs: 0–1 picks the first fixed text, 2–3 the second and 4–5
		// the third. Any other value matches no case and leaves Words as it was before the append.
		switch (person.RegimeKind / 2)
		{
			case 0: Owner.Words.Set((ushort)18236); break;
			case 1: Owner.Words.Set((ushort)18243); break;
			case 2: Owner.Words.Set((ushort)18251); break;
		}

		Owner.Words.Append(" of the ");
		Owner.Words.Append(Tables.CivilizationPluralAt(personIndex2));
		Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 10, 15);
		// Starts a new message with the government title and leader name. FormatCurrentYear runs
		// between building and drawing, so any year text it adds to the buffer ends up on the same
		// centred line.
		Message(Tables.GovernmentTitle(person.RegimeKind)).Text(" ").Text(Tables.LeaderNameAt(personIndex2)).Text(": ");
		Owner.TurnHooks.FormatCurrentYear();
		Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 18, 15);
	}

	/// <summary>
	/// Wait for a key or mouse click, restore the back screen and
	/// show the mouse cursor.
	/// </summary>
	public void FinishReportScreen()
	{
		using var journal = Processor.Journal.Scope("FinishReportScreen()");
		// The input wait comes before the restore, so the report stays visible until the player
		// dismisses it; the cursor is shown only after the saved screen is back.
		Owner.Conquest.WaitForKeyPressOrMouseClick();
		Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200,
			Screen.Box, 0, 0);
		Owner.Startup.ShowMouseCursor();
	}

	/// <summary>
	/// Paint the science advisor's report for one contending
	/// civilisation.
	/// </summary>
	public void ShowScienceReport(short participantIndex)
	{
		using var journal = Processor.Journal.Scope($"DisplayScienceReport({participantIndex})");
		ShowReportPreamble(GameTexts.TextScienceReport, 1);
		short totalScience = 0;
		// Walks all 128 town slots. Marker 255 skips a slot, and so does bit 0 of the marker,
		// which the trade report prints as Disorder. Only cities in order therefore count towards
		// the science total.
		for (short townIndex = 0; (int)townIndex < 128; townIndex++)
		{
			City town = Owner.World.Towns[townIndex];
			if (town.ConditionMarker != 255 && town.ParticipantIndex == participantIndex
				&& (town.ConditionMarker & 1) == 0)
			{
				// HandleCity with -1 recomputes this city's turn figures into CityTurn; the
				// Science value read next depends on this call coming first.
				Owner.CityOperations.HandleCity(townIndex, -1);
				totalScience += (short)CityTurn.Science;
			}
		}
		// Wonder effect 20 adds half the total again using integer division, so 30 bulbs become 45
		// and 7 become 10.
		if (Owner.CityOperations.PlayerEnjoysWonderEffect(participantIndex, 20) != 0)
		{
			totalScience += (short)(totalScience / 2);
		}
		short scieceTally = Owner.World.Participants[participantIndex].FoundScienceTally;
		// Cost of the next advance. With tier 2 and technology level 0 the factor is 10. It is
		// raised to 11 minus the discovery tally when that is larger: a tally of 3 gives 8, so 10
		// stays. The cost is then 3 * 2 * 10 = 60 when Season is non-negative, or 30 otherwise.
		short hardnessBonus = (short)(Owner.World.HardnessTier * 2 + Turn.TechnologyLevel + 6);
		if (hardnessBonus < 11 - scieceTally)
		{
			hardnessBonus = (short)(11 - scieceTally);
		}
		short maxScience = (short)(scieceTally * (Owner.World.Season >= 0 ? 2 : 1) * hardnessBonus);
		// One bulb sprite takes barScale eighths of a pixel. For a cost of 60 the scale is 2432/61
		// = 39 and the width is 39*60/8+8 = 300, so barX = 10. The clamps keep the width between 8
		// and 304.
		int barScale = Owner.Helpers.ClampValue(2432 / (maxScience + 1), 1, 64);
		int barWidth = Owner.Helpers.ClampValue(barScale * maxScience / 8 + 8, 8, 304);
		short barX = (short)(160 - barWidth / 2);
		// The 40x60 picture is pasted at x 278 only when barX > 40, meaning the bar is under 240
		// wide and its right edge stays left of x 280.
		if (barX > 40)
		{
			Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 280, 140,
				40, 60,
				Screen.Box, 278, 2);
		}

		Owner.Services.FloodBox(Screen.Box, barX, 25, barWidth, 16, 9);
		int barPixel = 0;
		// Draws one sprite per bulb of progress, with progress clamped to 0..maxScience. Each
		// sprite sits barScale eighth-pixels after the last, so 60 bulbs at scale 39 spread over
		// about 292 pixels.
		for (short sign = 0; Owner.Helpers.ClampValue(
			Owner.World.Participants[participantIndex].InquiryHeadway, 0, maxScience) > sign; sign++)
		{
			Owner.Services.DrawPictureToScreen(Screen.Box, barPixel / 8 + barX, 33,
				Tables.SpritePicture(12));
			barPixel += barScale;
		}
		short researchProgress = Owner.World.Participants[participantIndex].InquiryHeadway;
		short presentPursuit = Owner.World.Participants[Owner.World.PersonParticipantIndex]
			.PresentInquiryIndex;
		// The project shown is read from the person participant's record, while the progress and
		// cost come from participantIndex.
		if (presentPursuit != -1)
		{
			int bulbsLeft = Math.Max(0, maxScience - researchProgress);
			// Turns left is a ceiling division: 25 bulbs left at +10 per turn gives (25+9)/10 = 3.
			// With no science income, the raw progress over cost is shown instead.
			string eta = totalScience > 0
				? $"{bulbsLeft} left (+{totalScience}/t -> {(bulbsLeft + totalScience - 1) / totalScience}t)"
				: $"{researchProgress}/{maxScience} bulbs";
			Message("Researching ").Text(GameTables.TechnologyText(presentPursuit)).Text(" (" + eta + ")");
			// The black copy one pixel to the right is drawn first, then the white text over it,
			// giving a drop shadow on the blue bar.
			Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160 + 1, 26, 0);
			Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 26, 15);
		}
		else
		{
			Message("No Research").Text(totalScience > 0 ? $" (+{totalScience} bulbs/turn)" : string.Empty);
			Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160 + 1, 26, 0);
			Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 26, 15);
		}
		int lineTop = 42;
		int wordOffset = 0;
		// All 72 advances are tested. Known ones fill three columns 100 pixels apart starting at x
		// 8, a new row begins every third entry 7 pixels lower, and listing stops once a row would
		// start below y 192.
		for (short techIndex = 0; (int)techIndex < 72; techIndex++)
		{
			if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, techIndex) != 0)
			{
				Owner.Words.Set(GameTables.TechnologyText(techIndex));
				// Per-tech shade — one's own discoveries bright, everyone else's dim.
				ushort shade = (Owner.World.ScienceLeadingFoundVia[techIndex] & 7) == participantIndex
					? (ushort)15 : (ushort)11;
				Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), wordOffset % 3 * 100 + 8, lineTop, shade);
				wordOffset++;
				if (wordOffset % 3 == 0)
				{
					lineTop += 7;
				}

				if (lineTop > 192)
				{
					break;
				}
			}
		}

		FinishReportScreen();
	}

	/// <summary>
	/// Paint the unit census chart comparing one participant's live
	/// units with those still under construction.
	/// </summary>
	public void DrawUnitCountsChart(short participantIndex)
	{
		using var journal = Processor.Journal.Scope($"RenderUnitCountsChart({participantIndex})");
		ShowReportPreamble(GameTexts.TextMilitaryStatus, 1);
		int columnToggle = 0;
		int verticalLocation = 32;
		// Only unit kinds this participant has alive or in production get a row, 9 pixels apart
		// from y 32.
		for (int unitKind = 0; unitKind < 28; unitKind++)
		{
			short live = Owner.World.Participants[participantIndex].LiveTroops[unitKind];
			short building = Owner.World.Participants[participantIndex].TroopsInsideMaking[unitKind];
			if (live > 0 || building > 0)
			{
				Owner.VideoCard.RenderLine(Screen.Box, 36, verticalLocation - 2,
					319, verticalLocation - 2, 9);
				// Icons alternate between x 2 and x 18 on successive rows so that neighbouring
				// sprites do not overlap. Sprites are found at participant * 32 + kind + 64, a
				// block of 32 per participant.
				Owner.Services.DrawPictureToScreen(Screen.Box, ((columnToggle & 1) << 4) + 2,
					verticalLocation - 4, Tables.SpritePicture(participantIndex * 32 + unitKind + 64));
				columnToggle++;
				// Unit records are 34 bytes apart from address 4394. The three words printed in
				// brackets are read at offsets 20, 22 and 16 of the same record, in that order.
				ushort unitText = (ushort)(unitKind * 34 + 4394);
				Owner.TextPainter.DrawTextToPrimaryScreen(unitText, 36, verticalLocation, 15);
				Owner.Words.Set("(");
				Owner.Words.Append(Owner.Runtime.IntegerToText((short)Processor.PullGlobalWord((ushort)(unitText + 20)), 10));
				Owner.Words.Append("/");
				Owner.Words.Append(Owner.Runtime.IntegerToText((short)Processor.PullGlobalWord((ushort)(unitText + 22)), 10));
				Owner.Words.Append("/");
				Owner.Words.Append(Owner.Runtime.IntegerToText((short)Processor.PullGlobalWord((ushort)(unitText + 16)), 10));
				Owner.Words.Append(")");
				Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 112, verticalLocation, 11);
				if (live > 0)
				{
					// EmptyMessage starts a fresh buffer, so the count does not inherit the
					// bracketed figures drawn just before.
					EmptyMessage().Number(live).Text(" active");
					Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 168, verticalLocation, 15);
				}

				if (building > 0)
				{
					EmptyMessage().Number(building).Text(" in production");
					Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 232, verticalLocation, 11);
				}

				verticalLocation += 9;
			}
		}

		Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 160, 140,
			40, 60,
			Screen.Box, 278, 2);
		FinishReportScreen();
		// The census hands straight on to the losses chart, so one call shows two screens in turn,
		// each closed by its own key or click.
		DrawPlayerComparisonChart(participantIndex);
	}

	/// <summary>
	/// Paint the comparison of a participant's losses against those
	/// of all other participants.
	/// </summary>
	public void DrawPlayerComparisonChart(short participantIndex)
	{
		using var journal = Processor.Journal.Scope($"RenderPlayerComparisonChart({participantIndex})");
		ShowReportPreamble(GameTexts.TextMilitaryLosses, 4);
		int columnToggle = 0;
		int verticalLocation = 28;
		// A row is shown for each of the first 27 unit kinds that any of the 8 participants has
		// lost, even when this participant lost none.
		for (int unitKind = 0; unitKind < 27; unitKind++)
		{
			bool anyoneLost = false;
			for (int contender = 0; contender < 8; contender++)
			{
				if (Owner.World.Participants[contender].MissingTroops[unitKind] != 0)
				{
					anyoneLost = true;
				}
			}

			if (anyoneLost)
			{
				Owner.VideoCard.RenderLine(Screen.Box, 36, verticalLocation - 1,
					319, verticalLocation - 1, 8);
				Owner.Services.DrawPictureToScreen(Screen.Box, ((columnToggle & 1) << 4) + 2,
					verticalLocation - 4, Tables.SpritePicture(participantIndex * 32 + unitKind + 64));
				columnToggle++;
				Owner.TextPainter.DrawTextToPrimaryScreen(GameTables.UnitText(unitKind), 36, verticalLocation, 15);
				short ownLost = Owner.World.Participants[participantIndex].MissingTroops[unitKind];
				// This participant's losses go in the x 104 column in colour 12. A zero is left
				// blank rather than printed.
				if (ownLost != 0)
				{
					EmptyMessage().Number(ownLost);
					Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 104, verticalLocation, 12);
				}

				int nextColumn = 104;
				// Rival columns start at participant 1 and skip participantIndex. The column
				// advances 28 pixels for every other rival, even when the figure is zero, so each
				// rival keeps a fixed column on every row.
				for (short rival = 1; (int)rival < 8; rival++)
				{
					if ((short)rival != participantIndex)
					{
						nextColumn += 28;
						short rivalLost = Owner.World.Participants[rival].MissingTroops[unitKind];
						if (rivalLost != 0)
						{
							EmptyMessage().Number(rivalLost);
							Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), nextColumn,
								verticalLocation, Tables.PlayerColour(rival));
						}
					}
				}

				verticalLocation += 7;
			}
		}

		// Frames the x 104 column from y 25 down to the last row's position, using the person
		// participant's colour.
		Owner.Dialogs.DrawBox(100, 25, 18, verticalLocation - 25,
			Tables.PlayerColour(Owner.World.PersonParticipantIndex));
		FinishReportScreen();
	}

	/// <summary>
	/// Paint the trade advisor's report over all cities.
	/// </summary>
	public void ShowTradeReport(short participantIndex)
	{
		using var journal = Processor.Journal.Scope($"DisplayTradeReport({participantIndex})");
		ushort[] buildingTally = new ushort[24];
		// Kind 1 costs extra per city: half the hardness tier plus one for each of advances 34 and
		// 37 known. Tier 3 with both advances known gives 1 + 2 = 3.
		short corruptionPermille = (short)(Owner.World.HardnessTier / 2);
		if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, 34) != 0)
		{
			corruptionPermille++;
		}

		if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, 37) != 0)
		{
			corruptionPermille++;
		}

		ShowReportPreamble(GameTexts.TextTradeReport, 2);
		Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 200, 140,
			40, 60,
			Screen.Box, 278, 2);
		Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextCityTrade, 8, 32, 15);
		short totalLuxury = 0;
		short totalTax = 0;
		short totalResearch = 0;
		for (int kind = 0; kind < 24; kind++)
		{
			buildingTally[kind] = 0;
		}

		int rowTop = 40;
		short town;
		for (town = 0; town < 128; town++)
		{
			City record = Owner.World.Towns[town];
			if (record.ConditionMarker != 255 && record.ParticipantIndex == participantIndex)
			{
				// City rows run from y 40. Once a row would start at 168 or lower, the report
				// waits for input and repaints only the heading with the second title, because
				// ShowReportPreamble would save this page over the real back screen.
				if (rowTop >= 168)
				{
					Owner.Conquest.WaitForKeyPressOrMouseClick();
					DrawReportPreamble(GameTexts.TextTradeReportSecond, 2);
					rowTop = 40;
				}

				Owner.CityOperations.HandleCity(town, -1);
				EmptyMessage().City(town);
				// Shrinks the city name buffer to at most 62 pixels before it is drawn with a
				// shadow at x 16.
				Owner.BlockText.ShrinkTextToWidth(47622, 62);
				if (rowTop < 180)
				{
					Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), 16, rowTop, 15);
				}

				Owner.Words.Clear();
				// Cities in disorder show a marker in place of figures and add nothing to the
				// luxury, tax or science totals.
				if ((record.ConditionMarker & 1) != 0)
				{
					Owner.Words.Append(" \u008c(Disorder)");
				}
				else
				{
					Owner.Words.Append(" ");
					Owner.Words.Append(Owner.Runtime.IntegerToText((short)CityTurn.Luxuries, 10));
					Owner.Words.Append("\\/");
					Owner.Words.Append(Owner.Runtime.IntegerToText((short)CityTurn.Taxes, 10));
					Owner.Words.Append("$/");
					Owner.Words.Append(Owner.Runtime.IntegerToText((short)CityTurn.Science, 10));
					Owner.Words.Append("~");
					totalLuxury += (short)CityTurn.Luxuries;
					totalTax += (short)CityTurn.Taxes;
					totalResearch += (short)CityTurn.Science;
				}

				if (rowTop < 180)
				{
					Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 80, rowTop, 10);
					// Rows are only drawn and advanced while above y 180, but their cities still
					// count in every total.
					rowTop += 8;
				}

				// Buildings 1 to 23 are tested against two 16-bit marker words. Kind 18 gives bit
				// 1<<18: its low half is zero, and shifting right by 16 leaves 4 to test against
				// the high word.
				for (int kind = 1; kind < 24; kind++)
				{
					uint structureBit = (uint)(1 << kind);
					if (((ushort)structureBit & record.StructureMarkersLow) != 0
						|| ((ushort)(structureBit >> 16) & record.StructureMarkersHigh) != 0)
					{
						// Upkeep is read from the building table at kind+1, field 26, and summed
						// per kind over all cities. Kind 1 also adds the extra from above for each
						// city that has it.
						buildingTally[kind] += (ushort)Tables.BuildingWord(kind + 1, 26);
						if (kind == 1)
						{
							buildingTally[kind] += (ushort)corruptionPermille;
						}
					}
				}
			}
		}

		Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextMaintenanceCosts, 160, 32, 15);
		int lineTop = 40;
		int maintenanceTotal = 0;
		for (int kind = 0; kind < 24; kind++)
		{
			short bonus = (short)buildingTally[kind];
			if (bonus != 0)
			{
				Owner.Words.Clear();
				// The count is recovered from the summed cost. Three buildings at 2$ make 6$,
				// which gives 3. Kind 1 divides by its table cost plus corruptionPermille,
				// matching how it was summed.
				short count = kind == 1
					? (short)(bonus / ((short)Tables.BuildingWord(kind + 1, 26) + corruptionPermille))
					: (short)(bonus / (short)Tables.BuildingWord(kind + 1, 26));
				// Each line reads "count name, cost$". The cost is still added to the total when
				// the line is off-screen.
				Owner.Words.Append(Owner.Runtime.IntegerToText(count, 10));
				Owner.Words.Append(" ");
				Owner.Words.Append(GameTables.BuildingText(kind));
				Owner.Words.Append(", ");
				Owner.Words.Append(Owner.Runtime.IntegerToText(bonus, 10));
				Owner.Words.Append("$");
				if (lineTop < 180)
				{
					Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 160, lineTop, 14);
					lineTop += 8;
				}

				maintenanceTotal += bonus;
			}
		}

		Message("Total Cost: ").Number(maintenanceTotal).Text("$");
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 160, lineTop + 4, 14);
		// The science total gets the same half-again bonus as on the science screen, so both
		// reports show the same per-turn figure.
		if (Owner.CityOperations.PlayerEnjoysWonderEffect(participantIndex, 20) != 0)
		{
			totalResearch += (short)(totalResearch / 2);
		}

		// The summary block starts four pixels below the last city row. It is capped at 160, so
		// its four lines end by y 184.
		short agendaLine = (short)Math.Min(rowTop + 4, 160);
		Message("Total Luxury: ").Number(totalLuxury).Text("\\");
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, agendaLine, 10);
		Message("Total Income: ").Number(totalTax).Text("$");
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, agendaLine + 8, 10);
		short bulbs = Owner.World.Participants[(int)participantIndex].InquiryHeadway;
		short techCost = Owner.World.Participants[(int)participantIndex].FoundScienceTally;
		// Same cost formula as the science report, giving the bulbs still missing for the current
		// advance.
		short techPace = (short)(Owner.World.HardnessTier * 2 + Turn.TechnologyLevel + 6);
		if (techPace < 11 - techCost)
		{
			techPace = (short)(11 - techCost);
		}
		short techGoal = (short)(techCost * (Owner.World.Season >= 0 ? 2 : 1) * techPace);
		int techRemaining = Math.Max(0, techGoal - bulbs);
		short pursuit = Owner.World.Participants[(int)participantIndex].PresentInquiryIndex;
		// "~/t (N turns left)" — bulbs still missing for the current
		// advance against the total yield per turn.
		string techEta = totalResearch <= 0
			? "no research"
			: pursuit == -1
				? "no project"
				: TradeRules.ComputeResearchTurns(techRemaining, totalResearch) is var left && left == 1
					? "1 turn left"
					: $"{left} turns left";
		// A positive total prints with a plus sign, and a zero or negative total prints as a
		// literal 0, each followed by the turns text built above.
		if (totalResearch > 0)
		{
			Message("Total Science: +").Number(totalResearch).Text("~/t (" + techEta + ")");
		}
		else
		{
			Message("Total Science: 0~/t (" + techEta + ")");
		}
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, agendaLine + 16, 10);
		// Net income is tax against upkeep. A non-negative value gets a plus sign and green (10);
		// a negative one keeps its minus and turns red (12).
		short netIncome = (short)TradeRules.ComputeNetIncome(totalTax, maintenanceTotal);
		string netSign = netIncome >= 0 ? "+" : string.Empty;
		Message("Total Net Income: ").Text($"{netSign}{netIncome}$");
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, agendaLine + 24, netIncome >= 0 ? (ushort)10 : (ushort)12);
		FinishReportScreen();
	}

	/// <summary>
	/// Paint the military advisor's report and service its on-screen
	/// click targets.
	/// </summary>
	public void ShowMilitaryReport()
	{
		using var journal = Processor.Journal.Scope("DisplayMilitaryReport()");
		// Maps each screen row to the participant drawn on it. Rows without an embassy keep -1 and
		// cannot be opened.
		short[] rosterOwner = new short[8] { -1, -1, -1, -1, -1, -1, -1, -1 };
		ShowReportPreamble(GameTexts.TextIntelligenceReport, 1);
		ushort shownCount = 0;
		bool briefingShown = false;
		for (ushort opponent = 1; (int)opponent < 8; opponent++)
		{
			// Only participants 1 to 7 whose bit is set in LiveRealms get a row, each 24 pixels
			// tall starting at y 32.
			if ((Owner.World.LiveRealms & 1 << opponent) != 0)
			{
				short rowTop = (short)(24 * shownCount + 32);
				Owner.VideoCard.RenderLine(Screen.Box, 4, rowTop - 2, 316, rowTop - 2, 9);
				Owner.Words.Set(Tables.CivilizationPlural(opponent));
				// Relation bit 64 is the one this report treats as an embassy; without it a
				// foreign row shows only the no-embassy text in that rival's colour.
				if ((short)opponent != Owner.World.PersonParticipantIndex
					&& (Owner.World.Participants[Owner.World.PersonParticipantIndex].Relations[opponent]
						& 64) == 0)
				{
					Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextNoEmbassyEstablished,
						96, rowTop, Tables.PlayerColour(opponent));
					shownCount++;
				}
				else
				{
					// Words already holds the plural name, and DrawMilitaryReportRow appends the
					// leader name to it before drawing.
					DrawMilitaryReportRow(opponent, rowTop);
					rosterOwner[shownCount] = (short)opponent;
					shownCount++;
					if ((short)opponent != Owner.World.PersonParticipantIndex)
					{
						// The label box is placed from shownCount after it has been incremented,
						// so row k (counting from 0) gets a box from y 24k+44 to 24k+53.
						Message("INFO").Number((short)shownCount);
						short buttonTop = (short)(24 * shownCount);
						Owner.CityOperations.DrawLabelBox(281,
							buttonTop + 20,
							318, buttonTop + 29,
							(GameText)(ushort)47622, Tables.PlayerColour(opponent));
					}
				}
			}
		}

		Owner.Startup.ShowMouseCursor();
		// Busy-polls the mouse until a button is down or a key is waiting.
		while (true)
		{
			Owner.Startup.ReadMouseState();
			if (Owner.MenuPointerState == 0 && Owner.Runtime.KeyAvailable() == 0)
			{
				continue;
			}
			ushort finished = 1;
			short clickedRow = -1;
			bool rowClicked = false;
			if (Owner.Runtime.KeyAvailable() != 0)
			{
				ushort key = Owner.Dialogs.ReadNavigationKey();
				// Keys '1' to '7' (ASCII 49–55) select rows 0 to 6 directly.
				if (key >= 49 && key <= 55)
				{
					clickedRow = (short)(key - 49);
					rowClicked = true;
				}
			}

			// A click counts only right of x 281, where the INFO boxes sit. A click at y 68 gives
			// (68-28)/24 = 1, the second row.
			if (!rowClicked && (short)Owner.MenuPointerHorizontal > 281)
			{
				clickedRow = CentralProcessor.SignedQuotient(
					(short)(Owner.MenuPointerVertical - 28), 24);
				rowClicked = true;
			}

			if (rowClicked && clickedRow >= 0 && clickedRow < (short)shownCount)
			{
				ushort opponent = (ushort)rosterOwner[clickedRow];
				// The chosen row must belong to a real foreign participant that still has the
				// embassy bit; anything else leaves finished at 1 and ends the loop.
				if ((short)opponent != -1 && (short)opponent != Owner.World.PersonParticipantIndex
					&& (Owner.World.Participants[Owner.World.PersonParticipantIndex].Relations[opponent]
						& 64) != 0)
				{
					ShowIntelligenceReport((short)opponent);
					briefingShown = true;
					// After a briefing the loop waits for another choice instead of ending; any
					// input that does not open a report ends it.
					finished = 0;
				}
			}

			Owner.TurnLogic.WaitForKey();
			Owner.Startup.HideMouseCursor();
			// Moving the pointer to x 270, left of the 281 threshold, means the next pass needs a
			// fresh move into the INFO column before a click counts as a row.
			Owner.Services.AssignMousePosition(270, Owner.MenuPointerVertical);
			Owner.Startup.ShowMouseCursor();
			if (finished != 0)
			{
				break;
			}
		}
		Owner.Startup.HideMouseCursor();
		// The briefing's own preamble saved this military screen into the back-screen box and then
		// restored it. The original screen is therefore gone, and the whole main screen must be
		// repainted instead of copied back.
		if (briefingShown)
		{
			Owner.TurnHooks.RepaintMainScreen();
		}
		else
		{
			Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200,
				Screen.Box, 0, 0);
		}

		Owner.Startup.ShowMouseCursor();
	}

	/// <summary>
	/// Paint the intelligence report for another civilisation.
	/// </summary>
	public void ShowIntelligenceReport(short participantIndex)
	{
		using var journal = Processor.Journal.Scope($"DisplayIntelligenceReport({participantIndex})");
		Player subject = Owner.World.Participants[participantIndex];
		ShowReportPreamble(GameTexts.TextIntelligenceReportSecond, 1);
		short verticalLocation = 32;
		Message("Subject: the ").Text(Tables.CivilizationPlural(participantIndex));
		Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), 16, 32, 15);

		verticalLocation += 12;
		Message("Leader:\u008F ").Text(Tables.GovernmentTitle(subject.RegimeKind)).Text(" ")
			.Text(Tables.LeaderName(participantIndex));
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, verticalLocation, 9);
		verticalLocation += 8;
		GameText[] leaderAspect = new GameText[6]
		{
			new GameText(18643, "Aggressive"),
			new GameText(18654, "Friendly"),
			new GameText(18663, "Expansionistic"),
			new GameText(18678, "Perfectionist"),
			new GameText(18692, "Civilized"),
			new GameText(18702, "Militaristic")
		};
		// Traits come in pairs read from leader words at offsets 48, 50 and 52. The even trait
		// shows when the word is 1 and the odd one when it is 0xffff. For offset 48, a value of 1
		// shows Aggressive, 0xffff shows Friendly and 0 shows neither.
		for (int traitIndex = 0; traitIndex < 6; traitIndex++)
		{
			if (Tables.LeaderWord(subject.ChiefVisuals, 48 + (traitIndex >> 1 << 1)) == ((traitIndex % 2 == 0) ? 1 : 0xffff))
			{
				Owner.TextPainter.DrawTextToPrimaryScreen(leaderAspect[traitIndex], 24, verticalLocation, 7);
				verticalLocation += 8;
			}
		}

		verticalLocation += 4;
		short capitalTown = -1;
		// Every slot is scanned, so the last living city with a Palace wins. The value stays -1 if
		// none is found.
		for (short town = 0; (int)town < 128; town++)
		{
			City record = Owner.World.Towns[town];
			if (record.ParticipantIndex == participantIndex && record.ConditionMarker != 255
				&& record.Has(CityStructure.Palace))
			{
				capitalTown = town;
			}
		}

		// "Capital:" line, then the capital name.
		Message("Capital:\u008F ").City(capitalTown);
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, verticalLocation, 9);

		verticalLocation += 8;
		Message("Government:\u008F ").Text(Tables.GovernmentName((ushort)subject.RegimeKind));
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, verticalLocation, 9);

		verticalLocation += 8;
		Message("Treasury:\u008F ").Number(subject.Gold).Text("$");
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, verticalLocation, 9);

		verticalLocation += 8;
		// Unit counts are only revealed on hardness tiers 0 and 1, as in the military report rows.
		if (Owner.World.HardnessTier <= 1)
		{
			Message("Military:\u008F ").Number(subject.TroopTally).Text(" Units.");
			Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, verticalLocation, 9);
			verticalLocation += 12;
		}

		Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextForeignAffairs, 16, verticalLocation, 9);
		verticalLocation += 8;
		// Relations bit 1 marks peace and low bits equal to 1 mark war, but a line is drawn only
		// when bit 0 is set. Participants without that bit produce no line.
		for (int opponent = 1; opponent < 8; opponent++)
		{
			if ((subject.Relations[opponent] & 2) != 0)
			{
				Owner.Words.Set("At\u008F PEACE");
			}

			if ((subject.Relations[opponent] & 3) == 1)
			{
				Owner.Words.Set("At\u008C WAR");
			}

			if ((subject.Relations[opponent] & 1) != 0)
			{
				Owner.Words.Append("\u0087 with the ");
				Owner.Words.Append(Tables.CivilizationPlural(opponent));
				Owner.Words.Append(".");
				Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 24, verticalLocation, 7);
				verticalLocation += 8;
			}
		}

		verticalLocation += 4;
		Owner.TextPainter.DrawTextToPrimaryScreen(GameTexts.TextTechnologies, 16, verticalLocation, 9);
		verticalLocation += 8;
		// Advances are listed from the highest index down, one per 8-pixel line, stopping once a
		// line reaches y 192.
		for (short techIndex = 71; techIndex >= 0; techIndex--)
		{
			if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, techIndex) != 0)
			{
				Owner.TextPainter.DrawTextToPrimaryScreen(GameTables.TechnologyText(techIndex), 24,
					verticalLocation, 7);
				verticalLocation += 8;
				if (verticalLocation >= 192)
				{
					break;
				}
			}
		}
		FinishReportScreen();
	}

	/// <summary>
	/// Paint the attitude survey of every city of a participant.
	/// </summary>
	public void ShowAttitudeReport(short participantIndex)
	{
		using var journal = Processor.Journal.Scope($"DisplayAttitudeReport({participantIndex})");
		ShowReportPreamble(GameTexts.TextAttitudeSurvey, 9);
		short verticalLocation = 32;
		short itemsHappy = 0;
		short itemsUnhappy = 0;
		short totalExtent = 0;
		short coordinatePair = 0;
		for (short town = 0; (int)town < 128; town++)
		{
			if (Owner.World.Towns[town].ConditionMarker != 255
				&& Owner.World.Towns[town].ParticipantIndex == participantIndex)
			{
				// A new page begins once a row would start below y 190. Only the heading is
				// repainted, so the saved back screen stays intact.
				if (verticalLocation > 190)
				{
					Owner.Conquest.WaitForKeyPressOrMouseClick();
					DrawReportPreamble(GameTexts.TextAttitudeSurveySecond, 9);
					verticalLocation = 32;
				}

				Owner.CityOperations.HandleCity(town, -1);
				EmptyMessage().City(town).Text(":");
				Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, verticalLocation, 15);
				// coordinatePair grows by 4 per city and is masked to 0..7, so citizen rows
				// alternate between x 80 and x 84.
				Owner.CityOperations.DrawCitizenIcons(town, (short)((coordinatePair & 7) + 80),
					(short)(verticalLocation - 3), CityTurn.Specialists, 124);
				short resourceX = 212;
				Owner.Services.FloodBox(Screen.Box, 212, verticalLocation - 1, 90, 10, 11);
				// Only the low marker word is tested, through the fixed mask 9752. Each match
				// draws icon kind+1 in the 90-pixel box from x 212, 18 pixels apart.
				for (int resourceKind = 0; resourceKind < 24; resourceKind++)
				{
					uint resourceBit = (uint)(1 << resourceKind);
					if ((Owner.World.Towns[town].StructureMarkersLow
						& resourceBit
						& 9752) != 0)
					{
						Owner.CityOperations.DrawResourceIcon((short)(resourceKind + 1), resourceX,
							(short)(verticalLocation - 1));
						resourceX += 18;
					}
				}

				totalExtent += Owner.World.Towns[town].TrueExtent;
				itemsHappy += (short)CityTurn.Happy;
				itemsUnhappy += (short)CityTurn.Unhappy;
				coordinatePair += 4;
				verticalLocation += 10;
			}
		}

		// A player with no city population would make the percentage divisions below divide by
		// zero, so the divisor is raised to 1.
		if (totalExtent == 0)
		{
			totalExtent = 1;
		}

		// The population figure, then the happy, content and unhappy
		// shares of all citizens.
		Owner.Words.Set("Population: ");
		// Called between Set and the first Append, so any text it adds follows the "Population: "
		// label.
		Owner.Helpers.ComputePlayerPopulation(participantIndex);
		Owner.Words.Append(" Happy:");
		AffixProductionCount(itemsHappy, totalExtent);
		Owner.Words.Append("% Content:");
		// Content citizens are what remains after happy and unhappy are taken from the summed city
		// sizes.
		AffixProductionCount((short)(totalExtent - itemsHappy - itemsUnhappy), totalExtent);
		Owner.Words.Append("% Unhappy:");
		AffixProductionCount(itemsUnhappy, totalExtent);
		Owner.Words.Append("%");
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, verticalLocation + 8, 15);
		FinishReportScreen();
	}

	/// <summary>
	/// The War Advisor's report: one summary row per contact with
	/// attitude, force balance and vendetta; a number key or click opens
	/// a detail, C its conditions, T an audience with the ruler.
	/// </summary>
	public void ShowWarReport(short participantIndex)
	{
		using var journal = Processor.Journal.Scope($"DisplayWarReport({participantIndex})");
		GameText heading = new GameText(0, "WAR ADVISOR");
		List<short> rivals = new List<short>();
		Player me = Owner.World.Participants[participantIndex];
		// Rivals are participants 1 to 7, other than this one, that are alive and have relation
		// bit 0 set towards us; the list fixes the row order for the keys below.
		for (short opponent = 1; (int)opponent < 8; opponent++)
		{
			if (opponent != participantIndex
				&& (Owner.World.LiveRealms & (1 << opponent)) != 0
				&& (me.Relations[opponent] & 1) != 0)
			{
				rivals.Add(opponent);
			}
		}

		ShowReportPreamble(heading, 4);
		while (true)
		{
			// The summary is redrawn on every pass, since a detail or conditions page has painted
			// over it in the meantime.
			DrawWarSummary(participantIndex, rivals, 30, 26);
			Owner.Startup.ShowMouseCursor();
			do
			{
				Owner.Startup.ReadMouseState();
			}
			while (Owner.MenuPointerState == 0 && Owner.Runtime.KeyAvailable() == 0);
			short row = -1;
			if (Owner.Runtime.KeyAvailable() != 0)
			{
				ushort key = Owner.Dialogs.ReadNavigationKey();
				if (key >= 49 && key <= 55)
				{
					// '1' to '7' pick rows 0 to 6 directly. Otherwise a left click (state 1) at y
					// 30 or below picks row (y-30)/26, so y 60 gives row 1.
					row = (short)(key - 49);
				}
			}
			else if (Owner.MenuPointerState == 1 && (short)Owner.MenuPointerVertical >= 30)
			{
				row = (short)(((short)Owner.MenuPointerVertical - 30) / 26);
			}

			Owner.TurnLogic.WaitForKey();
			Owner.Startup.HideMouseCursor();
			// Any key or click that does not land on a listed rival leaves the report and restores
			// the saved screen.
			if (row < 0 || row >= rivals.Count)
			{
				break;
			}

			DrawReportPreamble(heading, 4);
			DrawWarDetails(participantIndex, rivals[row]);
			ushort detailKey = WaitForDetailKey();
			// 'c' or 'C' opens the conditions page for the same rival, which stays up until the
			// next key or click.
			if (detailKey == 99 || detailKey == 67)
			{
				DrawReportPreamble(heading, 4);
				DrawWarConditions(participantIndex, rivals[row]);
				Owner.Startup.ShowMouseCursor();
				Owner.Conquest.WaitForKeyPressOrMouseClick();
				Owner.Startup.HideMouseCursor();
			}

			// 't' or 'T' starts an audience only if CanTalk allows it. The round is recorded first
			// so that a second talk this round is refused. The method then returns without
			// restoring the back screen, because the main screen is repainted in full.
			if ((detailKey == 116 || detailKey == 84)
				&& CanTalk(participantIndex, rivals[row]))
			{
				talkedThisRound[rivals[row]] = Owner.World.RoundTally;
				Point seat = RulerSeat(rivals[row]);
				Owner.Audience.LaunchAudience(rivals[row], seat.X, seat.Y, 1);
				Owner.TurnHooks.RepaintMainScreen();
				Owner.Startup.ShowMouseCursor();
				return;
			}

			DrawReportPreamble(heading, 4);
		}
		Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320,
			200, Screen.Box, 0, 0);
		Owner.Startup.ShowMouseCursor();
	}

	/// <summary>
	/// Appends count as a whole percentage of total. Below 300 it is 100*count/total, so 45 of 120
	/// gives 37. From 300 up it is 10*count/(total/10), so 400 of 1000 gives 4000/100 = 40.
	/// </summary>
	public void AffixProductionCount(short count, short total)
	{
		using var journal = Processor.Journal.Scope($"AffixProductionCount({count}, {total})");
		if (count < 300)
		{
			Owner.Words.Append(Owner.Runtime.IntegerToText(100 * count / total, 10));
			return;
		}
		Owner.Words.Append(Owner.Runtime.IntegerToText(10 * count / (total / 10), 10));
	}

	/// <summary>
	/// Paint the city status report for all cities.
	/// </summary>
	public void ShowCityStatusReport(short participantIndex)
	{
		using var journal = Processor.Journal.Scope($"DisplayCityStatusReport({participantIndex})");
		// Local helper so that the column captions can be repainted on every page break, not only
		// the first.
		void DrawCityStatusHeaders()
		{
			// Report header captions: "City", "Pop",
			// "Food", "Prod", "Trade", "Production (Turns)".
			Owner.TextPainter.DrawTextToPrimaryScreen("City", 8, 26, 14);
			Owner.TextPainter.DrawTextToPrimaryScreen("Pop", 80, 26, 14);
			Owner.TextPainter.DrawTextToPrimaryScreen("Food", 98, 26, 14);
			Owner.TextPainter.DrawTextToPrimaryScreen("Prod", 120, 26, 14);
			Owner.TextPainter.DrawTextToPrimaryScreen("Trade", 142, 26, 14);
			Owner.TextPainter.DrawTextToPrimaryScreen("Production (Turns)", 172, 26, 14);
		}

		ShowReportPreamble(GameTexts.TextCityStatus, 8);
		DrawCityStatusHeaders();
		int rowTop = 34;
		short citiesShown = 0;
		int totalPopulation = 0;
		int totalFood = 0;
		int totalShields = 0;
		int totalTrade = 0;
		for (short town = 0; (int)town < 128; town++)
		{
			if (Owner.World.Towns[town].ConditionMarker != 255
				&& Owner.World.Towns[town].ParticipantIndex == participantIndex)
			{
				// Rows run from y 34 in steps of 8. At 176 the report waits, repaints the heading
				// and captions, and starts again at 34.
				if (rowTop >= 176)
				{
					Owner.Conquest.WaitForKeyPressOrMouseClick();
					DrawReportPreamble(GameTexts.TextCityStatusSecond, 8);
					DrawCityStatusHeaders();
					rowTop = 34;
				}

				Owner.CityOperations.HandleCity(town, -1);
				citiesShown++;
				// Totals gather from every owned city, including those on earlier pages, and are
				// printed once at the end.
				totalPopulation += Owner.World.Towns[town].TrueExtent;
				totalFood += (short)CityTurn.Food;
				totalShields += (short)CityTurn.Shields;
				totalTrade += (short)CityTurn.Trade;
				EmptyMessage().City(town);
				Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, rowTop, 15);
				EmptyMessage()
					.Number(Owner.World.Towns[town].TrueExtent).Text("-")
					.Number((short)CityTurn.Food).Text("{ ").Number((short)CityTurn.Shields).Text("| ")
					.Number((short)CityTurn.Trade).Text("}");
				Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 80, rowTop, 15);
				sbyte currentMaking = Owner.World.Towns[town].PresentMakingIndex;
				// Codes -100, -101 and -102 are special production choices. Other negatives are
				// building indices negated, and values 0 to 63 are unit kinds.
				if (currentMaking == -100)
				{
					Owner.Words.Set("Wealth");
					Owner.Words.Append(" (50%->$)");
				}
				else if (currentMaking == -101)
				{
					Owner.Words.Set("Research");
					Owner.Words.Append(" (50%->Sci)");
				}
				else if (currentMaking == -102)
				{
					Owner.Words.Set("Food");
					Owner.Words.Append(" (50%->Food)");
				}
				else if (currentMaking < 0)
				{
					Owner.Words.Set(GameTables.BuildingRecordText(-currentMaking));
					Owner.BlockText.ShrinkTextToWidth(47622, 96);
					// Building cost is field 24 of the building table times 10. Unit cost is the
					// word at offset 24 of the 34-byte unit record times 10. Both are shown
					// against the stored materials.
					AppendProductionCost(town, (short)(10 * Tables.BuildingWord(-currentMaking, 24)));
				}
				else if (currentMaking < 64)
				{
					ushort unitText = (ushort)(currentMaking * 34 + 4394);
					Owner.Words.Set(unitText);
					AppendProductionCost(town, (short)(10 * Processor.PullGlobalWord((ushort)(unitText + 24))));
				}

				Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 172, rowTop, 15);
				rowTop += 8;
			}
		}

		if (citiesShown > 0)
		{
			// The empire totals sit on their own lines after the city rows.
			if (rowTop > 175)
			{
				// The totals need a separator and two more lines, about 22 pixels, so below y 175
				// they move to a fresh page.
				Owner.Conquest.WaitForKeyPressOrMouseClick();
				DrawReportPreamble(GameTexts.TextCityStatusSecond, 8);
				DrawCityStatusHeaders();
				rowTop = 34;
			}

			Owner.VideoCard.RenderLine(Screen.Box, 8, rowTop + 2, 312, rowTop + 2, 9);
			string totals = $"Empire: {citiesShown} Cities, {totalPopulation} Population";
			string output = $"Totals: {totalFood} Food, {totalShields} Production, {totalTrade} Trade";
			Owner.TextPainter.DrawTextToPrimaryScreen(totals, 8, rowTop + 5, 14);
			Owner.TextPainter.DrawTextToPrimaryScreen(output, 8, rowTop + 14, 10);
		}

		FinishReportScreen();
	}

	/// <summary>
	/// One line of advice on how to deal with a civilisation.
	/// </summary>
	private static string Advice(DiplomacyForecast forecast, bool vendetta)
	{
		// Checks run in order and the first match wins: a vendetta outranks hostility, which
		// outranks betrayal, which outranks an offer of peace.
		if (vendetta)
		{
			return "pay reparations (Diplomat: Meet King).";
		}
		if (forecast.Hostile)
		{
			return "pay, grow the army or pull back.";
		}
		if (forecast.PlansBetrayal)
		{
			return "outgrow their army to keep peace.";
		}
		if (forecast.OffersPeace)
		{
			return "meet them now to sign peace.";
		}
		return "keep the peace, trust will grow.";
	}

	/// <summary>
	/// Hostile is red (12), friendly green (10), wary yellow (14), the rest white.
	/// </summary>
	private static ushort MoodHue(DiplomacyForecast forecast, bool vendetta)
	{
		// Worked values: an attitude of 3 gives 10, 1 gives 15 and -1 gives 14.
		if (vendetta || forecast.Hostile)
		{
			return 12;
		}
		if (forecast.Attitude >= 2)
		{
			return 10;
		}
		if (forecast.Attitude >= 0)
		{
			return 15;
		}
		return 14;
	}

	/// <summary>
	/// Positive values gain a plus sign, so 3 gives "+3"; zero and negatives print as they are, so
	/// -2 gives "-2".
	/// </summary>
	private static string Signed(int value)
	{
		return value > 0 ? "+" + value.ToString() : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The first living city of the other participant becomes the seat, and after that only a
	/// Palace city can replace it. With no city at all, the result is (0, 0).
	/// </summary>
	private Point RulerSeat(short otherIndex)
	{
		Point seat = new Point(-1, -1);
		foreach (City city in Owner.World.Towns)
		{
			if (city.ConditionMarker != 255 && city.ParticipantIndex == otherIndex
				&& (seat.X < 0 || city.Has(CityStructure.Palace)))
			{
				seat = city.Place;
			}
		}

		return seat.X >= 0 ? seat : new Point(0, 0);
	}

	/// <summary>
	/// Needs the 0x40 bit in our relations towards them and no audience yet in the current round.
	/// The -1 starting entries let the first talk through in any non-negative round.
	/// </summary>
	private bool CanTalk(short participantIndex, short otherIndex)
	{
		return (Owner.World.Participants[participantIndex].Relations[otherIndex] & 0x40) != 0
			&& talkedThisRound[otherIndex] != Owner.World.RoundTally;
	}

	/// <summary>
	/// Returns the key read, or 0 when a mouse click ended the wait, so a click never matches 'C'
	/// or 'T' and acts as "back".
	/// </summary>
	private ushort WaitForDetailKey()
	{
		Owner.Startup.ShowMouseCursor();
		do
		{
			Owner.Startup.ReadMouseState();
		}
		while (Owner.MenuPointerState == 0 && Owner.Runtime.KeyAvailable() == 0);
		ushort key = 0;
		if (Owner.Runtime.KeyAvailable() != 0)
		{
			key = Owner.Dialogs.ReadNavigationKey();
		}

		Owner.TurnLogic.WaitForKey();
		Owner.Startup.HideMouseCursor();
		return key;
	}

	private void DrawWarConditions(short participantIndex, short otherIndex)
	{
		short line = 30;
		Owner.Words.Set(Tables.CivilizationPlural(otherIndex));
		Owner.Words.Append(": how they decide about us");
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, line, Tables.PlayerColour(otherIndex));
		line += 10;
		// Each condition line is coloured by the sign of its influence: positive green, negative
		// red, zero white.
		foreach ((string text, int influence) in DiplomacyConditions.Lines(ForecastAudience(participantIndex, otherIndex)))
		{
			ushort hue = influence > 0 ? (ushort)10 : influence < 0 ? (ushort)12 : (ushort)15;
			Owner.TextPainter.DrawTextToPrimaryScreen(text, 8, line, hue);
			line += 9;
		}
		Owner.TextPainter.DrawTextToPrimaryScreen("Green: for us, red: against.  Any key: back.",
			8, 191, 14);
	}

	/// <summary>
	/// Each rival takes three 8-pixel lines inside its rowHeight band: name and treaty, army
	/// comparison with any vendetta, and the outlook. Bit 8 of their relations towards us marks the
	/// vendetta.
	/// </summary>
	private void DrawWarSummary(short participantIndex, List<short> rivals, short top, short rowHeight)
	{
		Player[] world = Owner.World.Participants;
		Player me = world[participantIndex];
		short y = top;
		for (int i = 0; i < rivals.Count; i++)
		{
			short otherIndex = rivals[i];
			Player them = world[otherIndex];
			ushort theirs = them.Relations[participantIndex];
			bool vendetta = (theirs & 8) != 0;
			DiplomacyForecast forecast = ForecastAudience(participantIndex, otherIndex);
			Owner.Words.Set($"{i + 1}. ");
			Owner.Words.Append(Tables.CivilizationPlural(otherIndex));
			AppendTreatyStatus(participantIndex, otherIndex);
			Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, y, Tables.PlayerColour(otherIndex));
			Owner.Words.Set(DiplomacyRules.AttitudeName(forecast.Attitude, vendetta)
				+ (forecast.Hostile ? ", HOSTILE" : string.Empty));
			// The mood text sits at x 212 on the name line, coloured by MoodHue.
			Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8 + 16 + 188, y, MoodHue(forecast, vendetta));
			Owner.Words.Set("   Army " + Owner.Runtime.IntegerToText(them.MartialMight, 10)
				+ " vs ours " + Owner.Runtime.IntegerToText(me.MartialMight, 10));
			if (vendetta)
			{
				Owner.Words.Append("  VENDETTA " + Owner.Runtime.IntegerToText(
					DiplomacyRules.GrudgeTurns(theirs), 10) + "t, " + Owner.Runtime.IntegerToText(
					Reparations(theirs), 10) + "g");
			}

			Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 8, y + 8, 15);
			Owner.TextPainter.DrawTextToPrimaryScreen("   " + SummaryOutlook(forecast, participantIndex, otherIndex),
				8, y + 16, 7);
			y += rowHeight;
		}
		if (rivals.Count == 0)
		{
			Owner.TextPainter.DrawTextToPrimaryScreen("We have not met any civilization yet.", 8, y, 15);
		}
		else
		{
			Owner.TextPainter.DrawTextToPrimaryScreen(
				"1-6/click: details, C: conditions, T: talk.", 8, 191, 14);
		}
	}

	/// <summary>
	/// Lines are written from y 30 through the local Draw helper, so the order below is also the
	/// vertical order on screen.
	/// </summary>
	private void DrawWarDetails(short participantIndex, short otherIndex)
	{
		Player[] world = Owner.World.Participants;
		Player me = world[participantIndex];
		Player them = world[otherIndex];
		ushort theirs = them.Relations[participantIndex];
		bool vendetta = (theirs & 8) != 0;
		bool canTalk = (me.Relations[otherIndex] & 0x40) != 0;
		DiplomacyForecast forecast = ForecastAudience(participantIndex, otherIndex);

		short line = 30;
		void Draw(string text, ushort hue)
		{
			// Past y 183 a line is skipped but the position still advances, so overflowing lines
			// are dropped rather than drawn over the key hint at y 191.
			if (line <= 183)
			{
				Owner.TextPainter.DrawTextToPrimaryScreen(text, 8, line, hue);
			}

			line += 8;
		}

		Owner.Words.Set(Tables.CivilizationPlural(otherIndex));
		Owner.Words.Append(", ruled by ");
		Owner.Words.Append(Tables.LeaderName(otherIndex));
		Draw(Owner.Words.ToString(), Tables.PlayerColour(otherIndex));
		Owner.Words.Set("Status:");
		AppendTreatyStatus(participantIndex, otherIndex);
		// While at peace, a peace score of 0 or 1 gets a note on the trust needed to reach the
		// next step.
		if (forecast.AtPeace && forecast.PeaceScore < 2)
		{
			Owner.Words.Append(forecast.PeaceScore == 0
				? " (trust at 32)" : " (more trust at 60)");
		}

		Draw(Owner.Words.ToString(), 15);
		Draw("Mood: " + DiplomacyRules.AttitudeName(forecast.Attitude, vendetta)
			+ " (score " + Signed(forecast.Attitude) + ")", MoodHue(forecast, vendetta));
		Draw("  Character " + Signed(forecast.CharacterScore)
			+ "  Vendetta " + Signed(forecast.VendettaScore)
			+ "  Rival wars " + Signed(forecast.RivalWarsScore), 7);
		Draw("  Army balance " + Signed(forecast.MightScore)
			+ "  Long peace " + Signed(forecast.PeaceScore), 7);
		if (forecast.Hostile)
		{
			Draw("HOSTILE: will demand " + forecast.Tribute + " gold tribute.", 14);
		}
		else if (forecast.PlansBetrayal)
		{
			Draw("Hostile, but hides it behind the treaty.", 14);
		}
		else
		{
			Draw("Not hostile towards us.", 10);
		}

		int reasonCount = 0;
		// Hostile and calming reasons share a limit of three lines: with two hostile reasons, only
		// the first calming one is drawn.
		foreach (string reason in forecast.HostileReasons)
		{
			if (reasonCount++ < 3)
			{
				Draw("  - " + reason, 12);
			}
		}

		foreach (string reason in forecast.CalmingReasons)
		{
			if (reasonCount++ < 3)
			{
				Draw("  + " + reason, 10);
			}
		}

		if (forecast.Fear > 0)
		{
			Draw("Fear of our troops: " + forecast.Fear, 15);
		}

		Draw(vendetta
			? "Vendetta: " + DiplomacyRules.GrudgeTurns(theirs) + " turns left, reparations "
				+ Reparations(theirs) + " gold."
			: "No vendetta against us.", vendetta ? (ushort)14 : (ushort)15);
		// Turns until the next meeting is the other side's stored round plus 16 minus the current
		// round, never below zero: 40 + 16 - 50 gives "in 6 turns".
		int wait = Math.Max(0, them.TouchParticipantTimeLeft + 16 - Owner.World.RoundTally);
		Draw("Next unit meeting: " + (wait == 0 ? "now" : "in " + wait + " turns") + " (Diplomat: now).", 15);
		Draw("Next audience will likely bring:", 15);
		int outlookLines = 0;
		foreach (string line2 in DetailedOutlook(forecast, vendetta, theirs))
		{
			if (outlookLines++ < 3)
			{
				Draw("  " + line2, 11);
			}
		}

		// War plans are shown only with the embassy bit. Bit 0x200 takes precedence over 0x100.
		if (!canTalk)
		{
			Draw("War plans: unknown, we need an embassy.", 7);
		}
		else
		{
			string plans = "War plans: none known.";
			if ((theirs & 0x200) != 0)
			{
				plans = "War plans: SNEAK ATTACK PREPARED!";
			}
			else if ((theirs & 0x100) != 0)
			{
				plans = "War plans: they plan to break the peace!";
			}

			Draw(plans, 7);
		}

		Draw("Advice: " + Advice(forecast, vendetta), 14);
		string keys = "C: all conditions.  Any key: back.";
		if (canTalk)
		{
			keys = CanTalk(participantIndex, otherIndex)
				? "C: all conditions.  T: talk to ruler." : "C: all conditions.  Talked this turn.";
		}

		Owner.TextPainter.DrawTextToPrimaryScreen(keys, 8, 191, 14);
	}

	/// <summary>
	/// Counts known advances on both sides over all 72, and notes whether they know any advance we
	/// lack. The forecast is computed from their side towards us, using the same leader word at
	/// offset 48 as the first trait pair, with wonder effects 7 or 18 counting as our charisma.
	/// </summary>
	private DiplomacyForecast ForecastAudience(short participantIndex, short otherIndex)
	{
		short ourTechs = 0;
		short theirTechs = 0;
		bool theyHaveExtra = false;
		for (short tech = 0; tech < 72; tech++)
		{
			bool ours = Owner.Advisors.PlayerKnowsTechnology(participantIndex, tech) != 0;
			bool theirs = Owner.Advisors.PlayerKnowsTechnology(otherIndex, tech) != 0;
			ourTechs += (short)(ours ? 1 : 0);
			theirTechs += (short)(theirs ? 1 : 0);
			theyHaveExtra |= theirs && !ours;
		}

		bool charismatic = Owner.CityOperations.PlayerEnjoysWonderEffect(participantIndex, 7) != 0
			|| Owner.CityOperations.PlayerEnjoysWonderEffect(participantIndex, 18) != 0;
		return DiplomacyForecast.Compute(Owner.World.Participants, otherIndex, participantIndex,
			(short)Tables.LeaderWord(Owner.World.Participants[otherIndex].ChiefVisuals, 48), Owner.World.HardnessTier,
			Owner.World.RoundTally, charismatic, theirTechs, ourTechs, theyHaveExtra);
	}

	/// <summary>
	/// Without bit 1 in our relations the status is WAR. Otherwise the peace units are shown times
	/// four as turns, so 3 gives "12 turns" and 15 or more gives "60+ turns".
	/// </summary>
	private void AppendTreatyStatus(short participantIndex, short otherIndex)
	{
		if ((Owner.World.Participants[participantIndex].Relations[otherIndex] & 2) == 0)
		{
			Owner.Words.Append(": WAR");
			return;
		}

		int units = DiplomacyRules.PeaceUnits(Owner.World.Participants, participantIndex, otherIndex);
		Owner.Words.Append(": PEACE " + Owner.Runtime.IntegerToText(units * 4, 10) + (units >= 15 ? "+ turns" : " turns"));
	}

	/// <summary>
	/// The first matching case wins. Plans to break the peace are only revealed with the embassy
	/// bit, and otherwise the forecast decides.
	/// </summary>
	private string SummaryOutlook(DiplomacyForecast forecast, short participantIndex, short otherIndex)
	{
		ushort theirs = Owner.World.Participants[otherIndex].Relations[participantIndex];
		bool canTalk = (Owner.World.Participants[participantIndex].Relations[otherIndex] & 0x40) != 0;
		if (canTalk && (theirs & 0x200) != 0)
		{
			return "SNEAK ATTACK PREPARED!";
		}

		if (canTalk && (theirs & 0x100) != 0)
		{
			return "Plans to break the peace!";
		}

		if (forecast.PlansBetrayal)
		{
			return "Smiles, but may turn on us.";
		}

		if (forecast.Hostile)
		{
			return "Wants " + forecast.Tribute + " gold tribute or war.";
		}

		if (forecast.PeaceGold > 0)
		{
			return "Afraid: would pay " + forecast.PeaceGold + " gold for peace.";
		}

		if (forecast.OffersPeace)
		{
			return "Ready to sign peace.";
		}

		return forecast.Attitude < 2 ? "Content with the peace." : "A loyal friend.";
	}

	/// <summary>
	/// Several lines can come out at once, and the caller draws at most three. The closing line
	/// appears only when none of hostility, a peace offer, tribute we could demand, an exchange, a
	/// vendetta or betrayal applies.
	/// </summary>
	private IEnumerable<string> DetailedOutlook(DiplomacyForecast forecast, bool vendetta, ushort theirs)
	{
		if (vendetta)
		{
			yield return "Demand of " + Reparations(theirs) + " gold reparations.";
		}

		if (forecast.Hostile)
		{
			yield return "Tribute demand: " + forecast.Tribute + " gold. Refusal = war.";
		}

		if (forecast.OffersPeace)
		{
			yield return "An offer of peace.";
		}

		if (forecast.PeaceGold > 0)
		{
			yield return "If we refuse peace: " + forecast.PeaceGold + " gold for us.";
		}

		if (forecast.UnderPeaceGold > 0)
		{
			yield return "We may demand " + forecast.UnderPeaceGold + " gold tribute.";
		}

		if (forecast.OffersExchange)
		{
			yield return "An exchange of advances.";
		}

		if (forecast.PlansBetrayal)
		{
			yield return "A secret plan to break the peace!";
		}

		if (!forecast.Hostile && !forecast.OffersPeace && forecast.UnderPeaceGold == 0 && !forecast.OffersExchange
			&& !vendetta && !forecast.PlansBetrayal)
		{
			yield return "Friendly words, nothing more.";
		}
	}

	/// <summary>
	/// Turns the grudge stored in the relation word into a gold figure scaled by the hardness tier.
	/// </summary>
	private int Reparations(ushort relation)
	{
		return DiplomacyRules.ComputeReparations(DiplomacyRules.GrudgeUnits(relation), Owner.World.HardnessTier);
	}

	/// <summary>
	/// Expects Words to hold the civilisation name already. The first line adds the leader and
	/// draws it with a shadow; the second lists treaties in columns 96 pixels apart from x 16.
	/// </summary>
	private void DrawMilitaryReportRow(ushort participantIndex, short verticalLocation)
	{
		Owner.Words.Append(": ");
		Owner.Words.Append(Tables.LeaderName((int)participantIndex));
		Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), 8, verticalLocation, 15);
		// "{government}, {gold}$" and, on the two easiest levels, ", {n} Units."
		short column;
		Message(Tables.GovernmentName((ushort)Owner.World.Participants[participantIndex].RegimeKind)).Text(", ")
			.Number(Owner.World.Participants[participantIndex].Gold).Text("$");
		// As in the intelligence report, unit counts only appear on hardness tiers 0 and 1.
		if (Owner.World.HardnessTier <= 1)
		{
			Owner.Words.Append(", " + Owner.Runtime.IntegerToText(
				Owner.World.Participants[participantIndex].TroopTally, 10) + " Units.");
		}
		Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 160, verticalLocation,
			Tables.PlayerColour(participantIndex));
		verticalLocation += 8;
		column = 16;
		for (ushort opponent = 1; (int)opponent < 8; opponent++)
		{
			Owner.Words.Clear();
			Owner.Words.Set(Tables.CivilizationPlural(opponent));
			// Columns run 16, 112 and 208. The next one would be 304, which is over 240, so it
			// wraps to x 16 on a new line, giving three entries per line.
			if (column > 240)
			{
				column = 16;
				verticalLocation += 8;
			}

			ushort relation = Owner.World.Participants[(int)participantIndex].Relations[(int)opponent];
			if ((relation & 2) != 0)
			{
				// Peace with bit 4 set reads ALLIED. Participants with neither peace nor war get
				// no entry and do not advance the column.
				Owner.Words.Append((relation & 4) != 0 ? ":\u008f ALLIED" : ":\u008f PEACE");
			}
			else if ((relation & 3) == 1)
			{
				Owner.Words.Append(":\u008c WAR");
			}
			else
			{
				continue;
			}

			Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), column, verticalLocation, 7);
			column += 96;
		}
	}

	/// <summary>
	/// Appends "(stored/cost)" after the production name, using the city's accumulated materials.
	/// </summary>
	private void AppendProductionCost(short townIndex, short cost)
	{
		Owner.Words.Append("\u0087 (");
		Owner.Words.Append(Owner.Runtime.IntegerToText(Owner.World.Towns[townIndex].MaterialsTally, 10));
		Owner.Words.Append("/");
		Owner.Words.Append(Owner.Runtime.IntegerToText(cost, 10));
		Owner.Words.Append(")");
	}
}
