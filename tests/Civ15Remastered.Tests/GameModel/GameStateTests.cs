/*
 * Tests the game-state records against the byte layout of a save. Town records are written back to
 * back and read back. The participant and label blocks are written and read with the same loops
 * and widths as the save code. The file also checks a town's structure bits, the column wrap of
 * the map sight grid, and the per-participant count of units being made. Signed fields go out as
 * bytes or words and come back through sbyte or signed reads, so values such as -1 must survive
 * unchanged.
 */
using System.Drawing;
using System.IO;
using Civ_1_5_Remastered.Foundation.Binary;
using Civ_1_5_Remastered.GameModel.State;

namespace Civ15Remastered.Tests.GameModel
{
    public class GameStateTests
    {
        [Fact]
        public void TownRecordsRoundTripBackToBackAsTheSaveWalksThem()
        {
            var world = new GameState();
            City town = world.Towns[5];
            town.Structures = 0x001F_8001;
            // A column of -1 checks that a negative X survives the record's width.
            town.Place = new Point(-1, 49);
            (town.ConditionMarker, town.ParticipantIndex, town.LabelIndex) = (0x91, 7, 200);
            (town.TrueExtent, town.ShownExtent, town.PresentMakingIndex, town.RootCommerce) = (12, 11, -45, -3);
            (town.GrainTally, town.MaterialsTally, town.SpecialistMarkers) = (-2, 300, 0xA5A5);
            (town.LaborerMarkersLow, town.LaborerMarkersHigh) = (0xFFFF, 0x0C0F);
            (town.Unfamiliar[0], town.Unfamiliar[1]) = (-1, 0x45);
            (town.CommerceTownIndices[0], town.CommerceTownIndices[1], town.CommerceTownIndices[2]) = (127, -1, 0);
            // A value in the next record shows that record 5's bytes end exactly where record 6's
            // begin.
            world.Towns[6].LabelIndex = 77;

            var flow = new MemoryStream();
            foreach (City slot in world.Towns) slot.WriteTo(flow);
            // 128 records of 28 bytes each make 3584 bytes.
            Assert.Equal(128 * 28, flow.Length);
            flow.Position = 0;
            var loaded = new GameState();
            for (int index = 0; index < loaded.Towns.Length; index++) loaded.Towns[index] = City.ReadFrom(flow);

            City back = loaded.Towns[5];
            Assert.Equal(town.Structures, back.Structures);
            Assert.Equal(new Point(-1, 49), back.Place);
            // 0xA5A5 and 0xFFFF come back unsigned while -45, -3 and -2 come back negative, so
            // each field keeps its own signedness through the round trip.
            Assert.Equal(new[] { 0x91, 7, 200, 12, 11, -45, -3, -2, 300, 0xA5A5, 0xFFFF, 0x0C0F },
                new int[] { back.ConditionMarker, back.ParticipantIndex, back.LabelIndex, back.TrueExtent, back.ShownExtent, back.PresentMakingIndex,
                    back.RootCommerce, back.GrainTally, back.MaterialsTally, back.SpecialistMarkers, back.LaborerMarkersLow, back.LaborerMarkersHigh });
            Assert.Equal(town.Unfamiliar, back.Unfamiliar);
            Assert.Equal(town.CommerceTownIndices, back.CommerceTownIndices);
            Assert.Equal(77, loaded.Towns[6].LabelIndex);
        }

        [Fact]
        public void ParticipantBlocksAndLabelsKeepTheSavedLayout()
        {
            var world = new GameState();
            Player player = world.Participants[3];
            player.Gold = -5;
            player.LiveTroops[27] = 9;
            player.FoundScienceMarkers[4] = 0x8001;
            player.Relations[7] = 0xC00A;
            player.Landmasses[15].Guard = -300;
            player.ScienceObtainedSince[71] = -1;
            player.TacticalSites[15].Place = new Point(-1, 33);
            // PadRight(12) plus the zero gives exactly the 13 characters that the label loops
            // write and read.
            world.TownLabels[255] = "Zeta".PadRight(12) + "\0";
            world.TownPlaces[255] = new Point(79, -1);

            // The same loops, widths and counts as SaveGameContent and LoadGameContent.
            var flow = new MemoryStream();
            foreach (Player each in world.Participants) LittleEndianStream.EmitSignedWord(flow, each.Gold);
            foreach (Player each in world.Participants) foreach (short count in each.LiveTroops) LittleEndianStream.EmitSignedWord(flow, count);
            for (int participant = 0; participant < 8; participant++) for (int word = 0; word < 5; word++) LittleEndianStream.EmitWord(flow, world.Participants[participant].FoundScienceMarkers[word]);
            for (int participant = 0; participant < 8; participant++) for (int other = 0; other < 8; other++) LittleEndianStream.EmitWord(flow, world.Participants[participant].Relations[other]);
            for (int participant = 0; participant < 8; participant++) for (int landmass = 0; landmass < 16; landmass++) LittleEndianStream.EmitSignedWord(flow, world.Participants[participant].Landmasses[landmass].Guard);
            // Only the X of each site is written, as one byte, so -1 goes out as 0xFF and comes
            // back through sbyte as -1. Y is not stored and loads as 0.
            for (int participant = 0; participant < 8; participant++) for (int site = 0; site < 16; site++) flow.WriteByte((byte)world.Participants[participant].TacticalSites[site].Place.X);
            foreach (string label in world.TownLabels) for (int character = 0; character < 13; character++) flow.WriteByte((byte)label[character]);
            foreach (Player each in world.Participants) foreach (short source in each.ScienceObtainedSince) flow.WriteByte((byte)source);
            for (int label = 0; label < 256; label++) flow.WriteByte((byte)world.TownPlaces[label].Y);
            // The total is 8 gold words (16 bytes), 8 x 28 unit words, 8 x 5 science words, 8 x 8
            // relation words, 8 x 16 guard words, 8 x 16 site bytes, 256 labels of 13 bytes, 8 x
            // 72 science bytes and 256 Y bytes, which comes to 5216 bytes.
            Assert.Equal(16 + 8 * 28 * 2 + 8 * 5 * 2 + 8 * 8 * 2 + 8 * 16 * 2 + 8 * 16 + 256 * 13 + 8 * 72 + 256, flow.Length);

            flow.Position = 0;
            var loaded = new GameState();
            foreach (Player each in loaded.Participants) each.Gold = LittleEndianStream.PullSignedWordOrZero(flow);
            foreach (Player each in loaded.Participants) for (int kind = 0; kind < each.LiveTroops.Length; kind++) each.LiveTroops[kind] = LittleEndianStream.PullSignedWordOrZero(flow);
            for (int participant = 0; participant < 8; participant++) for (int word = 0; word < 5; word++) loaded.Participants[participant].FoundScienceMarkers[word] = LittleEndianStream.PullWordOrZero(flow);
            for (int participant = 0; participant < 8; participant++) for (int other = 0; other < 8; other++) loaded.Participants[participant].Relations[other] = LittleEndianStream.PullWordOrZero(flow);
            for (int participant = 0; participant < 8; participant++) for (int landmass = 0; landmass < 16; landmass++) loaded.Participants[participant].Landmasses[landmass].Guard = LittleEndianStream.PullSignedWordOrZero(flow);
            for (int participant = 0; participant < 8; participant++) for (int site = 0; site < 16; site++)
                loaded.Participants[participant].TacticalSites[site].Place = new Point((sbyte)LittleEndianStream.PullByteOrZero(flow), 0);
            for (int label = 0; label < loaded.TownLabels.Length; label++)
            {
                var characters = new char[13];
                for (int character = 0; character < 13; character++) characters[character] = (char)LittleEndianStream.PullByteOrZero(flow);
                loaded.TownLabels[label] = new string(characters);
            }
            foreach (Player each in loaded.Participants) for (int science = 0; science < each.ScienceObtainedSince.Length; science++) each.ScienceObtainedSince[science] = (sbyte)LittleEndianStream.PullByteOrZero(flow);
            for (int label = 0; label < loaded.TownPlaces.Length; label++) loaded.TownPlaces[label].Y = (sbyte)LittleEndianStream.PullByteOrZero(flow);

            Player back = loaded.Participants[3];
            Assert.Equal(new[] { -5, 9, 0x8001, 0xC00A, -300, -1, -1 },
                new int[] { back.Gold, back.LiveTroops[27], back.FoundScienceMarkers[4], back.Relations[7], back.Landmasses[15].Guard, back.ScienceObtainedSince[71], back.TacticalSites[15].Place.X });
            Assert.Equal(world.TownLabels, loaded.TownLabels);
            Assert.Equal(-1, loaded.TownPlaces[255].Y);
            // A fresh state's labels are the 13-byte fields the save writes and the originals that
            // a new game restores.
            Assert.All(new GameState().TownLabels, label => Assert.Equal(13, label.Length));
        }

        [Fact]
        public void StructureBitsFollowTheWordsAndTheSignExtendedTest()
        {
            // The low word 0x0109 sets bits 0, 3 and 8, and the high word 0x0010 sets bit 20 of
            // Structures. Removing the two structures clears bits 3 and 20 and leaves 0x0000_0101.
            var town = new City { StructureMarkersLow = 0x0109, StructureMarkersHigh = 0x0010 };
            Assert.True(town.Has(CityStructure.Palace) && town.Has(CityStructure.Temple) && town.Has(CityStructure.Aqueduct) && town.Has(CityStructure.NuclearPlant));
            Assert.False(town.Has(CityStructure.Barracks));
            town.Remove(CityStructure.NuclearPlant);
            town.Remove(CityStructure.Temple);
            Assert.Equal(0x0000_0101u, town.Structures);

            // Codes 1..14 test their own bit; 15 also sees the high word; 16 and up shift out.
            town.Structures = 0x00FF_0004;
            // With 0x00FF_0004, code 2 finds bit 2 set and code 3 does not. Code 15 is true even
            // though bit 15 is clear, because the high word 0x00FF is not zero. Codes 16 and 23
            // are false even though bits 16 to 23 are set.
            Assert.True(town.HasStructureSignExtended(2));
            Assert.False(town.HasStructureSignExtended(3));
            Assert.True(town.HasStructureSignExtended(15));
            Assert.False(town.HasStructureSignExtended(16));
            Assert.False(town.HasStructureSignExtended(23));
        }

        [Fact]
        public void SightBitsWrapAtTheMapEdgeAsTownRevealsWriteThem()
        {
            // As a captured town's surroundings are revealed: column offsets added to column 0
            // and cast to ushort.
            ChartSightGrid sights = new GameState().ChartSight;
            sbyte flag = 1 << 3;
            // Offsets -2, -1 and 1 land on columns 78, 79 and 1, and column 0 itself stays clear.
            foreach (int offset in new[] { -2, -1, 1 })
                sights[(ushort)(offset + 0), 10] = (sbyte)(sights[(ushort)(offset + 0), 10] | flag);
            Assert.Equal(new sbyte[] { flag, flag, 0, flag }, new[] { sights[78, 10], sights[79, 10], sights[0, 10], sights[1, 10] });
            // Index 159, which is 80 + 79, reads the same cell as column 79.
            Assert.Equal(flag, sights[80 + 79, 10]);
            Assert.Equal((80, 50), (sights.GetLength(0), sights.GetLength(1)));
        }

        [Fact]
        public void ProductionTallyAndHumanMarkersFollowTheTowns()
        {
            var world = new GameState();
            // Bit 2 of ParticipantMarkers marks participant 2 as human, while participants 0 and 3
            // stay non-human.
            world.ParticipantMarkers = 1 << 2;
            Assert.True(world.IsHuman(2));
            Assert.False(world.IsHuman(0));
            Assert.False(world.IsHuman(3));

            // As CountOwnCity and PickNewCityProduction count what the towns make: units (0 and
            // up) count, improvements and wonders (negative) do not.
            Player player = world.Participants[1];
            (world.Towns[0].PresentMakingIndex, world.Towns[1].PresentMakingIndex, world.Towns[2].PresentMakingIndex) = (3, 3, -25);
            // Kind 3 is started twice and -25 is ignored, so kind 3 counts 2. Stopping kind 3 once
            // and -25 once leaves 1, and no other count moves off 0.
            for (int town = 0; town < 3; town++) player.StartMaking(world.Towns[town].PresentMakingIndex);
            Assert.Equal(2, player.TroopsInsideMaking[3]);
            player.StopMaking(world.Towns[0].PresentMakingIndex);
            player.StopMaking(world.Towns[2].PresentMakingIndex);
            Assert.Equal(1, player.TroopsInsideMaking[3]);
            Assert.All(player.TroopsInsideMaking, count => Assert.InRange(count, (short)0, (short)1));
        }
    }
}
