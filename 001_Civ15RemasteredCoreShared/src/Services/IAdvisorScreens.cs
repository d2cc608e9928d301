/*
 * Declares the advisor report screens that the engine exposes as Briefings. Each report receives
 * the participant it describes, except the military report. The preamble takes a title and a style
 * word.
 */
namespace Civ_1_5_Remastered.Core.Shared.Services;

using Civ_1_5_Remastered.Core.Shared.Texts;

public interface IAdvisorScreens
{
	// Show_Report_Preamble
	void ShowReportPreamble(GameText title, ushort style);

	// SCIENCE_REPORT
	void ShowScienceReport(short participantIndex);

	// Draw_Unit_Counts_Chart
	void DrawUnitCountsChart(short participantIndex);

	// Show_Trade_Report
	void ShowTradeReport(short participantIndex);

	// Show_Military_Report
	void ShowMilitaryReport();

	// INTELLIGENCE_REPORT
	void ShowIntelligenceReport(short participantIndex);

	// ATTITUDE_REPORT
	void ShowAttitudeReport(short participantIndex);

	// Show_War_Report
	void ShowWarReport(short participantIndex);

	// Show_City_Status_Report
	void ShowCityStatusReport(short participantIndex);
}
