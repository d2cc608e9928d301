/*
 * Tests the views over the game's data segment. GameTables reads and writes records at fixed DS
 * offsets through an overlay. RemasterUnitTable swaps the frigate price in and out around loading
 * and saving. CodeTexts places texts in memory and points the replacement words at them. Each test
 * builds a fresh proxy engine, writes sample bytes into memory first and only then attaches the
 * overlays, because attaching takes over what memory already holds.
 */
using System.Reflection;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Processing;
using Civ15Remastered.Tests.Machine;

namespace Civ15Remastered.Tests.CoreShared
{
    public class CoreSharedTests
    {
        /// <summary>
        /// An engine that answers Processor and Tables, which is all the views here ask it for.
        /// </summary>
        public class TestEngine : DispatchProxy
        {
            /// <summary>
            /// The initialiser gives each proxy made by Build its own processor, so no test sees
            /// another test's memory.
            /// </summary>
            public CentralProcessor Processor { get; } = new(new TestMachineHost(), new CallJournal("CoreSharedTestLog.txt"));
            public GameTables Tables { get; set; }

            protected override object Invoke(MethodInfo targetMethod, object[] args) => targetMethod.Name switch
            {
                "get_Processor" => this.Processor,
                "get_Tables" => this.Tables,
                _ => throw new NotSupportedException(targetMethod.Name)
            };

            /// <summary>
            /// DS is set to 0x3B01, the segment every address in these tests is relative to.
            /// GameTables is given the proxy itself, so it reaches the processor through the same
            /// get_Processor call.
            /// </summary>
            public static (IGameEngine Game, CentralProcessor Processor) Build()
            {
                var game = DispatchProxy.Create<IGameEngine, TestEngine>();
                var engine = (TestEngine)(object)game;
                engine.Processor.SegmentData.Word = 0x3B01;
                engine.Tables = new GameTables(game);
                return (game, engine.Processor);
            }
        }

        // attaches the tables over what memory holds, then applies the remastered unit table, as
        // GameEngine.PrepareMachine does
        private static GameTables AttachTables(IGameEngine game)
        {
            // The overlay starts at DS offset 642 and is backed by Content, so any DS address A in
            // the tables maps to Content[A - 642]. Apply runs after the attach, so its change
            // lands in the live table.
            game.Processor.Storage.AttachOverlay(CentralProcessor.AsLinearAddress(0x3B01, 642), game.Tables.Content);
            RemasterUnitTable.Apply(game.Tables);
            return game.Tables;
        }

        /// <summary>
        /// Converts a DS offset, such as a word read from a replacement slot, into a linear address
        /// and reads the text stored there.
        /// </summary>
        private static string TextAt(CentralProcessor processor, ushort address) =>
            processor.PullText(CentralProcessor.AsLinearAddress(0x3B01, address));

        [Fact]
        public void TablesReadTheProgramImageAtTheDocumentedPlaces()
        {
            var (game, processor) = TestEngine.Build();
            foreach (var (address, text) in new (ushort, string)[] { (642 + 19 * 13, "Oasis"), (1242 + 22 * 5, "Bronze"), (2970 + 30 * 25, "Wonder"), (4394 + 34 * 3, "Legion"), (5346 + 58 * 2 + 32, "Romans") })
                processor.EmitText(CentralProcessor.AsLinearAddress(0x3B01, address), text + "\0", text.Length + 1);
            // Terrain records are 19 bytes long starting at DS 642, so terrain 13 starts at 889
            // and its field 14 is at 903. The assertions below reach that one byte by index, by
            // record offset and by DS address.
            processor.EmitGlobalByte(642 + 19 * 13 + 14, 3);      // terrain 13 food
            processor.EmitGlobalWord(1098 + 12 * 4 + 4, 0xFFFE);  // terrain 4 mining
            processor.EmitGlobalWord(2970 + 30 * 6 + 26, 2);      // structure code 5 (record 6) upkeep
            processor.EmitGlobalWord(4394 + 34 * 3 + 20, 4);      // kind 3 attack
            processor.EmitGlobalWord(4394 + 34 * 18 + 24, 4);     // frigate price
            processor.EmitGlobalWord(5346 + 58 * 2 + 52, 0xFFFF); // leader 2 trait
            processor.EmitGlobalWord(6274 + 2 * 7, 0xFFFF);       // west: dx -1
            processor.EmitGlobalWord(6372 + 2 * 5, 1);            // south: dy 1
            processor.EmitGlobalWord(6470 + 2 * 3, 9);
            processor.EmitGlobalWord(6486 + 2 * 3, 1);
            processor.EmitGlobalWord(0xD4CE + 2 * 5, 0x1234);     // sprite handle, outside the tables
            var tables = AttachTables(game);

            Assert.Equal("Oasis", TextAt(processor, GameTables.TerrainText(13)));
            Assert.Equal((3, 3, 3), (tables.TerrainField(13, 14), tables.TerrainFieldAt(19 * 13, 14), tables.Byte(642 + 19 * 13 + 14)));
            Assert.Equal(0xFFFE, tables.TerrainImprovementWord(4, 4));
            Assert.Equal("Bronze", TextAt(processor, GameTables.TechnologyText(5)));
            Assert.Equal("Wonder", TextAt(processor, GameTables.WonderText(1)));
            // Building records are 30 bytes long from DS 2970. Structure code 5 is record 6, so
            // BuildingText(5) and BuildingRecordText(6) are the same address, and wonder 1 is at
            // record 25.
            Assert.Equal((2, 2), (tables.BuildingWord(6, 26), tables.BuildingWordAt(30 * 6, 26)));
            Assert.Equal(GameTables.BuildingRecordText(6), GameTables.BuildingText(5));
            Assert.Equal("Legion", TextAt(processor, GameTables.UnitTextAt(34 * 3)));
            // Unit kinds are 34-byte records from DS 4394. UnitKindTable.Field reads the same word
            // straight from the processor, without going through the tables.
            Assert.Equal((4, 4, 4), (tables.UnitKindWord(3, 20), tables.UnitKindWordAt(34 * 3, 20), UnitKindTable.Field(processor, 3, 20)));
            Assert.Equal("Romans", TextAt(processor, GameTables.LeaderText(2, 32)));
            Assert.Equal((0xFFFF, 0xFFFF), (tables.LeaderWord(2, 52), tables.LeaderWordAt(58 * 2, 52)));
            // Poland and Japan have no record: their songs, and no traits.
            Assert.Equal((100, 101, 101, 0), (tables.LeaderWord(16, 56), tables.LeaderWordAt(58 * 17, 54), tables.LeaderWord(17, 56), tables.LeaderWord(16, 48)));
            // Direction words are two bytes apart, so index 7 is offset 14. 0xFFFF is how the -1
            // is held as an unsigned word.
            Assert.Equal((0xFFFF, 0xFFFF, 1), (tables.DirectionHorizontal(7), tables.DirectionHorizontalAt(14), tables.DirectionVerticalAt(10)));
            Assert.Equal((9, 9, 1), (tables.PlayerColour(3), tables.PlayerColourAt(6), tables.PlayerSecondaryColourAt(6)));
            Assert.Equal((0x1234, 0x1234), (tables.SpritePicture(5), tables.SpritePictureAt(10)));

            // Content is the live copy: a write there is what memory reads.
            tables.Content[6470 - 642 + 6] = 12;
            Assert.Equal(12, processor.PullGlobalWord(6470 + 6));

            // The name blocks are contiguous, as a save file dumps them: 8 x 14, 8 x 12, 8 x 11.
            Assert.Equal((tables.LeaderName(3), tables.CivilizationPlural(3), tables.CivilizationName(3)),
                (tables.LeaderNameAt(6), tables.CivilizationPluralAt(6), tables.CivilizationNameAt(6)));
            // Eight leader names of 14 bytes take 112 bytes and eight plurals of 12 bytes take 96.
            // The eight names of 11 bytes end 88 bytes further on, at 0x239.
            Assert.Equal((tables.LeaderNameAt(0) + 112, tables.CivilizationPluralAt(0) + 96, tables.CivilizationNameAt(0) + 88),
                (tables.CivilizationPluralAt(0), tables.CivilizationNameAt(0), 0x239));
        }

        [Fact]
        public void RemasterUnitTableSavesTheStockFrigatePrice()
        {
            var (game, processor) = TestEngine.Build();
            processor.EmitGlobalWord(4394 + 34 * 18 + 24, 4);
            processor.EmitGlobalWord(4394 + 34 * 17 + 24, 4);
            var tables = AttachTables(game);
            // After attaching, Apply has raised the frigate (kind 18) price from the stock 4 to 5.
            // Kind 17, which also held 4, is left alone.
            Assert.Equal((5, 4), (tables.UnitKindWord(18, 24), tables.UnitKindWord(17, 24)));

            // Loading: the table read from the file is stock; Apply gives back its price.
            processor.EmitGlobalWord(4394 + 34 * 18 + 24, 3);
            // The range copies the 952-byte unit block (28 kinds of 34 bytes, starting at DS 4394)
            // before Apply changes it.
            var before = tables.Content[(4394 - 642)..(4394 - 642 + 952)];
            var original = RemasterUnitTable.Apply(tables);
            // Apply returns the block as it stood before its change, so SavedPrice reads the 3
            // that the loaded table held.
            Assert.Equal(before, original);
            Assert.Equal(3, RemasterUnitTable.SavedPrice(original));
            Assert.Equal(5, tables.UnitKindWord(18, 24));

            // Saving: the memory SaveGameStore dumps holds the stock price, then Apply restores.
            RemasterUnitTable.SetFrigatePrice(tables, 3);
            Assert.Equal(3, processor.PullGlobalWord(4394 + 34 * 18 + 24));
            RemasterUnitTable.Apply(tables);
            Assert.Equal(5, processor.PullGlobalWord(4394 + 34 * 18 + 24));
        }

        [Fact]
        public void CodeTextsAreWhereTheReplacementWordsPoint()
        {
            var (game, processor) = TestEngine.Build();
            processor.EmitText(CentralProcessor.AsLinearAddress(0x3B01, 0x2990), "peace\0", 6);
            var codes = new CodeTexts(game);
            codes.Attach();
            // The globals are attached afterwards and take the words from memory.
            foreach (var word in new GameGlobals().All)
                processor.Storage.AttachOverlay(CentralProcessor.AsLinearAddress(0x3B01, word.Address), word);
            // The word for slot n sits at 0x30B8 + 2n, so slot 1 is at 0x30BA and slot 4 at
            // 0x30C0. A string is stored and the slot is pointed at it, while an address is used
            // as given. Setting slot 1 a second time replaces Babylonians with Zulus.
            codes.Set(1, "Babylonians");
            codes.Set(4, 0x2990);
            codes.Set(1, "Zulus");
            Assert.Equal("Zulus", TextAt(processor, processor.PullGlobalWord(0x30BA)));
            Assert.Equal("peace", TextAt(processor, processor.PullGlobalWord(0x30C0)));
            // All five slot words are different, so no two slots point at the same place.
            Assert.Equal(5, Enumerable.Range(0, 5).Select(slot => processor.PullGlobalWord((ushort)(0x30B8 + 2 * slot))).Distinct().Count());

            // The texts the store keeps read back from memory: the dialogs shown by address and the
            // government names and titles, each whole (no neighbour overwrote it).
            foreach (var dialog in new[] { GameTexts.TextLeadersRandomized, GameTexts.TextCityAtError, GameTexts.TextNoNewTechnologyFound, GameTexts.TextSeeReplayNoReplayQuickReplayCompleteReplay })
                Assert.Equal(dialog.Read(processor), ((GameText)(ushort)dialog).Read(processor));
            Assert.Equal(("Anarchy", "Democracy", "Chief", "Emperor", "President"),
                (TextAt(processor, game.Tables.GovernmentName(0)), TextAt(processor, game.Tables.GovernmentName(5)),
                 TextAt(processor, game.Tables.GovernmentTitle(0)), TextAt(processor, game.Tables.GovernmentTitleAt(4)),
                 TextAt(processor, game.Tables.GovernmentTitle(5))));
        }
    }
}
