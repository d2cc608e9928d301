/*
 * Shows a civilization's forces on the 320 by 200 screen, either as an army map with a
 * per-landmass strategy list or as a text dialog about one troop. On the map, each tile becomes a
 * 4-pixel square, so the 80 by 50 chart fills the whole screen. Troop and site letters are drawn
 * at their tile positions scaled the same way. Each map stage waits for a key before the next one
 * draws. The text views build their content in the shared Owner.Words buffer before a dialog or
 * painter shows it.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;

namespace Civ_1_5_Remastered.Core.UI.Units;

/// <summary>
/// Presents army inspection dialogs: the world at a glance and
/// details of a single troop or pile.
/// </summary>
public class UnitPicker : GameComponent, IUnitPicker
{
    /// <summary>
    /// Troop record reader built from the processor, used by ShowUnitInformation and KindLabel to
    /// fetch troop fields, kinds and stacking links.
    /// </summary>
    private readonly UnitMemory troops;

    /// <summary>
    /// Binds the picker to its game aggregate.
    /// </summary>
    /// <param name="owner">Game aggregate.</param>
    public UnitPicker(IGameEngine owner) : base(owner)
    {
        troops = new UnitMemory(owner.Processor);
    }

    /// <summary>
    /// Asks which civilization's army to inspect and shows the
    /// list for that civilization.
    /// </summary>
    public void ShowWhichArmy()
    {
        using var ___ = Processor.Journal.Scope("DisplayWhichArmy()");
        Owner.Words.Set("Which army?\n ");

        // Offers civilizations 1 through 7 only, one per line, so index 0 never appears in the
        // list.
        for (var civIndex = 1; civIndex < 8; civIndex++)
        {
            Owner.Words.Append(Tables.CivilizationName(civIndex));
            Owner.Words.Append("\n ");
        }

        // Adding 1 lines the returned choice up with the list, which started at index 1: a result
        // of 2 selects civilization 3.
        short selectedCiv = (short)(Owner.TurnHooks.ShowDialog(47622, 100, 80) + 1);
        // Copies the visible screen to the back buffer so the restore after ShowArmyList can undo
        // everything the map view paints.
        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
        ShowArmyList(selectedCiv);
        Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
    }

    /// <summary>
    /// Draws the map known to one civilization with its troops and
    /// tactical sites marked (coordinates scaled by 4), then a
    /// screen listing its strategy on each landmass.
    /// </summary>
    /// <param name="participantIndex">Civilization index.</param>
    public void ShowArmyList(short participantIndex)
    {
        using var __ = Processor.Journal.Scope($"DisplayArmyList({participantIndex})");
        Owner.Startup.HideMouseCursor();

        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);

        // One bit per civilization in ChartSight: civilization 3 tests mask 8.
        ushort control = (ushort)(1 << participantIndex);
        for (short vertical = 0; vertical < 50; vertical++)
        {
            for (short horizontal = 0; horizontal < 80; horizontal++)
            {
                // A tile is drawn if this civilization has seen it, or every tile is drawn when
                // MapView.Revealed is nonzero.
                if ((Owner.World.ChartSight[horizontal, vertical] & control) != 0
                    || MapView.Revealed != 0)
                {
                    DrawStrategicTile(horizontal, vertical);
                }
            }
        }

        // First pause, so the bare map can be viewed before troop markers are painted over it.
        Owner.Runtime.ReadKey();

        DrawingBox.TypefaceIndex = 2;

        for (int index = 0; index < 32; index++)
        {
            // Each civilization owns 32 consecutive slots: civilization 2, slot 5 gives key 69,
            // which then offsets three global byte tables.
            ushort troopKey = (ushort)((participantIndex << 5) + index);
            byte troop = Processor.PullGlobalByte((ushort)(troopKey + 58050));

            // A value of 255 marks an empty slot, which draws nothing.
            if (troop == 255)
            {
                continue;
            }

            switch (troop)
            {
                case 0:
                    Owner.Words.Set("S");
                    break;
                case 1:
                    Owner.Words.Set("A");
                    break;
                case 2:
                    Owner.Words.Set("D");
                    break;
                case 3:
                    Owner.Words.Set("N");
                    break;
            }

            // Signed coordinates are shifted left by 2 to reach pixels: tile (10, 7) draws at (40,
            // 28), in colour 13.
            Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(),
                Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(troopKey + 58776)) << 2,
                Processor.PullSignedByte(Processor.SegmentData.Word, (ushort)(troopKey + 59288)) << 2, 13);
        }

        // Sixteen tactical sites per civilization; a Live value of 255 is skipped and values 0 to
        // 2 pick one of three stored texts.
        for (int site = 0; site < 16; site++)
        {
            var tacticalSite = Owner.World.Participants[participantIndex].TacticalSites[site];
            byte state = (byte)tacticalSite.Live;

            if (state == 255)
            {
                continue;
            }

            switch (state)
            {
                case 0:
                    Owner.Words.Set((ushort)16767);
                    break;
                case 1:
                    Owner.Words.Set((ushort)16769);
                    break;
                case 2:
                    Owner.Words.Set((ushort)16771);
                    break;
            }

            Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(),
                tacticalSite.Place.X << 2,
                tacticalSite.Place.Y << 2, 14);
        }

        // Second pause, before the landmass list is drawn.
        Owner.Runtime.ReadKey();

        // Rows start at y 1 and move down 6 pixels for each listed landmass.
        short line = 1;
        // Only landmasses 1 to 14 are examined, and those with zero Assault are left out.
        for (short landmass = 1; landmass < 15; landmass++)
        {
            var continent = Owner.World.Participants[participantIndex].Landmasses[landmass];
            if (continent.Assault == 0)
            {
                continue;
            }

            GameMessage message = EmptyMessage();
            message = message.Number(landmass);
            message.Text("/");

            // At most one label matches Approach, so the order of the pairs does not matter; an
            // unlisted approach adds no letter.
            foreach (var (approach, label) in new (short, string)[] { (0, "S"), (2, "D"), (1, "A"), (5, "T") })
            {
                if (continent.Approach == approach)
                {
                    Owner.Words.Append(label);
                }
            }

            Owner.Words.Append(" ");
            // Ends the row with guard and assault in base 10: guard 4 and assault 6 add " 4/6".
            Owner.Words.Append(Owner.Runtime.IntegerToText(continent.Guard, 10));
            Owner.Words.Append("/");
            Owner.Words.Append(Owner.Runtime.IntegerToText(continent.Assault, 10));
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 2, line, 7);
            line += 6;
        }

        Owner.Runtime.ReadKey();

        // Restores the default typeface and the cursor hidden at the start of this method.
        DrawingBox.TypefaceIndex = 1;
        Owner.Startup.ShowMouseCursor();
    }

    /// <summary>
    /// Displays a troop's identity, location, destination and
    /// the pile of troops stacked with it.
    /// </summary>
    /// <param name="participantIndex">Owning civilization.</param>
    /// <param name="troopIndex">Representative troop.</param>
    public void ShowUnitInformation(short participantIndex, short troopIndex)
    {
        using var _ = Processor.Journal.Scope($"DisplayUnitInfo({participantIndex}, {troopIndex})");

        // The first lines give the civilization name, then the troop number with its kind label,
        // then the city held in field 11.
        GameMessage message = Message(Tables.CivilizationName(participantIndex));
        message = message.Text("\n");
        message = message.Number(troopIndex);
        message = message.Text(KindLabel(participantIndex, troopIndex));
        message = message.Text("\n");
        message = message.City((short)troops.PullSigned(participantIndex, troopIndex, 11));
        message = message.Text("\n");
        message = message.Text("Loc:");
        // Fields 1 and 2 are read signed as the troop's location.
        message = message.Number(troops.PullSigned(participantIndex, troopIndex, 1));
        message = message.Text(",");
        message = message.Number(troops.PullSigned(participantIndex, troopIndex, 2));
        message = message.Text("\n");

        // Field 6 holding 0xFF means no destination, so the To line is omitted.
        if (troops.Pull(participantIndex, troopIndex, 6) != 0xFF)
        {
            Owner.Words.Append("To:");
            Owner.Words.Append(Owner.Runtime.IntegerToText(
                troops.Pull(participantIndex, troopIndex, 6),
                10));
            Owner.Words.Append(",");
            Owner.Words.Append(Owner.Runtime.IntegerToText(
                troops.Pull(participantIndex, troopIndex, 7),
                10));
            Owner.Words.Append("\n");
        }

        Owner.Words.Append("*");
        // Walks the stacking chain from the given troop and lists each follower's kind.
        short patrol = troops.Following(participantIndex, troopIndex);
        // The walk stops at -1 or on returning to the starting troop, and the 512-character cap
        // bounds any chain that meets neither condition.
        while (patrol != -1 && patrol != troopIndex && Owner.Words.Length < 512)
        {
            Owner.Words.Append(KindLabel(participantIndex, patrol));
            Owner.Words.Append("\n*");
            patrol = troops.Following(participantIndex, patrol);
        }
        
        // Shows the assembled text with the same dialog routine as the civilization picker, placed
        // at (10, 10).
        Owner.TurnHooks.ShowDialog(47622, 10, 10);
    }

    private void DrawStrategicTile(short horizontalLocation, short verticalLocation)
    {
        // Tile coordinates become pixel coordinates by multiplying by 4.
        short left = (short)(horizontalLocation << 2);
        short top = (short)(verticalLocation << 2);
        
        // Base fill is colour 1 for terrain type 10 and colour 2 for any other type.
        Owner.Services.FloodBox(
            Screen.Box,
            left,
            top,
            4,
            4,
            (ushort)(Owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation) == 10 ? 1 : 2)
        );
        
        // When improvement bit 1 is set, the whole square takes the colour chosen from the tile's
        // owner bits, and the ownership branch below is skipped.
        if ((Owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0)
        {
            Owner.Services.FloodBox(
                Screen.Box,
                left,
                top,
                4,
                4,
                Tables.PlayerColour(Owner.MapOperations.ObtainTileOwnerBits(horizontalLocation, verticalLocation))
            );
        }
        else if (Owner.MapOperations.ObtainTileOwner(horizontalLocation, verticalLocation) != 0xFFFF)
        {
            ushort owner = Tables.PlayerColour(
                Owner.MapOperations.ObtainTileOwner(horizontalLocation, verticalLocation)
            );
            // A black 3 by 3 block offset by one pixel, then the owner's 3 by 3 block at the
            // corner, leaves a one-pixel shadow on the right and bottom.
            Owner.Services.FloodBox(
                Screen.Box,
                left + 1,
                top + 1,
                3, 3,
                0
            );
            Owner.Services.FloodBox(
                Screen.Box,
                left,
                top,
                3, 3,
                owner
            );
        }
    }
    
    
    private ushort KindLabel(short participantIndex, short troopIndex)
    {
        // Text identifiers are spaced 34 apart by troop kind: kind 2 gives 4462.
        return (ushort)(4394 + 34 * troops.TroopKind(participantIndex, troopIndex));
    }
}
