/*
 * Chooses what an idle city builds and handles how participants gain technologies. A production
 * pick installs a fresh scratch frame in pickFrame and then loops. ListProductionChoices writes
 * the menu text into Owner.Words and the choice codes into the frame. AssessCityNeeds and
 * ChooseExpansionProduction may settle the pick early, AssessCityDefence and
 * ScoreProductionChoices rank the list, and DecideProduction returns a code or null, which sends
 * the loop round again; the caller's frame is put back before each return. On the technology side,
 * UncoverTechnology leads either to the human player's research menu or to EarnTechnology, which
 * records the gain and then runs AnnounceTechnology before ApplyTechnology; ApplyTechnology may
 * call EarnTechnology again for the holder of wonder 5. The remaining public methods run a
 * participant's city turns, tear down a destroyed city and save or restore the 320×200 screen
 * around dialogs.
 */
using Civ_1_5_Remastered.Core.Game.Opponents;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.Game.Research;

// Resolves what a city builds when idle (choice list, computer scoring, the production menu)
// and the technology side: gaining a technology, choosing research, the discovery screens
// and the announcements. Each pick keeps its scratch words in a frame of its own.
public class ResearchOffice : GameComponent, Shared.Services.IResearchOffice
{
    /// <summary>
    /// Address handed to every menu and dialog call here. Offsets taken from Owner.Words.Length are
    /// added to it to write straight into the text being built, as the "more..." cut and the empty
    /// build list do.
    /// </summary>
    private const ushort ScriptText = 47622;

    /// <summary>
    /// Reader of the per-participant unit records, created once and shared by the expansion checks
    /// and the troop count in AssessCityNeeds. Fields are read by number: 1 and 2 give the position
    /// passed to the continent lookup, and 3 is 0xff for an empty slot.
    /// </summary>
    private readonly UnitMemory troops;
    /// <summary>
    /// Scratch frame of the pick in progress; every FrameWord distance in the production code
    /// refers to it. PickCityProduction swaps in a new one and restores the previous reference on
    /// each return, so the caller's frame is current again afterwards.
    /// </summary>
    private FrameWords? pickFrame;

    public ResearchOffice(Shared.Services.IGameEngine owner) : base(owner)
    {

        troops = new UnitMemory(owner.Processor);
    }

    private ushort PageState
    {
        // 0 means a single menu page, 1 the first page ending in a "more..." entry with code 99,
        // and 2 the second page, which lists no units and ends in "more..." with code 98 leading
        // back.
        get => FrameWord(314);
        set => FrameWord(314, value);
    }

    private ushort AdvisorsShown
    {
        // Set to 1 once the advisors have spoken, so their dialogs appear at most once per pick
        // even though DecideProduction sends the loop round again after them.
        get => FrameWord(4);
        set => FrameWord(4, value);
    }

    private short ChoiceCount
    {
        // Index of the next free choice entry. It starts at 1 because entry 0 holds the city's
        // current build, so menu item n is entry n+1.
        get => (short)FrameWord(10);
        set => FrameWord(10, (ushort)value);
    }

    private short Score
    {
        // Shared scratch word: the score of the choice just rated, where lower is better, and
        // later the code of the menu item read back in DecideProduction and ShowProductionAdvice.
        get => (short)FrameWord(308);
        set => FrameWord(308, (ushort)value);
    }

    // Runs each of the participant's cities through its turn; a computer player then
    // rebalances its science and tax rates from what its cities showed.
    public void HandleAllCities(short participantIndex)
    {
        using JournalScope journal = Processor.Journal.Scope($"HandleAllCities({participantIndex})");

        Turn.DemocracyPressure = 0;
        Turn.AnarchyPressure = 0;
        // Bit 1 is set when some city over size 5 returned 0 from its turn; bit 2 when some city
        // has condition bit 1 set after its turn. Zero means neither happened.
        int disorderKinds = 0;
        for (short t = 0; t < 128; t++)
        {
            // A condition marker of 255 marks a free city slot; FinalizeProduction writes it when
            // a city goes.
            if (Owner.World.Towns[t].ConditionMarker == 255) continue;
            if (Owner.World.Towns[t].ParticipantIndex != participantIndex) continue;
            bool again;
            do
            {
                if (Owner.CityOperations.HandleCity(t, 0) == 0 && Owner.World.Towns[t].TrueExtent > 5)
                    disorderKinds |= 1;
                if ((Owner.World.Towns[t].ConditionMarker & 1) != 0)
                    disorderKinds |= 2;
                // CityTurn.Again asks for another pass. 0 ends the city, 1 gives one extra mode-1
                // pass with a repaint, and 2 keeps repeating the mode-0 and mode-1 pair. Again is
                // reset to 0 after being read so the next pass starts clear.
                if (CityTurn.Again == 0) break;
                Owner.CityOperations.HandleCity(t, 1);
                Owner.TurnHooks.RepaintMainScreen();
                again = CityTurn.Again == 2;
                CityTurn.Again = 0;
            } while (again);
        }
        // Only computer participants get their rates rebalanced, and only while DiagonalMarkers
        // bit 4 is set.
        if (participantIndex == Owner.World.PersonParticipantIndex
            || (Owner.World.DiagonalMarkers & 4) == 0) return;
        Player player = Owner.World.Participants[participantIndex];
        // science is the share left after the two levy ratios. It is nudged up when disorder
        // struck a heavily taxed player, nudged down every fourth round when all was calm, and
        // kept within 0..4.
        short levies = (short)(player.ResearchLevyRatio + player.LevyRatio);
        short science = (short)(10 - levies);
        if ((disorderKinds & 2) != 0 && levies > 6) science++;
        if ((Owner.World.RoundTally & 3) == 0 && disorderKinds == 0
            && player.LevyRatio + player.ResearchLevyRatio < 8) science--;
        science = (short)Owner.Helpers.ClampValue(science, 0, 4);
        // The three parts always add to 10. Example: ratios 4 and 3 give levies 7 and science 3,
        // which becomes 4 with disorder bit 2. A leader word of 1 makes ResearchLevyRatio 1 + 6/2
        // = 4, or 5 when Gold exceeds RoundTally+100, and then LevyRatio is 10 - 5 - 4 = 1.
        player.ResearchLevyRatio = (short)(Tables.LeaderWord(player.ChiefVisuals, 52) + (10 - science) / 2);
        if (player.Gold > (short)(Owner.World.RoundTally + 100))
            player.ResearchLevyRatio++;
        // Knowing technology 63 zeroes ResearchLevyRatio, so the whole non-science share goes to
        // LevyRatio.
        if (PlayerKnowsTechnology(participantIndex, 63) != 0) player.ResearchLevyRatio = 0;
        player.LevyRatio = (short)(10 - player.ResearchLevyRatio - science);
    }

    // A city is destroyed: its replay note, production and tally go, the tile and trade
    // routes are cleared, its wonders and home units are lost and the map around it is redrawn.
    public void FinalizeProduction(short townIndex, ushort horizontalLocation, ushort verticalLocation)
    {
        using JournalScope journal = Processor.Journal.Scope($"FinalizeProduction({townIndex}, {horizontalLocation}, {verticalLocation})");

        // The replay note is attached while the city's label and owner can still be read, before
        // the slot is freed below.
        City city = Owner.World.Towns[townIndex];
        Owner.UnitOperations.AttachReplayContent(1, 0xff, city.LabelIndex, (byte)horizontalLocation, (byte)verticalLocation);
        Owner.World.Participants[city.ParticipantIndex].StopMaking(city.PresentMakingIndex);
        Owner.World.Participants[city.ParticipantIndex].TownTally--;
        // Marking the slot free makes every later 128-city scan skip this city.
        city.ConditionMarker = 0xff;
        Owner.MapOperations.AssignTileImprovements(0, (int)horizontalLocation, (int)verticalLocation);
        // The human player's record of the tile is refreshed only when ChartSight has that
        // player's bit set for it.
        if ((Owner.World.ChartSight[horizontalLocation, verticalLocation] & (1 << Owner.World.PersonParticipantIndex)) != 0)
            Owner.MapOperations.KeepKnownTileImprovements((int)horizontalLocation, (int)verticalLocation);
        // Every trade-route slot in every city that points at this city is set to -1, so no route
        // refers to the freed slot.
        for (int found = 0; found < 128; found++)
            for (int slot = 0; slot < 3; slot++)
                if (Owner.World.Towns[found].CommerceTownIndices[slot] == townIndex)
                    Owner.World.Towns[found].CommerceTownIndices[slot] = -1;
        // Wonders held here get 0x80 rather than -1. ListWonderChoices offers a wonder only while
        // its entry is -1, so a wonder lost this way cannot be built again.
        for (int kind = 1; kind <= 21; kind++)
            if (Owner.World.MarvelTownIndex[kind] == townIndex)
                Owner.World.MarvelTownIndex[kind] = 0x80;
        UnitMemory memory = new UnitMemory(Processor);
        // Unit field 11 is compared with the city index, and each matching unit of the owner is
        // destroyed.
        for (short serial = 0; serial < 128; serial++)
            if (memory.Exists(city.ParticipantIndex, serial)
                && memory.PullSigned(city.ParticipantIndex, serial, 11) == townIndex)
                Owner.UnitOperations.DestroyUnit(city.ParticipantIndex, serial);
        // 0xffff means there is no unit on the tile; otherwise the stack there is visited with
        // handler number 5699.
        ushort topUnit = Owner.MapOperations.ObtainUnitAtTile((int)horizontalLocation, (int)verticalLocation);
        if (topUnit != 0xffff)
            Owner.UnitOperations.VisitEachUnitInStack(city.ParticipantIndex, (short)topUnit, 5699);
        // 45 offsets around the tile, with x wrapped by TunePosition. Offsets 0 to 20 are always
        // redrawn; offsets 21 to 44 only when FindNearestCity reports a distance over 3. Each
        // pixel is copied on page 2 from 50 rows lower into row y.
        for (int position = 0; position < 45; position++)
        {
            int x = Owner.Routing.TunePosition((short)Tables.DirectionHorizontal(position) + horizontalLocation);
            short y = (short)(Tables.DirectionVertical(position) + verticalLocation);
            Owner.Helpers.FindNearestCity(x, y);
            if (position <= 20 || (short)Search.FoundDistance > 3)
            {
                ushort dot = Owner.VideoCard.ObtainDot(2, x + 80, y + 50);
                Owner.Services.AssignDot(2, x + 80, y, dot);
            }
        }
    }

    // Saves the screen behind an advisor dialog.
    public void DrawAdvisorScenery()
    {
        using JournalScope journal = Processor.Journal.Scope("RenderAdvisorScenery()");

        // The cursor is hidden during the copy so it isn't taken into the saved screen;
        // RecoverAdvisorScenery does the reverse copy and pairs with this call.
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        Owner.Startup.ShowMouseCursor();
    }

    // Restores the screen saved behind an advisor dialog.
    public void RecoverAdvisorScenery()
    {
        using JournalScope journal = Processor.Journal.Scope("RecoverAdvisorScenery()");

        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
    }

    // After a city change re-runs the city; repaints the main screen when a redraw was
    // requested, else restores the saved screen.
    public void RenewCityScreen(short townIndex)
    {
        using JournalScope journal = Processor.Journal.Scope($"RenewCityScreen({townIndex})");

        // The screen is saved before the city runs in mode 1. If that run sets RedrawRequest, the
        // whole main screen is repainted; otherwise the saved copy is put back.
        DrawAdvisorScenery();
        MapView.RedrawRequest = 0;
        Owner.CityOperations.HandleCity(townIndex, 1);
        if (MapView.RedrawRequest != 0) Owner.TurnHooks.RepaintMainScreen();
        else RecoverAdvisorScenery();
    }

    /// <summary>
    /// Word tables in the frame grow toward smaller distances: entry i sits at table - 2i, e.g.
    /// TableWord(222, 3) = 216.
    /// </summary>
    private static int TableWord(int table, int index) => table - (index << 1);

    /// <summary>
    /// Improvement and wonder records are 30 bytes each from 2970, so index 1 starts at 3000.
    /// Offset 24 holds the price and offset 28 the required technology, and the record's start is
    /// appended as its name.
    /// </summary>
    private static ushort ImprovementRecord(int improvementIndex) =>
        (ushort)(2970 + improvementIndex * 30);

    /// <summary>
    /// Both overloads need PickCityProduction to have installed a frame; the properties and helpers
    /// below use them only during a pick.
    /// </summary>
    private ushort FrameWord(int distance) => pickFrame!.Frame(distance);
    private void FrameWord(int distance, ushort amount) => pickFrame!.SetFrame(distance, amount);

    // The computer's growth choices, run before the main list: an expanding player with a
    // defended city builds a colony ship for an overseas site when it has no civilian ship,
    // otherwise a settler while the limits and the food surplus allow.
    private ushort? ChooseExpansionProduction(short participantIndex, short townIndex)
    {
        if (!ComputerExpansion.Expands(Owner, participantIndex)) return null;
        Player player = Owner.World.Participants[participantIndex];
        City town = Owner.World.Towns[townIndex];
        // No growth build once the player reaches its city target or 124 cities, or when the city
        // has no defender.
        if (player.TownTally >= ComputerExpansion.CityTarget(Owner, participantIndex)
            || player.TownTally >= 124
            || !ComputerExpansion.HasDefender(Owner, troops, participantIndex, town.Place)) return null;
        bool siteNear = ComputerExpansion.SiteFrom(Owner, troops, participantIndex, -1, town.Place).HasValue;
        int colonyKind = ComputerExpansion.ColonyShipKind(Owner, participantIndex);
        // An overseas site is looked for only when no land site exists, the city has condition bit
        // 2 and a colony ship kind is available; the search is given the city's own continent.
        bool siteOverseas = !siteNear
            && (town.ConditionMarker & 2) != 0 && colonyKind >= 0
            && ComputerExpansion.OverseasSiteFrom(Owner, troops, participantIndex, -1, town.Place,
                Owner.MapOperations.Chart.Continent(town.Place.X, town.Place.Y)).HasValue;
        if (!siteNear && !siteOverseas) return null;
        // A colony ship is chosen only for an overseas site with no civilian ship afloat. With a
        // ship already there, or with a land site, the settler rules below decide.
        if (siteOverseas && ComputerExpansion.CivilianShips(Owner, participantIndex) == 0)
            return (ushort)colonyKind;
        int settlers = player.LiveTroops[0] + player.TroopsInsideMaking[0];
        // A settler already in production here isn't counted against the limit, so the city may
        // keep making it.
        if (town.PresentMakingIndex == 0) settlers--;
        // Frame word 2 is the food surplus that AssessCityNeeds stored, so that step must run
        // first. A surplus under 1 or a city smaller than 2 gets no settler; otherwise kind 0 is
        // returned.
        if (settlers >= ComputerExpansion.SettlerLimit(Owner, player.TownTally) || town.TrueExtent < 2
            || (short)FrameWord(2) < 1) return null;
        return (ushort)0;
    }

    // Whether the human player backed out of the last production menu.
    public bool LastPickCancelled { get; private set; }

    // The production pick for a city gone idle: builds the choice list, lets a computer
    // player score it and shows a human player the menu. Returns the chosen list value.
    public ushort PickCityProduction(short participantIndex, short townIndex)
    {
        using JournalScope journal = Processor.Journal.Scope($"PickCityProduction({participantIndex}, {townIndex})");

        // The caller's frame reference is kept and put back on every return; the new frame starts
        // on page 0 with no advisors shown.
        LastPickCancelled = false;
        FrameWords saved = pickFrame!;
        pickFrame = new FrameWords(Processor, 330, 0, 0);
        PageState = 0;
        AdvisorsShown = 0;
        // The city is run in mode -1 before the listing and scoring read any CityTurn figure
        // (shields, upkeep, food, trade).
        Owner.CityOperations.HandleCity(townIndex, unchecked((short)-1));
        while (true)
        {
            // A true result means the list is being rebuilt as a first page, so the rest is
            // skipped this round.
            if (ListProductionChoices(participantIndex, townIndex)) continue;
            // Order matters: AssessCityNeeds fills the food surplus, the landmass data and the
            // troop counts that the expansion, defence and scoring steps read.
            ushort? attended = AssessCityNeeds(participantIndex, townIndex);
            if (attended.HasValue)
            {
                pickFrame = saved;
                return attended.Value;
            }
            // Only computer participants try the growth choices. TroopTally was recounted in
            // AssessCityNeeds and is put back from frame word 320 before leaving.
            ushort? expansion = !Owner.World.IsHuman(participantIndex)
                ? ChooseExpansionProduction(participantIndex, townIndex) : null;
            if (expansion.HasValue)
            {
                Owner.World.Participants[participantIndex].TroopTally = (short)FrameWord(320);
                pickFrame = saved;
                return expansion.Value;
            }
            AssessCityDefence(participantIndex, townIndex);
            ScoreProductionChoices(participantIndex, townIndex);
            // Null here means a page change, the advisors or an encyclopedia visit, and the loop
            // rebuilds the list and its text from scratch.
            ushort? decided = DecideProduction(participantIndex, townIndex);
            if (decided.HasValue)
            {
                pickFrame = saved;
                return decided.Value;
            }
        }
    }

    // Appends the turns an item of the given price takes at the city's net shield rate.
    public void ComposeProductionOption(short townIndex, ushort price)
    {
        using JournalScope journal = Processor.Journal.Scope($"ComposeProductionOption({townIndex}, {price})");

        // The shield rate counts as at least 1 and at most 99 a turn. Example: price 4 means 40
        // shields; with 12 stored and 5 a turn, (40-12-1)/5+1 = 6 turns. A full or overfull store
        // gives 1, since -1/5 is 0 in integer division.
        int perTurn = Owner.Helpers.ClampValue((short)CityTurn.Shields - (short)CityTurn.UnitUpkeep, 1, 99);
        ushort turns = (ushort)Owner.Helpers.ClampValue((10 * price - Owner.World.Towns[townIndex].MaterialsTally - 1) / perTurn + 1, 1, 999);
        Owner.Words.Append(" (");
        Owner.Words.Append(Owner.Runtime.IntegerToText((int)(short)turns, 10));
        // One of two texts follows, chosen by whether the count is 1; the caller closes the
        // bracket.
        Owner.Words.Append((ushort)(turns != 1 ? 8882 : 8889));
    }

    private ushort ChoiceEntry(int entryIndex) => FrameWord(TableWord(222, entryIndex));
    private void ChoiceEntry(int entryIndex, ushort choice) => FrameWord(TableWord(222, entryIndex), choice);

    private void AddChoice(ushort choice)
    {
        // Stores the code at entry ChoiceCount and then advances the count.
        short slot = ChoiceCount;
        ChoiceCount = (short)(slot + 1);
        ChoiceEntry(slot, choice);
    }

    // Writes the production menu and its choice list; true when the list is to be built
    // again as a shorter first page.
    private bool ListProductionChoices(short participantIndex, short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        // Entry 0 is the current build, so ScoreProductionChoices starts at 1 and menu item n maps
        // to entry n+1.
        ChoiceCount = 1;
        FrameWord(222, (ushort)town.PresentMakingIndex);
        Message("What shall we build in ").City(townIndex).Text("?\n ");
        // On the second page (state 2) the units are left out. Frame words 310 and 312 record the
        // entry count and the text length where the unit part ends, for the page cut below.
        if (PageState != 2) ListUnitChoices(participantIndex, townIndex);
        FrameWord(310, (ushort)ChoiceCount);
        FrameWord(312, Owner.Words.Length);
        FrameWord(6, 0);
        // Frame word 6 becomes 1 when the player enjoys wonder 15 and this city is on the
        // continent of the wonder's city; ListImprovementChoices then withholds improvements 19 to
        // 21.
        if (Owner.CityOperations.PlayerEnjoysWonderEffect(participantIndex, 15) != 0)
        {
            City wonderTown = Owner.World.Towns[Owner.World.MarvelTownIndex[15]];
            FrameWord(326, Owner.MapOperations.ObtainContinentIdentifier(wonderTown.Place.X, wonderTown.Place.Y));
            if (Owner.MapOperations.ObtainContinentIdentifier(town.Place.X, town.Place.Y) == FrameWord(326))
                FrameWord(6, 1);
        }
        // Improvements are listed only while DiagonalMarkers bit 4 is set; wonders are always
        // listed.
        if ((Owner.World.DiagonalMarkers & 4) != 0) ListImprovementChoices(participantIndex, townIndex);
        ListWonderChoices(participantIndex, townIndex);
        // Paging applies only to the human player's cities without condition bit 16 and with more
        // than 30 entries. From state 0 the list is rebuilt as a first page. In state 1 the text
        // is cut at the end of the units by writing "more..." there, and the first non-unit entry
        // becomes 99, so the menu shows the units plus "more...".
        if (participantIndex == Owner.World.PersonParticipantIndex
            && (town.ConditionMarker & 16) == 0 && ChoiceCount > 30)
        {
            if (PageState == 0)
            {
                PageState = 1;
                return true;
            }
            Owner.Runtime.CopyText((ushort)(FrameWord(312) + ScriptText), "more...\n");
            ChoiceEntry(FrameWord(310), 99);
        }
        // The second page ends in "more..." with code 98, which takes DecideProduction back to
        // state 1.
        if (PageState == 2)
        {
            Owner.Words.Append("more...\n");
            AddChoice(98);
        }
        return false;
    }

    // Unit choices: units whose tech the player knows and whose obsoleting tech it lacks;
    // units of movement class 2 only in a city with marker bit 2.
    private void ListUnitChoices(short participantIndex, short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        FrameWord(224, 0);
        // Kinds 0 to 27 are checked, with the loop counter kept in frame word 224 rather than a
        // local.
        while ((short)FrameWord(224) < 28)
        {
            sbyte unitKind = (sbyte)FrameWord(224);
            // && binds tighter than ||, so the wonder-17 and technology-27 test applies to kind 25
            // alone; a wonder-17 entry of -1 keeps kind 25 off the list.
            if ((unitKind != 25 || Owner.World.MarvelTownIndex[17] != -1 && PlayerKnowsTechnology(participantIndex, 27) != 0)
                && PlayerKnowsTechnology(participantIndex, (short)Tables.UnitKindWord(unitKind, 32)) != 0
                && PlayerKnowsTechnology(participantIndex, (short)Tables.UnitKindWord(unitKind, 12)) == 0
                && ((town.ConditionMarker & 2) != 0
                    || Tables.UnitKindWord(unitKind, 14) != 2))
            {
                // Unit records are 34 bytes from 4394. The name is taken from the record start,
                // then come the turns, then words 20, 22 and 16 after "ADM:".
                Owner.Words.Append((ushort)(4394 + unitKind * 34));
                ComposeProductionOption(townIndex, Tables.UnitKindWord(unitKind, 24));
                Owner.Words.Append(", ADM:");
                Owner.Words.Append(Owner.Runtime.IntegerToText((int)(short)Tables.UnitKindWord(unitKind, 20), 10));
                Owner.Words.Append("/");
                Owner.Words.Append(Owner.Runtime.IntegerToText((int)(short)Tables.UnitKindWord(unitKind, 22), 10));
                Owner.Words.Append("/");
                Owner.Words.Append(Owner.Runtime.IntegerToText((int)(short)Tables.UnitKindWord(unitKind, 16), 10));
                Owner.Words.Append(")\n ");
                AddChoice((ushort)unitKind);
            }
            FrameWord(224, (ushort)(FrameWord(224) + 1));
        }
    }

    // Improvement choices: the improvements this player's techs have unlocked, not yet in
    // the city, not blocked by a marker or tech; then wealth, research and food.
    private void ListImprovementChoices(short participantIndex, short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        // Indexes 1 to 24 are the improvements; the wonders follow from 25.
        FrameWord(224, 1);
        while ((short)FrameWord(224) <= 24)
        {
            short improvementIndex = (short)FrameWord(224);
            if (PlayerKnowsTechnology(participantIndex, Processor.PullSignedWord(Processor.SegmentData.Word, (ushort)(ImprovementRecord(improvementIndex) + 28))) != 0)
            {
                // Further rules below: 10 needs structure 4 unless building 5's technology is
                // unknown, and 12 likewise needs structure 5 unless building 6's is. 19 needs
                // structure 14, 20 needs condition bit 8, and 22 and up need wonder 19 built with
                // the participant's starship bit clear.
                FrameWord(330, town.StructureMarkersLow);
                FrameWord(328, town.StructureMarkersHigh);
                // The low and high structure words form one 32-bit set in which improvement i is
                // bit i-1. So improvements 19, 20 and 21 are high bits 0x4, 0x8 and 0x10, and the
                // 0x1c test allows at most one of the three per city.
                if (((FrameWord(328) << 16 | FrameWord(330)) & (1 << (improvementIndex - 1))) == 0
                    && (improvementIndex != 7 || (pickFrame!.FrameByte(330) & 1) == 0)
                    && (improvementIndex != 15 || !town.Has((CityStructure)15))
                    && (improvementIndex != 10 || town.Has((CityStructure)4)
                        || PlayerKnowsTechnology(participantIndex, (short)Tables.BuildingWord(5, 28)) == 0)
                    && (improvementIndex != 12 || town.Has((CityStructure)5)
                        || PlayerKnowsTechnology(participantIndex, (short)Tables.BuildingWord(6, 28)) == 0)
                    && (improvementIndex != 20 || (town.ConditionMarker & 8) != 0)
                    && (improvementIndex != 19 || town.Has((CityStructure)14))
                    && (!(improvementIndex >= 19 && improvementIndex <= 21) || FrameWord(6) == 0 && (town.StructureMarkersHigh & 0x1c) == 0)
                    && (improvementIndex <= 21 || Owner.World.MarvelTownIndex[19] != -1 && (Owner.World.StarshipMarkers & (1 << participantIndex)) == 0))
                {
                    Owner.Words.Append(ImprovementRecord(improvementIndex));
                    ComposeProductionOption(townIndex, Processor.PullWord(Processor.SegmentData.Word, (ushort)(ImprovementRecord(improvementIndex) + 24)));
                    Owner.Words.Append(")\n ");
                    // Improvements and wonders are stored as negative codes, e.g. improvement 5 as
                    // 65531 (-5), which keeps them apart from unit kinds 0 to 27.
                    AddChoice((ushort)(0 - improvementIndex));
                }
            }
            FrameWord(224, (ushort)(FrameWord(224) + 1));
        }
        // The three extra items carry codes 65436, 65435 and 65434 (-100, -101, -102); Food's
        // technology is the fixed index 12 rather than a building record.
        short wealthTech = (short)Tables.BuildingWord(10, 28);
        if (PlayerKnowsTechnology(participantIndex, wealthTech) != 0) { Owner.Words.Append("Wealth\n "); AddChoice(65436); }
        short researchTech = (short)Tables.BuildingWord(12, 28);
        if (PlayerKnowsTechnology(participantIndex, researchTech) != 0) { Owner.Words.Append("Research\n "); AddChoice(65435); }
        short foodTech = 12;
        if (PlayerKnowsTechnology(participantIndex, foodTech) != 0) { Owner.Words.Append("Food\n "); AddChoice(65434); }
    }

    // Wonder choices: wonders whose tech is known and that nobody has built yet.
    private void ListWonderChoices(short participantIndex, short townIndex)
    {
        // Wonder i, from 25 to 45, uses record i, and its built entry is MarvelTownIndex[i - 24],
        // covering wonders 1 to 21.
        FrameWord(224, 25);
        do
        {
            short wonderIndex = (short)FrameWord(224);
            if (PlayerKnowsTechnology(participantIndex, Processor.PullSignedWord(Processor.SegmentData.Word, (ushort)(ImprovementRecord(wonderIndex) + 28))) != 0
                && Owner.World.MarvelTownIndex[wonderIndex - 24] == -1)
            {
                Owner.Words.Append(ImprovementRecord(wonderIndex));
                ComposeProductionOption(townIndex, Processor.PullWord(Processor.SegmentData.Word, (ushort)(ImprovementRecord(wonderIndex) + 24)));
                Owner.Words.Append(")\n ");
                AddChoice((ushort)(0 - wonderIndex));
            }
            FrameWord(224, (ushort)(FrameWord(224) + 1));
        } while ((short)FrameWord(224) <= 45);
    }

    // Gathers the landmass approach, the food surplus and the troops built and in production
    // on the city's landmass; may settle the pick at once.
    private ushort? AssessCityNeeds(short participantIndex, short townIndex)
    {
        Player player = Owner.World.Participants[participantIndex];
        City town = Owner.World.Towns[townIndex];
        // Frame word 318 keeps the city's continent and 322 the player's approach on that
        // landmass. 316 is a flag set for approach 1 or 2, or for approach 5 while
        // Turn.LateGameNudge is set.
        FrameWord(318, Owner.MapOperations.ObtainContinentIdentifier(town.Place.X, town.Place.Y));
        FrameWord(322, (ushort)player.Landmasses[FrameWord(318)].Approach);
        short approach = (short)FrameWord(322);
        FrameWord(316, (ushort)(approach is 1 or 2 ? 1 : 0));
        if (Turn.LateGameNudge != 0 && (short)FrameWord(322) == 5) FrameWord(316, 1);
        // Food surplus in frame word 2: food less settler upkeep (doubled above regime 1) less
        // twice the city size. Example: food 14, one settler under regime 2 costing 2 and size 5
        // costing 10 leave a surplus of 2.
        short serviceSlots = (short)((player.RegimeKind > 1 ? 2 : 1) * (short)CityTurn.Settlers);
        FrameWord(2, (ushort)((short)CityTurn.Food - serviceSlots - (town.TrueExtent << 1)));
        FrameWord(224, 0);
        // Per unit kind: table 282 starts at 1 and counts other cities on the landmass building
        // that kind; table 68 starts at 0 and counts the units there.
        while ((short)FrameWord(224) < 28)
        {
            int idx = (short)FrameWord(224);
            FrameWord(TableWord(282, idx), 1);
            FrameWord(TableWord(68, idx), 0);
            FrameWord(224, (ushort)(FrameWord(224) + 1));
        }
        // TroopTally is saved and then rebuilt from scratch for the scoring; the callers put the
        // saved value back.
        FrameWord(320, (ushort)player.TroopTally);
        player.TroopTally = 0;
        FrameWord(74, 0);
        do
        {
            City scan = Owner.World.Towns[FrameWord(74)];
            if (scan.ConditionMarker != 255 && scan.ParticipantIndex == participantIndex
                && Owner.MapOperations.ObtainContinentIdentifier(scan.Place.X, scan.Place.Y) == FrameWord(318))
            {
                // The city being decided is left out so that its own current build doesn't count.
                if (scan.PresentMakingIndex >= 0 && (short)FrameWord(74) != townIndex)
                {
                    int slot = TableWord(282, scan.PresentMakingIndex);
                    FrameWord(slot, (ushort)(FrameWord(slot) + 1));
                }
                FrameWord(284, 0);
                while ((short)FrameWord(284) < 2)
                {
                    // Each city holds two unit bytes; 255 is an empty slot, and the low six bits
                    // of a held byte select the table-68 entry.
                    byte held = (byte)scan.Unfamiliar[FrameWord(284)];
                    pickFrame!.SetFrameByte(330, held);
                    if (held != 255)
                    {
                        player.TroopTally++;
                        int slot = TableWord(68, held & 63);
                        FrameWord(slot, (ushort)(FrameWord(slot) + 1));
                    }
                    FrameWord(284, (ushort)(FrameWord(284) + 1));
                }
            }
            FrameWord(74, (ushort)(FrameWord(74) + 1));
        } while ((short)FrameWord(74) < 128);
        // Every existing unit adds to TroopTally wherever it stands, but only those on this
        // continent go into table 68.
        FrameWord(224, 0);
        do
        {
            short serial = (short)FrameWord(224);
            if (troops.Pull(participantIndex, serial, 3) != 0xff)
            {
                player.TroopTally++;
                if (Owner.MapOperations.ObtainContinentIdentifier(
                        troops.PullSigned(participantIndex, serial, 1),
                        troops.PullSigned(participantIndex, serial, 2)) == FrameWord(318))
                {
                    int slot = TableWord(68, troops.TroopKind(participantIndex, serial));
                    FrameWord(slot, (ushort)(FrameWord(slot) + 1));
                }
            }
            FrameWord(224, (ushort)(serial + 1));
        } while ((short)FrameWord(224) < 128);
        // A computer participant with no counted units and regime 1 or lower is given code 1 at
        // once.
        if (player.TroopTally == 0 && participantIndex != Owner.World.PersonParticipantIndex
            && player.RegimeKind <= 1) return 1;
        // Participant 0 takes one of two fixed items.
        if (participantIndex == 0)
            return (ushort)((Processor.PullByte(14194, 1312) & 0x07) != 0 ? 7 : 3);
        return null;
    }

    // Marks whether the city lacks defenders: 2 with no unit at all, 1 with too few
    // for its size and the landmass approach.
    private void AssessCityDefence(short participantIndex, short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        // ScoreUnitChoice reads frame word 8; a non-zero value limits the choice to kinds whose
        // word 30 is 2. Example: size 9 with flag 316 set needs 9/4+1 = 3 defenders, so two
        // flagged units give 1.
        FrameWord(8, 0);
        FrameWord(224, Owner.MapOperations.ObtainUnitAtTile(town.Place.X, town.Place.Y));
        if (FrameWord(224) == 65535) FrameWord(8, 2);
        else
        {
            short defenders = (short)Owner.UnitOperations.CountUnitsWithFlagInStack(participantIndex, (short)FrameWord(224), 2);
            if ((short)(town.TrueExtent / 4 + FrameWord(316)) > defenders) FrameWord(8, 1);
        }
    }

    // Scores every listed choice (lower is better) and keeps the best overall (324/76),
    // the best of the other items (72/304) and the best of units 0..25 (12/286).
    private void ScoreProductionChoices(short participantIndex, short townIndex)
    {
        // Best scores start at 999 and indexes at 65535. Because the comparisons are strict, a
        // choice left at 999 or 0x3fff is never kept, and among equal scores the earliest entry
        // wins.
        FrameWord(286, 999);
        FrameWord(304, 999);
        FrameWord(76, 999);
        FrameWord(12, 65535);
        FrameWord(72, 65535);
        FrameWord(224, 1);
        while ((short)FrameWord(224) < ChoiceCount)
        {
            FrameWord(70, ChoiceEntry((short)FrameWord(224)));
            short choice = (short)FrameWord(70);
            bool scored = true;
            // Kind 23 is never scored. Kinds 26 and 27, the improvements and the wonders go to
            // ScoreImprovementChoice unless they count as a special project.
            if (choice >= 0 && choice < 26)
                scored = choice != 23 && ScoreUnitChoice(participantIndex, townIndex, choice);
            else if (!SpecialProjects.IsSpecialProject((sbyte)choice))
                ScoreImprovementChoice(participantIndex, townIndex, choice);
            if (scored)
            {
                if (Score < (short)FrameWord(76))
                {
                    FrameWord(324, FrameWord(224));
                    FrameWord(76, FrameWord(308));
                }
                if (choice < 0 || choice >= 26)
                {
                    if (Score < (short)FrameWord(304))
                    {
                        FrameWord(304, (ushort)Score);
                        FrameWord(72, FrameWord(224));
                    }
                }
                else if (Score < (short)FrameWord(286))
                {
                    FrameWord(286, (ushort)Score);
                    FrameWord(12, FrameWord(224));
                }
            }
            FrameWord(224, (ushort)(FrameWord(224) + 1));
        }
    }

    // Scores a choice other than units 0..25; lower is better.
    private void ScoreImprovementChoice(short participantIndex, short townIndex, short choice)
    {
        City town = Owner.World.Towns[townIndex];
        short shields = (short)CityTurn.Shields;
        short trade = (short)CityTurn.Trade;
        // Each case is 27 minus the code. Unit 27 is case 0, unit 26 case 1, and improvement i
        // (code -i) case 27+i, so case 29 is improvement 2 and case 49 improvement 22. Wonders
        // land above 49 and keep 999.
        Score = 999;
        FrameWord(306, 0);
        switch (27 - choice)
        {
            // Scored only when the third trade-route slot is free: 10 less half the trade, plus 2
            // for each other used slot, at least 3. Example: trade 12 with one route gives 10-6+2
            // = 6.
            case 0:
                if ((byte)town.CommerceTownIndices[2] == 255)
                {
                    Score = (short)(-(CentralProcessor.SignedQuotient(trade, 2) - 10));
                    if ((byte)town.CommerceTownIndices[0] != 255) Score += 2;
                    if ((byte)town.CommerceTownIndices[1] != 255) Score += 2;
                    if (Score < 3) Score = 3;
                }
                if (participantIndex == Owner.World.PersonParticipantIndex
                    && (town.ConditionMarker & 16) != 0) Score = 999;
                break;
            case 1:
                ScoreDiplomatChoice(participantIndex);
                break;
            // Frame word 306 is compared with the approach flag below, giving a factor of 10 when
            // they match and 20 when not; these two items therefore favour landmasses with the
            // flag set, the rest those without it.
            case 29: Score = 5; FrameWord(306, 1); break;
            case 30: Score = (short)(shields < 3 ? 8 : 4); break;
            // Condition bit 1 gives some cases a negative score, which beats every positive one.
            case 31: if ((town.ConditionMarker & 1) != 0) Score = -4; break;
            case 32: Score = (short)(-(CentralProcessor.SignedQuotient(trade, 2) - 10)); if ((town.ConditionMarker & 1) != 0) Score = -3; break;
            case 33: case 37: Score = (short)(-(CentralProcessor.SignedQuotient(trade, 3) - 10)); break;
            case 34: Score = (short)(-((short)CityTurn.Corruption * 2 - 12)); break;
            case 35: Score = (short)(-(town.TrueExtent / 2 - 10)); if (town.Has((CityStructure)0)) Score -= 4; FrameWord(306, 1); break;
            case 36: short food = CentralProcessor.SignedQuotient((short)FrameWord(2), 2); short extent = town.TrueExtent;
                if ((short)(10 - food) <= extent) Score = (short)(-(extent + food - 14)); break;
            case 38: if ((town.ConditionMarker & 1) != 0) Score = -2; break;
            case 39: Score = (short)(-(CentralProcessor.SignedQuotient(trade, 4) - 10)); break;
            case 41: if ((town.ConditionMarker & 1) != 0) Score = -1; break;
            case 42: case 47: Score = (short)(-(CentralProcessor.SignedQuotient(shields, 2) - 13)); break;
            case 43: case 45: case 48: Score = (short)(-(CentralProcessor.SignedQuotient(shields, 8) - 12)); break;
            case 46: Score = (short)(-(CentralProcessor.SignedQuotient(shields, 5) - 12)); break;
            case 49: short starshipSlot = (short)Owner.World.PersonParticipantIndex;
                if (((1 << participantIndex) + (1 << starshipSlot) & Owner.World.StarshipMarkers) == 0)
                    Score = (short)((Owner.World.StarshipMarkers & (1 << (starshipSlot + 8))) != 0 ? 2 : 4);
                break;
        }
        // Scores of 400 or more become 0x3fff. Others are scaled by 10 when frame words 316 and
        // 306 match, else by 20, then by 3 over the leader word plus 3. Example: 4 becomes 40, and
        // with leader word 1, 120/4 = 30; structure 1 then adds a quarter, giving 37.
        if (Score >= 400) Score = 0x3fff;
        else
        {
            short advisorFactor = (short)(FrameWord(316) == FrameWord(306) ? 10 : 20);
            Score = (short)(advisorFactor * Score);
            short leaderBias = (short)(Tables.LeaderWord(Owner.World.Participants[participantIndex].ChiefVisuals, 52) + 3);
            Score = CentralProcessor.SignedQuotient((short)(3 * Score), leaderBias);
        }
        if (town.Has((CityStructure)1))
            Score += CentralProcessor.SignedQuotient(Score, 4);
    }

    private void ScoreDiplomatChoice(short participantIndex)
    {
        short personIndex = Owner.World.PersonParticipantIndex;
        // The score stays 999 when there is no human player index above 0, when relation bit 2 is
        // set toward the human, or when kind 27 is already being made.
        if (personIndex <= 0 || (Owner.World.Participants[participantIndex].Relations[personIndex] & 2) != 0
            || Owner.World.Participants[participantIndex].TroopsInsideMaking[27] > 0) return;
        // Frame word 74 keeps a marker-word index drawn with DrawInteger(5). The check below asks
        // whether the human knows anything in that word that this participant lacks, and only
        // participants in Turn.HumanContinentAttackers get that far.
        FrameWord(74, (ushort)Owner.Runtime.Dice.DrawInteger(5));
        if (((1 << participantIndex) & Turn.HumanContinentAttackers) == 0) return;
        ushort markers = Owner.World.Participants[participantIndex].FoundScienceMarkers[FrameWord(74)];
        if ((ushort)(Owner.World.Participants[personIndex].FoundScienceMarkers[FrameWord(74)] | markers) == markers) return;
        // Example: 20 technologies against the human's 24 gives 20-24+10 = 6; the result stays
        // within 5..10.
        Score = (short)Owner.Helpers.ClampValue(Owner.World.Participants[participantIndex].FoundScienceTally - Owner.World.Participants[personIndex].FoundScienceTally + 10, 5, 10);
    }

    // Scores a unit choice from its record and the troop counts; false leaves it out of
    // the running.
    private bool ScoreUnitChoice(short participantIndex, short townIndex, short choice)
    {
        Player player = Owner.World.Participants[participantIndex];
        City town = Owner.World.Towns[townIndex];
        sbyte kind = (sbyte)choice;
        // Kind 0 is dropped when the food surplus is at most 1 (at most 2 above regime 1) and
        // either the player already has one or another city on the landmass builds one, shown by
        // table 282 rising above its base of 1.
        if (choice == 0
            && (player.RegimeKind <= 1 ? 1 : 2) >= (short)FrameWord(2)
            && (player.LiveTroops[0] != 0 || (short)FrameWord(282) > 1)) return false;
        if (choice == 1 && player.RegimeKind > 1) return false;
        // Kind 25 stops at four live units or when the participant's word at 54074 + 56×index is 2
        // or more. Kind 14 stops at half the human's word at 46044 + 56×index, or when relation
        // bit 2 is set toward the human.
        if (choice == 25
            && (player.LiveTroops[25] >= 4 || (short)Processor.PullWord(Processor.SegmentData.Word,
                (ushort)(participantIndex * 56 + 54074)) >= 2))
            return false;
        if (choice == 14)
        {
            short review = CentralProcessor.SignedQuotient((short)Processor.PullWord(
                Processor.SegmentData.Word, (ushort)(Owner.World.PersonParticipantIndex * 56 + 46044)), (short)2);
            if ((short)(player.LiveTroops[(int)choice] + player.TroopsInsideMaking[(int)choice]) >= review
                || (player.Relations[Owner.World.PersonParticipantIndex] & 2) != 0) return false;
        }
        // Kinds with word 14 equal to 0 score by their presence on the landmass: twice the
        // building count plus the units there, e.g. 2×2+3 = 7. Other kinds need an Assault of at
        // least 8 and score Assault × (2×making + live) / (TroopTally+1), e.g. 10×4/10 = 4.
        if (Tables.UnitKindWord(kind, 14) == 0)
            Score = (short)((FrameWord(TableWord(282, choice)) << 1) + FrameWord(TableWord(68, choice)));
        else
        {
            if (player.Landmasses[FrameWord(318)].Assault < 8) return false;
            short built = (short)((player.TroopsInsideMaking[(int)choice] << 1) + player.LiveTroops[(int)choice]);
            Score = CentralProcessor.SignedQuotient((short)(player.Landmasses[FrameWord(318)].Assault * built), (short)(player.TroopTally + 1));
        }
        // With a defence need only kinds whose word 30 is 2 stay, and the score becomes 2 / need:
        // 2 for too few defenders and 1 for none.
        if (FrameWord(8) != 0)
        {
            if (Tables.UnitKindWord(kind, 30) != 2) return false;
            Score = CentralProcessor.SignedQuotient((short)2, (short)FrameWord(8));
        }
        // A word 30 other than 0 and 2 doubles the score, and doubles it again when it differs
        // from the landmass approach. Word-30 kind 5 units need approach 5 and are then scaled by
        // 3/2.
        ushort movement = Tables.UnitKindWord(kind, 30);
        if (movement != 2 && movement != 0)
        {
            Score <<= 1;
            if (FrameWord(322) != movement) Score <<= 1;
        }
        if (Tables.UnitKindWord(kind, 30) == 5)
        {
            if (FrameWord(322) != 5) return false;
            Score = CentralProcessor.SignedQuotient((short)(3 * Score), (short)2);
        }
        // Final weighting: power × (price+2) × score over (word20+word22)×(word16+1). Power is 16,
        // or for kind 0 it is 6 less the leader word (4 less it with structure 2). Example: 16 × 4
        // × 7 / (3 × 2) = 74.
        int power = choice != 0 ? 16 : (short)((town.Has((CityStructure)2) ? 4 : 6) - Tables.LeaderWord(player.ChiefVisuals, 52));
        short extra = (short)(power * (short)(Tables.UnitKindWord(kind, 24) + 2) * Score);
        short denominator = (short)((short)(Tables.UnitKindWord(kind, 20) + Tables.UnitKindWord(kind, 22))
            * (short)(Tables.UnitKindWord(kind, 16) + 1));
        Score = CentralProcessor.SignedQuotient(extra, denominator);
        // Later doublings: word 30 of 3 multiplies by 4 with the approach flag set, else by 2;
        // word 14 of 1 by 2; more than 120 troops by 4. Another ×2 applies when not at war, or
        // when a city without the flag has no more shields than special slots (&& binds tighter
        // than ||).
        if (Tables.UnitKindWord(kind, 30) == 3)
            Score = (short)((FrameWord(316) != 0 ? 4 : 2) * Score);
        if (Tables.UnitKindWord(kind, 14) == 1) Score <<= 1;
        if (player.TroopTally > 120) Score <<= 2;
        if (FrameWord(316) == 0 && (short)CityTurn.Shields <= (short)CityTurn.SpecialSlots || Turn.PlayerAtWar == 0)
            Score <<= 1;
        return true;
    }

    // A computer player takes its best-scored choice; a human player's city with marker
    // bit 16 takes the best other item or choice 99; otherwise the advisors speak once and
    // the menu is shown.
    private ushort? DecideProduction(short participantIndex, short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        // TroopTally gets back the value saved before AssessCityNeeds recounted it.
        Owner.World.Participants[participantIndex].TroopTally = (short)FrameWord(320);
        // A computer city whose current build byte is 255 gets 65535; any other takes the best
        // overall entry.
        if (!Owner.World.IsHuman(participantIndex))
            return (byte)town.PresentMakingIndex == 255 ? (ushort)65535 : ChoiceEntry((short)FrameWord(324));
        // A human city with condition bit 16 decides without the menu: the best non-unit item when
        // one scored 500 or less, else code 99.
        if ((town.ConditionMarker & 16) != 0)
            return FrameWord(72) != 65535 && (short)FrameWord(304) <= 500
                ? ChoiceEntry((short)FrameWord(72)) : (ushort)99;
        // Advice is shown once per pick when preference bit 1 is set, with the word at
        // Screen.Box+16 set to 2 while the dialogs are up and to 1 after. Because the dialogs
        // replace Owner.Words, returning null sends the loop back to rebuild the menu text.
        if ((Owner.World.SessionPreferenceMarkers & 1) != 0 && AdvisorsShown == 0)
        {
            Processor.EmitWord(Processor.SegmentData.Word, (ushort)(Screen.Box + 16), 2);
            if (FrameWord(12) != 65535) ShowProductionAdvice((short)FrameWord(12), "Military Advisor:\n", 8836, 8);
            if (FrameWord(72) != 65535) ShowProductionAdvice((short)FrameWord(72), "Domestic Advisor:\n", 8867, 164);
            AdvisorsShown = 1;
            Processor.EmitWord(Processor.SegmentData.Word, (ushort)(Screen.Box + 16), 1);
            return null;
        }
        // The same word is set to 2 for long or paged menus and put back to 1 after a normal pick.
        if (ChoiceCount > 20 || PageState != 0)
            Processor.EmitWord(Processor.SegmentData.Word, (ushort)(Screen.Box + 16), 2);
        Menu.Footer = 1;
        ushort pick = Owner.Dialogs.ShowMenu(ScriptText, 80, 8, 1);
        // A cancel gives 65535 and sets LastPickCancelled; menu item n reads entry n+1 into Score.
        LastPickCancelled = pick == 65535;
        Score = (short)ChoiceEntry(pick + 1);
        // Codes 99 and 98 are the "more..." entries: they switch the page, and the loop rebuilds
        // the list.
        if ((ushort)Score == 99)
        {
            PageState = 2;
            return null;
        }
        if ((ushort)Score == 98)
        {
            PageState = 1;
            return null;
        }
        Processor.EmitWord(Processor.SegmentData.Word, (ushort)(Screen.Box + 16), 1);
        // With no help topic the code is the result. With one, the encyclopedia page of the unit
        // (mode 2), or of the improvement or wonder with the code negated (mode 1), is shown
        // between a screen save and restore, RedrawRequest is raised and the menu comes back.
        if (Menu.HelpTopic == 0) return (ushort)Score;
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        Turn.CivilopediaWithoutPictures = 1;
        if (Score >= 0) Owner.Encyclopedia.ShowCivilopediaRecord((ushort)Score, 2);
        else Owner.Encyclopedia.ShowCivilopediaRecord((ushort)(0 - Score), 1);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
        MapView.RedrawRequest = 1;
        return null;
    }

    // An advisor's suggestion: the advice text then the item text in a picture-less
    // advisor dialog.
    private void ShowProductionAdvice(short entryIndex, string advisor, ushort documentAddress, int horizontalLocation)
    {
        // Special projects get no advice. A unit's name comes from its 34-byte record and an
        // improvement's or wonder's from ImprovementRecord of the negated code; the name fills
        // code slot 3 and follows a "*" in the loaded text.
        Score = (short)ChoiceEntry(entryIndex);
        if (SpecialProjects.IsSpecialProject((sbyte)Score)) return;
        ushort itemRecord;
        if (Score >= 0) itemRecord = (ushort)(4394 + 34 * Score);
        else itemRecord = ImprovementRecord(0 - Score);
        string itemText = Processor.PullText(CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, itemRecord));
        Owner.Words.Set(advisor);
        Owner.BlockText.LoadTextFromFile((GameText)documentAddress, "*" + itemText);
        Owner.Codes.Set(3, itemText);
        Owner.BlockText.ReflowText();
        Owner.BlockText.ArrangeTextRow(50);
        Screen.DialogNeedsRedraw = 1;
        Owner.Dialogs.ShowMenu(ScriptText, horizontalLocation, 160, 1);
    }

    // Picks a technology for the participant to gain and returns it; participant 0 gets none.
    public ushort UncoverTechnology(short participantIndex, short firstParticipantIndex)
    {
        using JournalScope journal = Processor.Journal.Scope($"UncoverTechnology({participantIndex}, {firstParticipantIndex})");

        return participantIndex != 0 ? UncoverTechnologyOf(participantIndex, firstParticipantIndex) : (ushort)0xffff;
    }

    public void EarnTechnology(short participantIndex, short scienceIndex, short firstParticipantIndex)
    {
        using JournalScope journal = Processor.Journal.Scope($"EarnTechnology({participantIndex}, {scienceIndex}, {firstParticipantIndex})");

        // A technology that is already known changes nothing, which ends the nested call made from
        // ApplyTechnology.
        if (PlayerKnowsTechnology(participantIndex, scienceIndex) != 0) return;
        // Technology 71 is never written to the markers, so it can be gained again. Any other sets
        // bit index & 15 of word index >> 4, e.g. 37 sets bit 5 of word 2, and the source is
        // recorded.
        if (scienceIndex != 71)
        {
            Owner.World.Participants[participantIndex].FoundScienceMarkers[scienceIndex >> 4] |= (ushort)(1 << (scienceIndex & 15));
            Owner.World.Participants[participantIndex].ScienceObtainedSince[scienceIndex] = firstParticipantIndex;
        }
        // In round 0 the gain is recorded silently, with no tally, announcement or effects.
        if (Owner.World.RoundTally == 0) return;
        Owner.World.Participants[participantIndex].FoundScienceTally++;
        // AnnounceTechnology runs before ApplyTechnology, so the emissary's ScienceLeadingFoundVia
        // test still sees the state from before this gain.
        AnnounceTechnology(participantIndex, scienceIndex, firstParticipantIndex);
        ApplyTechnology(participantIndex, scienceIndex);
    }

    public ushort PlayerKnowsTechnology(short participantIndex, short scienceIndex) =>
        ScienceRules.PlayerKnowsTechnology(
            Owner.World.Participants[participantIndex].FoundScienceMarkers, participantIndex, scienceIndex)
            ? (ushort)1 : (ushort)0;

    // The research weight of a technology from its two prerequisites and the leader's
    // science bias.
    public ushort ObtainTechnologyInformation(short participantIndex, ushort scienceIndex)
    {
        using JournalScope journal = Processor.Journal.Scope($"ObtainTechnologyInfo({participantIndex}, {scienceIndex})");

        // The two prerequisites are signed bytes at 2826 + 2×index and the byte after it;
        // ScienceRules turns them and leader word 52 into the weight.
        sbyte firstPrerequisite = (sbyte)Processor.PullByte(Processor.SegmentData.Word, (ushort)(scienceIndex * 2 + 2826));
        sbyte secondPrerequisite = (sbyte)Processor.PullByte(Processor.SegmentData.Word, (ushort)(scienceIndex * 2 + 2827));
        int owner = Owner.World.Participants[participantIndex].ChiefVisuals;
        short bias = (short)Tables.LeaderWord(owner, 52);
        return ScienceRules.CalculateTechnologyInformation(firstPrerequisite, secondPrerequisite, bias);
    }

    // Draws a weighted random researchable technology; the human player then chooses the
    // next research, while another participant gains the drawn one (on the easiest level
    // sometimes not, when the human player lacks it).
    private ushort UncoverTechnologyOf(short participantIndex, short firstParticipantIndex)
    {
        short personIndex = Owner.World.PersonParticipantIndex;
        Player personPlayer = Owner.World.Participants[personIndex];
        // Each researchable technology draws with DrawInteger of four times its weight, and the
        // highest draw wins, with equal draws keeping the earlier index. The human's current
        // research is passed over for the human. Both start at -1, so -1 means nothing was
        // researchable.
        short bestScience = unchecked((short)(-1));
        short bestValue = unchecked((short)(-1));
        for (short science = 0; science < 72; science++)
        {
            if (!MayResearch(participantIndex, science)) continue;
            short drawn = (short)Owner.Runtime.Dice.DrawInteger(
                (ushort)(ObtainTechnologyInformation(participantIndex, (ushort)science) << 2));
            if (drawn <= bestValue) continue;
            if (science == personPlayer.PresentInquiryIndex && participantIndex == personIndex) continue;
            bestValue = drawn;
            bestScience = science;
        }
        // For the human after round 0, the draw only becomes the Science Advisor's recommendation
        // and the menu decides; in round 0 the human gains it like any other participant.
        if (participantIndex == personIndex && Owner.World.RoundTally != 0)
            return ChooseNextResearch(participantIndex, firstParticipantIndex, bestScience);
        // On hardness tier 0, after round 0, a drawn technology the human lacks is withheld from a
        // computer participant when DrawInteger(2) is not 0, and 65535 is returned.
        if (Owner.World.RoundTally != 0 && Owner.World.HardnessTier == 0
            && PlayerKnowsTechnology(personIndex, bestScience) == 0
            && Owner.Runtime.Dice.DrawInteger(2) != 0) return 65535;
        // After a gain the participant's city production is refreshed; an empty draw returns -1 as
        // 65535.
        if (bestValue != -1)
        {
            EarnTechnology(participantIndex, bestScience, firstParticipantIndex);
            Owner.Computer.RefreshCityProduction(participantIndex, 65535);
        }
        return (ushort)bestScience;
    }

    private bool MayResearch(short participantIndex, short scienceIndex)
    {
        // A technology is researchable when it is unknown and both prerequisites are known; the
        // prerequisites are read from the 22-byte records at 1262 and 1263.
        if (PlayerKnowsTechnology(participantIndex, scienceIndex) != 0) return false;
        ushort recordWord = (ushort)(scienceIndex * 22);
        return PlayerKnowsTechnology(participantIndex, (sbyte)Processor.PullGlobalByte((ushort)(recordWord + 1262))) != 0
            && PlayerKnowsTechnology(participantIndex, (sbyte)Processor.PullGlobalByte((ushort)(recordWord + 1263))) != 0;
    }

    // The human player's research choice: first the discovery of what was being researched,
    // then the menu, with the Science Advisor's recommendation when asked for, until a
    // choice is taken. With nothing left to research, Future Technology is pursued.
    private ushort ChooseNextResearch(short participantIndex, short firstParticipantIndex, short pick)
    {
        // choiceList keeps the menu order across passes so that a repeat shows the same entries.
        Player player = Owner.World.Participants[Owner.World.PersonParticipantIndex];
        ushort[] choiceList = new ushort[72];
        bool again = false;
        while (true)
        {
            // AnnounceDiscovery clears PresentInquiryIndex to -1, so the discovery is announced
            // only on the first pass even when a help request makes the loop repeat.
            if (player.PresentInquiryIndex != -1) AnnounceDiscovery(participantIndex, firstParticipantIndex);
            if (Owner.World.Participants[participantIndex].FoundScienceTally <= 1)
                Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicFirstCivilization, false);
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            Owner.Startup.ShowMouseCursor();
            // The recommendation appears only with preference bit 1, a drawn technology and
            // hardness tier 0.
            if ((Owner.World.SessionPreferenceMarkers & 1) != 0 && pick != -1 && Owner.World.HardnessTier == 0) RecommendResearch(pick);
            ushort choice = ListResearchChoices(participantIndex, again, choiceList);
            Screen.DialogStyle = 6;
            // An empty list means nothing is left, so Future Technology with the next number is
            // appended to the heading, the research is set to 71 and 72 is returned.
            if (choice == 0)
            {
                Owner.Words.Append(" Future Technology ");
                Owner.Words.Append(Owner.Runtime.IntegerToText((int)(short)(player.ComingScienceTally + 1), 10));
                Owner.Words.Append("\n");
                Owner.TurnHooks.ShowDialog(ScriptText, 100, 80);
                player.PresentInquiryIndex = 71;
                return 72;
            }
            Menu.Footer = 1;
            ushort picked = Owner.Dialogs.ShowMenu(ScriptText, 80, 64, 1);
            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Startup.ShowMouseCursor();
            // A cancel takes the first entry.
            if (picked == 65535) picked = 0;
            ushort choice2 = choiceList[picked];
            // Without a help request the choice becomes the research. With one, its encyclopedia
            // page is shown, the main screen is repainted and the same list is offered again.
            if (Menu.HelpTopic == 0)
            {
                player.PresentInquiryIndex = (short)choice2;
                return choice2;
            }
            Owner.Encyclopedia.ShowCivilopediaRecord(choice2, 0);
            Owner.TurnHooks.RepaintMainScreen();
            again = true;
        }
    }

    // The announcement of the researched technology, with the discovery picture when the
    // disk is available and pictures are enabled, else the newspaper; then the technology
    // is gained.
    private void AnnounceDiscovery(short participantIndex, short firstParticipantIndex)
    {
        short personIndex = Owner.World.PersonParticipantIndex;
        Player personPlayer = Owner.World.Participants[personIndex];
        // The first prerequisite of the current research selects the icon in ShowDiscoveryPicture.
        short first = (short)Owner.Encyclopedia.ObtainFirstPrerequisite((ushort)personPlayer.PresentInquiryIndex);
        // The picture path needs research other than 71, FirstMissingDisk over 3, disk 1 granted
        // and preference bit 8. The disk request is made only when the earlier tests pass, because
        // && stops at the first false.
        bool advanced = personPlayer.PresentInquiryIndex != 71 && (short)Files.FirstMissingDisk > 3
            && Owner.Startup.AskForDisk(1, 0) != 0 && (Owner.World.SessionPreferenceMarkers & 8) != 0;
        // Knowing technology 54 switches to the second picture and palette.
        bool reached = PlayerKnowsTechnology(personIndex, 54) != 0;
        string pictureName = reached ? "discovr2.pic" : "discovr1.pic";
        if (advanced)
        {
            // The cursor stays hidden and hue cycling stopped until ShowDiscoveryPicture restores
            // both.
            Owner.Startup.HideMouseCursor();
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, pictureName, 0);
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
            Owner.Helpers.HaltHueCycling();
            Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, pictureName, 1);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        }
        Message(Tables.CivilizationName((ushort)participantIndex))
            .Text(PlayerKnowsTechnology(personIndex, 20) != 0 ? (ushort)8908 : (ushort)8920)
            .Text("\ndiscover the secret\nof ")
            .Text(GameTables.TechnologyText(personPlayer.PresentInquiryIndex));
        // For 71 the Future Technology count goes up here, and the new value is shown.
        if (personPlayer.PresentInquiryIndex == 71)
        {
            Owner.Words.Append(" ");
            personPlayer.ComingScienceTally++;
            Owner.Words.Append(Owner.Runtime.IntegerToText(personPlayer.ComingScienceTally, 10));
        }
        Owner.Words.Append("!\n");
        Owner.Services.PerformSound(Tables.LeaderWord(Owner.World.Participants[participantIndex].ChiefVisuals, 56), 3);
        if (advanced) ShowDiscoveryPicture(first, reached);
        else Owner.Paper.ShowNewspaper(-1);
        // The gain follows the announcement, and the research slot is cleared last.
        EarnTechnology(participantIndex, personPlayer.PresentInquiryIndex, firstParticipantIndex);
        Owner.Services.PerformSound(1, 0);
        personPlayer.PresentInquiryIndex = -1;
    }

    // The discovery picture: the text box, then the technology's icon from its icon page
    // (iconpg1.pic and following, nine icons a page) with the matching palette.
    private void ShowDiscoveryPicture(short first, bool advanced)
    {
        // The flag passed in is whether technology 54 is known; it sets the typeface and the
        // dialog's row, 25 or 1.
        if (!advanced) DrawingBox.TypefaceIndex = 6;
        Screen.DialogNeedsRedraw = 1;
        Owner.Dialogs.ShowMenu(ScriptText, 96, (int)(advanced ? 25 : 1), 1);
        DrawingBox.TypefaceIndex = 1;
        // Character 6 of the file name is raised by the page number, index / 9; e.g. 14 gives
        // "iconpg2.pic".
        Owner.Words.Set("iconpg1.pic");
        Owner.Words[6] = (byte)(Owner.Words[6] + CentralProcessor.SignedQuotient(first, 9));
        Owner.Startup.AskForDisk(3, 1);
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, (GameText)ScriptText, 0);
        Owner.Startup.AskForDisk(0, 1);
        // Icons lie three by three on a page, 111 by 69 apart. For 14, column 14 % 3 = 2 gives x
        // 223 and row 14 % 9 / 3 = 1 gives y 70, and the 110×68 cell is drawn at x 174.
        Owner.Encyclopedia.DrawIcon((ushort)(first % 3 * 111 + 1), (ushort)(first % 9 / 3 * 69 + 1), 110, 68, 174, advanced ? (ushort)87 : (ushort)96);
        // In a graphics mode both palettes are loaded into the buffers at 49622 and 50622, 255
        // bytes are copied from 6 past the second buffer to 6 past the first, and colours are
        // loaded from the second buffer.
        if (Screen.VideoGraphicsMode != 0)
        {
            string palette = advanced ? "discovr2.pal" : "discovr1.pal";
            Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, palette, (ushort)49622);
            Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, GameTexts.FileIconPagePalette, (ushort)50622);
            Owner.Runtime.CopyBytes(50628, 49628, 255);
            Owner.Services.LoadColorsFromBuffer(30, 50622);
        }
        // After a key or click the cursor is shown and hue cycling resumes, matching the hide and
        // halt in AnnounceDiscovery.
        Owner.Conquest.WaitForKeyPressOrMouseClick();
        Owner.Startup.ShowMouseCursor();
        Owner.Helpers.LaunchHueCycling();
    }

    // The Science Advisor's recommendation: the technology and the units and buildings
    // it allows.
    private void RecommendResearch(short pick)
    {
        Message("Science Advisor:\nI recommend we\ndevelop ")
            .Text(GameTables.TechnologyText(pick))
            .Text(".\n");
        // The text length before the build list is kept. When nothing is listed, a zero byte
        // written there cuts off the "So we can build" line.
        ushort listAt = Owner.Words.Length;
        ushort listed = 0;
        Owner.Words.Append("So we can build:\n-");
        // Units (34-byte records) whose word 32 is the technology come first, then buildings
        // (30-byte records) whose word 28 is.
        for (ushort unitIndex = 0; unitIndex < 28; unitIndex++)
        {
            ushort recordBase = (ushort)(unitIndex * 34);
            if (Tables.UnitKindWordAt(recordBase, 32) == (ushort)pick)
            {
                Owner.Words.Append(GameTables.UnitTextAt(recordBase));
                Owner.Words.Append("\n-");
                listed++;
            }
        }
        for (ushort buildingIndex = 0; buildingIndex < 24; buildingIndex++)
        {
            ushort recordBase = (ushort)(buildingIndex * 30);
            if (Tables.BuildingWordAt(recordBase, 28) == (ushort)pick)
            {
                Owner.Words.Append(GameTables.BuildingRecordTextAt(recordBase));
                Owner.Words.Append("\n-");
                listed++;
            }
        }
        if (listed == 0) Processor.EmitGlobalByte((ushort)(listAt + ScriptText), 0);
        DrawingBox.TypefaceIndex = 2;
        Screen.DialogNeedsRedraw = 1;
        // The dialog rises by 8 for each listed item: y = 168 - 8 × listed, e.g. 152 for two.
        Owner.Dialogs.ShowMenu(ScriptText, 8, (short)(-((listed << 3) - 168)), 1);
        DrawingBox.TypefaceIndex = 1;
    }

    // Writes the research menu from the technologies the player may research, leaving
    // some out above the easiest level; on a repeat only the previous list is shown.
    // Fills choiceList and returns the count.
    private ushort ListResearchChoices(short participantIndex, bool again, ushort[] choiceList)
    {
        ushort count = 0;
        Message("Which discovery should our\n")
            .Text(PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, 20) != 0 ? (ushort)9096 : (ushort)9107)
            .Text(" be pursuing, sire?\nPick one...\n ");
        // On the first pass above hardness tier 0, once two entries are listed, each technology
        // whose index less the found tally is a multiple of 3 is left out; e.g. a tally of 10
        // drops 13, 16 and 19. On a repeat only the technologies matching choiceList in order are
        // kept, which rebuilds the earlier list.
        for (short science = 0; science < 72; science++)
        {
            if (!MayResearch(participantIndex, science)) continue;
            if (!again)
            {
                if (count > 1 && (short)(science - Owner.World.Participants[participantIndex].FoundScienceTally) % 3 == 0 && Owner.World.HardnessTier != 0)
                    continue;
            }
            else if (choiceList[count] != (ushort)science) continue;
            Owner.Words.Append(GameTables.TechnologyText(science));
            Owner.Words.Append("\n ");
            choiceList[count] = (ushort)science;
            count++;
        }
        return count;
    }

    // Announces a gained technology with its source and, for another civilization, what it
    // allows; a discovery the human player's relations don't reveal may come by emissary.
    private void AnnounceTechnology(short participantIndex, short scienceIndex, short firstParticipantIndex)
    {
        short personIndex = Owner.World.PersonParticipantIndex;
        // A computer participant for which the human's relations lack bit 64 is not announced; it
        // may send an emissary instead.
        if (participantIndex != personIndex && (Owner.World.Participants[personIndex].Relations[participantIndex] & 64) == 0)
        {
            SendTechnologyEmissary(participantIndex, scienceIndex);
            return;
        }
        // Text 9175 is used when the participant found the technology itself or no source is given
        // (0), and 9185 otherwise; a source of -2 is named as the Great Library.
        EmptyMessage().Text(Tables.CivilizationPlural((ushort)participantIndex))
            .Text(participantIndex == firstParticipantIndex || firstParticipantIndex == 0 ? (ushort)9175 : (ushort)9185)
            .Text(GameTables.TechnologyText(scienceIndex));
        if (TechnologyNewsRules.NamesSource(participantIndex, firstParticipantIndex))
        {
            Owner.Words.Append(" from\nthe ");
            if (firstParticipantIndex == -2) Owner.Words.Append("Great Library");
            else Owner.Words.Append(Tables.CivilizationPlural((ushort)firstParticipantIndex));
        }
        Owner.Words.Append("!\n ");
        // For another civilization, the buildings and then the units the technology unlocks are
        // listed.
        if (participantIndex != personIndex)
        {
            for (ushort buildingIndex = 0; buildingIndex < 24; buildingIndex++)
            {
                ushort recordBase = (ushort)(buildingIndex * 30);
                if (Tables.BuildingWordAt(recordBase, 28) == (ushort)scienceIndex)
                {
                    Owner.Words.Append(GameTables.BuildingRecordTextAt(recordBase));
                    Owner.Words.Append("\n ");
                }
            }
            for (ushort unitIndex = 0; unitIndex < 28; unitIndex++)
            {
                ushort recordBase = (ushort)(unitIndex * 34);
                if (Tables.UnitKindWordAt(recordBase, 32) == (ushort)scienceIndex)
                {
                    Owner.Words.Append(GameTables.UnitTextAt(recordBase));
                    Owner.Words.Append("\n ");
                }
            }
        }
        // The dialog shows only for another civilization or a Great Library gift, and only while
        // King.Answer is 65535; the human's own research was already announced in
        // AnnounceDiscovery.
        if (participantIndex != personIndex || firstParticipantIndex == -2)
            if (King.Answer == 65535)
            {
                Menu.AnyKey = 1;
                Screen.DialogStyle = participantIndex == personIndex ? (ushort)6 : (ushort)0;
                Owner.TurnHooks.ShowDialog(ScriptText, 100, 80);
            }
    }

    // Now and then a civilization's emissary tells of a technology nobody had found before
    // and the human player still lacks.
    private void SendTechnologyEmissary(short participantIndex, short scienceIndex)
    {
        // Nothing happens if the technology already has a first finder (low three bits of
        // ScienceLeadingFoundVia), the participant lacks technology 8, the human already knows it,
        // or DrawInteger(3) is not 0.
        if ((Owner.World.ScienceLeadingFoundVia[scienceIndex] & 7) != 0
            || PlayerKnowsTechnology(participantIndex, 8) == 0
            || PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, scienceIndex) != 0
            || Owner.Runtime.Dice.DrawInteger(3) != 0) return;
        // A refused audience (65535) ends it; otherwise code slot 0 gets the civilization and slot
        // 3 the technology for the dialog text.
        if (Owner.Audience.WelcomeEmissary(participantIndex, -1, 0) == 65535) return;
        King.Answer = 0;
        King.EmissaryAudience = 0;
        Owner.Words.Clear();
        Owner.Codes.Set(0, Tables.CivilizationPlural((ushort)participantIndex));
        Owner.Codes.Set(3, GameTables.TechnologyText(scienceIndex));
        Owner.BlockText.ShowTextDialog(GameTexts.TopicGape);
        King.Mood = 2;
        King.Speaking = 12;
        Owner.Audience.ShowKingDialog(ScriptText, 20, 139);
        Owner.Audience.FinishAudience();
    }

    // The effects of a gained technology: the human player sees its encyclopedia page,
    // barracks go when it makes them obsolete, the first finder is kept for the replay,
    // and the holder of wonder 5 gains it once two others know it.
    private void ApplyTechnology(short participantIndex, short scienceIndex)
    {
        short personIndex = Owner.World.PersonParticipantIndex;
        // The human player sees the technology's encyclopedia page, except for 71, and technology
        // 20 reloads the government graphics.
        if (participantIndex == personIndex)
        {
            if (scienceIndex != 71) Owner.Encyclopedia.ShowCivilopediaRecord((ushort)scienceIndex, 0);
            if (scienceIndex == 20)
            {
                Owner.NewGameWizard.LoadGovernmentGraphics();
                Owner.TurnHooks.RepaintMainScreen();
            }
            if (King.Answer == 65535)
            {
                Owner.TurnHooks.RepaintMainScreen();
                if (scienceIndex == 5) Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicMonarchy, false);
            }
        }
        // Obsolete barracks: bit 1 of the low structure word, which is improvement 2 in the i-1
        // numbering, is cleared in each of the participant's cities.
        if (ScienceRules.DoesTechnologyObsoleteBarracks(scienceIndex))
        {
            for (int found = 0; found < 128; found++)
                if (Owner.World.Towns[found].ConditionMarker != 255 && Owner.World.Towns[found].ParticipantIndex == participantIndex)
                    Owner.World.Towns[found].StructureMarkersLow &= 0xfffd;
            if (participantIndex == personIndex && King.Answer == 65535)
            {
                Message("Development of ").Text(GameTables.TechnologyText(scienceIndex))
                    .Text("\nmakes existing Barracks\nobsolete.\n").Style(3).Dialog(80, 100);
            }
        }
        // Only the first finder is recorded and sent to the replay; later gains leave the entry
        // alone.
        if ((Owner.World.ScienceLeadingFoundVia[scienceIndex] & 7) == 0)
        {
            Owner.World.ScienceLeadingFoundVia[scienceIndex] = participantIndex;
            Owner.UnitOperations.AttachReplayContent(5, (byte)participantIndex, (byte)scienceIndex);
        }
        // -1 (0xffff) means wonder 5 was never built. Its holder gains only if it lacks the
        // technology, the wonder still has effect and at least two of participants 1 to 7 know it,
        // a count that includes the participant just served, since its marker is already set.
        ushort denyAddress = (ushort)Owner.World.MarvelTownIndex[5];
        if (denyAddress == 0xffff || !WonderCityRules.ReadsCity(denyAddress)) return;
        denyAddress = (ushort)Owner.World.Towns[denyAddress].ParticipantIndex;
        if (PlayerKnowsTechnology((short)denyAddress, scienceIndex) != 0) return;
        if (Owner.CityOperations.PlayerEnjoysWonderEffect((short)denyAddress, 5) == 0) return;
        int playersKnowing = 0;
        for (short who = 1; who < 8; who++)
            if (PlayerKnowsTechnology(who, scienceIndex) != 0) playersKnowing++;
        if (playersKnowing < 2) return;
        // Source -2 makes the announcement name the Great Library. The nested call stops at the
        // knowledge test above, as the holder then knows the technology.
        EarnTechnology((short)denyAddress, scienceIndex, -2);
    }
}
