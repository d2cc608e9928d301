/*
 * Checks the game rule helpers against hand-worked numbers: town corruption, combat clashes,
 * defence strength, diplomacy counters, technology and specialist markers, go-to routes and city
 * site scores. Each test passes fixed inputs to a static rule method and compares its result with
 * an expected value. Some tests also set bit fields on City, GameState or Player objects that the
 * rules then read or change. The combat tests replace the random roll with a queue of scripted
 * values, so every round has a known outcome. A private map gives every tile the same terrain and
 * yield, so a site score isolates one yield weight.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;

namespace Civ15Remastered.Tests.GameModel
{
    public class RulesTests
    {
        [Fact]
        public void CorruptionOfATownFollowsRegimeDistanceCourthouseAndPalace()
        {
            // As CountCorruptionAndTradeRoutes joins it: trade, palace distance, the owner's regime
            // and the town's courthouse and palace.
            var town = new City();
            // The local function captures town, so the later changes to town.Structures reach
            // every call after them; trade 20 and distance 10 stay fixed and only the regime
            // varies.
            int Corruption(int regime) => CorruptionRules.Corruption(20, 10, regime, town.Has(CityStructure.Courthouse), town.Has(CityStructure.Palace));
            // Regime 0 with no buildings: trade 20 at distance 10 gives 7.
            Assert.Equal(7, Corruption(0));
            Assert.Equal(0, Corruption(5));
            // Plain assignment replaces all bits with the courthouse bit alone; each CityStructure
            // value is used as a bit index into Structures.
            town.Structures = 1u << (int)CityStructure.Courthouse;
            Assert.Equal(1, Corruption(0));
            // OR keeps the courthouse bit and adds the palace bit; the pair gives 3, which is more
            // than the 1 from the courthouse alone.
            town.Structures |= 1u << (int)CityStructure.Palace;
            Assert.Equal(3, Corruption(0));
            // Regime 3 counts every town at distance 10, whatever was passed.
            Assert.Equal(CorruptionRules.Corruption(20, 10, 3, false, false), CorruptionRules.Corruption(20, 1, 3, false, false));
        }

        [Fact]
        public void GuardianRerollsAndStackedUnitsDecideTheClash()
        {
            // As the battle code joins it: hit points and elite rerolls from the world's vitals.
            var world = new GameState();
            // The same three leading arguments (1, 4, 2) key the VerifyElite and ObtainHitPoints
            // lookups that follow.
            world.Vitals.Assign(1, 4, 2, 1, true);
            bool elite = world.Vitals.VerifyElite(1, 4, 2);
            Assert.Equal(4, world.Vitals.ObtainHitPoints(1, 4, 2, false));

            // The delegate ignores peak and dequeues in order. Three rolls cover two phases plus
            // the guardian's one reroll, and the queue throws if the clash asks for more.
            var rolls = new Queue<int>(new[] { 0, 4, 4 });
            CombatResolver.Battle lost = CombatResolver.Clash(3, 2, 2, world.Vitals.ObtainHitPoints(1, 4, 2, false), 1,
                peak => rolls.Dequeue(), 0, CombatResolver.SecondChances(elite));
            Assert.False(lost.AssailantVictories);
            Assert.Equal(new[] { false, false }, lost.Phases);
            // The elite flag read back above turns into one second chance, which the guardian
            // spends; it ends with 4 strike marks.
            Assert.Equal((1, 4), (lost.GuardianSecondChancesUsed, lost.GuardianStrikeMarks));

            // Two guardian units of two marks each take four won rounds; the assailant rerolls
            // its one loss.
            rolls = new Queue<int>(new[] { 0, 4, 1, 0, 2 });
            // Five rolls feed four phases plus one reroll. The seventh argument gives the
            // assailant one second chance and the eighth gives the guardian none.
            CombatResolver.Battle won = CombatResolver.Clash(3, 2, 1, 2, 2, peak => rolls.Dequeue(), 1, 0);
            Assert.True(won.AssailantVictories);
            Assert.Equal((4, 1, 0), (won.Phases.Count, won.AssailantSecondChancesUsed, won.GuardianStrikeMarks));

            // With a zero first argument the assailant loses, even though every roll is 0.
            Assert.False(CombatResolver.Clash(0, 5, 3, 3, 1, peak => 0, 0, 0).AssailantVictories);
            // With a zero second argument no phase is fought, even though every roll is 9.
            Assert.Empty(CombatResolver.Clash(1, 0, 3, 3, 1, peak => 9, 0, 0).Phases);
        }

        [Fact]
        public void DefenceStrengthWeighsFortificationWallsAndDomain()
        {
            // Guard 2 on a terrain multiplier of 3.
            Assert.Equal(24, DefenseStrength.Compute(2, 3, false, false, false, false, false, 4, false));
            // The fourth flag raises the base 24 to 36, a factor of 1.5.
            Assert.Equal(36, DefenseStrength.Compute(2, 3, false, true, false, false, false, 4, false));
            // The third flag doubles the base to 48.
            Assert.Equal(48, DefenseStrength.Compute(2, 3, true, false, false, false, false, 4, false));
            // The third and fifth flags together give 16, which is below the base, so the two do
            // not stack as a doubling.
            Assert.Equal(16, DefenseStrength.Compute(2, 3, true, false, true, false, false, 4, false));
            // The fifth and seventh flags with 4 as the eighth argument give 72, three times the
            // base.
            Assert.Equal(72, DefenseStrength.Compute(2, 3, false, false, true, false, true, 4, false));
            // The seventh flag alone with 12 as the eighth argument leaves the base 24 unchanged.
            Assert.Equal(24, DefenseStrength.Compute(2, 3, false, false, false, false, true, 12, false));
            Assert.Equal(16, DefenseStrength.Compute(2, 3, false, false, false, true, true, 4, false));
            // The last flag turns the fourth flag's 36 into 54, another factor of 1.5.
            Assert.Equal(54, DefenseStrength.Compute(2, 3, false, true, false, false, false, 4, true));
        }

        [Fact]
        public void VendettaAndPeaceAgeLiveInTheParticipantsRelations()
        {
            Player[] participants = new GameState().Participants;
            DiplomacyRules.BeginVendetta(participants, 2, 5, 6);
            Assert.Equal(6, DiplomacyRules.GrudgeUnits(participants[2].Relations[5]));
            // A second vendetta of 4 brings the grudge from 6 to 8, not to the sum of 10.
            DiplomacyRules.BeginVendetta(participants, 2, 5, 4);
            Assert.Equal(8, DiplomacyRules.GrudgeUnits(participants[2].Relations[5]));
            // Softening halves the grudge, from 8 to 4.
            DiplomacyRules.SoftenVendetta(participants, 2, 5);
            Assert.Equal(4, DiplomacyRules.GrudgeUnits(participants[2].Relations[5]));

            // At peace the age climbs every fourth round and the grudge loses a unit.
            participants[2].Relations[5] |= 2;
            // Bit 2 is set in both directions so the pair counts as at peace for the rounds that
            // follow.
            participants[5].Relations[2] |= 2;
            // The pair is given as 5, 2 here; the reads below use 2, 5 and see the same counter.
            DiplomacyRules.SetPeaceUnits(participants, 5, 2, 7);
            // Round 12 is a multiple of four, so the age goes from 7 to 8 and the grudge from 4 to
            // 3.
            Assert.False(DiplomacyRules.AdvanceCounters(participants, 2, 5, 12));
            Assert.Equal((8, 3), (DiplomacyRules.PeaceUnits(participants, 2, 5), DiplomacyRules.GrudgeUnits(participants[2].Relations[5])));
            Assert.False(DiplomacyRules.AdvanceCounters(participants, 2, 5, 13));
            // After round 13 the top two bits of participants[5].Relations[2] read 0x8000.
            Assert.Equal(0x8000, participants[5].Relations[2] & 0xC000);

            // Out of peace the age resets and the grudge only wears off on every eighth round.
            participants[5].Relations[2] &= 0xFFFD;
            // With one side's peace bit cleared, round 4 resets the age to 0. The grudge stays 3
            // because 4 is not a multiple of eight.
            Assert.False(DiplomacyRules.AdvanceCounters(participants, 2, 5, 4));
            Assert.Equal((0, 3), (DiplomacyRules.PeaceUnits(participants, 2, 5), DiplomacyRules.GrudgeUnits(participants[2].Relations[5])));
            DiplomacyRules.AdvanceCounters(participants, 2, 5, 8);
            DiplomacyRules.AdvanceCounters(participants, 2, 5, 16);
            // Rounds 8, 16 and 24 wear down the grudge of 3. Only the last call returns true, and
            // bit 0x08 of the relation is clear afterward.
            Assert.True(DiplomacyRules.AdvanceCounters(participants, 2, 5, 24));
            Assert.Equal(0, participants[2].Relations[5] & 0x08);
        }

        [Fact]
        public void TechnologyAndSpecialistMarkersReadThroughPlayerAndTown()
        {
            Player player = new GameState().Participants[3];
            // Word 2, bit 3 is technology 35 (2 × 16 + 3), so each marker word holds 16
            // technologies.
            player.FoundScienceMarkers[2] = 1 << 3;
            Assert.True(ScienceRules.PlayerKnowsTechnology(player.FoundScienceMarkers, 3, 35));
            Assert.False(ScienceRules.PlayerKnowsTechnology(player.FoundScienceMarkers, 3, 36));
            Assert.False(ScienceRules.PlayerKnowsTechnology(player.FoundScienceMarkers, 0, 35));
            // Technology -1 counts as known.
            Assert.True(ScienceRules.PlayerKnowsTechnology(player.FoundScienceMarkers, 3, -1));
            player.FoundScienceMarkers[4] = 0xFFFF;
            // Even with every bit of word 4 set, technology 71 reads as unknown when the second
            // argument is 3.
            Assert.False(ScienceRules.PlayerKnowsTechnology(player.FoundScienceMarkers, 3, 71));

            var town = new City();
            // The markers start from 0xFFFF. Citizen 2 is set to LowGrowthEntertainer and reads
            // back as plain Entertainer.
            town.SpecialistMarkers = CitizenSpecialistRules.SetSpecialistType(0xFFFF, 2, CitizenSpecialistRules.SpecialistType.LowGrowthEntertainer);
            town.SpecialistMarkers = CitizenSpecialistRules.SetSpecialistType(town.SpecialistMarkers, 9, CitizenSpecialistRules.SpecialistType.Entertainer);
            Assert.Equal(CitizenSpecialistRules.SpecialistType.Entertainer, CitizenSpecialistRules.GetSpecialistType(town.SpecialistMarkers, 2));
            // Citizen 9 does not keep its Entertainer setting and reads back as Taxman; the count
            // below stays 1.
            Assert.Equal(CitizenSpecialistRules.SpecialistType.Taxman, CitizenSpecialistRules.GetSpecialistType(town.SpecialistMarkers, 9));
            Assert.Equal(1, CitizenSpecialistRules.CountSpecialists(town.SpecialistMarkers, CitizenSpecialistRules.SpecialistType.Entertainer));
        }

        [Fact]
        public void GoToRoutesWrapAroundTheEdgeAndAvoidBlockedCells()
        {
            // A wall of blocked cells in column 1, rows 0..8: the route from column 78 to column 2
            // crosses the east-west edge and goes round the wall's south end.
            List<Point> route = GotoPathfinder.FindRoute(new Point(78, 5), new Point(2, 5),
                (from, to) => to.X == 1 && to.Y <= 8 ? -1 : GotoPathfinder.LandStepCost(0, 0, false, 1));
            // The route ends on the target cell.
            Assert.Equal(new Point(2, 5), route[^1]);
            // Row 9 is the first cell below the wall, where the route turns round it.
            Assert.Contains(new Point(1, 9), route);
            // Every step lies in columns 78 and up or 0 to 2, so the route never crosses the map
            // interior.
            Assert.All(route, step => Assert.True(step.X >= 78 || step.X <= 2));
            // When the target itself is blocked, no route is returned.
            Assert.Empty(GotoPathfinder.FindRoute(new Point(0, 0), new Point(2, 0), (from, to) => to.X == 2 ? -1 : 30));
            // Both cells with road bit 0x08: 1 from a railroad, 10 otherwise; else 30 per point.
            Assert.Equal((1, 10, 60, 30), (GotoPathfinder.LandStepCost(8, 8, true, 2), GotoPathfinder.LandStepCost(8, 8, false, 2),
                GotoPathfinder.LandStepCost(8, 0, true, 2), GotoPathfinder.LandStepCost(0, 0, false, 0)));
        }

        [Fact]
        public void SiteScoreWeighsFoodThriceTradeTwiceAndShieldsOnce()
        {
            // Every tile of terrain 1 yields one of a kind; the planner's score above the
            // yield-free map is 21 tiles times that kind's weight.
            int Score((int Food, int Shield, int Trade) yield) => CitySitePlanner.SiteScore(new UniformMap(yield), new Point(40, 25));
            // Subtracting the yield-free score leaves only the weighted yield, so any
            // terrain-independent part of the score cancels.
            int bare = Score((0, 0, 0));
            Assert.Equal((63, 21, 42), (Score((1, 0, 0)) - bare, Score((0, 1, 0)) - bare, Score((0, 0, 1)) - bare));
        }

        /// <summary>
        /// Every tile has terrain 1, one continent, land mass 100 and site value 8, and no tile has
        /// a special resource. Only the captured yield differs between scores.
        /// </summary>
        private sealed class UniformMap((int Food, int Shield, int Trade) yield) : ICitySiteMap
        {
            public int Terrain(int horizontalLocation, int verticalLocation) => 1;
            public int Continent(int horizontalLocation, int verticalLocation) => 1;
            public int LandMassSize(int horizontalLocation, int verticalLocation) => 100;
            public int SiteValue(int horizontalLocation, int verticalLocation) => 8;
            public bool HasSpecialResource(int horizontalLocation, int verticalLocation) => false;
            public (int Food, int Shield, int Trade) TerrainYield(int terrain) => yield;
        }
    }
}
