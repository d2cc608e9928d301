/*
 * Runs the palace screen. It announces an upgrade, draws the palace from per-section level, style
 * and marker values kept at fixed global-memory addresses, and lets the player raise one castle
 * section or garden. For castle sections it then previews three styles to choose from.
 * DisplayPalace sets the screen up and calls LoadPalaceGraphics to render off-screen on display 1,
 * then hands input to UpgradePalaceSectionInteractive and SelectPalaceArchitectureStyle, which
 * write the new level and style back and re-render. Rendering has a fixed order: DrawPalaceSection
 * fills two marker bytes per section, LoadPalaceCastle uses them to cut picture handles out of
 * each castle picture, and only then does DrawPalacePart draw those handles.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.UI.CityScreens
{
    /// <summary>
    /// Holds no fields of its own; every piece of palace state is read and written through
    /// Processor at the address constants at the end of the class.
    /// </summary>
    public class PalaceBuilder : GameComponent, IPalaceBuilder
    {
        public PalaceBuilder(IGameEngine owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Builds the whole palace sequence: announcement dialog, background, option labels, the
        /// optional upgrade interaction, then restores the disk, screen and mouse.
        /// </summary>
        public void DisplayPalace()
        {
            using var scope = Processor.Journal.Scope("DisplayPalace()");
            var dataSegment = Processor.SegmentData.Word;
            Owner.Startup.HideMouseCursor();
            // Words is cleared so the dialog text fills it from scratch, and it is copied into a
            // string at once because Words is reused for the section and garden labels below.
            Owner.Words.Clear();
            Owner.BlockText.ShowTextDialog(PalaceUpgradeAnnouncementDialogAddress);
            var palaceUpgradeAnnouncement = Owner.Words.ToString();
            // Disk 2 is requested before any palace pictures load, and disk 0 is requested again
            // at the end of the method.
            Owner.Startup.AskForDisk(2, 1);
            // The palace is rendered into display 1 while display 0 shows the announcement, so the
            // index must be set back to 0 before anything else is drawn.
            DrawingBox.DisplayIndex = 1;
            LoadPalaceGraphics(0);
            DrawingBox.DisplayIndex = 0;
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
            Owner.Helpers.HaltHueCycling();
            // The human participant's chief visuals value picks the leader-specific sound through
            // Tables.LeaderWord.
            var chief = (ushort)Owner.World.Participants[Owner.World.PersonParticipantIndex].ChiefVisuals;
            Owner.Services.PerformSound(Tables.LeaderWord(chief, 56), 3);
            Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, PalaceInitialScreenPictureAddress, 1);
            // Copies between the back screen and Screen.Box first around the announcement menu,
            // then across the whole 320x200 screen, so that both buffers hold the same image
            // before the labels are drawn.
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            Owner.Dialogs.ShowMenu(palaceUpgradeAnnouncement, 20, 16, 1);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 20, 16, 280, 44, Screen.Box, 20, 16);
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.BackScreenBox, 0, 0);
            Screen.DialogNeedsRedraw = 1;
            Owner.Dialogs.ShowMenu(19184, 40, 16, 1);
            // Acts only as a flag: it is set to 1, never counted, and only tested against zero.
            ushort upgradeableOptionCount = 0;
            for (ushort sectionIndex = 1; sectionIndex < 8; sectionIndex++)
            {
                // Levels are read as signed, so an unbuilt section stored as 65535 reads as -1.
                var sectionLevel = (short)PalaceSectionLevel(sectionIndex);
                // Level 4 is the top level for a castle section, so such a section gets no label.
                if (sectionLevel >= 4)
                {
                    continue;
                }
                // An unbuilt section is offered only when a neighbour has a positive level. For
                // example, section 3 at -1 with neighbours at 0 and 2 is labelled, because section
                // 4 is above zero. Sections 0 and 8 are read here only as neighbours.
                if ((short)PalaceSectionLevel((ushort)(sectionIndex - 1)) <= 0
                    && (short)PalaceSectionLevel((ushort)(sectionIndex + 1)) <= 0
                    && sectionLevel < 0)
                {
                    continue;
                }
                // Section columns are 48 pixels apart: section 1 is labelled at x 12 and section 7
                // at x 300.
                var labelX = (short)(48 * sectionIndex - 36);
                // EmptyMessage().Number leaves the section digit in Words for the draw call below.
                EmptyMessage().Number(sectionIndex);
                Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), labelX, 144, 14);
                upgradeableOptionCount = 1;
            }
            for (ushort gardenIndex = 0; gardenIndex < 3; gardenIndex++)
            {
                // Gardens top out at level 3, one below castle sections.
                if ((short)PalaceGardenLevel(gardenIndex) >= 3)
                {
                    continue;
                }
                Owner.Words.Set("A");
                // Takes the first character of Words and adds gardenIndex, storing the result at
                // global byte 47622, so gardens 0, 1 and 2 get the letters A, B and C.
                Processor.EmitGlobalByte(47622, (byte)(Owner.Words[0] + (byte)gardenIndex));
                // Garden labels sit on a lower row at x 40, 160 and 280.
                Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), (short)gardenIndex * 120 + 40, 160, 14);
                upgradeableOptionCount = 1;
            }
            if (upgradeableOptionCount != 0)
            {
                // The player is asked to choose only when at least one section or garden was
                // labelled.
                UpgradePalaceSectionInteractive(dataSegment);
            }
            Owner.Services.ShowScreen(0);
            Owner.Services.PerformSound(1, 0);
            Owner.Startup.AskForDisk(0, 1);
            // Only graphics mode 0 clears the screen before the main map is repainted.
            if (Screen.VideoGraphicsMode == 0)
            {
                Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
            }
            Owner.TurnHooks.RepaintMainScreen();
            Owner.Startup.ShowMouseCursor();
        }

        /// <summary>
        /// Draws the current palace into the active drawing box. A nonzero marker also loads the
        /// other background picture and, on display 0, reloads the palette and switches back to
        /// disk 0.
        /// </summary>
        public void LoadPalaceGraphics(ushort marker)
        {
            using var scope = Processor.Journal.Scope($"ImportPalaceGraphics({marker})");
            ushort firstActivePart = 0;
            ushort lastActivePart = 0;
            Owner.Startup.AskForDisk(2, 1);
            DrawingBox.DisplayIndex = 1;
            // 65535 marks that no castle piece has been stored yet, so LoadPalaceCastle records
            // the first handle it creates.
            Palace.FirstPicture = 65535;
            ushort levelMask = 0;
            // Builds a bit set of the levels in use across sections 0..8, skipping unbuilt ones.
            // Sections at levels 0 and 2 give mask 5, so only castle0 and castle2 are loaded.
            for (ushort page = 0; page < 9; page++)
            {
                var level = PalacePart(page);
                if (level == 65535)
                {
                    continue;
                }
                levelMask |= (ushort)(1 << level);
            }
            for (ushort sectionIndex = 1; sectionIndex < 8; sectionIndex++)
            {
                // Both markers are reset to 255, which reads as -1 as a signed byte. Unbuilt
                // sections keep that value, so LoadPalaceCastle stores no picture for them.
                SetPalaceSectionStyleMarkers(sectionIndex, 255, 255);
                if (PalacePart(sectionIndex) != 65535)
                {
                    DrawPalaceSection(sectionIndex, 1);
                }
            }
            // With onlyBuilt set, each section is cut from the castle picture of its own level.
            LoadPalaceCastle(levelMask, 1);
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0,
                marker != 0 ? PalaceScreenBackgroundPictureAddress : PalaceDefaultBackgroundPictureAddress, 0);
            if ((short)Palace.GardenBackground > 0)
            {
                // A GardenBackground of 2 gives "cbacks2.pic", laid over the bottom of the screen
                // from y 135.
                var gardenBackgroundName = $"cbacks{(char)(Palace.GardenBackground + '0')}.pic";
                Owner.ImageToolkit.LoadPictureOrColors(1, 0, 135, gardenBackgroundName, 0);
            }

            // The x position runs in ushort. Subtracting 24 wraps it to the value for -8, and
            // later additions wrap it back into screen range.
            var cursorX = (ushort)16;
            if (Palace.StyleShift == 65535)
            {
                cursorX -= 24;
            }
            if (Palace.Layout == 1)
            {
                cursorX++;
            }
            // Scans down from section 8 past unbuilt sections, so lastActivePart ends at the
            // rightmost built one. If sections 6 to 8 are empty and 5 is built, it becomes 5. If
            // section 8 is built, it stays 0.
            var center = (short)8;
            while (PalacePart((ushort)center) == 65535)
            {
                center--;
                lastActivePart = (ushort)center;
            }
            for (ushort sectionIndex = 1; sectionIndex < 8; sectionIndex++)
            {
                var level = PalacePart(sectionIndex);
                if (level == 65535)
                {
                    // An unbuilt section still uses its 48-pixel column, so later sections stay
                    // aligned with the labels in DisplayPalace.
                    cursorX += 48;
                    continue;
                }
                // The layout role is 2 for centre section 4. Left sections get 0 when they are the
                // outer built end and 1 otherwise. Right sections get 3 when they are the outer
                // end and 1 otherwise. DrawPalaceSection and SelectPalaceArchitectureStyle
                // classify sections the same way.
                ushort layoutRole = 2;
                if (sectionIndex < 4)
                {
                    layoutRole = PalacePart((ushort)(sectionIndex - 1)) == 65535 || sectionIndex == 1 ? (ushort)0 : (ushort)1;
                }
                if (sectionIndex > 4)
                {
                    layoutRole = PalacePart((ushort)(sectionIndex + 1)) == 65535 || sectionIndex == 7 ? (ushort)3 : (ushort)1;
                }
                switch (layoutRole)
                {
                    case 0:
                        if (sectionIndex == 3)
                        {
                            // Section 3 as the left end also draws its second piece, offset by
                            // WingShift, because nothing else joins it to the centre.
                            DrawPalacePart(level, sectionIndex, (ushort)(cursorX + Palace.WingShift), 36, 1);
                        }
                        if (PalaceStyle(sectionIndex) != 1 || sectionIndex == 3)
                        {
                            DrawPalacePart(level, sectionIndex, cursorX, 36, 0);
                        }
                        cursorX += Palace.WingShift;
                        if (sectionIndex == 3)
                        {
                            cursorX += Palace.PartWidth;
                        }
                        // Remembers the left end so the next section can test whether it directly
                        // follows it.
                        firstActivePart = sectionIndex;
                        break;
                    case 1:
                        {
                            ushort previousPart = firstActivePart;
                            // When the section right after the left end has the same style, the
                            // left end's first piece is drawn again at y 34, with this section's
                            // level, just before this section's second column.
                            if ((ushort)(previousPart + 1) == sectionIndex && PalaceStyle(sectionIndex) == PalaceStyle(previousPart))
                            {
                                DrawPalacePart(level, previousPart, (ushort)(cursorX + Palace.PartWidth - 17), 34, 0);
                            }
                            ushort nextPart = lastActivePart;
                            // Mirrors the check above for the section just before the right end
                            // found by the scan at the top.
                            if ((ushort)(nextPart - 1) == sectionIndex && PalaceStyle(sectionIndex) == PalaceStyle(nextPart))
                            {
                                DrawPalacePart(level, nextPart, (ushort)(cursorX + Palace.PartWidth - 17), 34, 1);
                            }
                            // A middle section is two pieces side by side, each PartWidth wide.
                            DrawPalacePart(level, sectionIndex, cursorX, 36, 0);
                            cursorX += Palace.PartWidth;
                            DrawPalacePart(level, sectionIndex, cursorX, 36, 1);
                            cursorX += Palace.PartWidth;
                            break;
                        }
                    case 2:
                        // Layout 1 shifts the centre piece one pixel left on both sides of the
                        // draw, undoing the extra pixel added to the starting x.
                        if (Palace.Layout == 1)
                        {
                            cursorX--;
                        }
                        DrawPalacePart(level, sectionIndex, (ushort)(cursorX - 2), 36, 0);
                        cursorX += Palace.LeftWingWidth;
                        if (Palace.Layout == 1)
                        {
                            cursorX--;
                        }
                        break;
                    case 3:
                        if (sectionIndex == 5)
                        {
                            DrawPalacePart(level, sectionIndex, cursorX, 36, 0);
                            cursorX += Palace.PartWidth;
                        }
                        var previousLevel = PalacePart((ushort)(sectionIndex - 1));
                        // When the right end has style 1 and its left neighbour is higher, it is
                        // lowered by the level difference. For example, neighbour 3 and this
                        // section 1 give a shift of 39 instead of 36.
                        if (PalaceStyle(sectionIndex) == 1 && (short)previousLevel > (short)PalacePart(sectionIndex))
                        {
                            DrawPalacePart(level, sectionIndex, (ushort)(cursorX - 3), (ushort)(previousLevel - PalacePart(sectionIndex) + 37), 1);
                        }
                        else
                        {
                            DrawPalacePart(level, sectionIndex, (ushort)(cursorX - (PalaceStyle(sectionIndex) == 1 ? 3 : 2)), 36, 1);
                        }
                        cursorX += Palace.RightWingWidth;
                        break;
                }
            }
            ushort wingStart = firstActivePart;
            // After the walk, a left end with style 1 other than section 3 has its first piece
            // drawn again at its column x, 48 × index − 36, lowered by the level gap to its right
            // neighbour.
            if (PalaceStyle(wingStart) == 1 && wingStart != 3)
            {
                DrawPalacePart(PalacePart(wingStart), wingStart, (ushort)(wingStart * 48 - 36),
                    (ushort)(PalacePart((ushort)(wingStart + 1)) - PalacePart(wingStart) + 36), 0);
            }

            // FirstPicture holds the first handle LoadPalaceCastle created, which ReleaseResource
            // is given once all pieces are drawn.
            Owner.Helpers.ReleaseResource(Palace.FirstPicture, 19359);
            if (Palace.LeftBushes != 0 || Palace.RightBushes != 0)
            {
                ushort leftBushPicture = 0;
                ushort rightBushPicture = 0;
                if (Palace.LeftBushes != 0)
                {
                    // The bush counts share addresses with the garden levels: the left count is
                    // garden 0 and the right count is garden 2.
                    leftBushPicture = DrawPalaceBush(PalaceLeftBushCountAddress, 46, 0);
                }
                if (Palace.RightBushes != 0)
                {
                    rightBushPicture = DrawPalaceBush(PalaceRightBushCountAddress, 47, 184);
                }
                // Only one handle is passed on: the left bush picture when left bushes exist,
                // otherwise the right one.
                Owner.Helpers.ReleaseResource(Palace.LeftBushes != 0 ? leftBushPicture : rightBushPicture, 0);
            }
            if (marker != 0)
            {
                DrawingBox.DisplayIndex = 0;
                // FillColors runs only outside graphics mode 0 and when FirstMissingDisk is above
                // 7.
                if (Screen.VideoGraphicsMode != 0 && (short)Files.FirstMissingDisk > 7)
                {
                    Owner.Services.FillColors(5, 0, 0, 0);
                }
                Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
                Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, PalacePaletteAddress, 1);
                Owner.Startup.AskForDisk(0, 1);
            }
        }

        /// <summary>
        /// Writes the two slice markers of one section. Each marker names which of five horizontal
        /// slices of a castle picture LoadPalaceCastle cuts for that piece. A marker of 0 is the
        /// preview mode used by SelectPalaceArchitectureStyle, where the outer ends always get both
        /// pieces.
        /// </summary>
        public void DrawPalaceSection(ushort sectionIndex, ushort marker)
        {
            using var scope = Processor.Journal.Scope($"RenderPalaceSection({sectionIndex}, {marker})");
            var signedIndex = (short)sectionIndex;
            var level = PalaceSectionLevel(sectionIndex);
            ushort layoutRole = 2;
            // Uses the same role rules as LoadPalaceGraphics, but reads levels directly. Role 2
            // covers section 4 alone.
            if (signedIndex < 4)
            {
                layoutRole = 1;
                if (PalaceSectionLevel((ushort)(sectionIndex - 1)) == 65535 || sectionIndex == 1)
                {
                    layoutRole = 0;
                }
            }
            if (signedIndex > 4)
            {
                layoutRole = 1;
                if (PalaceSectionLevel((ushort)(sectionIndex + 1)) == 65535 || sectionIndex == 7)
                {
                    layoutRole = 3;
                }
            }
            switch (layoutRole)
            {
                case 0:
                    SetPalaceSectionStyleMarker(sectionIndex, 0, 3);
                    // A left end normally uses only slice 3. Section 3, or any preview, also gets
                    // a second piece: slice 1 when the level is nonzero, slice 2 at level 0.
                    if (sectionIndex == 3 || marker == 0)
                    {
                        SetPalaceSectionStyleMarker(sectionIndex, 1, (byte)(level != 0 ? 1 : 2));
                    }
                    break;
                case 1:
                    // A middle section's first piece is slice 1 when its left neighbour is higher,
                    // when it is section 5, or when the section two to the left is unbuilt.
                    // Otherwise it is slice 2. For section 2 that check reads section 0.
                    SetPalaceSectionStyleMarker(sectionIndex, 0,
                        (byte)((LeftNeighbourHigher(sectionIndex) || sectionIndex == 5
                            || PalaceSectionLevel((ushort)(sectionIndex - 2)) == 65535) ? 1 : 2));
                    SetPalaceSectionStyleMarker(sectionIndex, 1, 2);
                    break;
                case 2:
                    // The centre uses slice 0 and leaves its second marker as the caller set it,
                    // 255 in both callers, so no second picture is stored.
                    SetPalaceSectionStyleMarker(sectionIndex, 0, 0);
                    break;
                case 3:
                    // A right end always ends on slice 4. Its first piece exists only for section
                    // 5 or in preview.
                    if (sectionIndex == 5 || marker == 0)
                    {
                        SetPalaceSectionStyleMarker(sectionIndex, 0,
                            (byte)((LeftNeighbourHigher(sectionIndex) || sectionIndex == 5) ? 1 : 2));
                    }
                    SetPalaceSectionStyleMarker(sectionIndex, 1, 4);
                    break;
            }
        }

        /// <summary>
        /// The marker parameter is the piece index (0 or 1), not a marker byte. It selects both the
        /// stored slice marker and the picture handle.
        /// </summary>
        public void DrawPalacePart(ushort level, ushort section, ushort horizontalLocation,
            ushort verticalShift, ushort marker)
        {
            using var scope = Processor.Journal.Scope(
                $"RenderPalacePart({level}, {section}, {horizontalLocation}, {verticalShift}, {marker})");
            var style = PalaceSectionStyle(section);
            // The slice marker plus five times the style indexes a row of the shift table. The
            // marker is read as signed, so 255 becomes -1.
            var markerIndex = (ushort)((sbyte)PalaceSectionStyleMarker(section, marker) + style * 5);
            // The shift table holds 15 signed bytes per level and 5 per style. For level 2, style
            // 1 and slice 3 it reads offset 38, then adds verticalShift and the level itself.
            var adjustedVertical = (ushort)((sbyte)Processor.PullGlobalByte((ushort)(level * 15 + markerIndex + CastleVerticalShiftTable))
                + verticalShift + level);
            Owner.Services.DrawPictureToScreen(Screen.Box, (short)horizontalLocation, (short)adjustedVertical,
                PalacePicture(section, marker));
        }

        /// <summary>
        /// For each level bit set in levelMask, loads castle{level}.pic into display 1 and stores
        /// the slices that each section's markers ask for as picture handles. When onlyBuilt is 0,
        /// sections 1..3 are treated as styles 0..2 so the preview can show all three.
        /// </summary>
        public void LoadPalaceCastle(ushort levelMask, ushort onlyBuilt)
        {
            using var scope = Processor.Journal.Scope($"ImportPalaceCastle({levelMask}, {onlyBuilt})");
            for (ushort level = 0; level < 5; level++)
            {
                // Levels at 5 or above can never match, because only bits 0..4 are tested.
                if (((1 << level) & levelMask) == 0)
                {
                    continue;
                }
                var pictureName = $"castle{level}.pic";
                Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, pictureName, 0);
                for (ushort section = 1; section < 8; section++)
                {
                    if (PalaceSectionLevel(section) != level && onlyBuilt != 0)
                    {
                        continue;
                    }
                    var style = PalaceSectionStyle(section);
                    if (onlyBuilt == 0)
                    {
                        style = (ushort)(section - 1);
                    }
                    // Each style has one quadrant of the castle picture: bit 0 moves right by 160
                    // and bit 1 moves down by 100. Style 3 starts at (160,100).
                    var screenLeft = (ushort)((style & 1) * 160);
                    var screenTop = (ushort)((style & 2) * 50);
                    for (ushort part = 0; part < 2; part++)
                    {
                        var markerValue = (sbyte)PalaceSectionStyleMarker(section, part);
                        // The expanded right wing applies to style 1. In preview mode that is
                        // section 2, which stands for style 1.
                        var expandedRightWing = onlyBuilt != 0
                            ? PalaceSectionStyle(section) == 1
                            : section == 2;
                        ushort storedPicture = 0;
                        switch (markerValue)
                        {
                            // Slice x offsets within a quadrant are 0, 53, 78, 103 and 132, with
                            // widths 52, 24, 24, 28 and 27. All slices are 99 high and start one
                            // row down.
                            case 0:
                                storedPicture = Owner.VideoCard.ScreenToPicture(1, screenLeft,
                                    (ushort)(screenTop + 1), 52, 99);
                                break;
                            case 1:
                                storedPicture = Owner.VideoCard.ScreenToPicture(1,
                                    (ushort)(screenLeft + 53), (ushort)(screenTop + 1), 24, 99);
                                break;
                            case 2:
                                storedPicture = Owner.VideoCard.ScreenToPicture(1,
                                    (ushort)(screenLeft + 78), (ushort)(screenTop + 1), 24, 99);
                                break;
                            case 3:
                                if (expandedRightWing)
                                {
                                    // The expanded right-wing slices come from fixed places in the
                                    // bottom-right quadrant, 35 wide, whatever the section's
                                    // quadrant.
                                    storedPicture = Owner.VideoCard.ScreenToPicture(1, 160, 101, 35, 99);
                                }
                                else
                                {
                                    storedPicture = Owner.VideoCard.ScreenToPicture(1,
                                        (ushort)(screenLeft + 103), (ushort)(screenTop + 1), 28, 99);
                                }
                                break;
                            case 4:
                                if (expandedRightWing)
                                {
                                    storedPicture = Owner.VideoCard.ScreenToPicture(1, 196, 101, 35, 99);
                                }
                                else
                                {
                                    storedPicture = Owner.VideoCard.ScreenToPicture(1,
                                        (ushort)(screenLeft + 132), (ushort)(screenTop + 1), 27, 99);
                                }
                                break;
                        }
                        // A marker outside 0..4, such as the -1 from a reset, leaves the stored
                        // handle unchanged.
                        if (markerValue >= 0 && markerValue <= 4)
                        {
                            SetPalacePicture(section, part, storedPicture);
                        }
                        if (markerValue != -1 && Palace.FirstPicture == 65535)
                        {
                            Palace.FirstPicture = PalacePicture(section, part);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Two words per piece, two pieces per section: section 3, piece 1 is base + 14.
        /// </summary>
        private static ushort PalacePictureAddress(ushort sectionIndex, ushort partIndex)
        {
            return (ushort)(SectionPictureBaseAddress + (sectionIndex << 2) + (partIndex << 1));
        }

        private ushort PalaceSectionLevel(ushort sectionIndex)
        {
            // One word per section. The garden levels start 18 bytes later, so index 9 is garden 0
            // and indices 9..11 cover the gardens.
            return Processor.PullGlobalWord((ushort)(SectionLevelBaseAddress + (sectionIndex << 1)));
        }

        private void SetPalaceSectionLevel(ushort sectionIndex, ushort level)
        {
            Processor.EmitGlobalWord((ushort)(SectionLevelBaseAddress + (sectionIndex << 1)), level);
        }

        private ushort PalaceGardenLevel(ushort gardenIndex)
        {
            return Processor.PullGlobalWord((ushort)(GardenLevelBaseAddress + (gardenIndex << 1)));
        }

        private ushort PalaceSectionStyle(ushort sectionIndex)
        {
            return Processor.PullGlobalWord((ushort)(SectionStyleBaseAddress + (sectionIndex << 1)));
        }

        private void SetPalaceSectionStyle(ushort sectionIndex, ushort style)
        {
            Processor.EmitGlobalWord((ushort)(SectionStyleBaseAddress + (sectionIndex << 1)), style);
        }

        /// <summary>
        /// Two marker bytes per section, piece index added last. Callers cast the result to sbyte
        /// so that 255 means unset.
        /// </summary>
        private byte PalaceSectionStyleMarker(ushort sectionIndex, ushort markerIndex)
        {
            return Processor.PullGlobalByte((ushort)(SectionMarkerBaseAddress + (sectionIndex << 1) + markerIndex));
        }

        private void SetPalaceSectionStyleMarker(ushort sectionIndex, ushort markerIndex, byte marker)
        {
            Processor.EmitGlobalByte((ushort)(SectionMarkerBaseAddress + (sectionIndex << 1) + markerIndex), marker);
        }

        private void SetPalaceSectionStyleMarkers(ushort sectionIndex, byte firstMarker, byte secondMarker)
        {
            var address = (ushort)(SectionMarkerBaseAddress + (sectionIndex << 1));
            Processor.EmitGlobalByte(address, firstMarker);
            Processor.EmitGlobalByte((ushort)(address + 1), secondMarker);
        }

        private ushort PalacePicture(ushort sectionIndex, ushort partIndex)
        {
            return Processor.PullGlobalWord(PalacePictureAddress(sectionIndex, partIndex));
        }

        private void SetPalacePicture(ushort sectionIndex, ushort partIndex, ushort pictureHandle)
        {
            Processor.EmitGlobalWord(PalacePictureAddress(sectionIndex, partIndex), pictureHandle);
        }

        /// <summary>
        /// Waits for a valid choice of section or garden, moves an unbuilt choice next to built
        /// neighbours, raises its level, picks a style for castle sections, and shows the result.
        /// </summary>
        private void UpgradePalaceSectionInteractive(ushort dataSegment)
        {
            Owner.Startup.ShowMouseCursor();
            ushort section;
            while (true)
            {
                do
                {
                    // Polls until the mouse pointer state is nonzero or a key is waiting.
                    Owner.Startup.ReadMouseState();
                }
                while (Owner.MenuPointerState == 0 && Owner.Runtime.KeyAvailable() == 0);

                if (Owner.Runtime.KeyAvailable() != 0)
                {
                    var key = Owner.Dialogs.ReadNavigationKey();
                    // Digits '1'..'7' map to sections 1..7. Keys at or above '8' have 88
                    // subtracted, so 'a', 'b' and 'c' become 9, 10 and 11 (the gardens), and '8'
                    // or uppercase letters fall outside 1..11 and are ignored.
                    section = (short)key >= 56 ? (ushort)(key - 88) : (ushort)(key - 48);
                    if ((short)section < 1 || (short)section > 11)
                    {
                        continue;
                    }
                }
                else
                {
                    // Clicks on or below y 154 pick a garden by thirds of the width (x 0..106
                    // gives 9, 214 and up gives 11).
                    if ((short)Owner.MenuPointerVertical >= 154)
                    {
                        section = (ushort)(CentralProcessor.SignedQuotient((short)Owner.MenuPointerHorizontal, (short)107) + 9);
                    }
                    else
                    {
                        // Above that row the column is (x + 12) / 48 + 1, matching the 48-pixel
                        // label columns: x 300 gives 312 / 48 = 6, which is section 7.
                        section = (ushort)(CentralProcessor.SignedQuotient((short)(Owner.MenuPointerHorizontal + 12), (short)48) + 1);
                    }
                }

                // The choice is accepted only if it is below the maximum: level 4 for sections
                // 1..8 and level 3 for gardens.
                if ((short)PalaceSectionLevel(section) < 4
                    && ((short)section < 9 || (short)PalaceSectionLevel(section) < 3))
                {
                    break;
                }
            }

            if ((short)section < 9)
            {
                // An unbuilt left section moves toward the centre until it is built or its right
                // neighbour has a positive level. With sections 1 and 2 empty and section 3 at
                // level 2, a click on 1 ends on 2.
                while ((short)section < 4)
                {
                    if ((short)PalaceSectionLevel((ushort)(section + 1)) > 0 || PalaceSectionLevel(section) != 65535)
                    {
                        break;
                    }
                    section++;
                }
                // The same rule, mirrored, for unbuilt right sections moving left.
                while ((short)section > 4
                    && (short)PalaceSectionLevel((ushort)(section - 1)) <= 0
                    && PalaceSectionLevel(section) == 65535)
                {
                    section--;
                }
            }

            Owner.Startup.HideMouseCursor();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
            // An unbuilt section reads as -1, so it starts at level 1. A section at level 2
            // becomes 3.
            var nextLevel = (ushort)Owner.Helpers.ClampValue((short)PalaceSectionLevel(section) + 1, 1, 4);
            ushort style = 0;
            // Gardens keep style 0 and skip the style choice.
            if ((short)section < 9)
            {
                style = SelectPalaceArchitectureStyle(dataSegment, section, nextLevel);
            }
            // Both values are written before the re-render, because LoadPalaceGraphics reads them
            // from global memory.
            SetPalaceSectionLevel(section, nextLevel);
            SetPalaceSectionStyle(section, style);
            DrawingBox.DisplayIndex = 1;
            LoadPalaceGraphics(0);
            DrawingBox.DisplayIndex = 0;
            // Shows the rebuilt display 1, then waits for input before returning to DisplayPalace.
            Owner.VideoCard.DrawScreenToMainScreen(1, 20);
            Owner.TurnLogic.WaitForKey();
            Owner.Conquest.WaitForKeyPressOrMouseClick();
        }

        /// <summary>
        /// Shows the selected section at nextLevel in three styles side by side and returns the
        /// chosen style as 0..2.
        /// </summary>
        private ushort SelectPalaceArchitectureStyle(ushort dataSegment, ushort selectedSection, ushort nextLevel)
        {
            for (ushort sectionIndex = 1; (short)sectionIndex < 8; sectionIndex++)
            {
                SetPalaceSectionStyleMarkers(sectionIndex, 255, 255);
            }
            // With marker 0 the outer-end rules always set both pieces. The resulting markers are
            // copied to sections 1..3 so that each preview style is cut with the same slices.
            DrawPalaceSection(selectedSection, 0);
            var firstMarker = PalaceSectionStyleMarker(selectedSection, 0);
            var secondMarker = PalaceSectionStyleMarker(selectedSection, 1);
            for (ushort wing = 1; (short)wing <= 3; wing++)
            {
                SetPalaceSectionStyleMarkers(wing, firstMarker, secondMarker);
            }
            Palace.FirstPicture = 65535;
            // Only the new level's castle picture is loaded. With onlyBuilt 0, section s holds the
            // slices of style s − 1, which is why the panels below read PalacePicture(style, …)
            // for styles 1..3.
            LoadPalaceCastle((ushort)(1 << nextLevel), 0);
            var promptHeight = (short)92;
            Owner.Services.FloodBox(Screen.Box, 16, 2, 288, 102, 9);
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(PalaceStyleChoiceHeaderAddress, 160, 3, 15);
            for (ushort style = 1; (short)style <= 3; style++)
            {
                // Panels are 80 wide at x 20, 120 and 220, and pictures are drawn 16 pixels in
                // from the panel edge.
                var horizontalLocation = (short)(100 * style - 80);
                var windowColor = (ushort)(Screen.VideoGraphicsMode == 0 ? 3 : 1);
                Owner.Services.FloodBox(Screen.Box, horizontalLocation, 10, 80, promptHeight, windowColor);
                horizontalLocation += 16;
                ushort layoutRole = 2;
                if ((short)selectedSection < 4)
                {
                    layoutRole = PalaceSectionLevel((ushort)(selectedSection - 1)) == 65535 || selectedSection == 1 ? (ushort)0 : (ushort)1;
                }
                if ((short)selectedSection > 4)
                {
                    layoutRole = PalaceSectionLevel((ushort)(selectedSection + 1)) == 65535 || selectedSection == 7 ? (ushort)3 : (ushort)1;
                }
                switch (layoutRole)
                {
                    case 0:
                        if (selectedSection != 1)
                        {
                            // The preview tables sit one base apart from 19249 up to
                            // CastleVerticalShiftTable. Their distance from 19249 is the slice
                            // marker, and because preview styles run 1..3 they land on the same
                            // rows DrawPalacePart reads for styles 0..2.
                            Owner.Services.DrawPictureToScreen(Screen.Box, horizontalLocation + (short)Palace.WingShift,
                                Processor.PullSignedByte(dataSegment, (ushort)(nextLevel * 15 + style * 5 + PreviewCastleShiftTableA)) + 1,
                                PalacePicture(style, 1));
                        }
                        Owner.Services.DrawPictureToScreen(Screen.Box, horizontalLocation,
                            Processor.PullSignedByte(dataSegment, (ushort)(nextLevel * 15 + style * 5 + PreviewCastleShiftTableB)) + 1,
                            PalacePicture(style, 0));
                        break;
                    case 1:
                        Owner.Services.DrawPictureToScreen(Screen.Box, horizontalLocation,
                            Processor.PullSignedByte(dataSegment, (ushort)(style * 5 + nextLevel * 15 + PreviewCastleShiftTableA)) + 1,
                            PalacePicture(style, 0));
                        horizontalLocation += (short)Palace.PartWidth;
                        Owner.Services.DrawPictureToScreen(Screen.Box, horizontalLocation,
                            (short)(Processor.PullSignedByte(dataSegment, (ushort)(nextLevel * 15 + style * 5 + PreviewCastleShiftTableC)) + 1),
                            PalacePicture(style, 1));
                        break;
                    case 2:
                        Owner.Services.DrawPictureToScreen(Screen.Box, horizontalLocation,
                            (short)(Processor.PullSignedByte(dataSegment, (ushort)(nextLevel * 15 + style * 5 + PreviewCastleShiftTableD)) + 1),
                            PalacePicture(style, 0));
                        break;
                    case 3:
                        if (selectedSection != 7)
                        {
                            Owner.Services.DrawPictureToScreen(Screen.Box, horizontalLocation,
                                Processor.PullSignedByte(dataSegment, (ushort)(nextLevel * 15 + style * 5 + PreviewCastleShiftTableA)) + 1,
                                PalacePicture(style, 0));
                            horizontalLocation += (short)Palace.PartWidth;
                        }
                        // Preview style 2 is stored style 1, so it uses the same 3-pixel pull-back
                        // as a style-1 right end in LoadPalaceGraphics.
                        var shift = (short)(style == 2 ? 3 : 2);
                        Owner.Services.DrawPictureToScreen(Screen.Box, (short)(horizontalLocation - shift),
                            (short)(Processor.PullSignedByte(dataSegment, (ushort)(nextLevel * 15 + style * 5 + PreviewCastleShiftTableE)) + 1),
                            PalacePicture(style, 1));
                        break;
                }
                EmptyMessage().Number(style);
                // Style numbers are labelled at x 56, 156 and 256.
                Owner.TextPainter.DrawTextWithShadow(Owner.Words.ToString(), (short)style * 100 - 44, 12, 15);
            }
            Owner.Helpers.ReleaseResource(Palace.FirstPicture, 19239);
            Owner.TurnLogic.WaitForKey();
            Owner.Startup.ShowMouseCursor();
            ushort selectedStyle;
            while (true)
            {
                do
                {
                    Owner.Startup.ReadMouseState();
                }
                while (Owner.MenuPointerState == 0 && Owner.Runtime.KeyAvailable() == 0);
                if (Owner.Runtime.KeyAvailable() != 0)
                {
                    // Keys '1'..'3' map to styles 0..2. Any other key is ignored and polling
                    // continues.
                    selectedStyle = (ushort)(Owner.Dialogs.ReadNavigationKey() - '1');
                    if ((short)selectedStyle >= 0 && (short)selectedStyle <= 2)
                    {
                        break;
                    }
                }
                else
                {
                    // Any click is accepted, and the third of the screen it lands in becomes the
                    // style.
                    selectedStyle = (ushort)(CentralProcessor.SignedQuotient((short)Owner.MenuPointerHorizontal, (short)107));
                    break;
                }
            }

            Owner.Startup.HideMouseCursor();
            DrawingBox.DisplayIndex = 1;
            // The preview overwrote the stored pictures and markers of sections 1..3, so the
            // palace is rebuilt on display 1 before the back screen is refreshed.
            LoadPalaceGraphics(0);
            var workBox = Screen.Box;
            Processor.EmitWord(dataSegment, workBox, 0);
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, workBox, 0, 0);
            return selectedStyle;
        }

        /// <summary>
        /// Same value as PalaceSectionLevel, with 65535 meaning unbuilt.
        /// </summary>
        private ushort PalacePart(ushort sectionIndex)
        {
            return PalaceSectionLevel(sectionIndex);
        }

        private ushort PalaceStyle(ushort sectionIndex)
        {
            return PalaceSectionStyle(sectionIndex);
        }

        /// <summary>
        /// The file suffix character is the count byte doubled plus first. The bush is drawn at y
        /// 105 when the count word is at most 1 and at y 94 otherwise.
        /// </summary>
        private ushort DrawPalaceBush(ushort sizeAddress, byte first, int horizontalLocation)
        {
            var suffix = (char)((Processor.PullGlobalByte(sizeAddress) << 1) + first);
            var pictureName = $"cbrush{suffix}.pic";
            var picture = Owner.ImageToolkit.LoadIcon(pictureName);
            Owner.Services.DrawPictureToScreen(Screen.Box, horizontalLocation,
                (short)Processor.PullGlobalWord(sizeAddress) <= 1 ? 105 : 94, picture);
            return picture;
        }

        private bool LeftNeighbourHigher(ushort sectionIndex)
        {
            // A signed comparison, so an unbuilt neighbour (-1) is never higher.
            return (short)PalaceSectionLevel((ushort)(sectionIndex - 1)) > (short)PalaceSectionLevel(sectionIndex);
        }

        /// <summary>
        /// Fixed global-memory addresses. The bush count addresses match garden levels 0 and 2.
        /// </summary>
        private const ushort SectionPictureBaseAddress = 45628;
        private const ushort SectionLevelBaseAddress = 55582;
        private const ushort GardenLevelBaseAddress = 55600;
        private const ushort SectionStyleBaseAddress = 45602;
        private const ushort SectionMarkerBaseAddress = 45662;
        private const ushort CastleVerticalShiftTable = 19254;
        private const ushort PreviewCastleShiftTableA = 19250;
        private const ushort PreviewCastleShiftTableB = 19252;
        private const ushort PreviewCastleShiftTableC = 19251;
        private const ushort PreviewCastleShiftTableD = 19249;
        private const ushort PreviewCastleShiftTableE = 19253;
        private const ushort PalaceLeftBushCountAddress = 55600;
        private const ushort PalaceRightBushCountAddress = 55604;

        /// <summary>
        /// Each GameText pairs an address with the text or file name used for it.
        /// </summary>
        private static readonly GameText PalaceUpgradeAnnouncementDialogAddress = new GameText(19166, "*PALACE");
        private static readonly GameText PalaceInitialScreenPictureAddress = new GameText(19174, "cback.pic");
        private static readonly GameText PalaceStyleChoiceHeaderAddress = new GameText(19219, "Select new section.");
        private static readonly GameText PalaceScreenBackgroundPictureAddress = new GameText(19329, "sad.pic");
        private static readonly GameText PalaceDefaultBackgroundPictureAddress = new GameText(19337, "cback.pic");
        private static readonly GameText PalacePaletteAddress = new GameText(19376, "sad.pic");
    }
}
