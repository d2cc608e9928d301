/*
 * Draws the spaceship screens and maintains the state behind them. That state lives in emulated
 * memory: a slot layout table at segment 0x375A, per-participant build grids at segment 0x3772,
 * star and part-count arrays in globals, and launch/build flags in World.StarshipMarkers (bit n
 * means participant n launched, bit n+8 means it has parts). DrawSpaceScenery prepares pictures,
 * stars and hue cycles. DrawSpaceship then lays out a grid, counts the connected parts and derives
 * mass, flight time and success chance from them. LoadSpaceScenery restores the palette and main
 * screen, so entry points bracket their work with these two calls. ComputeSpaceshipSuccess places
 * a part automatically, while AttachSpaceshipPart lets the user choose one.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.Machine.Processing;
namespace Civ_1_5_Remastered.Core.UI.Starship;

/// <summary>
/// The spaceship construction, launch and victory-probability screens.
/// </summary>
public class SpaceshipBay : GameComponent, ISpaceshipBay
{
    public SpaceshipBay(IGameEngine owner) : base(owner)
    {
    }

    /// <summary>
    /// Must run before DrawSpaceship. It fills the picture-handle array that CountSpaceshipParts
    /// draws from and seeds the star arrays that DrawStarField animates.
    /// </summary>
    public void DrawSpaceScenery()
    {
        using var _ = Processor.Journal.Scope("RenderSpaceScenery()");
        Owner.Startup.HideMouseCursor();
        Owner.Helpers.HaltHueCycling();
        Owner.Startup.AskForDisk(0x0001, 0x0001);
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0x0000);
        Owner.ImageToolkit.LoadPictureOrColors(1, 0x0000, 0x0000, SpaceshipBackgroundPictureAddress, 0x0001);
        // Ten table entries, each 0x1A bytes apart, hold a rectangle starting at 0x4BE2. The word
        // just before each rectangle (0x4BE0 + 26 × kind) is read by DrawSpaceship as that kind's
        // mass. For example, entry 3 reads words from 0x4C30 and stores its handle at 0x682A + 6.
        for (int x = 0; x < 0xA; x++)
        {
            ushort picture;
            ushort entryOffset = (ushort)(0x1A * x);
            ushort left = Processor.PullGlobalWord((ushort)(entryOffset + 0x4BE2));
            ushort top = Processor.PullGlobalWord((ushort)(entryOffset + 0x4BE2 + 2));
            ushort width = Processor.PullGlobalWord((ushort)(entryOffset + 0x4BE2 + 4));
            ushort height = Processor.PullGlobalWord((ushort)(entryOffset + 0x4BE2 + 6));
            picture = Owner.VideoCard.ScreenToPicture(
                    0x0001,
                    left,
                    top,
                    width,
                    height
            );
            Processor.EmitGlobalWord((ushort)((x << 0x0001) + 0x682A), picture);
        }

        // Rows are offset by 8 so stars stay below the 8-pixel title bar. The drawn flag starts
        // cleared so the first DrawStarField frame does not erase a dot it never painted.
        for (int m = 0; m < 20; m++)
        {
            AssignStarColumn(m, (byte)Owner.Runtime.Dice.DrawInteger(240));
            AssignStarRow(m, (byte)(Owner.Runtime.Dice.DrawInteger(192) + 8));
            AssignStarDrawn(m, 0);
        }

        Owner.Startup.ShowMouseCursor();
        Owner.Services.AssignHueCycleSpan(0x01, 0x1E, 0xD0, 0xDF);
        Owner.Services.AssignHueCycleSpan(0x02, 0x0B, 0xC0, 0xCF);
        Owner.Services.AssignHueCycleSpan(0x03, 0x14, 0xE0, 0xEF);
        Owner.Services.AssignHueCycleSpan(0x04, 0x08, 0x90, 0x9F);
        Owner.Services.AssignHueCycleSpan(0x05, 0x0096, 0x80, 0x81);
        // The five hue-cycle spans are always configured, but they only start running when
        // VideoGraphicsMode is nonzero.
        if (Screen.VideoGraphicsMode != 0x0000)
        {
            for (ushort n = 1; n <= 5; n++)
                Owner.Services.ActivateHueCycle(n);
        }
    }

    /// <summary>
    /// Undoes DrawSpaceScenery. It frees the spaceship picture and stops the hue cycles that were
    /// started there, then reloads the map palette and repaints the main screen.
    /// </summary>
    public void LoadSpaceScenery()
    {
        using var _ = Processor.Journal.Scope("ImportSpaceScenery()");
        Owner.Helpers.ReleaseResource(
                Spaceship.Picture,
                0x4CDA
        );
        if (Screen.VideoGraphicsMode != 0x0000)
        {
            for (ushort n = 1; n <= 5; n++)
                Owner.Services.DeactivateHueCycle(n);
        }

        Owner.Startup.AskForDisk(0, 0x0001);
        // The palette name is "back", a digit and a letter. The digit is RegimeKind / 2 added to
        // '0', and the letter is 'a' if the person lacks technology 0x14, otherwise 'm'. For
        // example, RegimeKind 4 with the technology known gives "back2m.pal".
        char k = (char)((Owner.World.Participants[Owner.World.PersonParticipantIndex].RegimeKind / 0x0002) + 48);
        char v = ((Owner.Advisors.PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, 0x14) == 0x0000) ? 'a' : 'm');
        var pictureName = $"back{k}{v}.pal";
        Owner.ImageToolkit.LoadPictureOrColors(-1, 0x0000, 0x0000, pictureName, 0xC1D6);
        Owner.ImageToolkit.LoadPictureOrColors(-1, 0x0000, 0x0000, SpaceshipPaletteAddress, 0xC5BE);
        // Copies 0x180 bytes between the two palette buffers that were just loaded, before the
        // screen is cleared and the hues are applied.
        Owner.Runtime.CopyBytes(0xC744, 0xC35C, 0x180);
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0x0000);
        Owner.VideoCard.AssignHuesFromHueStructure(0xC5BE);
        Owner.Helpers.SetupHueCycling();
        Owner.TurnHooks.RepaintMainScreen();
    }

    /// <summary>
    /// Draws one participant's ship and its figures and returns its success chance. When the screen
    /// is not shown (another participant with preference bit 0x20 clear), the counting and figures
    /// still run, so the arrival season and return value are updated silently. A negative frames
    /// value makes the star animation run until input, and launchable enables the LAUNCH button.
    /// </summary>
    public ushort DrawSpaceship(short participantIndex, short frames, short launchable)
    {
        using var _ = Processor.Journal.Scope($"RenderSpaceship({participantIndex}, {frames}, {launchable})");
        Owner.Startup.HideMouseCursor();
        bool shown;
        // The screen is shown for the person's own ship, or for anyone's when session preference
        // bit 0x20 is set.
        if (participantIndex == Owner.World.PersonParticipantIndex || (Owner.World.SessionPreferenceMarkers & 0x20) != 0x0000)
        {
            shown = true;
            DrawSpaceshipTitle(participantIndex);
        }
        else
        {
            shown = false;
        }

        // Must run before the mass loop, because the loop reads the counts it writes.
        CountSpaceshipParts(participantIndex, shown);
        ushort mass = 0;
        // Mass is the sum over the ten kinds of (kind mass × connected count). For example, three
        // parts of a kind whose mass word is 10 add 30.
        for (int kind = 0; kind < 10; kind++)
            mass = (ushort)(mass + (Processor.PullGlobalWord((ushort)((26 * kind) + 0x4BE0)) * SpaceshipPartCount(kind)));
        if ((short)mass >= 80 && shown)
        {
            Owner.Services.DrawPictureToScreen(
                    Screen.Box,
                    152,
                    88,
                    Spaceship.HabitatPicture
        );
        }

        // Fills the 80-pixel side panel from x = 240 in the player's colour and frames the ship
        // area with two lines.
        if (shown)
        {
            ushort dx = Tables.PlayerColour(participantIndex);
            Owner.Services.FloodBox(Screen.Box, 0xF0, 8, 80, 192, dx);
            Owner.VideoCard.RenderLine(Screen.Box, 0, 8, 0, 199, dx);
            Owner.VideoCard.RenderLine(Screen.Box, 0, 199, 240, 199, dx);
        }

        var (successChance, flightTime, nextLine) = RenderSpaceshipFigures(shown, mass);
        // A ship with no colonists can never offer a launch.
        if (Spaceship.Colonists == 0)
            launchable = 0;
        // The low-byte flag marks a launched ship. For a launched ship, only the "Landed!" or
        // "Launched!" status is shown, and the stored arrival season is kept.
        if ((Owner.World.StarshipMarkers & (1 << (byte)participantIndex)) != 0x0000)
        {
            if (shown)
            {
                var firstplayer = Owner.World.Participants[participantIndex];
                Owner.TextPainter.DrawTextToPrimaryScreen(
                        (ushort)(firstplayer.StarshipArrivalSeason < Owner.World.Season ? ArrivalPassedStringAddress : ArrivalExpectedStringAddress),
                        242,
                        nextLine,
                        0
                );
            }
        }
        else
        {
            // Until launch, the arrival season is recomputed on every draw as the current Season
            // plus the whole part of the flight time. For example, a flight time of 95 adds 9.
            Owner.World.Participants[participantIndex].StarshipArrivalSeason = (short)((CentralProcessor.SignedQuotient(flightTime, 10)) + Owner.World.Season);
            // The LAUNCH box is drawn only in the interactive case. Its position matches the click
            // area that MoveSpaceshipStars tests.
            if (participantIndex == Owner.World.PersonParticipantIndex && frames < 0 && launchable != 0x0000)
            {
                Owner.TextPainter.DrawTextToPrimaryScreen(
                        SpaceshipLaunchInstructionsStringAddress,
                        256,
                        190,
                        0
                );
                Owner.Dialogs.DrawBox(242, 188, 76, 9, 0x0000);
            }
        }

        if (shown)
            Owner.TurnLogic.WaitForKey();
        Owner.Startup.ShowMouseCursor();
        if (shown)
            MoveSpaceshipStars(participantIndex, frames, launchable, successChance);
        // Runs whether or not the screen is shown, so the stored inhabitants always match the last
        // count.
        Owner.World.Participants[participantIndex].StarshipInhabitants = (short)Spaceship.Colonists;
        return (ushort)successChance;
    }

    /// <summary>
    /// Returns 1 when the grid cell holds a part of kind 0 to 2, and 0 when it is empty (-1) or
    /// holds kind 3 or above. CountSpaceshipParts sums these values over neighbouring cells to
    /// decide whether a part is connected.
    /// </summary>
    public ushort ObtainSpaceshipPartValue(short participantIndex, ushort row, ushort column)
    {
        using var _ = Processor.Journal.Scope($"ObtainSpaceshipPartValue({participantIndex}, {row}, {column})");
        Processor.SegmentExtra.Word = 0x3772;
        sbyte partValue = (sbyte)Processor.PullByte(
                Processor.SegmentExtra.Word,
                SpaceshipGridCellAddress(participantIndex, (short)row, (short)column)
        );
        if (partValue == -1 || partValue >= 3)
            return 0;
        return 0x0001;
    }

    /// <summary>
    /// Advances the twenty stars by one frame. Each star is erased where it was last painted,
    /// moved, and repainted only if the pixel under it is colour 0. Because of that test, stars
    /// pass behind the ship and the panel instead of overwriting them.
    /// </summary>
    public void DrawStarField()
    {
        using var _ = Processor.Journal.Scope("RenderStarField()");
        for (int n = 0; n < 20; n++)
        {
            if (StarDrawn(n) != 0x0000)
            {
                Owner.Services.AssignDot(
                        (sbyte)StarColumn(n),
                        (sbyte)StarRow(n),
                        0x0000
                );
            }

            byte dotColor;
            // The low two bits of the index pick a layer. Index 0 moves two pixels a frame in
            // colour 7, index 1 moves one pixel in colour 3, and indexes 2 and 3 move one pixel
            // only on odd frames in colour 8.
            switch (n & 0x0003)
            {
                case 0x0000:
                    AssignStarColumn(n, (byte)(StarColumn(n) + 2));
                    dotColor = 0x0007;
                    break;
                case 0x0001:
                    AssignStarColumn(n, (byte)(StarColumn(n) + 1));
                    dotColor = 0x0003;
                    break;
                default:
                    if ((Spaceship.StarFieldFrame & 0x0001) != 0x0000)
                        AssignStarColumn(n, (byte)(StarColumn(n) + 1));
                    dotColor = 0x0008;
                    break;
            }

            // A star that reaches column 240 re-enters at column 1 on a new random row. Its drawn
            // flag is cleared so the stale position is not erased later.
            if (StarColumn(n) >= 240)
            {
                AssignStarColumn(n, 0x01);
                AssignStarRow(n, (byte)(Owner.Runtime.Dice.DrawInteger(192) + 8));
                AssignStarDrawn(n, 0);
            }

            if (Owner.VideoCard.ObtainDot(
                    0x0000,
                    (sbyte)StarColumn(n),
                    (sbyte)StarRow(n)
            ) == 0x0000)
            {
                AssignStarDrawn(n, 0x0001);
                Owner.Services.AssignDot(
                        (sbyte)StarColumn(n),
                        (sbyte)StarRow(n),
                        dotColor
                );
            }
            else
            {
                AssignStarDrawn(n, 0x0000);
            }
        }

        Spaceship.StarFieldFrame++;
    }

    /// <summary>
    /// Tries to build one part of group partKind automatically. Group n covers layout kinds 3n to
    /// 3n+2. Returns 0 after building, 1 when no matching free slot was found in the scan, and 2
    /// when the scan reached the end of the table without seeing any free slot of a higher group.
    /// </summary>
    public ushort ComputeSpaceshipSuccess(short participantIndex, short partKind)
    {
        using var _ = Processor.Journal.Scope($"ComputeSpaceshipSuccess({participantIndex}, {partKind})");
        Owner.World.ComputerStarshipVictoryRatio = 0;
        // Scanning starts at slot 33 for group 2, or when this ship is about to arrive before the
        // person's. Otherwise it starts at slot 0.
        ushort place = (ushort)(
                partKind == 0x0002 || ShipArrivesFirstSoon(participantIndex) ? 33 : 0
        );
        ushort lessPlace = 999;
        bool matched = false;
        byte kind;
        do
        {
            if (SpaceshipPlaceCell(participantIndex, place) == 255)
            {
                sbyte gridKind = LayoutSlotKind(place);
                // lessPlace records the first free slot of a higher group. For example, with
                // partKind 1 that is the first free slot of kind 6 or above.
                if (lessPlace == 999 && gridKind >= (short)((3 * partKind) + 3))
                    lessPlace = place;
                if (gridKind / 0x0003 == partKind)
                {
                    matched = true;
                    break;
                }
            }

            place++;
            kind = LayoutSlotMarker(place);
        }
        while (kind != 255 && ((short)(place - lessPlace) < 4 || partKind == 0x0002 || Owner.Advisors.PlayerKnowsTechnology(participantIndex, (short)(Tables.BuildingWord((ushort)(0x0017 + partKind), 28))) == 0));

        bool stillSuspicious = LayoutSlotMarker(place) == 255;
        ushort success;
        if (stillSuspicious && lessPlace == 999)
            success = 2;
        else if (!matched)
            success = 1;
        else if (stillSuspicious && lessPlace != 999)
            success = 1;
        else
        {
            BuildSpaceshipPart(participantIndex, place);
            success = 0;
        }

        return success;
    }

    /// <summary>
    /// partKind 0 asks for a structure slot, 1 for a component and 2 for a module. Component and
    /// module types come from a dialog. A type with no free slot is marked complete, and the user
    /// is asked again. Afterwards, the build flag is set and the ship is redrawn with the launch
    /// option.
    /// </summary>
    public void AttachSpaceshipPart(short participantIndex, ushort partKind)
    {
        using var _ = Processor.Journal.Scope($"AttachSpaceshipPart({participantIndex}, {partKind})");
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0x0000);
        DrawSpaceScenery();
        DrawSpaceship(participantIndex, 15, 0x0000);
        Owner.TurnLogic.WaitForKey();
        bool partChosen = false;
        while (true)
        {
            short type = 2;
            Owner.Startup.ShowMouseCursor();
            if (partKind == 0x0001)
            {
                ushort rows = Spaceship.ComponentsComplete;
                Menu.DisabledLines = rows;
                // DisabledLines doubles as a completion mask. The value 3 means both component
                // lines are disabled, so the loop exits with nothing chosen.
                if (rows == 3)
                    break;
                // The dialog index plus 3 gives the layout kind. A result of -1 yields type 2,
                // which is treated as cancel. Modules below use an offset of 6 and treat type 5 as
                // cancel.
                type = (short)(Owner.TurnHooks.ShowDialog(
                            0x4DF9,
                            100,
                            80
                    ) + 3);
                if (type == 2)
                {
                    LeaveAttachSpaceshipPart();
                    return;
                }
            }

            if (partKind == 0x0002)
            {
                ushort rows2 = Spaceship.ModulesComplete;
                Menu.DisabledLines = rows2;
                if (rows2 == 0x0007)
                    break;
                type = (short)(Owner.TurnHooks.ShowDialog(
                            0x4E12,
                            100,
                            80
                    ) + 6);
                if (type == 5)
                {
                    LeaveAttachSpaceshipPart();
                    return;
                }
            }

            Owner.Startup.HideMouseCursor();
            // Components and modules need an exact-kind free slot. Structures use the nearest-gap
            // choice in ChooseSpaceshipStructureSlot. Either way, 0xFFFF means no slot.
            ushort slot = ((partKind != 0x0000) ? FindSpaceshipSlot(participantIndex, type) : ChooseSpaceshipStructureSlot(participantIndex));
            if (slot != 0xFFFF)
            {
                Processor.EmitByte((ushort)0x3772,
                        SpaceshipGridOffset(participantIndex, slot),
                        (byte)LayoutSlotKind(slot)
                );
                partChosen = true;
                break;
            }

            // Structures end the loop even without a slot, so the build flag below is still set.
            if (partKind == 0x0000)
            {
                partChosen = true;
                break;
            }

            // The completion bit for this type is set in the word at 0x687A + 2 × partKind before
            // the loop asks again.
            ushort offset = (ushort)((partKind << 0x0001) + 0x687A);
            Processor.EmitGlobalWord(offset,
                    (ushort)(
                        Processor.PullGlobalWord(offset)
                        | (1 << SpaceshipSlotRules.CompleteBit(type, partKind))
                    )
            );
            GameMessage notice = Message("No further ");
            notice = notice.Text(SpaceshipSlotRules.PartName(type));
            notice = notice.Text(" required.\n");
            notice.Dialog(120, 80);
        }

        // On a participant's first part, every other participant that already has parts gets
        // TouchParticipantTimeLeft reset to 0. Then this participant's high-byte flag is set, so
        // the reset happens only once.
        if (partChosen && (Owner.World.StarshipMarkers & (1 << (byte)(participantIndex + 0x08))) == 0x0000)
        {
            for (short otherPlayer = 1; otherPlayer < 8; otherPlayer++)
            {
                if ((Owner.World.StarshipMarkers & (1 << (otherPlayer + 8))) != 0x0000)
                    Owner.World.Participants[otherPlayer].TouchParticipantTimeLeft = 0;
            }

            Owner.World.StarshipMarkers = (short)(Owner.World.StarshipMarkers | (ushort)(1 << (byte)(participantIndex + 0x08)));
        }

        Owner.Startup.ShowMouseCursor();
        // The result is stored in the person's StarshipVictoryRatio whatever participantIndex is.
        Owner.World.Participants[Owner.World.PersonParticipantIndex].StarshipVictoryRatio = (short)DrawSpaceship(participantIndex, -1, 1);
        LeaveAttachSpaceshipPart();
    }

    public void ChooseNationToView()
    {
        using var _ = Processor.Journal.Scope("ChooseNationToView()");
        // Mask 0xFE00 selects the build flags of participants 1 to 7, so the menu only appears
        // when at least one has parts.
        if ((Owner.World.StarshipMarkers & 0xFE00) != 0x0000)
        {
            Owner.Words.Set("Which nation?\n ");
            for (int n = 1; n < 8; n++)
            {
                Owner.Words.Append(Tables.CivilizationName(n));
                Owner.Words.Append("\n ");
            }

            Menu.DisabledLines = (ushort)((ushort)(Owner.World.StarshipMarkers >> 9) ^ 0xFF);
            // Adding 1 maps the line back to a participant index. A cancel result of -1 becomes 0
            // and skips the view.
            short n2 = (short)(Owner.TurnHooks.ShowDialog(0xBA06, 100, 80) + 1);
            if (n2 > 0)
            {
                DrawSpaceScenery();
                DrawSpaceship(n2, -1, 1);
                LoadSpaceScenery();
            }
        }
    }

    /// <summary>
    /// Sets the launched flag, announces the launch and arrival season on a blank screen, records
    /// the liftoff season, and shows the ship. The person's launch comes from MoveSpaceshipStars,
    /// where the scenery is already loaded. So the scenery is set up and torn down here only for
    /// other participants.
    /// </summary>
    public void FireSpaceship(short participantIndex)
    {
        using var _ = Processor.Journal.Scope($"FireSpaceship({participantIndex})");
        Owner.World.StarshipMarkers = (short)(Owner.World.StarshipMarkers | (ushort)((1 << participantIndex)));
        Owner.Startup.HideMouseCursor();
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0x0000);
        Owner.TurnLogic.WaitForKey();
        GameMessage startripgame = Message(Tables.CivilizationPlural(participantIndex));
        startripgame = startripgame.Text(" LAUNCH space ship!");
        // Message builds its text into Owner.Words, which is what gets drawn here and at the next
        // centred line.
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 92, 0x000F);
        startripgame = Message("Estimate arrival in ");
        startripgame = startripgame.Number((int)Owner.World.Participants[participantIndex].StarshipArrivalSeason);
        startripgame = startripgame.Text(".\n");
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 100, 0x000F);
        Owner.World.Participants[participantIndex].StarshipLiftoffSeason = Owner.World.Season;
        if (participantIndex != Owner.World.PersonParticipantIndex)
            DrawSpaceScenery();
        Owner.TurnLogic.WaitForKey();
        Owner.Conquest.WaitForKeyPressOrMouseClick();
        DrawSpaceship(participantIndex, -1, 0);
        Owner.Startup.ShowMouseCursor();
        if (participantIndex != Owner.World.PersonParticipantIndex)
            LoadSpaceScenery();
    }

    // --- block-local readers/writers --------------------------------------

    private sbyte LayoutSlotColumn(int slotIndex)
    {
        // Each layout slot takes three bytes: column, row and kind. For example, slot 5 occupies
        // bytes 15 to 17.
        return (sbyte)Processor.PullByte((ushort)0x375A, (ushort)(slotIndex * 3));
    }

    private sbyte LayoutSlotRow(int slotIndex)
    {
        return (sbyte)Processor.PullByte((ushort)0x375A, (ushort)((slotIndex * 3) + 1));
    }

    private sbyte LayoutSlotKind(int slotIndex)
    {
        return (sbyte)Processor.PullByte((ushort)0x375A, (ushort)((slotIndex * 3) + 2));
    }

    private byte LayoutSlotMarker(int slotIndex)
    {
        // The marker is the column byte read unsigned. The value 255 ends the layout table, and
        // every scan loop stops on it.
        return Processor.PullByte((ushort)0x375A, (ushort)(slotIndex * 3));
    }

    private ushort SpaceshipGridCellAddress(short participantIndex, int column, int row)
    {
        // Each participant owns a 180-byte block holding 12 bytes per column. For example,
        // participant 2, column 3, row 4 gives 36 + 4 + 360 + 0x16E0 = 0x1870.
        return (ushort)((12 * column) + row + (180 * participantIndex) + 0x16E0);
    }

    /// <summary>
    /// The star arrays are three 20-byte arrays, holding columns at 0x683E, rows at 0x6852 and
    /// drawn flags at 0x6866.
    /// </summary>
    private byte StarColumn(int index)
    {
        return Processor.PullGlobalByte((ushort)(index + 0x683E));
    }

    private void AssignStarColumn(int index, byte value)
    {
        Processor.EmitGlobalByte((ushort)(index + 0x683E), value);
    }

    private byte StarRow(int index)
    {
        return Processor.PullGlobalByte((ushort)(index + 0x6852));
    }

    private void AssignStarRow(int index, byte value)
    {
        Processor.EmitGlobalByte((ushort)(index + 0x6852), value);
    }

    private byte StarDrawn(int index)
    {
        return Processor.PullGlobalByte((ushort)(index + 0x6866));
    }

    private void AssignStarDrawn(int index, byte value)
    {
        Processor.EmitGlobalByte((ushort)(index + 0x6866), value);
    }

    private ushort SpaceshipPartCount(int kind)
    {
        // The ten connected-part counts are words at 0xDEA2 + 2 × kind.
        return Processor.PullGlobalWord((ushort)((kind << 1) + 0xDEA2));
    }

    private void AssignSpaceshipPartCount(int kind, ushort value)
    {
        Processor.EmitGlobalWord((ushort)((kind << 1) + 0xDEA2), value);
    }

    /// <summary>
    /// Draws the blank ship screen with a title bar in the player's colour. The title reads
    /// "&lt;civilization&gt; SpaceShip: X.S.S. &lt;leader&gt;".
    /// </summary>
    private void DrawSpaceshipTitle(short participantIndex)
    {
        ushort position;
        ushort colour;
        position = (ushort)(participantIndex << 1);
        Owner.Services.FloodBox(
                Screen.Box,
                0,
                0,
                320,
                200,
                0x0000
        );
        colour = Tables.PlayerColourAt(position);
        Owner.Services.FloodBox(
                Screen.Box,
                0,
                0,
                320,
                8,
                colour
        );
        GameMessage spacetext = Message(Tables.CivilizationNameAt(position));
        spacetext = spacetext.Text(" SpaceShip: X.S.S. ");
        ushort leaderStart;
        leaderStart = Owner.Words.Length;
        Owner.Words.Append(Tables.LeaderNameAt(position));
        byte initial;
        initial = Processor.PullGlobalByte(Tables.CivilizationNameAt(position));
        // leaderStart − 7 lands on the 'X' of " X.S.S. ". It is replaced with the first byte of
        // the civilization name, so a name starting with R gives "R.S.S.".
        Owner.Words[leaderStart - 0x0007] = initial;
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(
                Owner.Words.ToString(),
                0xA0,
                1,
                0x0000
        );
    }

    /// <summary>
    /// Zeroes the part counts, then walks every layout slot. An occupied slot is counted only if it
    /// touches at least one structure cell, or is a structure itself. Unconnected parts are
    /// outlined in colour 0x0C when shown.
    /// </summary>
    private void CountSpaceshipParts(short participantIndex, bool shown)
    {
        for (int i = 0; i < 10; i++)
            AssignSpaceshipPartCount(i, 0);
        int cell = 0;
        byte kind;
        do
        {
            short column = LayoutSlotColumn(cell);
            short row = LayoutSlotRow(cell);
            short part = (sbyte)Processor.PullByte((ushort)0x3772, SpaceshipGridCellAddress(participantIndex, column, row));
            if (part != -1)
            {
                if (shown)
                {
                    Owner.Services.DrawPictureToScreen(
                            Screen.Box,
                            (column * 16) - 16,
                            (row * 16) + 8,
                            Processor.PullGlobalWord(SpaceshipPictureRules.PictureAddress(part))
                    );
                }

                // Footprints are 2×2 cells for kinds 6 and above, 2 columns by 1 row for kind 3,
                // and one cell otherwise.
                short columns = (short)((part >= 6 || part == 0x0003) ? 0x0002 : 0x0001);
                short rows = (short)((part >= 6) ? 0x0002 : 0x0001);
                // Structures (kinds 0 to 2) start at weight 1 and so always count. Other kinds
                // must find a structure among the four neighbours of any cell in their footprint.
                short weight = (short)((part < 0x0003) ? 0x0001 : 0x0000);
                for (short c = 0; c < columns; c++)
                {
                    for (short r = 0; r < rows; r++)
                    {
                        ushort column2 = (ushort)(column + c);
                        ushort row2 = (ushort)(row + r);
                        weight = (short)(weight + (short)ObtainSpaceshipPartValue(participantIndex, (ushort)(column2 + 1), row2));
                        weight = (short)(weight + (short)ObtainSpaceshipPartValue(participantIndex, (ushort)(column2 - 1), row2));
                        weight = (short)(weight + (short)ObtainSpaceshipPartValue(participantIndex, column2, (ushort)(row2 + 1)));
                        weight = (short)(weight + (short)ObtainSpaceshipPartValue(participantIndex, column2, (ushort)(row2 - 1)));
                    }
                }

                if (weight != 0)
                {
                    AssignSpaceshipPartCount(part, (ushort)(SpaceshipPartCount(part) + 1));
                }
                else if (shown)
                {
                    Owner.Dialogs.DrawBox(
                            (column << 4) - 16,
                            (row << 4) + 8,
                            (columns << 4) - 1,
                            (rows << 4) - 1,
                            0x000C
                    );
                }
            }
            else
            {
                LayoutSlotKind(cell);
            }

            cell++;
            kind = LayoutSlotMarker(cell);
        }
        while (kind != 255);
    }

    /// <summary>
    /// Prints the colonist/support/energy/mass/fuel/time read-outs and returns the computed
    /// success rate, the flight time and the next free text line.
    /// </summary>
    private (short SuccessChance, short FlightTime, short NextLine) RenderSpaceshipFigures(bool shown, ushort mass)
    {
        // Success starts at 100 and is scaled by the support percentage and then the energy
        // percentage, each clamped to 0–100. For example, Support 2 with Colonists 3 gives 66, and
        // Energy 2 over 5 workers gives 80, so success becomes 66 × 80 / 100 = 52.
        short successChance = 100;
        short lineY = 0x0010;

        Owner.TextPainter.DrawTextToPrimaryScreen(SpaceshipPopulationHeaderAddress, 242, 16, 0);
        lineY += 8;

        var populationMessage = EmptyMessage();
        populationMessage.Number(Spaceship.Colonists);
        // The count is printed with "0,000" appended, so 3 colonists read as "30,000".
        populationMessage.Text("0,000");
        if (shown)
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 242, lineY, 0);
        lineY += 8;

        // Clamping the divisor to at least 1 avoids dividing by zero when there are no colonists.
        short colonists = (short)Owner.Helpers.ClampValue(Spaceship.Colonists, 1, 99);
        short supportRatio = CentralProcessor.SignedQuotient((short)(100 * Spaceship.Support), colonists);
        var supportMessage = Message("Support: ");
        supportMessage.Number(supportRatio);
        supportMessage.Text("%");
        Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 242, lineY, supportRatio < 100 ? (ushort)0x0004 : (ushort)0);
        lineY += 8;
        successChance = CentralProcessor.SignedQuotient((short)(Owner.Helpers.ClampValue(supportRatio, 0, 100) * successChance), 100);

        short workers = (short)Owner.Helpers.ClampValue(Spaceship.Colonists + Spaceship.Support, 1, 99);
        short energy = CentralProcessor.SignedQuotient((short)(200 * Spaceship.Energy), workers);
        var energyMessage = Message("Energy: ");
        energyMessage.Number(energy);
        energyMessage.Text("%");
        successChance = CentralProcessor.SignedQuotient((short)(Owner.Helpers.ClampValue(energy, 0, 100) * successChance), 100);
        if (shown)
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 242, lineY, energy < 100 ? (ushort)0x0004 : (ushort)0);
        lineY += 16;

        if (shown)
            Owner.TextPainter.DrawTextToPrimaryScreen(SpaceshipMassHeaderAddress, 242, lineY, 0);
        lineY += 8;

        var massMessage = EmptyMessage();
        massMessage.Number(TenthsRules.Whole((short)mass));
        massMessage.Text(",");
        massMessage.Number(TenthsRules.Tenth((short)mass));
        massMessage.Text("00 tons");
        if (shown)
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 242, lineY, 0);
        lineY += 8;

        short propulsion = (short)Owner.Helpers.ClampValue(Spaceship.Propulsion, 1, 99);
        short fuelRatio = CentralProcessor.SignedQuotient((short)(100 * Spaceship.Fuel), propulsion);
        var fuelMessage = Message("Fuel: ");
        fuelMessage.Number(fuelRatio);
        fuelMessage.Text("%");
        if (shown)
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 242, lineY, fuelRatio < 100 ? (ushort)0x0004 : (ushort)0);
        lineY += 8;

        if (shown)
            Owner.TextPainter.DrawTextToPrimaryScreen(SpaceshipFlightTimeHeaderAddress, 242, lineY, 0);
        lineY += 8;

        // Effective fuel is ten times propulsion, capped at ten times fuel. For example, mass 40
        // with Propulsion 2 and Fuel 2 gives 2000 / 21 = 95.
        short fuelCapacity = (short)Owner.Helpers.ClampValue(10 * (short)Spaceship.Propulsion, 0, 10 * (short)Spaceship.Fuel);
        short flightTime = CentralProcessor.SignedQuotient((short)(50 * mass), (short)(fuelCapacity + 1));
        // Each 10 units of flight time beyond 150 costs one point of success. For example, 250
        // costs 10.
        if (flightTime > 150)
            successChance = (short)(successChance - CentralProcessor.SignedQuotient((short)(flightTime - 150), 10));

        var timeMessage = EmptyMessage();
        timeMessage.Number(TenthsRules.Whole(flightTime));
        timeMessage.Text(".");
        timeMessage.Number(TenthsRules.Tenth(flightTime));
        timeMessage.Text(" Years");
        if (shown)
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 242, lineY, 0);
        lineY += 16;

        // The final clamp keeps success between 0 and 100 after the flight-time penalty.
        successChance = (short)Owner.Helpers.ClampValue(successChance, 0, 100);
        if (shown)
            Owner.TextPainter.DrawTextToPrimaryScreen(SpaceshipSuccessRateHeaderAddress, 242, lineY, 0);
        lineY += 8;

        var successMessage = Message("--- ");
        successMessage.Number(successChance);
        successMessage.Text("% ---");
        if (shown)
            Owner.TextPainter.DrawTextToPrimaryScreen(Owner.Words.ToString(), 242, lineY, 0);

        // The next free line is 16 pixels below the success line. DrawSpaceship places the landed
        // or launched status there.
        return (successChance, flightTime, (short)(lineY + 16));
    }

    /// <summary>
    /// Animates the stars until frames reaches zero, a key is pressed or the mouse is clicked. From
    /// -1, the count only reaches zero after 65535 decrements, so interactive calls run until
    /// input. Afterwards it may offer the launch confirmation.
    /// </summary>
    private void MoveSpaceshipStars(short participantIndex, short frames, short launchable, short success)
    {
        do
        {
            Owner.Startup.HideMouseCursor();
            DrawStarField();
            Owner.Startup.ShowMouseCursor();
            // Stars move twice as fast for a launched ship (delay 2 instead of 4).
            Owner.TextPainter.WaitForTime((short)(((Owner.World.StarshipMarkers & (1 << (byte)participantIndex)) != 0x0000) ? 0x0002 : 0x0004));
            Owner.Startup.ReadMouseState();
            if (Owner.Runtime.KeyAvailable() != 0x0000)
                break;
            frames--;
        }
        while (frames != 0x0000 && Owner.MenuPointerState == 0);
        ushort key = 0;
        // A key is read only when the loop ended because of a key. A click or an expired count
        // leaves key at 0.
        if (frames != 0x0000 && Owner.MenuPointerState == 0)
            key = Owner.Dialogs.ReadNavigationKey();
        if (participantIndex != Owner.World.PersonParticipantIndex || launchable == 0x0000 || frames >= 0)
            return;
        // A launch needs a click in the LAUNCH box region (x above 0xF2, y at least 0xBE) or key
        // code 0x006C.
        if (Owner.MenuPointerState == 0 || (short)Owner.MenuPointerHorizontal <= 0x00F2 || (short)Owner.MenuPointerVertical < 0x00BE)
        {
            if (key != 0x006C)
                return;
        }

        // A ship that is already launched is never offered again.
        if ((Owner.World.StarshipMarkers & (1 << (byte)Owner.World.PersonParticipantIndex)) != 0x0000)
            return;
        GameMessage startripgame = Message("Confirm spaceship launch.\n(");
        startripgame = startripgame.Number(success);
        startripgame = startripgame.Text("% chance of success)\n No Launch\n Launch CONFIRMED!\n");
        if (startripgame.Dialog(80, 100) == 1)
            FireSpaceship(Owner.World.PersonParticipantIndex);
    }

    /// <summary>
    /// True when this ship arrives within 15 seasons and before the person's ship, or when the
    /// person has none. For example, Season 100 with arrival 110 and a person value of 0xFFFF gives
    /// true. The value 0xFFFF means no arrival is set.
    /// </summary>
    private bool ShipArrivesFirstSoon(short participantIndex)
    {
        ushort arrival = (ushort)Owner.World.Participants[participantIndex].StarshipArrivalSeason;
        if (arrival == 0xFFFF || (short)(arrival - Owner.World.Season) >= 15)
            return false;
        ushort personArrival = (ushort)Owner.World.Participants[Owner.World.PersonParticipantIndex].StarshipArrivalSeason;
        return ((short)arrival < (short)personArrival) || (personArrival == 0xFFFF);
    }

    private ushort SpaceshipPlaceAddress(short participantIndex, ushort placeIndex)
    {
        return SpaceshipGridCellAddress(participantIndex, LayoutSlotColumn(placeIndex), LayoutSlotRow(placeIndex));
    }

    private byte SpaceshipPlaceCell(short participantIndex, ushort placeIndex)
    {
        return Processor.PullByte((ushort)0x3772, SpaceshipPlaceAddress(participantIndex, placeIndex));
    }

    /// <summary>
    /// Shows the build announcement, writes the slot's layout kind into the grid, redraws the ship
    /// without the launch option, and sets the participant's build flag before restoring the map
    /// screen.
    /// </summary>
    private void BuildSpaceshipPart(short participantIndex, ushort placeIndex)
    {
        Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0x0000);
        GameMessage spacetext = Message(Tables.CivilizationPlural(participantIndex));
        spacetext = spacetext.Text(" build space ship.\n");
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 96, 0x000F);
        Owner.Conquest.WaitForKeyPressOrMouseClick();
        DrawSpaceScenery();
        Owner.TurnLogic.WaitForKey();
        byte partKind = (byte)LayoutSlotKind(placeIndex);
        Processor.EmitByte((ushort)0x3772, SpaceshipPlaceAddress(participantIndex, placeIndex), partKind);
        Owner.World.ComputerStarshipVictoryRatio = (short)DrawSpaceship(participantIndex, -1, 0);
        Owner.World.StarshipMarkers = (short)(Owner.World.StarshipMarkers | (ushort)((1 << (byte)(participantIndex + 0x0008))));
        Owner.TurnLogic.WaitForKey();
        LoadSpaceScenery();
    }

    private void LeaveAttachSpaceshipPart()
    {
        Owner.Startup.HideMouseCursor();
        LoadSpaceScenery();
    }

    private ushort SpaceshipGridOffset(short participantIndex, ushort slotIndex)
    {
        return SpaceshipPlaceAddress(participantIndex, slotIndex);
    }

    /// <summary>
    /// A slot is free when its grid byte is 255. kind is always filled from the layout, whether or
    /// not the slot is free.
    /// </summary>
    private bool SpaceshipSlotFree(short participantIndex, ushort slotIndex, out sbyte kind)
    {
        bool free = Processor.PullByte((ushort)0x3772, SpaceshipGridOffset(participantIndex, slotIndex)) == 255;
        kind = LayoutSlotKind(slotIndex);
        return free;
    }

    /// <summary>
    /// Returns the first free slot whose kind matches exactly, or 65535 if the end marker comes
    /// first.
    /// </summary>
    private ushort FindSpaceshipSlot(short participantIndex, short kind)
    {
        ushort slot = 0;
        byte marker;
        do
        {
            sbyte slotKind;
            if (SpaceshipSlotFree(participantIndex, slot, out slotKind) && slotKind == kind)
                return slot;
            slot = (ushort)(slot + 1);
            marker = LayoutSlotMarker(slot);
        }
        while (marker != 255);
        return 65535;
    }

    /// <summary>
    /// Slots 0–32 and 33 to the end are measured separately. For each half it records the first
    /// free slot of kind below 3 (99 if none) and the last occupied slot of kind 3 or above (65535
    /// if none).
    /// </summary>
    private ushort ChooseSpaceshipStructureSlot(short participantIndex)
    {
        ushort firstFreeLower = 99;
        ushort lastBuiltLower = 65535;
        for (ushort slot = 0; slot < 33; slot = (ushort)(slot + 1))
            NoteSpaceshipStructureSlot(participantIndex, slot, ref firstFreeLower, ref lastBuiltLower);
        ushort firstFreeUpper = 99;
        ushort lastBuiltUpper = 65535;
        for (ushort slot = 33; ; slot = (ushort)(slot + 1))
        {
            NoteSpaceshipStructureSlot(participantIndex, slot, ref firstFreeUpper, ref lastBuiltUpper);
            if (LayoutSlotMarker(slot + 1) == 255)
                break;
        }

        // The signed gap (lastBuilt − firstFree) decides which half is chosen. For example, lower
        // 10/65535 gives −11 and upper 40/50 gives 10, and since 10 < −11 is false, slot 40 is
        // chosen.
        ushort slotIndex = (short)(lastBuiltUpper - firstFreeUpper) < (short)(lastBuiltLower - firstFreeLower) ? firstFreeLower : firstFreeUpper;

        return SpaceshipSlotRules.StructureSlot(slotIndex, slotIndex == firstFreeLower ? firstFreeUpper : firstFreeLower);
    }

    private void NoteSpaceshipStructureSlot(short participantIndex, ushort slotIndex, ref ushort firstFree, ref ushort lastBuilt)
    {
        if (SpaceshipSlotFree(participantIndex, slotIndex, out var kind))
        {
            if (kind < 3 && firstFree == 99)
                firstFree = slotIndex;
            return;
        }

        if (kind >= 3)
            lastBuilt = slotIndex;
    }

    /// <summary>
    /// Each GameText pairs a word address with its string, and that pairing is what the picture
    /// loading and text drawing calls above are handed.
    /// </summary>
    private static readonly GameText SpaceshipBackgroundPictureAddress = new GameText(0x4BC4, "docker.pic");

    private static readonly GameText SpaceshipPaletteAddress = new GameText(0x4CEA, "sp256.pal");

    private static readonly GameText SpaceshipPopulationHeaderAddress = new GameText(0x4D08, "Population:");

    private static readonly GameText SpaceshipMassHeaderAddress = new GameText(0x4D31, "Mass:");

    private static readonly GameText SpaceshipFlightTimeHeaderAddress = new GameText(0x4D4A, "Flight Time:");

    private static readonly GameText SpaceshipSuccessRateHeaderAddress = new GameText(0x4D60, "Prob. of Success");

    private static readonly GameText ArrivalPassedStringAddress = new GameText(0x4D7C, "Landed!");

    private static readonly GameText ArrivalExpectedStringAddress = new GameText(0x4D84, "Launched!");

    private static readonly GameText SpaceshipLaunchInstructionsStringAddress = new GameText(0x4D8E, "LAUNCH");
}
