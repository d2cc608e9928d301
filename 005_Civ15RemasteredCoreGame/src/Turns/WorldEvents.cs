/*
 * Runs the end of each game round and draws parts of the main screen. HandleGameEnd first lets
 * PlayTurnOfPlayers process every live participant. If no game-end request stops that loop,
 * FinishTurn runs the round-wide events in a fixed order: barbarian landings and raids, smog and
 * rival wonders, city disasters, standings, the bankruptcy warning, the year step, healing,
 * backups, replay notes, wonder scoring and palace growth. It then asks ChooseGameEnd whether
 * EndGame should run. The methods share state through Owner.World and the Turn, Screen, Viewport,
 * MapView, Files and Spaceship fields. ChooseGameEnd must run before EndGame because it sets
 * Spaceship.ArrivedSpaceship.
 */
using System;
using System.Collections.Generic;
using Civ_1_5_Remastered.Core.Shared;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.Machine.Processing;
using System.Drawing;

namespace Civ_1_5_Remastered.Core.Game.Turns;

/// <summary>
/// Coordinates World Events behavior for Civ 1.5 runtime.
/// </summary>
public class WorldEvents : GameComponent, IWorldEvents
{
    /// <summary>
    /// Text resources handed to the dialog and image loaders. Each one pairs a numeric address with
    /// the text it stands for: the bankruptcy and retirement prompts, the end-game picture and its
    /// palette, and the advisor palette.
    /// </summary>
    private static readonly GameText BankruptcyWarningDialogAddress = new((ushort)7210, "*TAXES");
    private static readonly GameText RetirementContinuePromptAddress = new((ushort)7408, "*FAME");
    private static readonly GameText EndGameTitlePictureAddress = new((ushort)7416, "adscreen.pic");
    private static readonly GameText EndGameTitlePaletteAddress = new((ushort)7429, "adscreen.pic");
    private static readonly GameText AdvisorPaletteResourceAddress = new((ushort)7766, "sp256.pal");
    /// <summary>
    /// Initializes a new instance of the type.
    /// </summary>
    public WorldEvents(IGameEngine owner) : base(owner)
    {
    }
    /// <summary>
    /// Shows a menu dialog over the saved main screen and returns the chosen option.
    /// </summary>
    public ushort ShowDialog(ushort charactersAddress, int horizontalLocation, int verticalLocation)
    {
        // The whole 320x200 screen is saved to the back screen before the menu and copied back
        // afterwards, so the caller's screen survives the dialog. The mouse cursor is hidden
        // around each copy and shown only while the menu waits for input.
        using var callScope = Processor.Journal.Scope($"DisplayDialog(0x{charactersAddress:x4}, {horizontalLocation}, {verticalLocation})");
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        // Because of the short-circuit, BeginDialogOverMap is called only when the viewport is
        // enlarged. Its result goes to EndDialogOverMap, so both calls always see the same flag.
        var overMap = Viewport.Enlarged && Owner.VideoCard.BeginDialogOverMap();
        Owner.Startup.ShowMouseCursor();
        var choice = Owner.Dialogs.ShowMenu(charactersAddress, horizontalLocation, verticalLocation, 1);
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.EndDialogOverMap(overMap);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
        return choice;
    }
    /// <summary>
    /// Shows the end-game title screen and waits for input.
    /// </summary>
    public void ShowTitleScreen()
    {
        // Hue cycling is halted before any palette is loaded. The picture is loaded first, then
        // the visible screen is flooded with color 0 before the palette load, and then the back
        // screen is copied to the visible screen. Control stays here until a key press or mouse
        // click.
        using var callScope = Processor.Journal.Scope("DisplayTitleScreen()");
        Owner.Helpers.HaltHueCycling();
        Owner.Startup.AskForDisk(1, 1);
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, EndGameTitlePictureAddress, 0);
        Owner.Startup.HideMouseCursor();
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
        Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, EndGameTitlePaletteAddress, 1);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Conquest.WaitForKeyPressOrMouseClick();
    }
    /// <summary>
    /// Lands barbarians from the sea and raids a human city once the game is far enough along.
    /// </summary>
    public void ShowTravellersReport()
    {
        // Nothing happens until RoundTally reaches (5 - HardnessTier) * 30. For example, tier 0
        // waits 150 rounds and tier 3 waits 60 rounds.
        using var callScope = Processor.Journal.Scope("DisplayTravellersReport()");
        if ((ushort)((ushort)(5 - (ushort)Owner.World.HardnessTier) * 30) > Owner.World.RoundTally)
        {
            return;
        }
        // A sea landing happens once every eight rounds, when the low byte of RoundTally plus one
        // is a multiple of 8 (rounds 7, 15, 23 and so on). It also needs the low three bits of
        // ScienceLeadingFoundVia entry 58 to be clear.
        if (((byte)(Owner.World.RoundTally & 255) + 1 & 7) == 0 && (Owner.World.ScienceLeadingFoundVia[58] & 7) == 0)
        {
            LandBarbariansFromSea();
        }
        // A raid is attempted every round past the threshold. RaidHumanCity rolls its own dice and
        // usually returns without doing anything.
        RaidHumanCity();
    }
    /// <summary>
    /// Plays the turns of all players and finishes the round.
    /// </summary>
    public void HandleGameEnd()
    {
        // startGold holds the human's gold from before any participant played. FinishTurn runs
        // only when PlayTurnOfPlayers returns true, meaning no game-end request interrupted the
        // loop.
        using var callScope = Processor.Journal.Scope("HandleGameEnd()");
        if (PlayTurnOfPlayers(out var startGold))
        {
            FinishTurn(startGold);
        }
    }
    /// <summary>
    /// Shows the civilization graph, the replay and the final results.
    /// </summary>
    public void ShowEndGameSequence()
    {
        // The replay is skipped when GameEndRequest is 2, which is the path PlayTurnOfPlayers
        // takes before it also shows the title screen.
        using var callScope = Processor.Journal.Scope("DisplayEndGameSequence()");
        Owner.Atlas.ShowCivilizationGraph();
        if (Turn.GameEndRequest != 2)
        {
            Owner.Replayer.ShowReplay();
        }
        Owner.Startup.HideMouseCursor();
        // Setting bit 256 of StarshipMarkers suppresses the results screen and any hall of fame
        // change. Otherwise the hall of fame is loaded, given the new record and saved, in that
        // order.
        if ((Owner.World.StarshipMarkers & 256) == 0)
        {
            // The level argument is CastleTier halved minus one. For example, CastleTier 6 gives
            // 2, and CastleTier 0 or 1 gives -1, which becomes 65535 in the ushort cast.
            Owner.Legends.ShowGameResultsScreen((ushort)((Owner.World.CastleTier >> 1) - 1), Owner.Founding.ShowFinalScore(Owner.World.PersonParticipantIndex, true));
            Owner.Legends.LoadHallOfFame();
            Owner.Legends.AttachHallOfFameRecord();
            Owner.Legends.SaveHallOfFame();
        }
        Owner.Startup.ShowMouseCursor();
    }
    /// <summary>
    /// Returns true when the game must end this round: a spaceship arrived, a conquest end is
    /// pending, or the retirement season has come. 65535 in ArrivedSpaceship means no arrival.
    /// </summary>
    private bool ChooseGameEnd()
    {
        Spaceship.ArrivedSpaceship = 65535;
        // Scans participants 1 to 7 whose StarshipMarkers bit is set and whose arrival season
        // equals the current Season. If several match, the highest index is kept; for example, if
        // 2 and 5 both arrive, 5 wins.
        for (var participantIndex = 1; participantIndex < 8; ++participantIndex)
        {
            if ((Owner.World.StarshipMarkers & 1 << participantIndex) != 0 && Owner.World.Participants[participantIndex].StarshipArrivalSeason == Owner.World.Season)
            {
                Spaceship.ArrivedSpaceship = (ushort)participantIndex;
            }
        }
        // The retirement notice comes exactly 20 years before the end season checked at the
        // return. For example, HardnessTier 2 warns in 2040 and ends in 2060.
        if ((short)(2080 - 20 * Owner.World.HardnessTier) == Owner.World.Season)
        {
            var player = Owner.World.Participants[Owner.World.PersonParticipantIndex];
            Message(Tables.GovernmentTitle(player.RegimeKind)).Text(" ").Text(Tables.LeaderName(Owner.World.PersonParticipantIndex)).Text("\nplans retirement\nin 20 years.\n");
            Owner.Paper.ShowNewspaper(-1);
        }
        return Spaceship.ArrivedSpaceship != 65535 || Turn.ConquestEnd != 0 || (short)(2100 - 20 * Owner.World.HardnessTier) == Owner.World.Season;
    }
    /// <summary>
    /// Announces each ending that applies, in order: conquest, spaceship, then retirement. It then
    /// runs the end sequence and lets the player choose whether to keep playing.
    /// </summary>
    private void EndGame()
    {
        Owner.Startup.HideMouseCursor();
        Owner.Words.Set("*** GAME OVER ***\n");
        if (Turn.ConquestEnd != 0)
        {
            Owner.Words.Set("Your civilization\nhas conquered\nthe entire planet!\n");
            // A conquest clears the arrived spaceship, so the spaceship announcement below is
            // skipped even if one also arrived.
            Spaceship.ArrivedSpaceship = 65535;
            Owner.Paper.ShowNewspaper(-1);
            Owner.Replayer.ShowConquerorScreen();
        }
        if (Spaceship.ArrivedSpaceship != 65535)
        {
            Owner.Prologue.ShowCivilizationScreen((short)Spaceship.ArrivedSpaceship);
            RepaintMainScreen();
            Message(Tables.CivilizationName((int)Spaceship.ArrivedSpaceship)).Text(" spaceship\narrives at Alpha Centauri.\n");
            Owner.Paper.ShowNewspaper(-1);
        }
        if ((short)(2100 - 20 * Owner.World.HardnessTier) == Owner.World.Season)
        {
            Message(Tables.LeaderName(Owner.World.PersonParticipantIndex)).Text(" dynasty\nends after glorious\n6000 year reign!\n");
            // Each leader's row in the leader word table is 58 units long, so this offset selects
            // the row for the human's ChiefVisuals. Word 56 of that row is played as a sound.
            var offset = (ushort)(58 * Owner.World.Participants[Owner.World.PersonParticipantIndex].ChiefVisuals);
            Owner.Services.PerformSound(Tables.LeaderWordAt(offset, 56), 3);
            Owner.Paper.ShowNewspaper(-1);
            Owner.Services.PerformSound(1, 0);
        }
        Owner.Startup.ShowMouseCursor();
        // This is the same StarshipMarkers bit 256 gate used inside ShowEndGameSequence. Here it
        // also skips the graph and the replay.
        if ((Owner.World.StarshipMarkers & 256) == 0)
        {
            ShowEndGameSequence();
        }
        RepaintMainScreen();
        if (Turn.ConquestEnd == 0)
        {
            Owner.Words.Clear();
            Owner.BlockText.ShowTextDialog(RetirementContinuePromptAddress);
            // GameEndRequest is set to 1 minus the menu choice. Choice 0 gives 1, which ends the
            // game; choice 1 gives 0, which lets play continue past the end.
            Turn.GameEndRequest = (ushort)(1 - ShowDialog(47622, 80, 80));
        }
        else
        {
            // After a conquest no prompt is shown and the game always ends.
            Turn.GameEndRequest = 1;
        }
        if (Turn.GameEndRequest != 0)
        {
            // The title screen is shown only when the game really ends, so a player who continues
            // goes straight back to the map.
            ShowTitleScreen();
        }
    }
    /// <summary>
    /// Rates every civilization, updates the graph data and the standings.
    /// </summary>
    public void RefreshPeaceGraphContent()
    {
        // Rates each of participants 1 to 7 to build the score graph and truce plot. It then turns
        // the ratings into Standing values, with 7 for the best down to 1 for the worst. Finally
        // it may set relation bits of rivals toward a human who leads.
        using var callScope = Processor.Journal.Scope("RefreshPeaceGraphContent()");
        var scores = new ushort[8];
        var highScore = (short)0;
        for (short participantIndex = 1; participantIndex < 8; ++participantIndex)
        {
            var player = Owner.World.Participants[participantIndex];
            // The rating is Gold/32 (rounded toward zero) plus GrandTownExtent*8 plus
            // FoundScienceTally, plus the unit terms below. For example, 320 gold, extent 5 and 12
            // sciences give 10 + 40 + 12 = 62.
            var rating = (ushort)(DivideByPowerOfTwo(player.Gold, 5) + (player.GrandTownExtent << 3) + player.FoundScienceTally);
            for (var unitKind = 0; unitKind < 28; ++unitKind)
            {
                // Each of the 28 unit kinds adds its unit-table word 24 times the number of live
                // troops of that kind. The ushort cast wraps if the total overflows.
                rating = (ushort)(rating + (Tables.UnitKindWord(unitKind, 24) * player.LiveTroops[unitKind]));
            }
            // A participant whose bit is clear in LiveRealms scores 0, whatever it owns.
            if ((1 << participantIndex & Owner.World.LiveRealms) == 0)
            {
                rating = 0;
            }
            scores[participantIndex] = rating;
            if (participantIndex != Owner.World.PersonParticipantIndex && highScore < (short)rating)
            {
                highScore = (short)rating;
            }
            // The graph is written only during the first 600 rounds. That matches GraphPlace,
            // which wraps after 150 rows of four rounds each.
            if (Owner.World.RoundTally < 600)
            {
                Processor.SegmentExtra.Word = 14194;
                // The byte stored is rating/8 clamped to 0 to 255. For example, a rating of 62
                // stores 7.
                Processor.EmitByte(14194, GraphPlace(participantIndex), (byte)Owner.Helpers.ClampValue((short)rating / 8, 0, 255));
            }
            // Bit n of trucePlot is set when the low two bits of this participant's relation to
            // participant n equal 1.
            var trucePlot = 0;
            for (var otherIndex = 0; otherIndex < 8; ++otherIndex)
            {
                if ((player.Relations[otherIndex] & 3) == 1)
                {
                    trucePlot |= 1 << otherIndex;
                }
            }
            if (Owner.World.RoundTally < 600)
            {
                Owner.World.TrucePlotContent[GraphPlace(participantIndex)] = (byte)trucePlot;
            }
        }
        var highIndex = (ushort)0;
        // This is a selection ranking. Each pass picks the highest remaining score; on a tie the
        // lower index wins, because the comparison is strict. The winner gets Standing 8 - rank,
        // and its score is then set to 65535, which reads as -1 and can never beat the starting
        // highScore of -1 again.
        for (var rank = 1; rank < 8; ++rank)
        {
            highScore = -1;
            for (var scanIndex = 1; scanIndex < 8; ++scanIndex)
            {
                var candidate = (short)scores[scanIndex];
                if (highScore < candidate)
                {
                    highIndex = (ushort)scanIndex;
                    highScore = candidate;
                }
            }
            Owner.World.Participants[highIndex].Standing = (short)(8 - rank);
            scores[highIndex] = 65535;
        }
        // LateGameNudge is cleared on every call, so it stays 1 only for as long as the conditions
        // below keep holding.
        Turn.LateGameNudge = 0;
        var me = Owner.World.Participants[Owner.World.PersonParticipantIndex];
        // Applies only when the human ranks first, owns more than four towns, has no live troops
        // of kind 25, and more than 200 rounds have passed.
        if (me.Standing == 7 && me.TownTally > 4 && me.LiveTroops[25] == 0 && Owner.World.RoundTally > 200)
        {
            Turn.LateGameNudge = 1;
            for (var otherIndex = 1; otherIndex < 8; ++otherIndex)
            {
                if (otherIndex == Owner.World.PersonParticipantIndex || Owner.World.Participants[otherIndex].TownTally <= 1)
                {
                    continue;
                }
                // For every other participant with more than one town, its relation toward the
                // human gains bit 1 if bit 2 is clear, and bit 256 otherwise.
                if ((Owner.World.Participants[otherIndex].Relations[Owner.World.PersonParticipantIndex] & 2) == 0)
                {
                    Owner.World.Participants[otherIndex].Relations[Owner.World.PersonParticipantIndex] |= 1;
                }
                else
                {
                    Owner.World.Participants[otherIndex].Relations[Owner.World.PersonParticipantIndex] |= 256;
                }
            }
        }
    }
    /// <summary>
    /// Divides by 2^shift while rounding toward zero, which a plain arithmetic shift does not do
    /// for negative values. For example, -33 with shift 5 gives -1 here, where -33 &gt;&gt; 5 would
    /// give -2.
    /// </summary>
    private static short DivideByPowerOfTwo(short amount, int shift)
    {
        var quotient = (short)((short)Math.Abs((int)amount) >> shift);
        return amount >= 0 ? quotient : (short)-quotient;
    }
    /// <summary>
    /// Writes two replay records for the human: record 11 with the town count and population, and
    /// record 12 with the living participants grouped by standing. It also refreshes
    /// HighestScienceTally and Turn.TechnologyLevel from participants 1 to 7.
    /// </summary>
    private void NoteStatusInReplay()
    {
        Owner.World.HighestScienceTally = 0;
        for (var participantIndex = 1; participantIndex < 8; ++participantIndex)
        {
            var tally = Owner.World.Participants[participantIndex].FoundScienceTally;
            if (Owner.World.HighestScienceTally < tally)
            {
                Owner.World.HighestScienceTally = tally;
            }
        }
        Turn.TechnologyLevel = 0;
        if (Owner.World.Season >= 0)
        {
            // TechnologyLevel is the highest science tally minus RoundTally/9, clamped to 0 to 6.
            // It stays 0 while Season is negative. For example, a tally of 30 at round 180 gives
            // 30 - 20 = 10, which is clamped to 6.
            Turn.TechnologyLevel = (ushort)Owner.Helpers.ClampValue(Owner.World.HighestScienceTally - (Owner.World.RoundTally / 9), 0, 6);
        }
        var population = Owner.Helpers.ComputePlayerPopulation(Owner.World.PersonParticipantIndex);
        Owner.UnitOperations.AttachReplayContent(11, (byte)Owner.World.Participants[Owner.World.PersonParticipantIndex].TownTally, TurnEndRules.ReplayPopulationHigh(population), (byte)population);
        var knownLivingParticipantsByStanding = new byte[4];
        for (var participantIndex = 1; participantIndex < 8; ++participantIndex)
        {
            if ((Owner.World.LiveRealms & 1 << participantIndex) == 0)
            {
                continue;
            }
            var standing = Owner.World.Participants[participantIndex].Standing;
            // Standings 0 to 7 fill four bytes, two participants per byte. An even standing goes
            // in the low nibble and an odd one in the high nibble. For example, participant 3 at
            // standing 7 sets byte 3 to 0x30.
            var pairIndex = standing / 2;
            if (pairIndex >= 0 && pairIndex < 4)
            {
                var field = (byte)((standing & 1) == 0 ? participantIndex : participantIndex << 4);
                knownLivingParticipantsByStanding[pairIndex] |= field;
            }
        }
        // The bytes are passed from the highest standing pair down to the lowest.
        Owner.UnitOperations.AttachReplayContent(12, knownLivingParticipantsByStanding[3], knownLivingParticipantsByStanding[2], knownLivingParticipantsByStanding[1], knownLivingParticipantsByStanding[0]);
    }
    /// <summary>
    /// The graph holds rows of eight bytes, one byte per participant, and a new row starts every
    /// four rounds. The row index wraps after 150 rows. For example, participant 3 at RoundTally
    /// 100 maps to 25*8 + 3 = 203.
    /// </summary>
    private ushort GraphPlace(short participantIndex) => (ushort)((DivideByPowerOfTwo(Owner.World.RoundTally, 2) % 150 << 3) + participantIndex);
    /// <summary>
    /// Clears the top status line and draws its captions.
    /// </summary>
    public void ClearStatusLine()
    {
        // Floods the top eight pixel rows across the whole screen width with color 0. It then
        // draws five captions on row 1 in color 15, at x = 8, 64, 128, 192 and 240.
        using var callScope = Processor.Journal.Scope("WipeStatusLine()");
        Owner.Services.FloodBox(Screen.Box, 0, 0, Viewport.ScreenWidth, 8, 0);
        Owner.TextPainter.DrawTextToPrimaryScreen(7535, 8, 1, 15);
        Owner.TextPainter.DrawTextToPrimaryScreen(7541, 64, 1, 15);
        Owner.TextPainter.DrawTextToPrimaryScreen(7549, 128, 1, 15);
        Owner.TextPainter.DrawTextToPrimaryScreen(7559, 192, 1, 15);
        Owner.TextPainter.DrawTextToPrimaryScreen(7566, 240, 1, 15);
    }
    /// <summary>
    /// Draws the Full Status panel.
    /// </summary>
    public void DrawStatusBar()
    {
        using var callScope = Processor.Journal.Scope("RenderStatusBar()");
        // Nothing is drawn while the world map view is shown.
        if (MapView.WorldMapView == 1)
        {
            return;
        }
        var person = Owner.World.Participants[Owner.World.PersonParticipantIndex];
        FillBoxWithShadow(0, 58, 80, 39);
        Owner.Services.FloodBox(Screen.Box, 3, 60, 74, 11, 11);
        // The truce bar is 2 pixels wide per TruceRoundTally, capped at 60, and is drawn only once
        // the count exceeds 1. For example, 12 rounds give a width of 24.
        if (Owner.World.TruceRoundTally > 1)
        {
            var truceWidth = Owner.Helpers.ClampValue(Owner.World.TruceRoundTally * 2, 0, 60);
            Owner.Services.FloodBox(Screen.Box, 3, 60, truceWidth, 2, 15);
        }
        DrawPalace(Owner.World.PersonParticipantIndex, Owner.World.CastleTier, 8, 58);
        if (MapView.Revealed != 0)
        {
            // Shown only when MapView.Revealed is nonzero. The number drawn is the value returned
            // by ObtainFreeStorage.
            var populationTally = (short)Owner.VideoCard.ObtainFreeStorage();
            EmptyMessage().Number(populationTally);
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 2, 59);
        }
        Owner.Words.Clear();
        var population = (short)Owner.Helpers.ComputePlayerPopulation(Owner.World.PersonParticipantIndex);
        // The buffer holds just "#" here, and it is drawn only when the population is nonzero.
        Owner.Words.Append("#");
        if (population != 0)
        {
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 2, 73);
        }
        Owner.Words.Clear();
        FormatCurrentYear();
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 2, 81);
        // progressBasis is (2*HardnessTier + TechnologyLevel + 6) * FoundScienceTally, doubled
        // once Season is positive. The +1 below keeps the divisor away from zero.
        var progressBasis = (short)(((Owner.World.HardnessTier << 1) + Turn.TechnologyLevel + 6) * person.FoundScienceTally * (Owner.World.Season < 0 ? 1 : 2));
        var scienceLevel = CentralProcessor.SignedQuotient((short)(person.InquiryHeadway << 2), (short)(progressBasis + 1));
        // The science icon is four times InquiryHeadway divided by the basis, clamped to 0 to 3.
        // It picks one of four 8x8 cells starting at x 160 in the picture screen. For example,
        // tier 1, level 0, 5 sciences in AD give a basis of 80, and a headway of 45 gives 180/81 =
        // 2, so x is 176.
        var scienceFill = Owner.Helpers.ClampValue(scienceLevel, 0, 3);
        Owner.VideoCard.RenderImage(Screen.PictureScreenBox, (ushort)((scienceFill << 3) + 160), 120, 8, 8, Screen.Box, 48, 80);
        if (Owner.World.SmogImpactTier != 0)
        {
            // The smog icon uses SmogImpactTier/4, clamped to 0 to 3, from the picture row below
            // the science icons. It is drawn only while the tier is nonzero.
            var smogFill = Owner.Helpers.ClampValue(Owner.World.SmogImpactTier / 4, 0, 3);
            Owner.VideoCard.RenderImage(Screen.PictureScreenBox, (ushort)((smogFill << 3) + 160), 128, 8, 8, Screen.Box, 56, 80);
        }
        var taxes = EmptyMessage();
        // Prints gold, then the three ratios as luxury.tax.science, where luxury is 10 minus the
        // other two. For example, tax 4 and science 5 show 1.4.5.
        taxes.Number(person.Gold).Text("$").Text(" ").Number((short)-(person.LevyRatio + person.ResearchLevyRatio - 10)).Text(".")
            .Number((short)person.LevyRatio)
            .Text("." )
            .Number((short)person.ResearchLevyRatio);
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 2, 89);
        // While RepaintMainScreen is running, the population announcement is suppressed so a full
        // redraw cannot open a dialog.
        if (Screen.RepaintingMainScreen == 0)
        {
            AnnouncePopulationMark(population);
        }
    }
    /// <summary>
    /// Appends the current year to the text buffer.
    /// </summary>
    public void FormatCurrentYear()
    {
        // Appends the year without its sign, then a suffix text chosen by whether Season is
        // negative. For example, -3000 prints 3000 followed by the negative-year suffix.
        Owner.Words.Append(Owner.Runtime.IntegerToText(Math.Abs(Owner.World.Season)));
        Owner.Words.Append(Owner.World.Season >= 0 ? (ushort)7668 : (ushort)7664);
    }
    /// <summary>
    /// Redraws the whole main screen.
    /// </summary>
    public void RepaintMainScreen()
    {
        // RepaintingMainScreen stays 1 for the whole redraw; DrawStatusBar checks it. Hue cycling
        // is halted at the start and relaunched at the end, after ShowCivilizationScenery has
        // loaded the new palettes.
        using var callScope = Processor.Journal.Scope("RepaintMainScreen()");
        Owner.Helpers.HaltHueCycling();
        Screen.RepaintingMainScreen = 1;
        if (Screen.VideoGraphicsMode != 0)
        {
            Owner.Services.FillColors(5, 0, 0, 0);
        }
        Owner.Startup.HideMouseCursor();
        var oldMiddleColumn = Viewport.MiddleColumn;
        var oldMiddleRow = Viewport.MiddleRow;
        // When Apply reports a changed viewport, the screens are resized and the map origin is
        // shifted so the same tile stays in the middle. For example, an old middle column of 7, a
        // new one of 10 and Horizontal 20 give 17 before TunePosition adjusts it. Vertical is
        // clamped to the range 0 to LastTopRow instead.
        if (Viewport.Apply())
        {
            Owner.VideoCard.ResizeMainScreens(new Size(Viewport.ScreenWidth, Viewport.ScreenHeight));
            MapView.Horizontal = (ushort)Owner.Routing.TunePosition((short)MapView.Horizontal + oldMiddleColumn - Viewport.MiddleColumn);
            MapView.Vertical = (ushort)Owner.Helpers.ClampValue((short)MapView.Vertical + oldMiddleRow - Viewport.MiddleRow, 0, Viewport.LastTopRow);
        }
        Owner.VideoCard.Wide = true;
        if (Viewport.Enlarged)
        {
            Owner.Services.FloodBox(Screen.Box, 0, 0, Viewport.ScreenWidth, 8, 0);
        }
        Owner.MapOperations.FocusMapView(Owner.World.PersonParticipantIndex, (short)MapView.Horizontal, (short)MapView.Vertical);
        // Fills the side panel from row 97, below the status panel, down to Viewport.Bottom.
        FillBoxWithShadow(0, 97, 80, Viewport.Bottom - 97);
        Owner.Startup.ShowMouseCursor();
        ShowCivilizationScenery();
        Screen.RepaintingMainScreen = 0;
        Owner.Helpers.LaunchHueCycling();
    }
    /// <summary>
    /// Fills a box with the background motif and draws its shadowed border.
    /// </summary>
    public void FillBoxWithShadow(int horizontalLocation, int verticalLocation, int breadth, int altitude)
    {
        // The border is drawn with breadth and altitude each reduced by one, in colors 15 and 8,
        // over the motif fill.
        Owner.Helpers.FillBoxWithMotif(horizontalLocation, verticalLocation, breadth, altitude);
        Owner.Dialogs.DrawShadowBox(horizontalLocation, verticalLocation, breadth - 1, altitude - 1, 15, 8);
    }
    /// <summary>
    /// Draws the palace of a civilization at the given location.
    /// </summary>
    public void DrawPalace(short participantIndex, short castleTier, short horizontalLocation, short verticalLocation)
    {
        // The ground line from x-5 to x+68 is drawn even when the civilization has no towns. The
        // method returns right after it in that case.
        using var callScope = Processor.Journal.Scope($"RenderPalace({participantIndex}, {castleTier}, {horizontalLocation}, {verticalLocation})");
        Owner.VideoCard.RenderLine(Screen.Box, horizontalLocation - 5, verticalLocation + 13, horizontalLocation + 68, verticalLocation + 13, 2);
        if (Owner.World.Participants[participantIndex].TownTally == 0)
        {
            return;
        }
        // Two nine-word tables live in one 54-word frame, at distances 50 and 32. SectionWord
        // steps two bytes downward per section. columnCaps holds each section's height, where
        // 65535 means not built. columnStyles holds the picture style of each section.
        var frame = new FrameWords(Processor, 54);
        var columnCaps = new SectionTable(frame, 50);
        var columnStyles = new SectionTable(frame, 32);
        // chamberCount is castleTier + 3, clamped to 3 to 36. capLimit is a fifth of it, so a
        // height of 2 first needs 10 chambers and a height of 3 needs 15.
        var chamberCount = (short)Owner.Helpers.ClampValue(castleTier + 3, 3, 36);
        var capLimit = (short)(chamberCount / 5);
        for (var section = 0; section < 9; ++section)
        {
            // Middle sections 3 to 5 start as built with height 0, and the outer sections start as
            // unbuilt.
            SetSectionWord(columnCaps, section, section is >= 3 and <= 5 ? (ushort)0 : (ushort)65535);
        }
        var ringKey = (ushort)(participantIndex * Owner.World.ChanceRoot);
        // The human's palace is copied from stored global words. Other palaces are generated from
        // a 16-bit sequence, ringKey*5+1, seeded with participantIndex * ChanceRoot, so a given
        // civilization keeps its layout while ChanceRoot is unchanged.
        if (participantIndex == Owner.World.PersonParticipantIndex)
        {
            for (var section = 0; section < 9; ++section)
            {
                SetSectionWord(columnCaps, section, Processor.PullGlobalWord((ushort)((section << 1) + 55582)));
                SetSectionWord(columnStyles, section, Processor.PullGlobalWord((ushort)((section << 1) + 45602)));
            }
        }
        else
        {
            for (short chamber = 0; chamber < chamberCount; ++chamber)
            {
                var attempts = (ushort)0;
                bool ok;
                short chosen;
                short cap;
                do
                {
                    ok = true;
                    ringKey = (ushort)(ringKey * 5 + 1);
                    var comparedSection = (short)((byte)ringKey % 9);
                    // Adding 1 to an unbuilt 65535 wraps to 0 in the short cast, so the first pick
                    // of an outer section builds it at height 0.
                    var nextCap = (short)(SectionWord(columnCaps, comparedSection) + 1);
                    chosen = comparedSection;
                    cap = nextCap;
                    // A section left of the middle may grow only if its inner neighbour is at
                    // least the new height and section 7 - s is already built. Sections right of
                    // the middle mirror this with the left neighbour and section 9 - s. No height
                    // may pass capLimit or 3.
                    if (comparedSection < 4 && ((short)SectionWord(columnCaps, comparedSection + 1) < nextCap || SectionWord(columnCaps, 7 - comparedSection) == 65535))
                    {
                        ok = false;
                    }
                    if (comparedSection > 4 && ((short)SectionWord(columnCaps, comparedSection - 1) < nextCap || SectionWord(columnCaps, 9 - comparedSection) == 65535))
                    {
                        ok = false;
                    }
                    if (nextCap > capLimit || nextCap > 3)
                    {
                        ok = false;
                    }
                    if (ok)
                    {
                        break;
                    }
                } while (++attempts < 999);
                // If 999 attempts pass without an acceptable pick, the section and height from the
                // last attempt are still stored.
                SetSectionWord(columnCaps, chosen, (ushort)cap);
                // Every generated section of a computer palace uses the same style,
                // participantIndex % 3.
                SetSectionWord(columnStyles, chosen, (ushort)(participantIndex % 3));
            }
        }
        for (var section = 0; section < 9; ++section)
        {
            var cap = (short)SectionWord(columnCaps, section);
            if (cap <= 0)
            {
                continue;
            }
            // The mask picks the picture variant: 2 for the middle section, 0 or 1 for the left
            // side and 3 or 4 for the right. The end variants 0 and 4 are used when the outer
            // neighbour is unbuilt or the section is 1 or 7.
            ushort mask = 2;
            if (section < 4)
            {
                mask = (ushort)(SectionWord(columnCaps, section - 1) == 65535 || section == 1 ? 0 : 1);
            }
            if (section > 4)
            {
                mask = (ushort)(SectionWord(columnCaps, section + 1) == 65535 || section == 7 ? 4 : 3);
            }
            var level = Owner.Helpers.ClampValue(cap - 1, 0, 3);
            // Picture words are grouped as 40 bytes per style, five masks per level and two bytes
            // each. For example, style 1, height 2 and mask 3 read the word at 53788 + 40 + 2*8.
            Owner.Services.DrawPictureToScreen(Screen.Box, (7 * section) + horizontalLocation, verticalLocation - 1, Processor.PullGlobalWord((ushort)(40 * SectionWord(columnStyles, section) + ((level * 5 + mask) << 1) + 53788)));
        }
    }
    /// <summary>
    /// Computes the score needed for the given palace level.
    /// </summary>
    public ushort ObtainPalaceScoreForLevel(short castleTier)
    {
        // Sums level * (7 - HardnessTier) for levels 0 through castleTier, halves the total and
        // adds 1. For example, tier 3 at hardness 2 gives (0+1+2+3)*5 = 30, so the result is 16.
        using var callScope = Processor.Journal.Scope($"ObtainPalaceScoreForLevel({castleTier})");
        var raw = (short)0;
        for (var level = (short)0; level <= castleTier; ++level)
        {
            raw += (short)(level * (short)(7 - Owner.World.HardnessTier));
        }
        return (ushort)(raw / 2 + 1);
    }
    /// <summary>
    /// Loads the background and advisor palettes for the human's government.
    /// </summary>
    public void ShowCivilizationScenery()
    {
        using var callScope = Processor.Journal.Scope("DisplayCivilizationScenery()");
        // In graphics mode 0 no palette is loaded.
        if (Screen.VideoGraphicsMode == 0)
        {
            return;
        }
        Owner.Helpers.HaltHueCycling();
        var regimeKind = Owner.World.Participants[Owner.World.PersonParticipantIndex].RegimeKind;
        // The palette name is built from two letters. The first is '3' for regime 3, and otherwise
        // the digit regime/2, so regime 2 gives '1'. The second is 'm' when the human knows
        // technology 20 and the regime is not 3, and 'a' otherwise. For example, regime 2 with
        // that technology loads back1m.pal.
        var front = regimeKind == 3 ? '3' : (char)(regimeKind / 2 + 48);
        var back = regimeKind != 3 && Owner.Advisors.PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, 20) != 0 ? 'm' : 'a';
        string styleResource = $"back{front}{back}.pal";
        Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, styleResource, 49622);
        Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, AdvisorPaletteResourceAddress, 50622);
        // The two loads fill separate buffers. 384 bytes are then copied between buffer offsets
        // before the colors are loaded from the advisor buffer.
        Owner.Runtime.CopyBytes(51012, 50012, 384);
        Owner.Services.LoadColorsFromBuffer(5, 50622);
        Owner.Helpers.LaunchHueCycling();
    }
    /// <summary>
    /// Computes the palace level reached by the given rating.
    /// </summary>
    public short ObtainPalaceLevel(short rating)
    {
        // Subtracts 5, 10, 15 and so on from rating until it is no longer positive, then returns
        // the number of subtractions minus one. For example, 20 leaves 15, then 5, then -10, so
        // the result is 2. A rating of zero or less returns 0.
        var threshold = (short)0;
        do
        {
            threshold += 5;
            rating -= threshold;
        }
        while (rating > 0);
        threshold /= 5;
        return --threshold;
    }
    /// <summary>
    /// Words of a section table are addressed downward from its distance, two bytes per section
    /// index.
    /// </summary>
    private static ushort SectionWord(SectionTable table, int sectionIndex) => table.Frame.Frame(table.Distance - (sectionIndex << 1));
    private static void SetSectionWord(SectionTable table, int sectionIndex, ushort amount) => table.Frame.SetFrame(table.Distance - (sectionIndex << 1), amount);
    /// <summary>
    /// Raises the palace level when the human's score allows it.
    /// </summary>
    private void GrowPalace()
    {
        // The palace grows only while the human owns a live town with a Palace, bit 128 of
        // SessionPreferenceMarkers is set, and bit 256 of StarshipMarkers is clear.
        var hasPalace = false;
        for (var i = 0; i < 128; ++i)
        {
            var c = Owner.World.Towns[i];
            if (c.ConditionMarker != 255 && c.ParticipantIndex == Owner.World.PersonParticipantIndex && c.Has(GameModel.State.CityStructure.Palace))
            {
                hasPalace = true;
            }
        }
        if (!hasPalace || (Owner.World.SessionPreferenceMarkers & 128) == 0) return;
        if ((Owner.World.StarshipMarkers & 256) != 0) return;
        // The final score, computed with its flag false, must reach the score needed for the next
        // level. At most one level is gained per round.
        short required = (short)ObtainPalaceScoreForLevel((short)(Owner.World.CastleTier + 1));
        if ((short)Owner.Founding.ShowFinalScore(Owner.World.PersonParticipantIndex, false) < required) return;
        Owner.World.CastleTier++;
        // CastleTier is still raised above 37, but the palace screen is no longer shown.
        if (Owner.World.CastleTier > 37) return;
        Owner.Throne.DisplayPalace();
    }
    /// <summary>
    /// First collects the tiles of every unit owned by participant 0 or by any participant the
    /// human is not at peace with. Then, for each of the human's units with bit 0 of its first byte
    /// set, SentryRules decides from those tiles whether to clear that bit.
    /// </summary>
    private void WakeThreatenedSentries(short person)
    {
        var tableView = new UnitMemory(Processor);
        var hostiles = new HashSet<Point>();
        for (var otherPlayer = 0; otherPlayer < 8; otherPlayer++)
        {
            if (otherPlayer == person) continue;
            if (otherPlayer != 0 && DiplomacyRules.AtPeace(Owner.World.Participants, person, otherPlayer)) continue;
            for (var slot = 0; slot < 128; slot++)
            {
                if (!tableView.Exists(otherPlayer, slot)) continue;
                hostiles.Add(new Point(tableView.Pull(otherPlayer, slot, 1), tableView.Pull(otherPlayer, slot, 2)));
            }
        }
        for (var slot = 0; slot < 128; slot++)
        {
            var mind = tableView.Exists(person, slot) ? tableView.Pull(person, slot, 0) : 0;
            if ((mind & 1) == 0) continue;
            var mindHorizontal = tableView.Pull(person, slot, 1);
            var mindVertical = tableView.Pull(person, slot, 2);
            // onTransport is true when the unit's kind field 14 is 0 and it stands on terrain type
            // 10.
            var onTransport = tableView.KindField(person, slot, 14) == 0 && Owner.MapOperations.ObtainTerrainType(mindHorizontal, mindVertical) == 10;
            if (SentryRules.ShouldWake(new Point(mindHorizontal, mindVertical), onTransport, hostiles))
            {
                tableView.Assign(person, slot, 0, (byte)(mind & ~1));
            }
        }
    }
    /// <summary>
    /// Restores hit points of damaged units of every player.
    /// </summary>
    public void MendFortifiedUnits()
    {
        // For every participant, gathers the places of its live towns. It then lets HealingRules
        // size the repair for each damaged unit, based on whether the unit is in a city, its
        // distance to the nearest friendly city and whether land is adjacent.
        var tableView = new UnitMemory(Processor);
        for (var person = 0; person < 8; person++)
        {
            var cityPlaces = new List<Point>();
            foreach (var c in Owner.World.Towns) { if (c.ConditionMarker != 255 && c.ParticipantIndex == person) cityPlaces.Add(c.Place); }
            for (var slot = 0; slot < 128; slot++)
            {
                var activity = tableView.Pull(person, slot, 3);
                // Activity 255 marks an empty slot. Units with no lost hit points are skipped.
                if (activity == 255 || Owner.World.Vitals.ObtainLostHitPoints(person, slot, activity) == 0) continue;
                var horizontal = tableView.Pull(person, slot, 1);
                var vertical = tableView.Pull(person, slot, 2);
                var mind = tableView.Pull(person, slot, 0);
                var baseKind = tableView.KindField(person, slot, 14);
                var inCity = cityPlaces.Contains(new Point(horizontal, vertical));
                bool fullHealth;
                var adjacentToLand = false;
                var distToCity = Int32.MaxValue;
                if (baseKind == 2)
                {
                    // For kind-field-14 value 2, the unit counts as at full health when bit 0 of
                    // its first byte is set or its field 4 reaches three times kind field 16. The
                    // land check is made only outside a city and within 3 tiles of one.
                    var range = 3 * tableView.KindField(person, slot, 16);
                    fullHealth = (mind & 1) != 0 || tableView.Pull(person, slot, 4) >= range;
                    if (!inCity)
                    {
                        distToCity = HealingRules.ComputeDistanceToNearestFriendlyCity(horizontal, vertical, cityPlaces);
                        if (distToCity <= 3)
                        {
                            adjacentToLand = HealingRules.IsAdjacentToLand(horizontal, vertical, (tileHorizontal, tileVertical) => Owner.MapOperations.Chart.Terrain(tileHorizontal, tileVertical) == 10);
                        }
                    }
                }
                else
                {
                    // For every other base kind, full health is bit 3 of the unit's first byte.
                    fullHealth = (mind & 8) != 0;
                }
                var amount = HealingRules.CalculateHealAmount(baseKind, inCity, fullHealth, adjacentToLand, distToCity);
                Owner.World.Vitals.MendAmount(person, slot, activity, amount);
            }
        }
    }
    /// <summary>
    /// Transfers control to the remaining end of turn events behavior carried by this component.
    /// </summary>
    public void HandleEndOfTurnEvents()
    {
        using var callScope = Processor.Journal.Scope("HandleEndOfTurnEvents()");
        // swing is 2*DirtyCellTally - 4*WorldHeatingTally - SmogImpactTier. Only its sign is used,
        // so SmogImpactTier moves by one step per round, within 0 to 99. For example, 8 dirty
        // cells, heating 1 and smog 10 give 2, so smog rises to 11.
        var swing = (short)(((ushort)Owner.World.DirtyCellTally << 1) - ((ushort)Owner.World.WorldHeatingTally << 2) - (ushort)Owner.World.SmogImpactTier);
        Owner.World.SmogImpactTier = (short)Owner.Helpers.ClampValue(Math.Sign(swing) + Owner.World.SmogImpactTier, 0, 99);
        // The warning appears only on the round the tier is exactly 12 while more than six cells
        // are dirty.
        if (Owner.World.SmogImpactTier == 12 && Owner.World.DirtyCellTally > 6)
        {
            Owner.Words.Set("Scientists alarmed by\nrising temperatures.\nGlobal Warming feared!\n");
            Owner.Paper.ShowNewspaper(-1);
        }
        // At 17, global warming is enacted with the current heating count, the count goes up and
        // the tier starts again from 0.
        if (Owner.World.SmogImpactTier > 16)
        {
            Owner.WorldSetup.EnactGlobalWarming(Owner.World.WorldHeatingTally);
            Owner.World.WorldHeatingTally++;
            Owner.World.SmogImpactTier = 0;
        }
        // Makes HardnessTier + 1 attempts and stops at the first success, so at most one rival
        // wonder is built per round.
        for (short attempt = 0; attempt <= Owner.World.HardnessTier; ++attempt)
        {
            if (TryRivalWonder(attempt))
            {
                return;
            }
        }
    }
    /// <summary>
    /// Returns false when a game-end request other than a conquest stops the loop. The caller then
    /// skips FinishTurn for this round.
    /// </summary>
    private bool PlayTurnOfPlayers(out short startGold)
    {
        Owner.Startup.HideMouseCursor();
        Owner.Helpers.LaunchHueCycling();
        var person = Owner.World.PersonParticipantIndex;
        startGold = Owner.World.Participants[person].Gold;
        Turn.UnitLimitTold = 0;
        Turn.RiotShown = 0;
        Owner.World.HighestScienceTally = 0;
        Turn.LiveRealmCount = 0;
        // LiveRealmCount and HighestScienceTally are rebuilt from participants 0 to 7 before
        // anyone plays.
        for (var participantIndex = 0; participantIndex < 8; ++participantIndex)
        {
            if ((Owner.World.LiveRealms & 1 << participantIndex) == 0)
            {
                continue;
            }
            Turn.LiveRealmCount++;
            var tally = Owner.World.Participants[participantIndex].FoundScienceTally;
            if (Owner.World.HighestScienceTally < tally)
            {
                Owner.World.HighestScienceTally = tally;
            }
        }
        if (Owner.World.RoundTally == 0)
        {
            // Each participant's unit records take 1536 bytes, which is 128 records of 12 bytes.
            // So this offset is the human's slot 0, and the view is centred on that unit in the
            // first round.
            var firstHuman = (ushort)(1536 * person);
            MapView.Horizontal = (ushort)(Troops.PullAt(firstHuman, 1) - Viewport.MiddleColumn);
            MapView.Vertical = (ushort)(Troops.PullAt(firstHuman, 2) - Viewport.MiddleRow);
            RepaintMainScreen();
            if (Owner.World.HardnessTier == 0)
            {
                Owner.TurnLogic.DrawUnitInformation(Owner.World.PersonParticipantIndex, 0);
                Owner.Prologue.ShowInterfaceTutorial();
                RepaintMainScreen();
            }
            Owner.Services.PerformSound(1, 0);
        }
        for (short participantIndex = 0; participantIndex < 8; ++participantIndex)
        {
            // Tally is reset for every participant each round. ScoreWondersAndPollution adds to it
            // later in FinishTurn.
            Owner.World.Participants[participantIndex].Tally = 0;
            if ((Owner.World.LiveRealms & 1 << participantIndex) == 0)
            {
                continue;
            }
            // When a game is resumed mid-turn, participants before the human are skipped because
            // they already played. PlayTurnOfPlayer clears MidTurnSave after its first run, so
            // everyone after is processed normally.
            if (participantIndex >= Owner.World.PersonParticipantIndex || Files.MidTurnSave == 0)
            {
                PlayTurnOfPlayer(participantIndex);
                if (Turn.GameEndRequest != 0 && Turn.ConquestEnd == 0)
                {
                    // GameEndRequest 2 shows the end sequence and the title screen right here.
                    // Every other non-conquest request simply returns false.
                    if (Turn.GameEndRequest == 2)
                    {
                        ShowEndGameSequence();
                        ShowTitleScreen();
                    }
                    return false;
                }
            }
        }
        return true;
    }

    private void PlayTurnOfPlayer(short participantIndex)
    {
        var player = Owner.World.Participants[participantIndex];
        var thisIsHuman = participantIndex == Owner.World.PersonParticipantIndex;
        // A 6x6 box at (2,192) is filled with color 8 before this participant's processing and
        // with color 15 after it.
        Owner.Services.FloodBox(Screen.Box, 2, 192, 6, 6, 8);
        if (thisIsHuman)
        {
            Owner.Startup.ShowMouseCursor();
        }
        // City handling is skipped for the participant whose turn was saved mid-way.
        if (Files.MidTurnSave == 0)
        {
            Owner.Advisors.HandleAllCities(participantIndex);
        }
        // Gold is capped at 30000 before the participant acts.
        if (player.Gold > 30000)
        {
            player.Gold = 30000;
        }
        Owner.Politics.HandlePeaceTreaties(participantIndex);
        Owner.Computer.OperateComputerTurn(participantIndex);
        Owner.Computer.ReimposeStrategicLocations(participantIndex);
        Owner.Services.FloodBox(Screen.Box, 2, 192, 6, 6, 15);
        if (participantIndex == Owner.World.PersonParticipantIndex)
        {
            DrawStatusBar();
            // A human with no towns and no colonists gets the terrain tutorial, and GameEndRequest
            // is set to 65535. That makes PlayTurnOfPlayers return false.
            if (player.TownTally == 0 && player.ColonistTally == 0)
            {
                Owner.Startup.HideMouseCursor();
                Owner.Prologue.ShowTerrainTutorial();
                Turn.GameEndRequest = 65535;
                Owner.Startup.ShowMouseCursor();
            }
            if (Owner.World.Season > 0)
            {
                // TruceRoundTally counts the human's turns once Season is positive, and
                // DrawStatusBar draws it as a bar.
                Owner.World.TruceRoundTally++;
            }
        }
        if (Turn.GameEndRequest == 0)
        {
            if (thisIsHuman)
            {
                // Sentries are reconsidered only for the human, before that human's turn starts.
                WakeThreatenedSentries(participantIndex);
            }
            Owner.TurnLogic.HandlePlayerTurn(participantIndex);
        }
        Files.MidTurnSave = 0;
        if (thisIsHuman)
        {
            Owner.Startup.HideMouseCursor();
        }
    }
    private void FinishTurn(short startGold)
    {
        // The order matters. AdvanceYear raises RoundTally, so the backup, the replay note every
        // 50 rounds and the chronicle check all see the new round. The status bar is redrawn after
        // palace growth and before the end check.
        Owner.Startup.ShowMouseCursor();
        ShowTravellersReport();
        HandleEndOfTurnEvents();
        if (Owner.World.RoundTally > 50)
        {
            StrikeRandomCities();
        }
        RefreshPeaceGraphContent();
        WarnOfBankruptcy(startGold);
        AdvanceYear();
        MendFortifiedUnits();
        if (Owner.World.PersonParticipantIndex != -1)
        {
            Owner.SaveLoad.PerformBackup();
        }
        if (Owner.World.RoundTally % 50 == 0 && Owner.World.PersonParticipantIndex != -1)
        {
            NoteStatusInReplay();
        }
        if (Owner.World.RoundTally >= Owner.World.FollowingCollectionRound)
        {
            // The next chronicle is scheduled 20 rounds plus a DrawInteger(40) draw past the
            // current round.
            Owner.World.FollowingCollectionRound = (short)(Owner.Runtime.Dice.DrawInteger(40) + Owner.World.RoundTally + 20);
            Owner.Atlas.ShowEpicChronicle();
        }
        ScoreWondersAndPollution();
        GrowPalace();
        DrawStatusBar();
        if (!ChooseGameEnd())
        {
            return;
        }
        EndGame();
    }
    /// <summary>
    /// Tries two drawn town indices. Many picks do nothing because StrikeCity filters them.
    /// </summary>
    private void StrikeRandomCities()
    {
        for (var i = 0; i < 2; ++i)
        {
            var townIndex = (short)Owner.Runtime.Dice.DrawInteger(128);
            StrikeCity(townIndex);
        }
    }
    private void StrikeCity(short townIndex)
    {
        var city = Owner.World.Towns[townIndex];
        // Dead towns, towns whose owner has at most one town, and towns with TrueExtent below 5
        // are spared.
        if (city.ConditionMarker == 255 || Owner.World.Participants[city.ParticipantIndex].TownTally <= 1 || city.TrueExtent < 5)
        {
            return;
        }
        Owner.Founding.HandleCityDisasters(townIndex);
    }
    private void WarnOfBankruptcy(short startGold)
    {
        if (Turn.GameEndRequest != 0)
        {
            return;
        }
        var player = Owner.World.Participants[Owner.World.PersonParticipantIndex];
        // The warning needs a human with more than one town and under 100 gold.
        if (player.TownTally <= 1 || player.Gold >= 100)
        {
            return;
        }
        // Projects ten more rounds of this round's gold change. For example, 80 down to 60 gives
        // -200 + 60 = -140, so the warning is shown, while 65 down to 60 gives -50 + 60 = 10, so
        // it is not.
        if ((short)(10 * (player.Gold - startGold) + player.Gold) >= 0)
        {
            return;
        }
        if (!Owner.World.IsHuman(Owner.World.PersonParticipantIndex))
        {
            return;
        }
        Owner.Words.Clear();
        Owner.BlockText.ShowTextDialog(BankruptcyWarningDialogAddress);
        Screen.DialogStyle = 4;
        ShowDialog(47622, 80, 80);
    }
    private void AdvanceYear()
    {
        Owner.World.RoundTally++;
        var oldSeason = Owner.World.Season;
        // Years advance by 20 before 1000, 10 before 1500 and 5 before 1750. They advance by 2
        // before 1850 while bits 1 to 7 of StarshipMarkers are clear, and by 1 otherwise.
        Owner.World.Season = (short)(Owner.World.Season + (oldSeason < 1000 ? 20 : (oldSeason < 1500 ? 10 : (oldSeason < 1750 ? 5 : (oldSeason < 1850 && (Owner.World.StarshipMarkers & 254) == 0 ? 2 : 1)))));
        // Year 0 is skipped: -20 + 20 becomes 1, and every participant's InquiryHeadway is
        // doubled, matching the doubled science basis used in DrawStatusBar for positive years.
        if (Owner.World.Season == 0)
        {
            for (var participantIndex = 0; participantIndex < 8; ++participantIndex)
            {
                Owner.World.Participants[participantIndex].InquiryHeadway <<= 1;
            }
            Owner.World.Season = 1;
        }
        // 1 + 20 gives 21, which is pulled back to 20 so later years stay on multiples of the
        // step.
        if (Owner.World.Season == 21)
        {
            Owner.World.Season = 20;
        }
    }
    private void ScoreWondersAndPollution()
    {
        // Each of the 21 wonders adds 25 to the Tally of its town's owner. 65535 and 128 are
        // treated as having no town.
        for (var wonderIndex = 1; wonderIndex <= 21; ++wonderIndex)
        {
            var townIndex = (ushort)Owner.World.MarvelTownIndex[wonderIndex];
            if (townIndex != 65535 && townIndex != 128)
            {
                Owner.World.Participants[Owner.World.Towns[townIndex].ParticipantIndex].Tally += 25;
            }
        }
        // LoadedGameMark 65533 skips the pollution penalty for one round and moves to 65534. The
        // next pass applies the penalty and clears the mark to 0.
        if (Files.LoadedGameMark == 65533)
        {
            Files.LoadedGameMark = 65534;
            return;
        }
        // The human alone loses 10 Tally per dirty cell.
        Owner.World.Participants[Owner.World.PersonParticipantIndex].Tally -= (short)(10 * Owner.World.DirtyCellTally);
        if (Files.LoadedGameMark == 65534)
        {
            Files.LoadedGameMark = 0;
        }
    }
    private void LandBarbariansFromSea()
    {
        short place;
        short peak;
        do
        {
            // Redraws the landing spot until the tile is terrain type 10, has no owner (65535) and
            // has a land mass size of at least 16.
            place = (short)Owner.Runtime.Dice.DrawInteger(80);
            peak = (short)(Owner.Runtime.Dice.DrawInteger(44) + 3);
        }
        while (Owner.MapOperations.ObtainTerrainType(place, peak) != 10
               || Owner.MapOperations.ObtainTileOwner(place, peak) != 65535
               || (short)Owner.MapOperations.ObtainLandMassSize(place, peak) < 16);
        // The escort size is RoundTally/150 + 1, clamped to 1 to 3. For example, round 200 gives
        // 2. The first unit created is kind 17, or kind 18 once the size reaches 3.
        var chief = (short)Owner.Helpers.ClampValue(Owner.World.RoundTally / 150 + 1, 1, 3);
        Owner.UnitOperations.CreateUnit(0, chief < 3 ? (short)17 : (short)18, place, peak);
        // Creates chief + 1 more units. The last one is always kind 26, and the rest are kind 7 or
        // 3 depending on ScienceLeadingFoundVia entry 56.
        for (short t = 0; t <= chief; ++t)
        {
            short kind = (Owner.World.ScienceLeadingFoundVia[56] & 7) != 0 ? (short)7 : (short)3;
            if (t == chief)
            {
                kind = 26;
            }
            var unit = Owner.UnitOperations.CreateUnit(0, kind, place, peak);
            // CreateUnit returns ushort.MaxValue on failure, and that unit is skipped.
            if (unit == ushort.MaxValue) continue;
            var frame = (ushort)(12 * unit);
            // Bit 0 of byte 0 is set in the new unit's 12-byte record.
            Troops.AssignAt(frame, 0, (byte)(Troops.PullAt(frame, 0) | 1));
        }
    }
    private void RaidHumanCity()
    {
        var cityIndex = (ushort)Owner.Runtime.Dice.DrawInteger(128);
        var humanCities = Owner.World.Towns;
        // The drawn town must be live and owned by the human.
        if (humanCities[cityIndex].ConditionMarker == 255 || humanCities[cityIndex].ParticipantIndex != Owner.World.PersonParticipantIndex)
        {
            return;
        }
        var malady = Owner.Conquest.ComputeCityPlunder((short)cityIndex);
        // ComputeCityPlunder is used as a percentage chance: the raid goes ahead only when
        // DrawInteger(100) is below it.
        if ((short)Owner.Runtime.Dice.DrawInteger(100) >= (short)malady)
        {
            return;
        }
        var attempts = (ushort)0;
        short tileHorizontal;
        short tileVertical;
        while (true)
        {
            // Each try offsets both coordinates by DrawInteger(13) minus 6 around the chosen city.
            // The search gives up after 99 tries.
            var offset = Owner.Runtime.Dice.DrawInteger(13);
            tileHorizontal = (short)((short)humanCities[cityIndex].Place.X + offset - 6);
            offset = Owner.Runtime.Dice.DrawInteger(13);
            tileVertical = (short)((short)humanCities[cityIndex].Place.Y + offset - 6);
            unchecked
            {
                // cityIndex is replaced by the city nearest the candidate tile. From here on, the
                // target, the messages and the unit count all refer to that city, which may not be
                // the human's.
                cityIndex = Owner.Helpers.FindNearestCity(tileHorizontal, tileVertical);
                var travelGap = (short)Owner.Helpers.ObtainDistance(tileHorizontal, humanCities[cityIndex].Place.X, tileVertical, humanCities[cityIndex].Place.Y);
                attempts++;
                if ((short)attempts >= 99)
                {
                    return;
                }
                // The tile is accepted only if it is at least 6 from that city, unoccupied for
                // participant 0, not terrain type 10, unowned, and on the same continent as the
                // city.
                if (travelGap < 6)
                {
                    continue;
                }
                if (Owner.UnitOperations.CheckTileOccupation(0, tileHorizontal, tileVertical) != 0)
                {
                    continue;
                }
                if (Owner.MapOperations.ObtainTerrainType(tileHorizontal, tileVertical) == 10)
                {
                    continue;
                }
                if (Owner.MapOperations.ObtainTileOwner(tileHorizontal, tileVertical) != 65535)
                {
                    continue;
                }
                var continentOwned = Owner.MapOperations.ObtainContinentIdentifier(
                    humanCities[cityIndex].Place.X,
                    humanCities[cityIndex].Place.Y);
                if (Owner.MapOperations.ObtainContinentIdentifier(tileHorizontal, tileVertical) == continentOwned)
                {
                    break;
                }
            }
        }
        // The report is shown only when the target city is the human's and the human's ChartSight
        // bit covers the landing tile.
        if (humanCities[cityIndex].ParticipantIndex == Owner.World.PersonParticipantIndex
            && (Owner.World.ChartSight[(ushort)tileHorizontal, (ushort)tileVertical] & 1 << Owner.World.PersonParticipantIndex) != 0)
        {
            Owner.MapOperations.FocusMapView(
                Owner.World.PersonParticipantIndex,
                humanCities[cityIndex].Place.X - Viewport.MiddleColumn - 1,
                humanCities[cityIndex].Place.Y - Viewport.MiddleRow);
            Owner.Words.Set("Travellers report:\n");
            // The middle line of the report is chosen by ScienceLeadingFoundVia entry 35, then by
            // a byte read from the extra segment.
            if ((Owner.World.ScienceLeadingFoundVia[35] & 7) != 0)
            {
                Owner.Words.Append((ushort)7462);
            }
            else if ((Processor.PullByte(Processor.SegmentExtra.Word, 1268) & 7) != 0)
            {
                Owner.Words.Append((ushort)7487);
            }
            else
            {
                Owner.Words.Append((ushort)7507);
            }
            Owner.Conquest.ObtainCityLabel((short)cityIndex);
            Owner.Words.Append("!\n");
            Screen.DialogStyle = 2;
            ShowDialog(47622, 100, 32);
        }
        // The raiding party has DrawInteger(TrueExtent/2) + 1 units, with the draw clamped to 2 to
        // 99, and the last unit is always kind 26.
        var chief = (short)Owner.Helpers.ClampValue(Owner.Runtime.Dice.DrawInteger(humanCities[cityIndex].TrueExtent / 2), 2, 99);
        for (short t = 0; t <= chief; ++t)
        {
            // Units whose index has bit 2 set (t = 4 to 7) take the second kind of each pair. The
            // pair itself depends on entry 35.
            var kind = (Owner.World.ScienceLeadingFoundVia[35] & 7) != 0
                ? ((t & 4) != 0 ? (short)9 : (short)4)
                : ((t & 4) != 0 ? (short)10 : (short)6);
            if (t == chief)
            {
                kind = 26;
            }
            var unit = Owner.UnitOperations.CreateUnit(0, kind, tileHorizontal, tileVertical);
            if (unit == ushort.MaxValue) continue;
            var probeFlags = (ushort)(12 * unit + 33245);
            // The new unit's byte at 12*unit + 33245 is ORed with the landing tile's ChartSight
            // mask.
            Processor.EmitGlobalByte(probeFlags, (byte)(Processor.PullGlobalByte(probeFlags) | (byte)Owner.World.ChartSight[(ushort)tileHorizontal, (ushort)tileVertical]));
            if (humanCities[cityIndex].ParticipantIndex == Owner.World.PersonParticipantIndex)
            {
                Owner.MapOperations.RepaintMapTile(tileHorizontal, tileVertical);
            }
        }
    }
    private void AnnouncePopulationMark(short population)
    {
        // Below a population of 100, PopulationMark counts tens, and the text adds "00,000". For
        // example, 35 with mark 2 gives mark 3 and "300,000". From 100 on, the mark is
        // population/100 + 9. For example, 250 gives mark 11 and "2,000,000".
        var oldPopulationMark = (short)Turn.PopulationMark;
        Message("The population of the\nfertile ")
            .Text(Tables.CivilizationName(Owner.World.PersonParticipantIndex))
            .Text(" empire now\nexceeds ");
        if (population < 100)
        {
            if ((short)(Turn.PopulationMark * 10u) < population)
            {
                var newPopulationMark = (short)(population / 10);
                Owner.Words.Append(Owner.Runtime.IntegerToText(newPopulationMark));
                Turn.PopulationMark = (ushort)newPopulationMark;
            }
        }
        else if ((short)((Turn.PopulationMark - 9u) * 100u) < population)
        {
            Owner.Words.Append(Owner.Runtime.IntegerToText(population / 100));
            Owner.Words.Append(",0");
            Turn.PopulationMark = (ushort)((population / 100) + 9);
        }
        // The dialog appears only when the mark rose and LoadedGameMark read as a short is at
        // least -1. The values 65534 and 65533 set after a load keep it quiet.
        if (oldPopulationMark < (short)Turn.PopulationMark && (short)Files.LoadedGameMark >= -1)
        {
            Owner.Words.Append("00,000 citizens.\n");
            Screen.DialogStyle = 4;
            ShowDialog(47622, 100, 80);
        }
    }
    /// <summary>
    /// Returns true once a rival has built a wonder. Each check below can reject this attempt
    /// without changing anything.
    /// </summary>
    private bool TryRivalWonder(short attempt)
    {
        // Wonder indices run from 1 to 21. Building record 24 + index gives the required
        // technology in word 28 and the cost in word 24.
        var wonderIndex = (ushort)(Owner.Runtime.Dice.DrawInteger(21) + 1);
        // At HardnessTier 0, a rival may build a wonder only if the human already knows its
        // technology.
        if (Owner.World.HardnessTier == 0 && Owner.Advisors.PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, (short)Tables.BuildingWord(24 + wonderIndex, 28)) == 0)
        {
            return false;
        }
        if (Owner.World.HardnessTier < 2)
        {
            // At tiers 0 and 1, a wonder that any human city is building is swapped for wonder 17.
            for (var cityIndex = (ushort)0; cityIndex < 128; ++cityIndex)
            {
                if (HumanCityBuilds(cityIndex, wonderIndex))
                {
                    wonderIndex = 17;
                }
            }
        }
        var roll = (ushort)Owner.Runtime.Dice.DrawInteger(128);
        if (Owner.World.Towns[roll].ConditionMarker == 255)
        {
            return false;
        }
        var ownerIndex = (ushort)Owner.World.Towns[roll].ParticipantIndex;
        // An owner whose relation entry 0 has bit 4 set never builds.
        if ((Owner.World.Participants[ownerIndex].Relations[0] & 4) != 0)
        {
            return false;
        }
        if (wonderIndex == 17 && Owner.Advisors.PlayerKnowsTechnology((short)ownerIndex, 46) == 0)
        {
            return false;
        }
        // On the first attempt only, wonder 17 is forced when this owner knows technology 46, the
        // human does not, and wonder 17 is still unbuilt.
        if (attempt == 0 && Owner.Advisors.PlayerKnowsTechnology((short)ownerIndex, 46) != 0 && Owner.Advisors.PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, 46) == 0 && Owner.World.MarvelTownIndex[17] == -1)
        {
            wonderIndex = 17;
        }
        // Wonder 17 is refused when the human knows technology 46 and the owner's MartialMight is
        // greater than the human's.
        if (wonderIndex == 17 && Owner.Advisors.PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, 46) != 0 && Owner.World.Participants[ownerIndex].MartialMight > Owner.World.Participants[Owner.World.PersonParticipantIndex].MartialMight)
        {
            return false;
        }
        if (ownerIndex == 65535 || ownerIndex == (ushort)Owner.World.PersonParticipantIndex)
        {
            return false;
        }
        if (Owner.World.MarvelTownIndex[wonderIndex] != -1)
        {
            return false;
        }
        // The town's TrueExtent must exceed the wonder cost divided by 10.
        if (Owner.World.Towns[roll].TrueExtent <= CentralProcessor.SignedQuotient(
                (short)Tables.BuildingWord(24 + wonderIndex, 24),
                10))
        {
            return false;
        }
        if (Owner.Advisors.PlayerKnowsTechnology((short)ownerIndex, (short)Tables.BuildingWord(24 + wonderIndex, 28)) == 0)
        {
            return false;
        }
        // The wonder belongs to this town from now on, so later attempts find it already taken.
        Owner.World.MarvelTownIndex[wonderIndex] = (short)roll;
        Owner.World.Towns[roll].MaterialsTally = 0;
        Owner.UnitOperations.AttachReplayContent(10, (byte)ownerIndex, (byte)wonderIndex);
        EmptyMessage().City((short)roll)
            .Text(" (")
            .Text(Tables.CivilizationName(ownerIndex))
            .Text(")\nbuilds ")
            .Text(GameTables.BuildingRecordText(24 + wonderIndex))
            .Text(".\n");
        // The owner pays a third of its gold, capped at 10 times the cost. MaterialsTally was just
        // zeroed, so it takes nothing off the cap. For example, 300 gold with cost 20 pays 100.
        Owner.World.Participants[ownerIndex].Gold -= (short)Owner.Helpers.ClampValue(Owner.World.Participants[ownerIndex].Gold / 3, 0, 10 * (short)Tables.BuildingWord(24 + wonderIndex, 24) - Owner.World.Towns[roll].MaterialsTally);
        if (MapView.WorldMapView != 1)
        {
            Owner.Services.PerformSound(Tables.LeaderWord(Owner.World.Participants[ownerIndex].ChiefVisuals, 54), 0);
            // The dialog style depends on bit 64 of the human's relation to the owner.
            Screen.DialogStyle = (Owner.World.Participants[Owner.World.PersonParticipantIndex].Relations[ownerIndex] & 64) == 0 ? (ushort)2 : (ushort)5;
            ShowDialog(47622, 100, 80);
            Owner.Encyclopedia.ShowCivilopediaRecord((ushort)(wonderIndex + 24), 1);
            RepaintMainScreen();
            Owner.Services.PerformSound(1, 0);
        }
        // Wonder 14 also grants the owner two UncoverTechnology calls.
        if (wonderIndex == 14)
        {
            Owner.Advisors.UncoverTechnology((short)ownerIndex, 0);
            Owner.Advisors.UncoverTechnology((short)ownerIndex, 0);
        }
        // Human cities that were building this wonder get their screens refreshed.
        for (ushort cityIndex = 0; cityIndex < 128; ++cityIndex)
        {
            if (HumanCityBuilds(cityIndex, wonderIndex))
            {
                Owner.Advisors.RenewCityScreen((short)cityIndex);
            }
        }
        return true;
    }
    /// <summary>
    /// PresentMakingIndex stores a wonder build as the negated building record. For example, wonder
    /// 5 is -29.
    /// </summary>
    private bool HumanCityBuilds(ushort townIndex, ushort wonderIndex) => Owner.World.Towns[townIndex].ConditionMarker != 255
        && Owner.World.Towns[townIndex].ParticipantIndex == Owner.World.PersonParticipantIndex
        && Owner.World.Towns[townIndex].PresentMakingIndex == -(wonderIndex + 24);
    /// <summary>
    /// A FrameWords block plus the byte distance where one nine-word table starts.
    /// </summary>
    private readonly record struct SectionTable(FrameWords Frame, int Distance);
}
