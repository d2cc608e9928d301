/*
 * Bit flags for unit state; Fairness equals Sentry.
 */
using System;

namespace Civ_1_5_Remastered.GameModel.State;

[Flags]
public enum UnitStatus
{
	None = 0,
	Sentry = 0x1,
	SettlerBuildRoadOrRail = 0x2,
	Fortifying = 0x4,
	Fortified = 0x8,
	FirstUnknown = 0x10,
	Veteran = 0x20,
	SettlerBuildIrrigation = 0x40,
	SettlerBuildMineOrForest = 0x80,
	/// <summary>
	/// Settler jobs overlap in bits 0x2, 0x40 and 0x80, so mask with SettlerBuildMask and then
	/// compare whole values.
	/// </summary>
	SettlerBuildFortress = 0xC0,
	SettlerCleanPollution = 0x82,
	SettlerBuildMask = 0xC2,
	Fairness = Sentry
}
