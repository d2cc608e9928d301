using System.Drawing;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;

namespace Civ_1_5_Remastered.Core.Game.Opponents {
	/// <summary>
	/// The computer-expansion policy: which computer participants found new
	/// towns, where, and from what harbour (port).
	/// </summary>
	internal static class ComputerExpansion {
		/// <summary>
		/// Whether computer players found towns.
		/// </summary>
		public static bool Enabled { get; } = true;

		public static bool Controls(IGameEngine owner, short participantIndex) {
			// Only slots 1 to 7 can be run here. Slot 0, slots from 8 up and human seats never
			// are, whatever Enabled says.
			return Enabled
				&& participantIndex > 0
				&& participantIndex < 8
				&& !owner.World.IsHuman(participantIndex);
		}

		/// <summary>
		/// Whether this computer player founds towns at the current
		/// difficulty: only from tier 2 upwards.
		/// </summary>
		public static bool Expands(IGameEngine owner, short participantIndex) {
			return Controls(owner, participantIndex)
				&& owner.World.HardnessTier >= 2;
		}

		public static int CityTarget(IGameEngine owner, short participantIndex) {
			// Every tier other than 2 and 3 falls to 24. For example, tier 3 with a word of 5
			// clamps to 2, giving 16 + 4 = 20. Tier 2 with a word of -7 gives 10 - 4 = 6.
			int baseTarget = owner.World.HardnessTier switch {
				2 => 10,
				3 => 16,
				_ => 24
			};
			/* The leader's expansion word, clamped to two either way, nudges
			   the target by at most four towns; never fewer than four. */
			short word = (short)owner.Tables.LeaderWord(
				owner.World.Participants[participantIndex].ChiefVisuals, 50);
			return System.Math.Max(4,
				baseTarget + 2 * System.Math.Clamp((int)word, -2, 2));
		}

		/// <summary>
		/// Whether this player has fallen behind enough to catch up
		/// (<see cref="SettlerCatchUp"/>).
		/// </summary>
		public static bool CatchesUp(IGameEngine owner, short participantIndex) {
			return Controls(owner, participantIndex)
				&& SettlerCatchUp.Applies(owner.World.Participants[participantIndex].TownTally);
		}

		/// <summary>
		/// The settlers this player keeps in flight at once, scaled to its
		/// towns and to the difficulty tier.
		/// </summary>
		public static int SettlerLimit(IGameEngine owner, int towns) {
			// Integer division floors: tier 3 with 7 towns gives 1 + 2 = 3, and tier 2 with 3
			// towns gives 1. With no towns the limit is still 1 or 2, never zero.
			int perTown = owner.World.HardnessTier switch {
				2 => 1 + towns / 4,
				3 => 1 + towns / 3,
				_ => 2 + towns / 3
			};
			return perTown;
		}

		/// <summary>
		/// Every standing town's square on the world, whoever owns it.
		/// </summary>
		public static System.Collections.Generic.List<Point> Cities(
			IGameEngine owner) {
			System.Collections.Generic.List<Point> cities = [];
			for (int t = 0; t < owner.World.Towns.Length; t++) {
				// 255 marks a slot without a standing town.
				if (owner.World.Towns[t].ConditionMarker == 255) {
					continue;
				}
				cities.Add(owner.World.Towns[t].Place);
			}
			return cities;
		}

		/// <summary>
		/// One player's own standing towns.
		/// </summary>
		public static System.Collections.Generic.List<Point> CitiesOf(
			IGameEngine owner, short participantIndex) {
			System.Collections.Generic.List<Point> cities = [];
			for (int t = 0; t < owner.World.Towns.Length; t++) {
				if (owner.World.Towns[t].ConditionMarker == 255
					|| owner.World.Towns[t].ParticipantIndex != participantIndex) {
					continue;
				}
				cities.Add(owner.World.Towns[t].Place);
			}
			return cities;
		}

		/// <summary>
		/// The squares a player's settler orders already point at, and every
		/// square around the target of its civilian ships. Two such orders at
		/// one site would found two cities on it.
		/// </summary>
		public static System.Collections.Generic.HashSet<Point> Reserved(
				IGameEngine owner, UnitMemory troops, short participantIndex, short exceptTroop) {
			System.Collections.Generic.HashSet<Point> reserved = [];
			for (short unit = 0; unit < 128; unit++) {
				byte kind = troops.Pull(participantIndex, unit, 3);
				byte x = troops.Pull(participantIndex, unit, 6);
				// Skipping exceptTroop keeps a unit's own order from blocking the site it is
				// searching for. A kind of 255 or a target x of 255 leaves nothing to reserve.
				if (unit == exceptTroop || kind == 255 || x == 255) {
					continue;
				}
				Point site = new(x, troops.Pull(participantIndex, unit, 7));
				// Kind 0 reserves only its target square. A civilian ship reserves the whole ring
				// of radius one around its target. Other kinds reserve nothing.
				if (kind == 0) {
					reserved.Add(site);
				} else if (ShipRules.IsCivilianShip(kind)) {
					foreach (Point around in CitySitePlanner.Around(site, 1)) {
						reserved.Add(around);
					}
				}
			}
			return reserved;
		}

		/// <summary>
		/// This player's site search from a point on land, with a bias of 20
		/// (<see cref="CitySitePlanner.FindSite"/>).
		/// </summary>
		public static Point? SiteFrom(IGameEngine owner, UnitMemory troops, short participantIndex,
				short troopIndex, Point from) {
			// The town lists and reservations are rebuilt on every call, so the search sees towns
			// and orders as they stand now.
			return CitySitePlanner.FindSite(new GameCitySiteMap(owner), from,
				Cities(owner), Reserved(owner, troops, participantIndex, troopIndex), 20,
				CitiesOf(owner, participantIndex));
		}

		/// <summary>
		/// This player's overseas site search from a harbour, away from its
		/// home continent, with a bias of 30
		/// (<see cref="CitySitePlanner.FindOverseasSite"/>).
		/// </summary>
		public static Point? OverseasSiteFrom(IGameEngine owner, UnitMemory troops, short participantIndex,
				short troopIndex, Point harbour, int homeContinent) {
			return CitySitePlanner.FindOverseasSite(new GameCitySiteMap(owner), harbour, homeContinent,
				Cities(owner), Reserved(owner, troops, participantIndex, troopIndex), 30);
		}

		/// <summary>
		/// The first ship kind able to carry colonists whose technology this
		/// player knows and has not yet made obsolete, or -1 if none.
		/// </summary>
		public static int ColonyShipKind(IGameEngine owner, short participantIndex) {
			// The array order is the preference. The first kind whose word 32 technology is known
			// and whose word 12 technology is not wins.
			foreach (int kind in new[] {
				24, 17, 16
			}) {
				if (owner.Advisors.PlayerKnowsTechnology(participantIndex,
						(short)owner.Tables.UnitKindWord(kind, 32)) != 0
					&& owner.Advisors.PlayerKnowsTechnology(participantIndex,
						(short)owner.Tables.UnitKindWord(kind, 12)) == 0) {
					return kind;
				}
			}
			return -1;
		}

		/// <summary>
		/// Civilian ships this player has, in service or being built.
		/// </summary>
		public static int CivilianShips(IGameEngine owner, short participantIndex) {
			Player player = owner.World.Participants[participantIndex];
			int count = 0;
			// Order here does not matter. The sum covers the same three kinds ColonyShipKind picks
			// from, counting those alive and those being built.
			foreach (int kind in new[] {
				16, 17, 24
			}) {
				count += player.LiveTroops[kind] + player.TroopsInsideMaking[kind];
			}
			return count;
		}

		/// <summary>
		/// This player's own units at one square, of one kind or, when the
		/// kind is negative, of any kind.
		/// </summary>
		public static System.Collections.Generic.List<short> UnitsAt(UnitMemory troops,
				short participantIndex, Point place, int kind) {
			System.Collections.Generic.List<short> found = [];
			for (short unit = 0; unit < 128; unit++) {
				byte unitKind = troops.Pull(participantIndex, unit, 3);
				// A negative kind matches every unit, but empty slots (kind 255) never match.
				if (unitKind == 255 || (kind >= 0 && unitKind != kind)
					|| troops.PullSigned(participantIndex, unit, 1) != place.X
					|| troops.PullSigned(participantIndex, unit, 2) != place.Y) {
					continue;
				}
				found.Add(unit);
			}
			return found;
		}

		/// <summary>
		/// Whether a city holds one of this player's units able to defend it.
		/// </summary>
		public static bool HasDefender(IGameEngine owner, UnitMemory troops,
				short participantIndex, Point city) {
			foreach (short unit in UnitsAt(troops, participantIndex, city, -1)) {
				sbyte kind = troops.TroopKind(participantIndex, unit);
				// Kind 0 never counts as a defender, whatever its table words hold.
				if (kind != 0 && owner.Tables.UnitKindWord(kind, 14) == 0
					&& owner.Tables.UnitKindWord(kind, 22) > 0) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The nearest of this player's towns with a harbour, on the given
		/// continent unless it is negative, to a point; -1 if there is none.
		/// </summary>
		public static short NearestHarbour(IGameEngine owner, short participantIndex,
				Point from, int continent) {
			short nearest = -1;
			int best = int.MaxValue;
			for (short t = 0; t < owner.World.Towns.Length; t++) {
				Civ_1_5_Remastered.GameModel.State.City town = owner.World.Towns[t];
				// The 255 check has to come first: 255 has bit 2 set, so an empty slot would
				// otherwise pass as a harbour town.
				if (town.ConditionMarker == 255 || town.ParticipantIndex != participantIndex
					|| (town.ConditionMarker & 2) == 0) {
					continue;
				}
				if (continent >= 0 && owner.MapOperations.Chart.Continent(town.Place.X, town.Place.Y) != continent) {
					continue;
				}
				int distance = CitySitePlanner.Distance(from, town.Place);
				// Strict less-than means the lowest town index wins among equally near harbours.
				if (distance < best) {
					best = distance;
					nearest = t;
				}
			}
			return nearest;
		}
	}
}
