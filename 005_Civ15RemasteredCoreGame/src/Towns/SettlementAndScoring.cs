/*
 * Founds cities in a fixed table of 128 town slots, applies one random event per call to a city,
 * and computes and optionally draws a participant's final score. EstablishCity looks for a free
 * slot (ConditionMarker 255) and hands it to FoundCity. FoundCity picks a name slot with
 * ChooseCityLabel, writes the map and resets the town record, then marks nearby squares with
 * MarkCityNeighbourhood and MarkCityPowerArea. HandleCityDisasters rolls one event or falls
 * through to HandleCityRevolt, and ReportCityDisaster shows whatever text is left in the shared
 * Owner.Words buffer. ShowFinalScore runs each owned city through CityOperations.HandleCity to
 * read the CityTurn counts, adds up the score in Participants[0].Tally, and places citizen icons
 * through DrawScoreIcon using the Scoring.IconHorizontal/IconVertical cursor.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Machine.Processing;
using System.Drawing;

namespace Civ_1_5_Remastered.Core.Game.Towns;

// Settlement placement, scoring and city events.
public class SettlementAndScoring : GameComponent, ISettlementAndScoring
{
    /// <summary>
    /// Address of the dialog text passed to every ShowDialog call here; ReportCityDisaster also
    /// reads and writes bytes at offsets from it.
    /// </summary>
    private const ushort DialogTextAddress = 47622;

    public SettlementAndScoring(IGameEngine owner) : base(owner)
    {
    }

    /// <summary>
    /// Acts only when the terrain's first improvement word is non-negative as a signed short. It
    /// then writes that word into plane 2 at the square, sets bit 0 of the sight chart and removes
    /// improvement mask 6.
    /// </summary>
    public void ClearCitySquare(int horizontalLocation, int verticalLocation)
    {
        ushort terrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
        // The cast to short makes words with the top bit set negative, so those terrains leave the
        // square untouched.
        short shifted = (short)Tables.TerrainImprovementWord(terrain, 0);

        if (shifted >= 0)
        {
            Owner.Services.AssignDot(2, horizontalLocation, verticalLocation, (ushort)shifted);
            // Bit 0 is participant 0's visibility bit, because the other sight checks in this
            // class test 1 << participantIndex.
            Owner.World.ChartSight[horizontalLocation, verticalLocation] |= 1;
            Owner.MapOperations.RemoveTileImprovements(6, horizontalLocation, verticalLocation);
        }
    }

    /// <summary>
    /// Returns the new town index, or 65535 when no slot is free or the human cancels naming in
    /// FoundCity. The second parameter is only written to the journal.
    /// </summary>
    public ushort EstablishCity(short participantIndex, ushort unused, int horizontalLocation, int verticalLocation, ushort townExtent)
    {
        using var tr = Processor.Journal.Scope($"EstablishCity({participantIndex}, {unused}, {horizontalLocation}, {verticalLocation}, {townExtent})");

        // This runs before the slot search, so the strategic location is disabled even when
        // founding fails.
        Owner.Computer.DisableStrategicLocation(participantIndex, 0, horizontalLocation, verticalLocation, 4);

        ushort townIndex;
        // Takes the lowest free slot. If every ConditionMarker is in use, the loop ends with
        // townIndex == 128.
        for (townIndex = 0; townIndex < 128; townIndex++)
        {
            if (Owner.World.Towns[townIndex].ConditionMarker == 255)
            {
                break;
            }
        }

        if (townIndex == 128)
        {
            // Only the human participant sees the city-limit dialog. Other participants just get
            // 65535.
            if (participantIndex == Owner.World.PersonParticipantIndex)
            {
                Screen.DialogStyle = 4;
                Owner.Words.Clear();
                Owner.BlockText.ShowTextDialog(GameTexts.TopicCityMaximum);
                Owner.TurnHooks.ShowDialog(DialogTextAddress, 64, 80);
            }

            return 65535;
        }

        return FoundCity(participantIndex, (short)townIndex, horizontalLocation, verticalLocation, townExtent);
    }

    /// <summary>
    /// Builds a bit mask of the terrain types on the city square and its eight neighbours
    /// (directions 0 to 8), then draws one number from 10. Cases 0 to 6 are disasters that fire
    /// only if their terrain, building and technology conditions hold; any other value leads to a
    /// revolt check. ReportCityDisaster is called last, so any text a case leaves in Owner.Words is
    /// reported.
    /// </summary>
    public void HandleCityDisasters(short townIndex)
    {
        using var tr = Processor.Journal.Scope($"HandleCityDisasters({townIndex})");

        City town = Owner.World.Towns[townIndex];
        ushort terrainBits = 0;
        ushort neighbour;

        for (neighbour = 0; neighbour <= 8; neighbour++)
        {
            ushort terrain = Owner.MapOperations.ObtainTerrainType(
                town.Place.X + (short)Tables.DirectionHorizontal(neighbour),
                town.Place.Y + (short)Tables.DirectionVertical(neighbour));
            // Each terrain type present sets bit 1 << terrain. For example, a neighbour of type 4
            // sets 16, which case 0 tests, and type 11 sets 2048, which case 2 tests.
            terrainBits |= (ushort)(1 << terrain);
        }

        // Puts the city name into Owner.Words and copies it into code slot 3 for the text dialogs
        // below. Words is then cleared, so it starts empty for the report.
        var message = EmptyMessage().City(townIndex);
        Owner.Codes.Set(3, Owner.Words.ToString());
        Owner.Words.Clear();

        switch (Owner.Runtime.Dice.DrawInteger(10))
        {
            case 0:
                // Requires terrain type 4 nearby and at least one structure bit other than bit 0.
                // Bit 0 is the bit FoundCity gives a participant's first town, and
                // DestroyRandomBuilding never picks it.
                if ((terrainBits & 16) != 0 && (town.StructureMarkersLow & 0xFFFE) != 0)
                {
                    ushort destroyedStructureCode = DestroyRandomBuilding(town);
                    message = Message("Earthquake in ").City(townIndex).Text("!\n")
                        .Text(GameTables.BuildingText(destroyedStructureCode)).Text(" destroyed.\n");
                }
                break;

            case 1:
                // Needs technology 10 unknown, no Aqueduct, and the technology from
                // BuildingWord(9, 28) known. Unlike cases 2 and 3, this case still reduces a town
                // of size 1.
                if (Owner.Advisors.PlayerKnowsTechnology(town.ParticipantIndex, 10) == 0
                    && !town.Has(CityStructure.Aqueduct)
                    && Owner.Advisors.PlayerKnowsTechnology(town.ParticipantIndex, (short)Tables.BuildingWord(9, 28)) != 0)
                {
                    // Cases 1, 2, 3 and 5 show their own dialog right away. Cases 0 and 4 leave
                    // text in Owner.Words for ReportCityDisaster instead.
                    Owner.BlockText.ShowTextDialog(GameTexts.TopicCityHintOne);
                    if (town.TrueExtent != 0)
                    {
                        town.TrueExtent -= (sbyte)CityDisasterRules.ComputePlaguePopulationLoss(town.TrueExtent);
                    }
                }
                break;

            case 2:
                if ((terrainBits & 2048) != 0
                    && !town.Has(CityStructure.CityWalls)
                    && Owner.Advisors.PlayerKnowsTechnology(town.ParticipantIndex, (short)Tables.BuildingWord(8, 28)) != 0)
                {
                    Owner.BlockText.ShowTextDialog(GameTexts.TopicCityHintTwo);
                    if (town.TrueExtent > 1)
                    {
                        town.TrueExtent -= (sbyte)CityDisasterRules.ComputePlaguePopulationLoss(town.TrueExtent);
                    }
                }
                break;

            case 3:
                if ((terrainBits & 32) != 0
                    && !town.Has(CityStructure.Temple)
                    && Owner.Advisors.PlayerKnowsTechnology(town.ParticipantIndex, (short)Tables.BuildingWord(4, 28)) != 0)
                {
                    Owner.BlockText.ShowTextDialog(GameTexts.TopicCityHintThree);
                    if (town.TrueExtent > 1)
                    {
                        town.TrueExtent -= (sbyte)CityDisasterRules.ComputeFaminePopulationLoss(town.TrueExtent);
                    }
                }
                break;

            case 4:
                if (town.TrueExtent != 0
                    && !town.Has(CityStructure.Granary)
                    && Owner.Advisors.PlayerKnowsTechnology(town.ParticipantIndex, (short)Tables.BuildingWord(3, 28)) != 0)
                {
                    Owner.BlockText.ShowTextDialog(GameTexts.TopicCityHintFour);
                    // Food stock is lost as well as population. The appended line is what
                    // ReportCityDisaster later displays.
                    town.GrainTally = 0;
                    town.TrueExtent -= (sbyte)CityDisasterRules.ComputeFaminePopulationLoss(town.TrueExtent);
                    Owner.Words.Append("Citizens demand GRANARY.\n");
                }
                break;

            case 5:
                // Tests the same structure mask as case 0, so DestroyRandomBuilding always has a
                // non-zero structure bit to find.
                if ((town.StructureMarkersLow & 0xFFFE) != 0
                    && !town.Has(CityStructure.Aqueduct)
                    && Owner.Advisors.PlayerKnowsTechnology(town.ParticipantIndex, (short)Tables.BuildingWord(9, 28)) != 0)
                {
                    ushort destroyed = DestroyRandomBuilding(town);
                    // Code slot 0 holds the destroyed building's name so the dialog text can
                    // include it.
                    Owner.Codes.Set(0, GameTables.BuildingText(destroyed));
                    Owner.BlockText.ShowTextDialog(GameTexts.TopicCityHintFive);
                }
                break;

            case 6:
                // Only the food and materials tallies are reset. Population is not changed.
                if ((terrainBits & 1024) != 0 && !town.Has(CityStructure.Barracks))
                {
                    Owner.BlockText.ShowTextDialog(GameTexts.TopicCityHintSix);
                    town.GrainTally = 0;
                    town.MaterialsTally = 0;
                }
                break;

            default:
                // HandleCityRevolt can leave its demand text in Owner.Words for a non-human town,
                // and ReportCityDisaster then shows it when the human can see the city.
                HandleCityRevolt(townIndex);
                break;
        }

        ReportCityDisaster(townIndex);
    }

    /// <summary>
    /// When marker is true, the score screen is drawn and the method waits for input. When false,
    /// it only computes the score. Participants[0].Tally is the running total whatever
    /// participantIndex is. The result is also stored in Scoring.HallOfFameScore.
    /// </summary>
    public ushort ShowFinalScore(short participantIndex, bool marker)
    {
        using var tr = Processor.Journal.Scope($"DisplayFinalScore({participantIndex}, {marker})");

        if (marker)
        {
            var box = Screen.Box;
            DrawingBox.DisplayIndex = 1;
            Owner.Briefings.ShowReportPreamble(GameTexts.TextCivilizationScore, 3);
        }

        Owner.World.Participants[0].Tally = 0;

        // When bit 256 of StarshipMarkers is set, only the completion text is shown and 0 is
        // returned, with the tally already reset.
        if (marker && (Owner.World.StarshipMarkers & 256) != 0)
        {
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(GameTexts.TextScoringCompleted, 160, 100, 15);
            var box = Screen.Box;
            DrawingBox.DisplayIndex = 0;
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, box, 0, 0);
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.Startup.ShowMouseCursor();
            Owner.TurnHooks.RepaintMainScreen();
            return 0;
        }

        short visualTextY = 26;
        // The 999 start makes the first DrawScoreIcon call wrap at once: 999 + 8 > 292, so the
        // first row starts at IconVertical + VerticalShift.
        Scoring.IconHorizontal = 999;
        Scoring.IconVertical = 26;

        // While the towns are evaluated, LevyRatio is replaced by 6 minus ResearchLevyRatio. It is
        // restored after the loop, so the CityTurn counts are read under that setting.
        short levyRatioBackup = Owner.World.Participants[participantIndex].LevyRatio;
        Owner.World.Participants[participantIndex].LevyRatio = (short)(6 - Owner.World.Participants[participantIndex].ResearchLevyRatio);
        int signedThreatRatio = 0;

        for (short townIndex = 0; townIndex < 128; townIndex++)
        {
            if (Owner.World.Towns[townIndex].ConditionMarker == 255 || Owner.World.Towns[townIndex].ParticipantIndex != participantIndex)
            {
                continue;
            }

            // HandleCity fills CityTurn for this town only. The counts are copied right away
            // because the next call overwrites them.
            Owner.CityOperations.HandleCity(townIndex, -1);

            int happy = CityTurn.Happy;
            int unhappy = CityTurn.Unhappy;
            int specialists = CityTurn.Specialists;
            // Content citizens are whatever remains of the size. For example, a size 8 town with 3
            // happy, 2 unhappy and 1 specialist has 2 content.
            int content = Owner.World.Towns[townIndex].TrueExtent - happy - unhappy - specialists;

            if (marker)
            {
                // Icons alternate within each group: happy uses 0/1, content 2/3 and unhappy 4/5.
                // Specialists use 5 plus their citizen type.
                for (int markerIndex = 0; markerIndex < happy; markerIndex++) DrawScoreIcon((ushort)(markerIndex & 1));
                for (int markerIndex = 0; markerIndex < content; markerIndex++) DrawScoreIcon((ushort)((markerIndex & 1) + 2));
                for (int markerIndex = 0; markerIndex < unhappy; markerIndex++) DrawScoreIcon((ushort)((markerIndex & 1) + 4));
                for (int markerIndex = 0; markerIndex < specialists; markerIndex++) DrawScoreIcon((ushort)(Owner.CityOperations.ObtainCitizenType((ushort)markerIndex) + 5));
            }

            // Despite its name, this variable collects the citizen score for all owned towns.
            signedThreatRatio += ScoreRules.ComputeCitizenScore(happy, content, specialists);
        }

        Owner.World.Participants[participantIndex].LevyRatio = levyRatioBackup;
        Scoring.CitizenScore = (ushort)signedThreatRatio;

        ushort civilizationName = Tables.CivilizationName(participantIndex);
        // Message writes into Owner.Words. The line is drawn only when marker is set, but the text
        // is built either way.
        Message(civilizationName).Text(" Citizens (").Number((short)signedThreatRatio).Text(")");
        if (marker)
        {
            Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), 16, visualTextY, 15);
        }

        // The achievements header goes 16 pixels below the last icon row. Its y is kept in
        // scoreText because the line can only be drawn after the wonder loop has found the total.
        visualTextY = (short)(Scoring.IconVertical + 16);
        short scoreText = visualTextY;
        // Starting at 999 forces a new row for the first wonder. Adding 152 gives columns 16 and
        // 168, and the next step (320) wraps, so there are two wonders per row.
        short drawX = 999;
        int signedMarkDifference = 0;

        for (short wonderIndex = 1; wonderIndex <= 21; wonderIndex++)
        {
            short townIndex = Owner.World.MarvelTownIndex[wonderIndex];
            // Wonders with no town (-1 or 128) and wonders in another participant's town are
            // skipped.
            if (townIndex == -1 || townIndex == 128 || Owner.World.Towns[townIndex].ParticipantIndex != participantIndex)
            {
                continue;
            }

            drawX += 152;
            if (drawX > 300)
            {
                // The row height is VerticalShift + 2 passed through ClampValue with 8 and 99.
                visualTextY += (short)Owner.Helpers.ClampValue(Scoring.VerticalShift + 2, 8, 99);
                drawX = 16;
            }

            // Wonders below y 180 are not drawn but are still counted.
            if (marker && visualTextY < 180)
            {
                Owner.CityOperations.DrawResourceIcon((short)(wonderIndex + 24), drawX, (short)(visualTextY - 2));
                Owner.TextPainter.DrawTextToPrimaryScreen((GameText)GameTables.WonderText(wonderIndex), (short)(drawX + 20), visualTextY, 11);
            }

            // Each owned wonder is worth 20, so three wonders give 60.
            signedMarkDifference += 20;
        }

        Scoring.WonderScore = (ushort)signedMarkDifference;
        Message(civilizationName).Text(" Achievements (").Number((short)signedMarkDifference).Text(")");
        if (marker)
        {
            Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), 16, scoreText, 15);
        }

        Owner.World.Participants[0].Tally = (short)(signedMarkDifference + signedThreatRatio);
        visualTextY = (short)(visualTextY + 10);

        // The spaceship and future technology entries come from the human participant's record,
        // not from participantIndex.
        short mainPlayerIndex = Owner.World.PersonParticipantIndex;
        int inhabitants = Owner.World.Participants[mainPlayerIndex].StarshipInhabitants;
        int shipParts = Owner.World.Participants[mainPlayerIndex].StarshipVictoryRatio;
        if (inhabitants > 0 && shipParts > 0)
        {
            int spaceshipScore = ScoreRules.ComputeSpaceshipScore(shipParts, inhabitants);
            var messageLabel = Message("SpaceShip: (");
            messageLabel.Number((short)spaceshipScore);
            // The spaceship score is added only if the ship arrives this Season. Otherwise it is
            // listed with " possible" and not counted.
            if (Owner.World.Participants[mainPlayerIndex].StarshipArrivalSeason == Owner.World.Season)
            {
                Owner.World.Participants[0].Tally += (short)spaceshipScore;
            }
            else
            {
                Owner.Words.Append(" possible");
            }

            Owner.Words.Append(")");
            if (marker && visualTextY < 184)
            {
                Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), 16, visualTextY, 15);
            }

            visualTextY = (short)(visualTextY + 10);
        }

        // Pollution, peace and future technology share one text line, so the buffer is cleared
        // once before all three.
        Owner.Words.Clear();
        if (Owner.World.DirtyCellTally > 0)
        {
            int pollutionLoss = ScoreRules.ComputePollutionPenalty(Owner.World.DirtyCellTally);
            var messageLabel = Message("Pollution: (");
            messageLabel = messageLabel.Number((short)(-pollutionLoss));
            messageLabel.Text(")   ");
            Owner.World.Participants[0].Tally -= (short)pollutionLoss;
        }

        // The peace bonus needs both a Season above 0 and at least one truce round.
        if (Owner.World.Season > 0 && Owner.World.TruceRoundTally > 0)
        {
            int peaceBonus = ScoreRules.ComputePeaceBonus(Owner.World.TruceRoundTally);
            Owner.Words.Append("Peace: (+");
            Owner.Words.Append(Owner.Runtime.IntegerToText((short)peaceBonus, 10));
            Owner.Words.Append(") ");
            Owner.World.Participants[0].Tally += (short)peaceBonus;
        }

        if (Owner.World.Participants[mainPlayerIndex].ComingScienceTally > 0)
        {
            int futureTechBonus = ScoreRules.ComputeFutureTechnologyScore(Owner.World.Participants[mainPlayerIndex].ComingScienceTally);
            Owner.Words.Append("Future Tech: (+");
            Owner.Words.Append(Owner.Runtime.IntegerToText((short)futureTechBonus, 10));
            Owner.Words.Append(")");
            Owner.World.Participants[0].Tally += (short)futureTechBonus;
        }

        // The first character is checked so that an empty combined line is not drawn.
        if (Owner.Words[0] != '\0' && marker && visualTextY < 184)
        {
            Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), 16, visualTextY, 15);
            visualTextY = (short)(visualTextY + 10);
        }

        // -1 means no conquest bonus. A bonus is computed only when Turn.ConquestEnd is set.
        int conquestBonus = -1;
        if (Turn.ConquestEnd != 0)
        {
            conquestBonus = ScoreRules.ComputeConquestBonus(Owner.World.ComputerRivalTally, Owner.World.RoundTally);
        }

        // The total is raised to 0 first, so pollution can never make the score negative.
        if (Owner.World.Participants[0].Tally < 0)
        {
            Owner.World.Participants[0].Tally = 0;
        }

        // The bonus replaces the total only when it is higher. For example, a total of 300 and a
        // bonus of 500 show "Bonus Score: 500" and store 500.
        if (conquestBonus != -1 && conquestBonus > Owner.World.Participants[0].Tally)
        {
            Message("Bonus Score: ").Number((short)conquestBonus);
            Owner.World.Participants[0].Tally = (short)conquestBonus;
        }
        else
        {
            Message("Total Score: ").Number(Owner.World.Participants[0].Tally);
        }

        if (marker && visualTextY < 186)
        {
            Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), 16, visualTextY, 15);
        }

        Scoring.HallOfFameScore = (ushort)Owner.World.Participants[0].Tally;

        if (marker)
        {
            ushort barBox = Screen.Box;
            // Draws a 250-pixel background bar, then a fill of Tally / 4 clamped to 250. A tally
            // of 600 fills 150 pixels, and 1000 or more fills the whole bar.
            Owner.Services.FloodBox(barBox, 35, 192, 250, 7, 8);
            if (Owner.World.Participants[0].Tally > 0)
            {
                Owner.Services.FloodBox(barBox, 35, 192, Owner.Helpers.ClampValue(Owner.World.Participants[0].Tally / 4, 0, 250), 7, 11);
            }

            DrawingBox.DisplayIndex = 0;
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, barBox, 0, 0);
            Owner.Conquest.WaitForKeyPressOrMouseClick();
            Owner.Startup.ShowMouseCursor();
            Owner.TurnHooks.RepaintMainScreen();
        }

        return (ushort)Owner.World.Participants[0].Tally;
    }

    /// <summary>
    /// Moves the icon cursor 8 pixels right. Past x 292 it starts a new row VerticalShift lower.
    /// Icons are drawn only while y is at most 160, though the cursor keeps moving.
    /// </summary>
    public void DrawScoreIcon(ushort icon)
    {
        using var tr = Processor.Journal.Scope($"RenderScoreIcon({icon})");

        short iconHorizontalUpdate = (short)(Scoring.IconHorizontal + 8);
        Scoring.IconHorizontal = (ushort)iconHorizontalUpdate;

        if (iconHorizontalUpdate > 292)
        {
            short nextIconVertical = (short)(Scoring.IconVertical + Scoring.VerticalShift);
            Scoring.IconVertical = (ushort)nextIconVertical;
            // A new row starts at x 16 or 20 depending on bit 3 of the new y. For example, y 34
            // gives (17 & 4) + 16 = 16, and y 42 gives (21 & 4) + 16 = 20.
            Scoring.IconHorizontal = (ushort)((nextIconVertical >> 1 & 4) + 16);
        }

        if ((short)Scoring.IconVertical <= 160)
        {
            Owner.Services.DrawPictureToScreen(Screen.Box, (short)Scoring.IconHorizontal, (short)Scoring.IconVertical, CitizenPicture(icon));
        }
    }

    /// <summary>
    /// Fills the chosen slot. The name slot and its place are recorded before the human naming
    /// prompt. When the prompt returns 0, 65535 is returned and the town record is left unchanged.
    /// </summary>
    private ushort FoundCity(short participantIndex, short townIndex, int horizontalLocation, int verticalLocation, ushort townExtent)
    {
        short dominantParticipant = Owner.World.PersonParticipantIndex;
        City town = Owner.World.Towns[townIndex];

        ushort cityLabel = ChooseCityLabel(participantIndex);
        town.LabelIndex = (byte)cityLabel;
        Owner.World.TownPlaces[cityLabel] = new Point(horizontalLocation, verticalLocation);

        if (Owner.World.IsHuman(participantIndex))
        {
            if (0 == Owner.CityNaming.ShowCityLabelPrompt(townIndex))
            {
                return 65535;
            }

            // Writes a NUL at index 12, which limits the name to 12 characters. This needs each
            // TownLabels entry to be at least 13 characters long.
            char[] labelCharacters = Owner.World.TownLabels[town.LabelIndex].ToCharArray();
            labelCharacters[12] = '\0';
            Owner.World.TownLabels[town.LabelIndex] = new string(labelCharacters);
        }

        // Runs for every participant, including those that were not prompted.
        TrimCityLabel(town.LabelIndex);
        Owner.UnitOperations.AttachReplayContent(1, (byte)participantIndex, town.LabelIndex, (byte)horizontalLocation, (byte)verticalLocation);

        // The improvement masks here (36, 9 and 2) come from the map tables and are applied in
        // this order around ClearCitySquare.
        Owner.MapOperations.RemoveTileImprovements(36, horizontalLocation, verticalLocation);
        ClearCitySquare(horizontalLocation, verticalLocation);
        Owner.MapOperations.AssignTileImprovements(9, horizontalLocation, verticalLocation);

        ushort terrain = Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
        if ((short)Tables.TerrainImprovementWord(terrain, 0) < -1)
        {
            Owner.MapOperations.AssignTileImprovements(2, horizontalLocation, verticalLocation);
        }

        // 0 marks the slot as in use. MarkCityNeighbourhood later ORs flag bits into it.
        town.ConditionMarker = 0;
        town.Place = new Point(horizontalLocation, town.Place.Y);
        town.Place = new Point(town.Place.X, verticalLocation);
        town.TrueExtent = (sbyte)townExtent;
        town.ShownExtent = 0;
        town.LaborerMarkersLow = 0;
        town.LaborerMarkersHigh = 0;
        town.RootCommerce = 0;
        town.GrainTally = 0;
        town.MaterialsTally = 0;
        town.StructureMarkersLow = 0;
        town.StructureMarkersHigh = 0;

        // Production defaults to 1. Knowing technology 34 gives 4, and knowing 64 gives 5, with
        // the later check winning. Non-human towns have this replaced by PickCityProduction below.
        town.PresentMakingIndex = 1;
        if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, 34) != 0)
        {
            town.PresentMakingIndex = 4;
        }

        if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, 64) != 0)
        {
            town.PresentMakingIndex = 5;
        }

        town.Unfamiliar[0] = -1;
        town.Unfamiliar[1] = -1;

        bool firstForParticipant = true;
        // Any other slot with this participant index means the town is not the participant's
        // first. Only a first town gets structure bit 0.
        for (ushort otherTownIndex = 0; otherTownIndex < 128; otherTownIndex++)
        {
            if (Owner.World.Towns[otherTownIndex].ParticipantIndex == participantIndex && otherTownIndex != townIndex)
            {
                firstForParticipant = false;
            }
        }

        if (firstForParticipant)
        {
            town.StructureMarkersLow = 1;
            town.StructureMarkersHigh = 0;
        }

        town.RootCommerce = 0;
        // The new owner is written after the first-town scan. The scan skips this slot anyway.
        town.ParticipantIndex = participantIndex;
        for (int commerceIndex = 0; commerceIndex < 3; commerceIndex++)
        {
            town.CommerceTownIndices[commerceIndex] = -1;
        }

        town.SpecialistMarkers = 0;
        MarkCityNeighbourhood(participantIndex, town, horizontalLocation, verticalLocation);
        if (firstForParticipant && participantIndex == dominantParticipant)
        {
            Owner.HelpSystem.ShowHelpPopup(GameTexts.TopicFirstProduct, false);
        }

        MarkCityPowerArea(participantIndex, town, horizontalLocation, verticalLocation);

        if (participantIndex == dominantParticipant)
        {
            Owner.Services.PerformCityFoundedSound();
            // The city screen opens only when bit 8 of the session preferences is set and
            // AskForDisk returns non-zero.
            if ((Owner.World.SessionPreferenceMarkers & 8) != 0 && 0 != Owner.Startup.AskForDisk(1, 0))
            {
                Owner.Diplomats.ExamineCity(townIndex);
            }

            Owner.Advisors.RenewCityScreen(townIndex);
            Owner.TurnHooks.RepaintMainScreen();
        }
        else
        {
            town.PresentMakingIndex = (sbyte)Owner.Advisors.PickCityProduction(participantIndex, townIndex);
            // If the human benefits from wonder effect 19, the new rival town is shown at once.
            // The human's sight bit is set, ShownExtent becomes 1 and the tile's improvements are
            // kept as known.
            if (0 != Owner.CityOperations.PlayerEnjoysWonderEffect(dominantParticipant, 19))
            {
                Owner.World.ChartSight[town.Place.X, town.Place.Y] |= (sbyte)(1 << dominantParticipant);
                town.ShownExtent = 1;
                Owner.MapOperations.KeepKnownTileImprovements(town.Place.X, town.Place.Y);
            }
        }

        return (ushort)townIndex;
    }

    /// <summary>
    /// Each leader picture maps to a block of 16 name slots. The base is ChiefVisuals - 1, one less
    /// again from 7 upward, and values of 16 and above are resolved by LeaderPortraits.CityBlock. A
    /// slot is free when its TownPlaces X is -1. For example, ChiefVisuals 3 searches slots 32 to
    /// 47, then 224 to 255, then 0 to 255, and returns 0 if every slot is used.
    /// </summary>
    private ushort ChooseCityLabel(short participantIndex)
    {
        short visualCode = Owner.World.Participants[participantIndex].ChiefVisuals;
        bool fullMembership = (Owner.World.ParticipantIdentifierMarkers & (1 << participantIndex)) != 0;
        ushort labelBase = (ushort)(visualCode - 1);

        if ((short)labelBase >= 7)
        {
            labelBase--;
        }

        if (visualCode >= 16)
        {
            labelBase = (ushort)LeaderPortraits.CityBlock(participantIndex, LeaderPortraits.IsReborn(visualCode, fullMembership, Owner.World.IsHuman(participantIndex)));
        }

        labelBase = (ushort)(labelBase * 16);
        ushort searchStart = labelBase;
        bool searchExpanded;

        do
        {
            if (Owner.World.TownPlaces[labelBase].X == -1)
            {
                break;
            }

            searchExpanded = false;
            // segmentEnd is fixed by searchStart, so after the jump to 224, or after searchStart
            // becomes 999, this check never matches again.
            ushort segmentEnd = (ushort)(searchStart + 16);
            labelBase++;
            if (segmentEnd == labelBase)
            {
                labelBase = 224;
            }
            // The first wrap past 255 restarts at 0 for a full scan. The second wrap stops the
            // loop with labelBase at 0.
            if (labelBase == 256)
            {
                labelBase = 0;
                if (searchStart == 999)
                {
                    searchExpanded = true;
                }

                searchStart = 999;
            }
        } while (!searchExpanded);

        return labelBase;
    }

    private void TrimCityLabel(byte labelIndex)
    {
        // From index 11 back toward 1, trailing spaces are replaced by NUL. It stops at the first
        // other character, and index 0 is never changed.
        for (ushort characterIndex = 11; characterIndex > 0 && Owner.World.TownLabels[labelIndex][characterIndex] == ' '; characterIndex--)
        {
            char[] characters = Owner.World.TownLabels[labelIndex].ToCharArray();
            characters[characterIndex] = '\0';
            Owner.World.TownLabels[labelIndex] = new string(characters);
        }
    }

    /// <summary>
    /// Looks only at the eight neighbours (directions 1 to 8). A type 10 neighbour sets flag 2 when
    /// its land mass is larger than 256 or the owner is human. A type 11 or 5 neighbour sets flag
    /// 8.
    /// </summary>
    private void MarkCityNeighbourhood(short participantIndex, City town, int horizontalLocation, int verticalLocation)
    {
        for (ushort neighbour = 1; neighbour <= 8; neighbour++)
        {
            int neighbourX = (short)Tables.DirectionHorizontal(neighbour) + horizontalLocation;
            int neighbourY = (short)Tables.DirectionVertical(neighbour) + verticalLocation;
            ushort terrain = Owner.MapOperations.ObtainTerrainType(neighbourX, neighbourY);

            if (terrain == 10)
            {
                if ((short)Owner.MapOperations.ObtainLandMassSize(neighbourX, neighbourY) > 256
                    || participantIndex == Owner.World.PersonParticipantIndex)
                {
                    town.ConditionMarker |= 2;
                }
            }

            if (terrain == 11 || terrain == 5)
            {
                town.ConditionMarker |= 8;
            }
        }
    }

    /// <summary>
    /// Covers 45 offsets. X is wrapped by TunePosition and y is used as is, and plane 2 is
    /// addressed at x + 80. Offsets 0 to 20 are set to the owner's index. Offsets 21 to 44 are
    /// rewritten to 8 only where the stored value is already 8 or more.
    /// </summary>
    private void MarkCityPowerArea(short participantIndex, City town, int horizontalLocation, int verticalLocation)
    {
        short dominantParticipant = Owner.World.PersonParticipantIndex;
        for (ushort neighbour = 0; neighbour < 45; neighbour++)
        {
            short wrappedX = (short)Owner.Routing.TunePosition((short)Tables.DirectionHorizontal(neighbour) + horizontalLocation);
            short wrappedY = (short)(Tables.DirectionVertical(neighbour) + verticalLocation);

            if (neighbour <= 20)
            {
                Owner.Services.AssignDot(2, wrappedX + 80, wrappedY, (ushort)participantIndex);
            }
            else if ((short)Owner.VideoCard.ObtainDot(2, wrappedX + 80, wrappedY) >= 8)
            {
                Owner.Services.AssignDot(2, wrappedX + 80, wrappedY, 8);
            }

            // For a rival town, any of the first 25 offsets with improvement bit 1 and human
            // ownership makes the town visible to the human, and the city square's improvements
            // are kept as known.
            if (participantIndex != dominantParticipant && neighbour <= 24 && (Owner.MapOperations.ObtainTileImprovements(wrappedX, wrappedY) & 1) != 0
                && Owner.MapOperations.ObtainTileOwnerBits(wrappedX, wrappedY) == (ushort)dominantParticipant)
            {
                town.ShownExtent = 1;
                Owner.MapOperations.KeepKnownTileImprovements(horizontalLocation, verticalLocation);
            }
        }
    }

    /// <summary>
    /// Redraws until a non-zero code the town owns comes up. This terminates only because the
    /// callers first check that a non-zero low structure bit exists.
    /// </summary>
    private ushort DestroyRandomBuilding(City town)
    {
        ushort structureCode;
        do
        {
            structureCode = (ushort)Owner.Runtime.Dice.DrawInteger(24);
        } while (structureCode == 0 || !town.HasStructureSignExtended(structureCode));

        // For example, code 3 gives mask 0xFFF7 and clears bit 3 of the low word. For codes 16 and
        // up the low word is unchanged. The high word is kept when mask bit 15 is set and zeroed
        // otherwise, which only happens for code 15.
        ushort shifted = (ushort)~(ushort)(1 << (byte)structureCode);
        town.StructureMarkersLow &= shifted;
        town.StructureMarkersHigh = (ushort)(town.StructureMarkersHigh & ((shifted & 32768) != 0 ? 0xFFFF : 0));
        return structureCode;
    }

    /// <summary>
    /// Does nothing unless unhappy citizens outnumber happy ones. It then builds one of three
    /// opening texts, the city name and the first missing building in the order Temple, Courthouse,
    /// MarketPlace and Cathedral (if technology 29 is known), and resets the tallies. It may then
    /// look for a more prosperous town to defect toward.
    /// </summary>
    private void HandleCityRevolt(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        Owner.CityOperations.HandleCity(townIndex, -1);
        Owner.Words.Clear();

        if (CityTurn.Happy >= CityTurn.Unhappy)
        {
            return;
        }

        switch (Owner.Runtime.Dice.DrawInteger(3))
        {
            case 0:
                Owner.Words.Set(20427);
                break;
            case 1:
                Owner.Words.Set(20439);
                break;
            case 2:
                Owner.Words.Set(20454);
                break;
        }

        Owner.Conquest.ObtainCityLabel(townIndex);
        Owner.Words.Append("!\nCitizens demand ");
        if (!town.Has(CityStructure.Temple))
        {
            Owner.Words.Append("TEMPLE\n");
        }
        else if (!town.Has(CityStructure.Courthouse))
        {
            Owner.Words.Append(20493);
        }
        else if (!town.Has(CityStructure.MarketPlace))
        {
            Owner.Words.Append(20505);
        }
        else if (Owner.Advisors.PlayerKnowsTechnology(town.ParticipantIndex, 29) != 0 && !town.Has(CityStructure.Cathedral))
        {
            Owner.Words.Append(20518);
        }
        else
        {
            Owner.Words.Append(20529);
        }

        // A human owner sees the demand immediately and Words is cleared. For other owners the
        // text stays in Words for ReportCityDisaster.
        if (Owner.World.IsHuman(town.ParticipantIndex))
        {
            Owner.TurnHooks.ShowDialog(DialogTextAddress, 100, 80);
            Owner.TurnLogic.RepaintTileIfVisible(town.Place.X, town.Place.Y);
            Owner.Words.Clear();
        }

        town.GrainTally = 0;
        town.MaterialsTally = 0;

        short takeoverTarget = 4;
        short chosenTarget = -1;
        // Palace towns and participants with 3 or fewer towns skip the defection search.
        if (CityTurn.Happy > CityTurn.Unhappy || town.Has(CityStructure.Palace) || Owner.World.Participants[town.ParticipantIndex].TownTally <= 3)
        {
            return;
        }

        ushort search;
        for (search = 0; search < 128; search++)
        {
            if (search == townIndex || Owner.World.Towns[search].ConditionMarker == 255)
            {
                continue;
            }

            // Each call to HandleCity overwrites CityTurn, so the counts read next belong to the
            // candidate town.
            short distance = (short)Owner.Helpers.ObtainDistance(town.Place.X, Owner.World.Towns[search].Place.X, town.Place.Y, Owner.World.Towns[search].Place.Y);
            Owner.CityOperations.HandleCity((short)search, -1);
            // The net happiness is multiplied by 32 and divided by distance, and the score must
            // beat 4. For example, 3 net happy at distance 8 gives 96 / 8 = 12.
            short score = CentralProcessor.SignedQuotient((short)((CityTurn.Happy - CityTurn.Unhappy) << 5), distance);
            if (score > takeoverTarget)
            {
                takeoverTarget = score;
                chosenTarget = (short)search;
            }
        }

        if (chosenTarget == -1)
        {
            return;
        }

        // Nothing happens when the most attractive town has the same owner.
        if (Owner.World.Towns[chosenTarget].ParticipantIndex == town.ParticipantIndex)
        {
            return;
        }

        // The admiration message is shown only when the human can see the unhappy town. The incite
        // cost is computed either way.
        if ((Owner.World.ChartSight[town.Place.X, town.Place.Y] & (1 << Owner.World.PersonParticipantIndex)) != 0)
        {
            var message = Message("Residents of ");
            message = message.City(townIndex);
            message = message.Text(" admire\nthe prosperity of ");
            message = message.City(chosenTarget);
            message = message.Text(".\n");
            message.Dialog(80, 80);
        }

        Owner.Diplomats.ComputeInciteCost(townIndex, Owner.World.Towns[chosenTarget].ParticipantIndex);
        Owner.Words.Clear();
    }

    /// <summary>
    /// Does nothing when Owner.Words is empty. A human owner gets the full dialog. Otherwise the
    /// report is shown only when the human can see the city square.
    /// </summary>
    private void ReportCityDisaster(short townIndex)
    {
        City town = Owner.World.Towns[townIndex];
        if (Owner.Words[0] == '\0')
        {
            return;
        }

        if (Owner.World.IsHuman(town.ParticipantIndex))
        {
            Screen.DialogStyle = 4;
            Owner.TurnHooks.ShowDialog(DialogTextAddress, 100, 80);
            Owner.TurnLogic.RepaintTileIfVisible(town.Place.X, town.Place.Y);
            return;
        }

        if ((Owner.World.ChartSight[town.Place.X, town.Place.Y] & (1 << Owner.World.PersonParticipantIndex)) == 0)
        {
            return;
        }

        ushort slot = 0;
        // Scans the dialog text for the first byte 10 and writes 0 just after it, so observers see
        // only the first line: "A\nB\n" becomes "A\n". The scan depends on a byte 10 being
        // present.
        while (Processor.PullGlobalByte((ushort)(DialogTextAddress + slot)) != 10)
        {
            slot++;
        }

        Processor.EmitGlobalByte((ushort)(DialogTextAddress + slot + 1), 0);
        Screen.DialogStyle = 2;
        Owner.TurnHooks.ShowDialog(DialogTextAddress, 100, 64);
        // Centres the map on the city, using an extra 3-column horizontal offset.
        Owner.MapOperations.FocusMapView(Owner.World.PersonParticipantIndex, town.Place.X - Viewport.MiddleColumn - 3, town.Place.Y - Viewport.MiddleRow);
    }
}
