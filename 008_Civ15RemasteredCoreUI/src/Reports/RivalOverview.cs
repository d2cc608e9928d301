/*
 * Draws three full-screen reports about the participants: one civilization's overview, a
 * unit-count table across participants, and a table of units each participant has ruined of each
 * other's. Each report copies the 320x200 screen from Screen.Box into Screen.BackScreenBox and
 * hides the cursor. It then draws into Owner.Words and the screen, waits for a key press or mouse
 * click, copies the saved image back and shows the cursor again. Closing the score list always
 * opens the ruined-units table next. Most values on screen are built as text in the shared
 * Owner.Words buffer and read back with ToString() just before drawing.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using Trace = Civ_1_5_Remastered.Foundation.Support.JournalScope;

namespace Civ_1_5_Remastered.Core.UI.Reports;

public class RivalOverview : GameComponent, IRivalOverview
{
    public RivalOverview(IGameEngine owner) : base(owner)
    {
    }

    /// <summary>
    /// Header text drawn above the counts line of the overview; the technologies header below is
    /// drawn the same way.
    /// </summary>
    private static readonly GameText CivilizationOverviewSummaryHeaderAddress =
        new(18110, "/Units/Cities/Settlers/Land");

    private static readonly GameText CivilizationOverviewTechnologiesHeaderAddress =
        new(18217, "Civilization:");


    /// <summary>
    /// Expects participantIndex to be a valid index into Owner.World.Participants; the report stays
    /// up until the player presses a key or clicks.
    /// </summary>
    public void ShowCivilizationOverview(short participantIndex)
    {
        using Trace _ = Processor.Journal.Scope($"DisplayCivilizationOverview({participantIndex})");

        Player player = Owner.World.Participants[participantIndex];

        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 1);

        Owner.TextPainter.DrawTextToPrimaryScreen(Tables.CivilizationName(participantIndex), 128, 4, 15);
        // Participant sprites sit 32 apart from 64, so participant 2 uses sprite (2 << 5) + 64 =
        // 128.
        Owner.Services.DrawPictureToScreen(Screen.Box, 16, 4, Tables.SpritePicture((participantIndex << 5) + 64));

        GameMessage msg = Message("Government: ");
        msg.Text(Tables.GovernmentName(player.RegimeKind));
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, 24, 15);

        Owner.Words.Set("Population: ");
        // Called after the label is set and before Owner.Words is drawn, so whatever the helper
        // leaves in the buffer is what appears on this line.
        Owner.Helpers.ComputePlayerPopulation(participantIndex);
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, 32, 15);

        msg = Message("Treasury: $");
        msg = msg.Number(player.Gold);
        msg = msg.Text(", Taxes/Science: ");
        msg = msg.Number(player.LevyRatio);
        msg = msg.Text("/");
        msg.Number(player.ResearchLevyRatio);
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 16, 40, 15);

        Owner.TextPainter.DrawTextToPrimaryScreen(CivilizationOverviewSummaryHeaderAddress, 16, 50, 15);

        Owner.Words.Clear();
        // The four tallies are written as one line, each followed by "/", so values 3, 2, 1 and 40
        // give "3/2/1/40/".
        foreach (short tally in new[] { player.TroopTally, player.TownTally, player.ColonistTally, player.SoilTally })
        {
            Owner.Words.Append(Owner.Runtime.IntegerToText(tally));
            Owner.Words.Append("/");
        }

        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 192, 48, 15);

        short y = 4;
        // Covers landmass slots 1 to 14 and lists only those with a nonzero Assault, one per
        // 8-pixel row from y = 4. The label defaults to "Settle" when Approach is not 1, 2 or 5.
        for (short landmassIndex = 1; landmassIndex < 15; landmassIndex++)
        {
            PlayerContinent landmass = player.Landmasses[landmassIndex];
            if (landmass.Assault != 0)
            {
                Owner.Words.Set("Settle");
                if (landmass.Approach == 2)
                    Owner.Words.Set("Defend");
                if (landmass.Approach == 1)
                    Owner.Words.Set("Attack");
                if (landmass.Approach == 5)
                    Owner.Words.Set("Transport");
                Owner.Words.Append("/");
                Owner.Words.Append(Owner.Runtime.IntegerToText(landmassIndex));
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 256, y, 7);
                y += 8;
            }
        }

        y = 24;
        // Lists the other participants 1 to 7 from y = 24, skipping the shown one.
        for (short participant = 1; participant < 8; participant++)
        {
            if (participant == participantIndex) continue;
            ushort relationship = player.Relations[participant];
            Owner.Words.Set(Tables.CivilizationName(participant));
            // Bits 1, 2 and 8 are tested together. For example, relationship 3 gives 3 & 11 = 3,
            // so there is no ": Contact"; bit 2 is set and bit 4 is clear, so the line reads
            // "Name: Peace".
            if ((relationship & 11) == 1)
                Owner.Words.Append(": Contact");
            if ((relationship & 2) != 0)
                Owner.Words.Append((relationship & 4) != 0 ? ": Allied" : ": Peace");
            // With bit 8 set, ": Vendetta " is followed by the turn count from
            // DiplomacyRules.GrudgeTurns and "t".
            if ((player.Relations[participant] & 8) != 0)
            {
                Owner.Words.Append(": Vendetta ");
                Owner.Words.Append(Owner.Runtime.IntegerToText((short)DiplomacyRules.GrudgeTurns(player.Relations[participant])));
                Owner.Words.Append("t");
            }

            // A line is drawn and the row advanced only if one of bits 1, 2 or 8 is set. Otherwise
            // the text built above is discarded.
            if ((player.Relations[participant] & 11) != 0)
            {
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 192, y, 7);
                y += 8;
            }
        }

        y = 56;
        Owner.TextPainter.DrawTextToPrimaryScreen(CivilizationOverviewTechnologiesHeaderAddress, 16, 56, 15);
        y += 8;

        short x = 0;
        // Known technologies fill three columns at x = 8, 108 and 208 from y = 64. The fourth
        // known one (x = 3) goes to column 8 of the next row. Listing stops once y passes 192.
        for (short technology = 0; technology < 72; technology++)
        {
            if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, technology) != 0)
            {
                Owner.Words.Set(GameTables.TechnologyText(technology));
                // The name uses colour 15 when the low three bits of the world's entry for this
                // technology equal the shown participant, and colour 7 otherwise.
                ushort colour = (ushort)((Owner.World.ScienceLeadingFoundVia[technology] & 7) == participantIndex ? 15 : 7);
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), x % 3 * 100 + 8, y, colour);

                x++;
                if (x % 3 == 0) y += 8;
                if (y > 192) break;
            }
        }

        Owner.Conquest.WaitForKeyPressOrMouseClick();
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
    }

    public void ShowCivilizationScoreList()
    {
        using Trace _ = Processor.Journal.Scope("DisplayCivilizationScoreList()");

        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        Owner.Dialogs.FillBoxWithDoubleShadow(0, 0, 317, 197, 1);

        int columnIndex = 0;
        short y = 18;
        // Rows are made only for unit kinds that some participant from 1 to 7 has alive or in
        // production. The icon alternates between x = 2 and x = 18 so neighbouring icons do not
        // overlap.
        for (int kind = 0; kind < 28; kind++)
        {
            if (!AnyPlayerHasUnits(kind)) continue;
            Owner.VideoCard.RenderLine(Screen.Box, 36, y - 1, 319, y - 1, 9);
            Owner.Services.DrawPictureToScreen(Screen.Box, ((columnIndex & 1) << 4) + 2, y - 4, Tables.SpritePicture(kind + 96));
            columnIndex++;
            Owner.TextPainter.DrawTextToPrimaryScreen(GameTables.UnitText(kind), 36, y, 15);
            y += 8;
        }

        // Each participant gets a 30-pixel column. The standing number is drawn only when
        // MapView.Revealed is nonzero, but the sprite is always drawn.
        for (short participant = 0; participant < 8; participant++)
        {
            GameMessage msg = EmptyMessage();
            msg.Number(Owner.World.Participants[participant].Standing);
            if (MapView.Revealed != 0)
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), participant * 30 + 84, 1, 15);
            Owner.Services.DrawPictureToScreen(Screen.Box, 30 * participant + 90, 2, Tables.SpritePicture((participant << 5) + 64));

            // Counts are shown for the human participant, or for everyone when the map is
            // revealed.
            if (participant == Owner.World.PersonParticipantIndex || MapView.Revealed != 0)
            {
                y = 18;
                // This must use the same filter as the row loop above, so that each count lands on
                // its unit's row.
                for (int kind = 0; kind < 28; kind++)
                {
                    if (!AnyPlayerHasUnits(kind)) continue;
                    Player pl = Owner.World.Participants[participant];
                    // Cells are written as "alive/in production" and left blank when both are
                    // zero.
                    if (pl.LiveTroops[kind] != 0 || pl.TroopsInsideMaking[kind] != 0)
                    {
                        msg = Message(string.Empty);
                        msg = msg.Number(pl.LiveTroops[kind]);
                        msg = msg.Text("/");
                        msg.Number(pl.TroopsInsideMaking[kind]);
                        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), participant * 30 + 88, y, 15);
                    }

                    y += 8;
                }
            }
        }

        Owner.Conquest.WaitForKeyPressOrMouseClick();
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
        // Runs after the screen is restored, so the ruined-units table follows as a separate
        // report.
        DrawScoreListRecord();
    }

    public void DrawScoreListRecord()
    {
        using Trace _ = Processor.Journal.Scope("RenderScoreListRecord()");

        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 4);

        // Names participants 1 to 7 both as column headers at x = 40 * index and as row labels at
        // y = 12 * index + 32.
        for (int y = 1; y < 8; y++)
        {
            ushort civName = Tables.CivilizationName(y);
            ushort colour = Tables.PlayerColour(y);
            Owner.TextPainter.DrawTextWithShadow(civName, y * 40, 8, colour);
            Owner.Services.DrawPictureToScreen(Screen.Box, 40 * y, 16, Tables.SpritePicture((y << 5) + 64));
            Owner.TextPainter.DrawTextWithShadow(civName, 4, y * 12 + 32, colour);
        }

        short playerParticipant = Owner.World.PersonParticipantIndex;
        for (int y = 1; y < 8; y++)
        {
            for (int x = 1; x < 8; x++)
            {
                if (x == y) continue;
                // When the map is not revealed, only the human's row and column are filled in.
                if (MapView.Revealed == 0 && y != playerParticipant && x != playerParticipant) continue;

                GameMessage msg = EmptyMessage();
                // The cell in column y, row x shows how many of x's units y ruined, then how many
                // of y's units x ruined. For y = 2 and x = 3 it is drawn at (80, 68) in
                // participant 2's colour.
                msg = msg.Number(Owner.World.Participants[y].TroopsRuined[x]);
                msg = msg.Text("/");
                msg.Number(Owner.World.Participants[x].TroopsRuined[y]);
                Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), y * 40, x * 12 + 32, Tables.PlayerColour(y));
            }
        }

        Owner.Conquest.WaitForKeyPressOrMouseClick();
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>
    /// Checks participants 1 to 7 only, so units held only by participant 0 do not add a row.
    /// </summary>
    private bool AnyPlayerHasUnits(int kind)
    {
        for (int participant = 1; participant < 8; participant++)
        {
            if (Owner.World.Participants[participant].LiveTroops[kind] != 0 ||
                Owner.World.Participants[participant].TroopsInsideMaking[kind] != 0)
                return true;
        }

        return false;
    }
}
