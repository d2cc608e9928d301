/*
 * Builds and draws a city's panorama screen, plus the short citizen, parade and riot animations
 * shown over its lower half. ShowCityScreen fills a 19 by 12 grid of cell codes (-1 empty, -2 line
 * segment, 15 reserved filler, other values for houses, structures and marvels) from a random
 * generator seeded by a text hash. It then draws the grid row by row onto the back screen and
 * copies the result to the visible screen. DrawCityBuildings must run before any grid drawing,
 * because it cuts the picture handles that the draw helpers later read back from fixed global-word
 * tables. The animations restore a saved background each frame, draw sprites and copy the band
 * back to the screen.
 */
using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Randomness;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Imaging.Pictures;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.UI.CityScreens;

/// <summary>
/// Carries city panorama behavior.
/// </summary>
public class CityPanorama : GameComponent, ICityPanorama
{
    public CityPanorama(IGameEngine owner)
        : base(owner)
    {
    }

    /// <summary>
    /// Picture files used by DrawCityBuildings (the scenery-piece sheet and the modern or ancient
    /// building sheet) and by DrawCitySceneryForPlayer (the three parade sheets); each pairs a
    /// number with its file name.
    /// </summary>
    private static readonly GameText CitySceneryPiecesPictureAddress = new(20168, "citypix1.pic");
    private static readonly GameText CityBuildingsModernPictureAddress = new(20181, "citypix3.pic");
    private static readonly GameText CityBuildingsAncientPictureAddress = new(20194, "citypix2.pic");
    private static readonly GameText ParadeAutomobilePictureAddress = new(20232, "invaders.pic");
    private static readonly GameText ParadeTrainPictureAddress = new(20245, "invader2.pic");
    private static readonly GameText ParadeWalkPictureAddress = new(20258, "invader3.pic");

    /// <summary>
    /// Reads the first handle of the scenery-piece table, which DrawCityBuildings writes first
    /// (cityOffset 0 gives slot 33146). ShowCityScreen releases this handle exactly once per call,
    /// either before drawing citizens or after its loop.
    /// </summary>
    private ushort CitySceneryHandle =>
        Processor.PullGlobalWord(33146);

    /// <summary>
    /// Negative improvement values select modes. -1 draws citizens, -2 returns without waiting for
    /// a key, and -3 loads the hill palette instead of the second hill picture. A value of 0 or
    /// more first draws the city without that item, then redraws it with the item faded in. Values
    /// above 24 stand for marvel improvement-24, and other values match structure cells coded
    /// improvement+14.
    /// </summary>
    public void ShowCityScreen(short townIndex, short improvement)
    {
        using var journalScope = Processor.Journal.Scope($"DisplayCityScreen({townIndex}, {improvement})");
        var city = Owner.World.Towns[(int)townIndex];
        // Half of the owner's FoundScienceTally sets the base level for house codes in the walk
        // below.
        var baseScience = (int)Owner.World.Participants[city.ParticipantIndex].FoundScienceTally >> 1;
        // The cursor starts at column 9, row 11 (the middle of the bottom row). The same two
        // variables are reused as the cursor by every later placement and drawing loop.
        var coordinateStart = 9;
        var coordinateEnd = 11;
        var statusText = string.Empty;
        // Initialize city grid buffer
        int[,] cgBuf = new int[19, 12];
        for (int wrkP0 = 0; wrkP0 < 19; wrkP0++)
        {
            for (int wrkP1 = 0; wrkP1 < 12; wrkP1++)
                cgBuf[wrkP0,wrkP1] = -1;
        }

        // Only a pending text shorter than 120 characters is kept for the status menu. Otherwise
        // statusText stays empty and the city name and year header is drawn instead.
        if (Owner.Words.Length < 120)
        {
            statusText = Owner.Words.ToString();
        }

        var headerMessage = EmptyMessage();
        headerMessage.City(townIndex);
        // The seed is the hash of a text read from the data segment, so the same text always
        // produces the same layout and the same later random draws.
        RandomGenerator wrkRndinst = new RandomGenerator(StableTextHash(Processor.PullText(CentralProcessor.AsLinearAddress(Processor.SegmentData.Word, 47622))));
        int wrkRetries = 0;
        // A random walk places TrueExtent*8 house cells. Landing on a filled cell does not count
        // as a step until 999 retries have been used up, which keeps a crowded grid from looping
        // forever.
        for (int wrkTileLimit = 0; city.TrueExtent * 8 > wrkTileLimit; wrkTileLimit++)
        {
            if (cgBuf[coordinateStart,coordinateEnd] != -1)
            {
                wrkRetries++;
                if (wrkRetries < 999)
                    wrkTileLimit--;
            }
            else
            {
                // Distance from the offsets of the cursor to column 9, row 10. A house code is the
                // distance-reduced level minus a random draw, raised to at least baseScience/6 and
                // capped at min(TrueExtent/4+6, 9). Example: baseScience 30, distance 3 and
                // TrueExtent 8 give 27/3=9 minus the draw, a floor of 5 and a cap of 8.
                int wrkDist = Owner.Helpers.MergeCoordinates((int)(short)(coordinateStart - 9), (int)(short)(coordinateEnd - 10));
                cgBuf[coordinateStart,coordinateEnd] = Math.Min(Math.Max((baseScience - wrkDist) / 3 - wrkRndinst.DrawInteger(2), baseScience / 6), Math.Min(city.TrueExtent / 4 + 6, 9));
                // The walk jumps back to the start when the squared distance exceeds TrueExtent*8.
                // For example, TrueExtent 4 allows 32, so a distance of 6 (36) resets the cursor.
                if (wrkDist * wrkDist > city.TrueExtent << 3)
                {
                    coordinateStart = 9;
                    coordinateEnd = 11;
                }
            }
            // One of the eight direction table entries moves the cursor, clamped to columns 0..18
            // and rows 0..11.
            int wrkPickRotate = wrkRndinst.DrawInteger(8) + 1;
            coordinateStart = Math.Min(Math.Max((short)Tables.DirectionHorizontal(wrkPickRotate) + coordinateStart, 0), 18);
            coordinateEnd = Math.Min(Math.Max((short)Tables.DirectionVertical(wrkPickRotate) + coordinateEnd, 0), 11);
        }

        // Two horizontal lines of -2 run across columns 2..16, at row 4 or 5 and row 8 or 9,
        // overwriting any houses there. Their end columns 0 and 18 are forced empty. yGate1 keeps
        // the second row for the sewer placement.
        int yGate0 = 4 + wrkRndinst.DrawInteger(2);
        for (int wrkP1 = 2; wrkP1 < 17; wrkP1++)
            cgBuf[wrkP1,yGate0] = -2;
        cgBuf[18,yGate0] = -1;
        cgBuf[0,yGate0] = -1;
        int yWall1 = 8 + wrkRndinst.DrawInteger(2);
        int yGate1 = yWall1;
        for (int wrkP1 = 2; wrkP1 < 17; wrkP1++)
            cgBuf[wrkP1,yWall1] = -2;
        cgBuf[18,yWall1] = -1;
        cgBuf[0,yWall1] = -1;
        // Each diagonal starts near column wrkDivLeft and moves one column left every two rows.
        // For example, a start of 9 gives columns 8, 8, 7, 7 … down to 3 at row 11.
        int wrkDivLeft = 9 + wrkRndinst.DrawInteger(4);
        for (int diag = 1; diag < 12; diag++)
            cgBuf[wrkDivLeft - (diag + 1 >> 1),diag] = -2;
        wrkDivLeft = 14 + wrkRndinst.DrawInteger(4);
        for (int diag = 1; diag < 12; diag++)
            cgBuf[wrkDivLeft - (diag + 1 >> 1),diag] = -2;
        // The town holding MarvelTownIndex[7] gets its top-left corner reserved with filler 15.
        // Later in the draw loop, its power-plant row also starts further right.
        if (townIndex == Owner.World.MarvelTownIndex[7])
        {
            cgBuf[0,0] = 15;
            cgBuf[0,1] = 15;
            cgBuf[0,2] = 15;
            cgBuf[1,0] = 15;
            cgBuf[1,1] = 15;
            cgBuf[2,0] = 15;
        }

        // Places marvels 1..21 located in this town whose bit is clear in mask 32906; marvels with
        // the bit set are drawn from scenery boxes in the draw loop. A spot is accepted only when
        // wrkValid is exactly 1. At least one footprint cell must hold a house (any spot qualifies
        // after 400 attempts), and no cell may be reserved (15 or more) or a line segment.
        for (int wrkMarvelSrch = 1; wrkMarvelSrch <= 21; wrkMarvelSrch++)
        {
            if (Owner.World.MarvelTownIndex[wrkMarvelSrch] != townIndex || ((1 << wrkMarvelSrch) & 32906) != 0)
                continue;
            int wrkPickAttempt;
            for (wrkPickAttempt = 0; wrkPickAttempt < 500; wrkPickAttempt++)
            {
                coordinateStart = wrkRndinst.DrawInteger(15) + 1;
                coordinateEnd = wrkRndinst.DrawInteger(10) + 1;
                int wrkValid = 0;
                if (cgBuf[coordinateStart - 1,coordinateEnd + 1] >= 0 || cgBuf[coordinateStart,coordinateEnd] >= 0 || cgBuf[coordinateStart,coordinateEnd + 1] >= 0 || cgBuf[coordinateStart + 1,coordinateEnd] >= 0 || cgBuf[coordinateStart + 1,coordinateEnd + 1] >= 0 || cgBuf[coordinateStart + 2,coordinateEnd] >= 0 || wrkPickAttempt > 400)
                    wrkValid |= 1;
                if (cgBuf[coordinateStart - 1,coordinateEnd + 1] >= 15 || cgBuf[coordinateStart,coordinateEnd] >= 15 || cgBuf[coordinateStart,coordinateEnd + 1] >= 15 || cgBuf[coordinateStart + 1,coordinateEnd] >= 15 || cgBuf[coordinateStart + 1,coordinateEnd + 1] >= 15 || cgBuf[coordinateStart + 2,coordinateEnd] >= 15 || cgBuf[coordinateStart + 2,coordinateEnd + 1] >= 15 || cgBuf[coordinateStart - 1,coordinateEnd + 1] == -2 || cgBuf[coordinateStart,coordinateEnd] == -2 || cgBuf[coordinateStart,coordinateEnd + 1] == -2 || cgBuf[coordinateStart + 1,coordinateEnd] == -2 || cgBuf[coordinateStart + 1,coordinateEnd + 1] == -2)
                    wrkValid |= 2;
                if (wrkValid == 1)
                    break;
            }

            // If no spot is found in 500 attempts, the marvel is left out of the grid.
            if (wrkPickAttempt >= 500)
                continue;
            cgBuf[coordinateStart- 1,coordinateEnd + 1] = 15;
            // The anchor code marvel+64 reaches DrawCityResourceBar as picture marvel+48, which
            // selects wonder picture marvel. The surrounding cells become filler 15, so they draw
            // nothing and block other placements.
            cgBuf[coordinateStart,coordinateEnd] = wrkMarvelSrch + 64;
            cgBuf[coordinateStart,coordinateEnd + 1] = 15;
            cgBuf[coordinateStart + 1,coordinateEnd] = 15;
            cgBuf[coordinateStart + 1,coordinateEnd + 1] = 15;
            cgBuf[coordinateStart + 1,coordinateEnd - 1] = 15;
            cgBuf[coordinateStart + 2,coordinateEnd] = 15;
            cgBuf[coordinateStart + 2,coordinateEnd - 1] = 15;
            cgBuf[coordinateStart + 2,coordinateEnd + 1] = 15;
            cgBuf[coordinateStart + 3,coordinateEnd - 1] = 15;
            // In the upper rows, the cell one column right and two rows down is emptied when its
            // code's low three bits are zero (house codes 0 or 8, for example).
            if (coordinateEnd < 7 && (cgBuf[coordinateStart + 1,coordinateEnd + 2] & 7) == 0)
                cgBuf[coordinateStart + 1,coordinateEnd + 2] = -1;
        }

        // Structure bits 23 down to 1 in city.Structures are placed the same way, except bits 7,
        // 8, 12, 18 and 19. The anchor code is bit+15 (16..38), which DrawCityResourceBar draws as
        // structure picture bit-1. After 350 attempts, the house-overlap condition is waived.
        for (int wrkMarvelCounter = 23; wrkMarvelCounter > 0; wrkMarvelCounter--)
        {
            if (((1u << wrkMarvelCounter) & city.Structures) == 0u || wrkMarvelCounter == 7 || wrkMarvelCounter == 8 || wrkMarvelCounter == 12 || wrkMarvelCounter == 18 || wrkMarvelCounter == 19)
                continue;
            int wrkWonderAttempt;
            for (wrkWonderAttempt = 0; wrkWonderAttempt < 500; wrkWonderAttempt++)
            {
                coordinateStart = wrkRndinst.DrawInteger(16) + 1;
                coordinateEnd = wrkRndinst.DrawInteger(10) + 1;
                int wrkValidation2 = 0;
                if (cgBuf[coordinateStart - 1,coordinateEnd + 1] >= 0 || cgBuf[coordinateStart,coordinateEnd] >= 0 || cgBuf[coordinateStart,coordinateEnd + 1] >= 0 || cgBuf[coordinateStart + 1,coordinateEnd] >= 0 || cgBuf[coordinateStart + 1,coordinateEnd + 1] >= 0 || wrkWonderAttempt > 350)
                    wrkValidation2 |= 1;
                if (cgBuf[coordinateStart - 1,coordinateEnd + 1] >= 15 || cgBuf[coordinateStart,coordinateEnd] >= 15 || cgBuf[coordinateStart,coordinateEnd + 1] >= 15 || cgBuf[coordinateStart + 1,coordinateEnd] >= 15 || cgBuf[coordinateStart + 1,coordinateEnd + 1] >= 15 || cgBuf[coordinateStart - 1,coordinateEnd + 1] == -2 || cgBuf[coordinateStart,coordinateEnd] == -2 || cgBuf[coordinateStart,coordinateEnd + 1] == -2 || cgBuf[coordinateStart + 1,coordinateEnd] == -2 || cgBuf[coordinateStart + 1,coordinateEnd + 1] == -2)
                    wrkValidation2 |= 2;
                if (wrkValidation2 == 1)
                    break;
            }

            if (wrkWonderAttempt >= 500)
                continue;
            cgBuf[coordinateStart- 1,coordinateEnd + 1] = 15;
            cgBuf[coordinateStart,coordinateEnd] = wrkMarvelCounter + 15;
            cgBuf[coordinateStart,coordinateEnd + 1] = 15;
            cgBuf[coordinateStart + 1,coordinateEnd] = 15;
            cgBuf[coordinateStart + 1,coordinateEnd + 1] = 15;
            if (coordinateEnd < 7 && (cgBuf[coordinateStart + 1,coordinateEnd + 2] & 7) == 0)
                cgBuf[coordinateStart + 1,coordinateEnd + 2] = -1;
        }

        // The harbour sits at a fixed place on the right edge. Code 34 becomes structure picture
        // 18.
        if (city.Has(CityStructure.Harbour))
        {
            cgBuf[17,7] = 34;
            cgBuf[17,8] = 15;
            cgBuf[18,7] = 15;
            cgBuf[18,8] = 15;
        }

        // The sewer sits at the left edge just above the second horizontal line. Code 23 becomes
        // structure picture 7.
        if (city.Has(CityStructure.Sewer))
        {
            cgBuf[0,yGate1 - 1] = 23;
            cgBuf[0,yGate1] = 15;
            cgBuf[1,yGate1] = 15;
            cgBuf[1,yGate1 + 1] = 15;
            cgBuf[2,yGate1] = 15;
            cgBuf[2,yGate1 + 1] = 15;
        }

        Owner.Helpers.HaltHueCycling();
        Owner.Startup.AskForDisk(1, 1);
        // The picture handles must be cut before drawing, because the draw helpers only read them
        // from the global tables.
        this.DrawCityBuildings((ushort)improvement, city.ParticipantIndex, townIndex);
        int wrkIdleFlag = 0;
        // Runs once, or twice when improvement is 0 or more and no key is waiting. The second pass
        // has improvement set to -1, so the item that was held back is now drawn and faded in.
        do
        {
            // The hill picture is loaded as the background. The masked marvels (1, 15, 3..7) are
            // then drawn from their scenery boxes. The x position is the box's left edge, moved 1
            // left if under 10 or 2 right otherwise, plus 80 for marvel 3. Marvels above 7 are
            // placed 6 above the box's top.
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, Civ_1_5_Remastered.Core.Shared.Texts.GameTexts.FileHillPicture, 0);
            for (int wrkCityWonderIdx = 1; wrkCityWonderIdx < 8; wrkCityWonderIdx++)
            {
                int wrkWonderMapVal = wrkCityWonderIdx;
                if (wrkCityWonderIdx == 2)
                    wrkWonderMapVal = 15;
                if (Owner.World.MarvelTownIndex[wrkWonderMapVal] == townIndex && wrkWonderMapVal + 24 != improvement && ((1 << wrkWonderMapVal) & 32906) != 0)
                    Owner.Services.DrawPictureToScreen(Screen.BackScreenBox, (wrkWonderMapVal == 3 ? 80 : 0) + ((short)SceneryBoxField(wrkWonderMapVal, 0) < 10 ? -1 : 2) + (short)SceneryBoxField(wrkWonderMapVal, 0), wrkWonderMapVal <= 7 ? 0 : (short)SceneryBoxField(wrkWonderMapVal, 2) - 6, this.WonderPicture(wrkWonderMapVal));
            }

            // A row of structure picture 17 is drawn along the top at y 2, every 45 pixels. It
            // starts at x 69 in the MarvelTownIndex[7] town, so it clears the reserved corner.
            if (city.Has(CityStructure.PowerPlant) && improvement != 19)
            {
                for (int wrkPicIdx0 = townIndex == Owner.World.MarvelTownIndex[7] ? 69 : 0; wrkPicIdx0 < 310; wrkPicIdx0 += 45)
                    Owner.Services.DrawPictureToScreenAlternate(Screen.BackScreenBox, wrkPicIdx0, 2, this.CityStructurePicture(17));
            }
            // Prunes line segments that have no house, structure or marvel among their eight
            // neighbours. Odd rows are shifted half a cell right, so the neighbour column is
            // adjusted by row parity before each lookup.
            for (coordinateEnd = 0; coordinateEnd < 12; coordinateEnd++)
            {
                for (coordinateStart = 0; coordinateStart < 19; coordinateStart++)
                {
                    int wrkPicStamp = cgBuf[coordinateStart,coordinateEnd];
                    if (wrkPicStamp == -2)
                    {
                        int wrkHorizCheck = 0;
                        for (int wrkCityDir = 1; wrkCityDir < 9; wrkCityDir++)
                        {
                            int wrkRowShift = (coordinateEnd & 1) == 0
                                ? ((short)Tables.DirectionVertical(wrkCityDir) <= 0 ? 0 : -1)
                                : ((short)Tables.DirectionVertical(wrkCityDir) < 0 ? 1 : 0);
                            int wrkDirV = wrkRowShift + (short)Tables.DirectionHorizontal(wrkCityDir) + coordinateStart;
                            int wrkDirH = (short)Tables.DirectionVertical(wrkCityDir) + coordinateEnd;
                            if (wrkDirH < 12 && cgBuf[wrkDirV,wrkDirH] >= 0)
                                wrkHorizCheck = 1;
                        }

                        if (wrkHorizCheck == 0)
                            cgBuf[coordinateStart,coordinateEnd] = -1;
                    }
                }
            }

            // Draws cells from top row to bottom row so lower cells overlap higher ones. An empty
            // cell beyond column 2 whose left neighbour is filled and whose column+row is odd gets
            // wall picture 0. Filler cells (15) draw nothing.
            for (coordinateEnd = 0; coordinateEnd < 12; coordinateEnd++)
            {
                for (coordinateStart = 0; coordinateStart < 19; coordinateStart++)
                {
                    int wrkPicStamp2 = cgBuf[coordinateStart,coordinateEnd];
                    if (wrkPicStamp2 == -1 && coordinateStart > 2 && cgBuf[coordinateStart - 1,coordinateEnd] != -1 && ((coordinateStart + coordinateEnd & 1) != 0))
                        this.DrawCityPicture((ushort)coordinateStart, (ushort)coordinateEnd, 0);
                    if (wrkPicStamp2 != -1 && wrkPicStamp2 != 15)
                    {
                        if (wrkPicStamp2 != -2)
                        {
                            if (wrkPicStamp2 >= 16)
                            {
                                // Skips the structure or marvel matching improvement, so it
                                // appears only on the second pass.
                                if (improvement + 14 != wrkPicStamp2 && improvement + 40 != wrkPicStamp2)
                                    this.DrawCityResourceBar((ushort)coordinateStart, (ushort)coordinateEnd, (ushort)(wrkPicStamp2 - 16));
                            }
                            else if (wrkPicStamp2 >= 2)
                                this.DrawCityPictureRegion((ushort)coordinateStart, (ushort)coordinateEnd, (ushort)((coordinateStart + coordinateEnd & 1) + ((wrkPicStamp2 & 1) << 1)), (ushort)(wrkPicStamp2 >> 1));
                            else
                                this.DrawCityPictureRegion((ushort)coordinateStart, (ushort)coordinateEnd, (ushort)(((wrkPicStamp2 & 1) << 1) + (townIndex & 1)), (ushort)(wrkPicStamp2 >> 1));
                        }
                        else
                        {
                            // Builds a 4-bit index from the odd directions 1, 3, 5 and 7. Each
                            // step shifts the index right and sets bit 3 if that neighbour is a
                            // line segment, so direction 1 ends in bit 0 and direction 7 in bit 3.
                            // The result selects one of the 16 wall pictures.
                            int wrkHorizState = 0;
                            for (int diagScan = 1; diagScan < 9; diagScan++)
                            {
                                int wrkRowShift2 = (coordinateEnd & 1) == 0
                                    ? ((short)Tables.DirectionVertical(diagScan) <= 0 ? 0 : -1)
                                    : ((short)Tables.DirectionVertical(diagScan) < 0 ? 1 : 0);
                                int wrkDirV2 = wrkRowShift2 + (short)Tables.DirectionHorizontal(diagScan) + coordinateStart;
                                int wrkDirH2 = (short)Tables.DirectionVertical(diagScan) + coordinateEnd;
                                if ((diagScan & 1) != 0)
                                {
                                    wrkHorizState >>= 1;
                                    if (wrkDirH2 < 12 && cgBuf[wrkDirV2,wrkDirH2] == -2)
                                        wrkHorizState |= 8;
                                }
                            }

                            this.DrawCityPicture((ushort)coordinateStart, (ushort)coordinateEnd, (ushort)wrkHorizState);
                        }
                    }
                }
            }

            // Structure picture 22 repeats along y 108 every 43 pixels, jumping from 172 to 191 to
            // leave a gap. Structure picture 6 is then drawn at x 142 over it. The hanging-gardens
            // block below works the same way with pictures 21 and 11.
            if (city.Has(CityStructure.Pyramids) && improvement != 8)
            {
                for (int wrkAssetDraw = 0; wrkAssetDraw < 320; wrkAssetDraw += 43)
                {
                    if (wrkAssetDraw == 172)
                        wrkAssetDraw += 19;
                    Owner.Services.DrawPictureToScreenAlternate(Screen.BackScreenBox, wrkAssetDraw, 108, this.CityStructurePicture(22));
                }

                Owner.Services.DrawPictureToScreen(Screen.BackScreenBox, 142, 108, this.CityStructurePicture(6));
            }
            if (city.Has(CityStructure.HangingGardens) && improvement != 13)
            {
                for (int wrkGraphicsSweep = 0; wrkGraphicsSweep < 310; wrkGraphicsSweep += 46)
                    Owner.Services.DrawPictureToScreenAlternate(Screen.BackScreenBox, wrkGraphicsSweep, 115, this.CityStructurePicture(21));
                Owner.Services.DrawPictureToScreen(Screen.BackScreenBox, 0, 115, this.CityStructurePicture(11));
            }
            // The word at Screen.Box is set to 1 and typeface 6 is selected only while the header
            // or status text is drawn. Both are set back to 0 and 1 right after.
            Processor.EmitWord(Processor.SegmentData.Word, Screen.Box, 1);
            DrawingBox.TypefaceIndex = 6;
            // With no status text, draws the city name at y 2 and the current year at y 15, both
            // centred on x 160.
            if (statusText.Length == 0)
            {
                headerMessage = EmptyMessage();
                headerMessage.City(townIndex);
                Owner.TextPainter.DrawCenteredTextWithShadowToPrimaryScreen(Owner.Words.ToString(), 160, 2, 15);
                Owner.Words.Clear();
                Owner.TurnHooks.FormatCurrentYear();
                Owner.TextPainter.DrawCenteredTextWithShadowToPrimaryScreen(Owner.Words.ToString(), 160, 15, 15);
            }
            else
            {
                Screen.DialogNeedsRedraw = 1;
                Owner.Dialogs.ShowMenu(statusText, 80, 8, 1);
            }
            Processor.EmitWord(Processor.SegmentData.Word, Screen.Box, 0);
            DrawingBox.TypefaceIndex = 1;
            // On the second pass, plays a sound and copies the back screen to the main screen
            // using mode 1 with 20. On the first pass, the front is cleared, the back screen is
            // copied over it, and palette or hue-cycle setup follows for graphics modes.
            if (wrkIdleFlag != 0)
            {
                Owner.Services.PerformSound(44, 0);
                Owner.VideoCard.DrawScreenToMainScreen(1, 20);
            }
            else
            {
                Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
                if (improvement != -3)
                    Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, Civ_1_5_Remastered.Core.Shared.Texts.GameTexts.FileHillPictureSecond, 1);
                Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);
                if (improvement == -3 && Screen.VideoGraphicsMode != 0)
                {
                    Owner.ImageToolkit.LoadPictureOrColors(-1, 0, 0, Civ_1_5_Remastered.Core.Shared.Texts.GameTexts.FileHillPalette, 48622);
                    Owner.Services.LoadColorsFromBuffer(15, 48622);
                }
                if (Screen.VideoGraphicsMode != 0)
                {
                    Owner.Services.AssignHueCycleSpan(4, 15, 64, 79);
                    Owner.Services.ActivateHueCycle(4);
                }
            }
            // Citizens are drawn only on a first pass with improvement -1. The scenery handle is
            // released here, so the release after the loop is skipped in this case.
            if (improvement == -1 && wrkIdleFlag == 0)
            {
                Owner.Helpers.ReleaseResource(CitySceneryHandle, 20147);
                this.DrawCityScenery(townIndex, 24, 140, 256);
            }
            // Negative modes and a waiting key end the loop after one pass. Otherwise, the second
            // pass follows after a 60-tick wait.
            if (improvement <= -1 || Owner.Runtime.KeyAvailable() != 0)
                break;
            improvement = -1;
            wrkIdleFlag = 1;
            Owner.TextPainter.WaitForTime(60);
        }
        while (Owner.Runtime.KeyAvailable() == 0);
        // Releases the scenery handle in every case not already handled before the citizens, so
        // each call releases it once.
        if (improvement != -1 || wrkIdleFlag != 0)
            Owner.Helpers.ReleaseResource(CitySceneryHandle, 20152);
        switch (improvement)
        {
        // Mode -2 only stops hue cycle 4 and returns, leaving the panorama on screen without
        // waiting.
        case -2:
            if (Screen.VideoGraphicsMode != 0)
                Owner.Services.DeactivateHueCycle(4);
            break;
        default:
            // Waits for a click or key when none is pending, or consumes the pending key, before
            // restoring the disk, screen and hue cycling.
            if (Owner.Runtime.KeyAvailable() == 0)
                Owner.Conquest.WaitForKeyPressOrMouseClick();
            else
                Owner.TurnLogic.WaitForKey();
            if (Screen.VideoGraphicsMode != 0)
                Owner.Services.DeactivateHueCycle(4);
            Owner.Startup.AskForDisk(0, 1);
            if (Screen.VideoGraphicsMode != 0)
            {
                Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);
                Owner.TurnHooks.ShowCivilizationScenery();
            }
            Owner.Helpers.LaunchHueCycling();
            break;
        }
    }

    /// <summary>
    /// Draws wall picture pictureIndex for a grid cell. x is column*16 - 5, plus 8 on odd rows, and
    /// y is row*8 + 50. Example: column 3, row 5 gives (51, 90).
    /// </summary>
    public void DrawCityPicture(ushort column, ushort row, ushort pictureIndex)
    {
        using var journalScope = Processor.Journal.Scope($"RenderCityPicture({column}, {row}, {pictureIndex})");
        Owner.Services.DrawPictureToScreen(Screen.BackScreenBox, (row & 1) * 8 + column * 16 - 5, row * 8 + 50, this.CityWallPicture((int)pictureIndex));
    }

    /// <summary>
    /// Draws a scenery piece 24 pixels higher than wall pieces. x is column*16, plus 8 on odd rows,
    /// and y is row*8 + 26. Example: column 3, row 4 gives (48, 58).
    /// </summary>
    public void DrawCityPictureRegion(ushort column, ushort row, ushort picture, ushort kind)
    {
        using var journalScope = Processor.Journal.Scope($"RenderCityPictureRegion({column}, {row}, {picture}, {kind})");
        Owner.Services.DrawPictureToScreen(Screen.BackScreenBox, ((row & 1) << 3) + (column << 4), (row << 3) + 26, this.CitySceneryPiecePicture((int)picture, (int)kind));
    }

    /// <summary>
    /// Values under 48 draw structure picture picture at a clamped x of column*16 - 9 (plus 8 on
    /// odd rows) and y row*8 + 16. Values of 48 and above draw wonder picture picture-48, lifted by
    /// that wonder's scenery-box field 6. Field 6 is read at offset picture*8+6 in segment 14183,
    /// the same place SceneryBoxField uses.
    /// </summary>
    public void DrawCityResourceBar(ushort column, ushort row, ushort picture)
    {
        using var journalScope = Processor.Journal.Scope($"RenderCityResourceBar({column}, {row}, {picture})");
        if ((short)picture < 48)
        {
            int wrkDrawX = Owner.Helpers.ClampValue((row & 1) * 8 + column * 16 - 9, 0, 999);
            Owner.Services.DrawPictureToScreenAlternate(Screen.BackScreenBox, (int)(short)wrkDrawX, (int)(short)((short)(row << 3) + 16), this.CityStructurePicture((int)picture));
            return;
        }
        Processor.SegmentExtra.Word = 14183;
        picture -= 48;
        row = (ushort)((short)(row << 3) - Processor.PullSignedWord(Processor.SegmentExtra.Word, (ushort)((picture << 3) + 6)) + 76);
        int wrkDrawAdj = Owner.Helpers.ClampValue((row & 1) * 8 + column * 16 - 9, 0, 999);
        Owner.Services.DrawPictureToScreen(Screen.BackScreenBox, (int)(short)wrkDrawAdj, (short)row - 10, this.WonderPicture((int)picture));
    }

    /// <summary>
    /// Draws the citizens row left to right on the visible screen, starting at rowHorizontal.
    /// Spacing is 12 pixels unless 12*size exceeds breadth, in which case it is breadth/size.
    /// Example: size 25 with breadth 256 gives 300 &gt; 256, so spacing is 10.
    /// </summary>
    public void DrawCityScenery(short townIndex, ushort rowHorizontal, ushort rowVertical, ushort breadth)
    {
        using var journalScope = Processor.Journal.Scope($"RenderCityScenery({townIndex}, {rowHorizontal}, {rowVertical}, {breadth})");
        ushort[] actorPictures;
        sbyte citySize;
        short rowAdv;
        short iter;
        actorPictures = new ushort[9];
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, Civ_1_5_Remastered.Core.Shared.Texts.GameTexts.FilePopPicture, 0);
        for (int pictureIter = 0; pictureIter < 9; pictureIter++)
        {
            // Citizen cells are 34 by 50 and 35 pixels apart. They are cut from row 52, or row 1
            // once technology 35 is known.
            ushort wrkArchType = Owner.Advisors.PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, (short)35) == 0 ? (ushort)52 : (ushort)1;
            actorPictures[pictureIter] = Owner.VideoCard.ScreenToPicture(1, (ushort)(35 * pictureIter + 1), wrkArchType, 34, 50);
        }
        citySize = Owner.World.Towns[(int)townIndex].TrueExtent;
        rowAdv = (short)(12 * citySize) > (short)breadth ? CentralProcessor.SignedQuotient((short)breadth, (short)citySize) : (short)12;
        // Happy and unhappy counts are clamped to 0..size. Both are then lowered together until
        // their sum fits in size minus specialists. The loop ends because both counts stop at 0
        // and the limit is never negative.
        short happyCount = (short)Owner.Helpers.ClampValue((int)(short)CityTurn.Happy, 0, (int)Owner.World.Towns[(int)townIndex].TrueExtent);
        short unhappyCount = (short)Owner.Helpers.ClampValue((int)(short)CityTurn.Unhappy, 0, (int)Owner.World.Towns[(int)townIndex].TrueExtent);
        while ((short)(happyCount + unhappyCount) > (short)Owner.Helpers.ClampValue(Owner.World.Towns[(int)townIndex].TrueExtent - (short)CityTurn.Specialists, 0, 99))
        {
            happyCount = (short)Owner.Helpers.ClampValue((int)(short)(happyCount - 1), 0, (int)Owner.World.Towns[(int)townIndex].TrueExtent);
            unhappyCount = (short)Owner.Helpers.ClampValue((int)(short)(unhappyCount - 1), 0, (int)Owner.World.Towns[(int)townIndex].TrueExtent);
        }
        // Groups are drawn in this order: happy (pictures 0/1 alternating), gap 8, content (2/3),
        // gap 8, unhappy (4/5), gap 12, and specialists (5 plus their type). The gaps after the
        // first two groups are added only when that group is non-empty.
        for (iter = 0; iter < happyCount; iter++)
            this.DrawSceneryCitizen(actorPictures, iter & 1, ref rowHorizontal, rowVertical, rowAdv);
        if (happyCount != 0)
            rowHorizontal += 8;
        for (iter = 0; (short)(Owner.World.Towns[(int)townIndex].TrueExtent - happyCount - unhappyCount - CityTurn.Specialists) > iter; iter++)
            this.DrawSceneryCitizen(actorPictures, 2 + (iter & 1), ref rowHorizontal, rowVertical, rowAdv);
        if (iter != 0)
            rowHorizontal += 8;
        for (iter = 0; iter < unhappyCount; iter++)
            this.DrawSceneryCitizen(actorPictures, 4 + (iter & 1), ref rowHorizontal, rowVertical, rowAdv);
        rowHorizontal += 12;
        for (iter = 0; iter < (short)CityTurn.Specialists; iter++)
            this.DrawSceneryCitizen(actorPictures, 5 + Owner.CityOperations.ObtainCitizenType((ushort)iter), ref rowHorizontal, rowVertical, rowAdv);
        Owner.Helpers.ReleaseResource(actorPictures[0], 20164);
    }

    /// <summary>
    /// Fills the global handle tables in this order: scenery pieces, 16 wall pieces, structures,
    /// then marvels.
    /// </summary>
    public void DrawCityBuildings(ushort improvement, short participantIndex, short townIndex)
    {
        using var journalScope = Processor.Journal.Scope($"RenderCityBuildings({improvement}, {participantIndex}, {townIndex})");
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, CitySceneryPiecesPictureAddress, 0);
        // Five 64-pixel columns each give four 31 by 31 cells, stored 8 bytes apart. The order is
        // upper left (+0), upper right (+2), lower left (+4) and lower right (+6), which matches
        // CitySceneryPiecePicture(cell, group).
        for (int cityOffset = 0; cityOffset <= 4; cityOffset++)
        {
            ushort canvasBase = (ushort)(cityOffset << 6);
            ushort drawCol = (ushort)((cityOffset << 3) + 33146);
            Processor.EmitGlobalWord((ushort)drawCol, Owner.VideoCard.ScreenToPicture(1, (ushort)((int)canvasBase + 1), 1, 31, 31));
            Processor.EmitGlobalWord((ushort)((int)drawCol + 4), Owner.VideoCard.ScreenToPicture(1, (ushort)((int)canvasBase + 1), 33, 31, 31));
            Processor.EmitGlobalWord((ushort)((int)drawCol + 2), Owner.VideoCard.ScreenToPicture(1, (ushort)((int)canvasBase + 33), 1, 31, 31));
            Processor.EmitGlobalWord((ushort)((int)drawCol + 6), Owner.VideoCard.ScreenToPicture(1, (ushort)((int)canvasBase + 33), 33, 31, 31));
        }
        // Wall cells are 24 by 8 and come eight per row, from row 65 or from row 81 once
        // technology 58 is known. Indices 8..15 come from the next row, 8 pixels lower.
        for (int cityWrk = 0; cityWrk < 16; cityWrk++)
        {
            ushort drawRow = (ushort)((cityWrk >> 3 << 3) + (Owner.Advisors.PlayerKnowsTechnology(participantIndex, (short)58) == 0 ? 65 : 81));
            this.SetCityWallPicture(cityWrk, Owner.VideoCard.ScreenToPicture(1, (ushort)((cityWrk & 7) * 24), drawRow, 24, 8));
        }
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, (Civ_1_5_Remastered.Core.Shared.Texts.GameText)(ushort)(Owner.Advisors.PlayerKnowsTechnology(participantIndex, (short)37) != 0 ? CityBuildingsModernPictureAddress : CityBuildingsAncientPictureAddress), 0);
        var townSlot = Owner.World.Towns[(int)townIndex];
        // Structure i is cut when bit i+1 is set in the markers (bits 16 and above come from
        // StructureMarkersHigh shifted down), when i is the improvement being shown, or always for
        // i above 20. Cells are 49 by 49 on a 50-pixel grid at column i>>2, row i&3. For example,
        // i=17 is taken from (201, 51).
        for (int cityWrk = 0; cityWrk < 23; cityWrk++)
        {
            uint markerBit = 1u << cityWrk + 1;
            // improvement is unsigned here, so the negative modes wrap to large values and never
            // match a structure index.
            if (((markerBit & townSlot.StructureMarkersLow) | ((markerBit >> 16) & townSlot.StructureMarkersHigh)) != 0u || (ushort)(improvement - 1) == cityWrk || cityWrk > 20)
                this.SetCityStructurePicture(cityWrk, Owner.VideoCard.ScreenToPicture(1, (ushort)((cityWrk >> 2) * 50 + 1), (ushort)((cityWrk & 3) * 50 + 1), 49, 49));
        }
        // Cuts marvels outside mask 32906 from one picture and those inside it from another.
        this.CutWonderPictures(townIndex, false, 20207);
        this.CutWonderPictures(townIndex, true, 20219);
    }

    public ushort SeizeCityScenery(ushort picture)
    {
        using var journalScope = Processor.Journal.Scope($"SeizeCityScenery({picture})");
        Processor.SegmentExtra.Word = 14183;
        // When field 4 of box 1 exceeds 300, fields 4 and 6 of every box 1..21 are rewritten as
        // far minus near plus one. For example, 140 and 100 give 41. The cut then uses fields 0,
        // 2, 4 and 6 as left, top, width and height.
        if ((short)this.SceneryBoxField(1, 4) > 300)
        {
            for (int pictureSweep = 1; pictureSweep <= 21; pictureSweep++)
            {
                this.SetSceneryBoxField(pictureSweep, 4, (ushort)(this.SceneryBoxField(pictureSweep, 4) - this.SceneryBoxField(pictureSweep, 0) + 1));
                this.SetSceneryBoxField(pictureSweep, 6, (ushort)(this.SceneryBoxField(pictureSweep, 6) - this.SceneryBoxField(pictureSweep, 2) + 1));
            }
        }
        return Owner.VideoCard.ScreenToPicture(1, this.SceneryBoxField(picture, 0), this.SceneryBoxField(picture, 2), this.SceneryBoxField(picture, 4), this.SceneryBoxField(picture, 6));
    }

    /// <summary>
    /// Plays the parade across the lower half of the screen. Technology 34 selects the automobile
    /// sheet (with technology 58) or the train sheet; without it, the walking sheet is used.
    /// </summary>
    public void DrawCitySceneryForPlayer(short participantIndex)
    {
        using var journalScope = Processor.Journal.Scope($"RenderCitySceneryForPlayer({participantIndex})");
        ushort[] parades = new ushort[10];
        Owner.Helpers.HaltHueCycling();
        if (Screen.VideoGraphicsMode != 0)
            Owner.VideoCard.AssignHue(253, VideoGraphicsBitmap.HueFromDigitalLevels(3, 3, 3));
        Owner.Startup.HideMouseCursor();
        if (Owner.Advisors.PlayerKnowsTechnology(participantIndex, (short)34) != 0)
        {
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, Owner.Advisors.PlayerKnowsTechnology(participantIndex, (short)58) != 0 ? ParadeAutomobilePictureAddress : ParadeTrainPictureAddress, 0);
            this.CutParadePictures(parades, 0, 61, 2, 60);
        }
        else
        {
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, ParadeWalkPictureAddress, 0);
            this.CutParadePictures(parades, 1, 66, 1, 65);
        }
        // Saves the screen's lower half into the top half of the back screen. Each frame restores
        // it to the back screen's lower half before drawing, then copies that band back to the
        // screen.
        Owner.VideoCard.RenderImage(Screen.Box, 0, 100, 320, 100, Screen.BackScreenBox, 0, 0);
        ushort actor = 0;
        short pass = 0;
        // Eight units trail 48 pixels apart and all show the same frame, parades[actor%10]. x
        // advances 3 pixels per frame until 660, so the last unit, 336 behind, reaches x 324 and
        // has just left the 320-pixel screen.
        for (short anim = 0; anim < 660; anim += 3)
        {
            Owner.Services.RestoreTimer();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 100, Screen.BackScreenBox, 0, 100);
            for (short unit = 7; unit >= 0; unit--)
            {
                pass = (short)(anim - 48 * unit);
                if (pass < 320 && pass > -48)
                    Owner.Services.DrawPictureToScreenAlternate(Screen.BackScreenBox, (int)pass, 132, parades[(short)actor % 10]);
            }
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 100, 320, 100, Screen.Box, 0, 100);
            actor++;
            if (this.ParadeInterrupted())
                break;
        }
        Owner.Startup.ShowMouseCursor();
        Owner.TurnLogic.WaitForKey();
        Owner.Helpers.ReleaseResource(parades[0], (ushort)0);
        Owner.Helpers.LaunchHueCycling();
    }

    /// <summary>
    /// Four protestors move right 3 pixels per frame from -48 toward 420. Their x and y offsets
    /// come from word tables at 20290 and 20298. Each protestor's frame is offset by 3 within the
    /// 10 cells, so the protestors do not move in step.
    /// </summary>
    public void RiotAnimation()
    {
        using var journalScope = Processor.Journal.Scope("RiotAnimation()");
        ushort[] parades = new ushort[10];
        Owner.Helpers.HaltHueCycling();
        Owner.Startup.HideMouseCursor();
        // Technology 13 selects the riot sheet with 78 by 63 cells. The other sheet uses 74 by 65
        // cells at 75 by 66 spacing.
        if (Owner.Advisors.PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, (short)13) != 0)
        {
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, Civ_1_5_Remastered.Core.Shared.Texts.GameTexts.FileRiotPicture, 0);
            for (int cellIter = 0; cellIter < 10; cellIter++)
                parades[cellIter] = Owner.VideoCard.ScreenToPicture(1, (ushort)(cellIter % 4 * 79 + 1), (ushort)((cellIter >> 2) * 64 + 1), 78, 63);
        }
        else
        {
            Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, Civ_1_5_Remastered.Core.Shared.Texts.GameTexts.FileRiotSecondPicture, 0);
            for (int cellIter = 0; cellIter < 10; cellIter++)
                parades[cellIter] = Owner.VideoCard.ScreenToPicture(1, (ushort)(cellIter % 4 * 75 + 1), (ushort)((cellIter >> 2) * 66 + 1), 74, 65);
        }
        Owner.VideoCard.RenderImage(Screen.Box, 0, 100, 320, 100, Screen.BackScreenBox, 0, 0);
        int pass = -48;
        int actor = 0;
        while (pass < 420)
        {
            Owner.Services.RestoreTimer();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 100, Screen.BackScreenBox, 0, 100);
            for (int protestor = 0; protestor < 4; protestor++)
            {
                int wrkDrawX = Processor.PullSignedWord(Processor.SegmentData.Word, (ushort)(20290 + (protestor << 1))) + pass;
                if (wrkDrawX > -48 && wrkDrawX < 320)
                    Owner.Services.DrawPictureToScreenAlternate(Screen.BackScreenBox, wrkDrawX, Processor.PullSignedWord(Processor.SegmentData.Word, (ushort)((protestor << 1) + 20298)) + 132, parades[(protestor * 3 + actor) % 10]);
            }
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 100, 320, 100, Screen.Box, 0, 100);
            // Waits for Beats to reach 10 after RestoreTimer, which paces each frame, before
            // checking for a key or pointer press.
            do {
            } while (Owner.Timer.Beats < 10);
            Owner.Startup.ReadMouseState();
            if (Owner.Runtime.KeyAvailable() != 0 || Owner.MenuPointerState != 0)
                break;
            pass += 3;
            actor++;
        }
        Owner.Startup.ShowMouseCursor();
        Owner.TurnLogic.WaitForKey();
        for (int cellRelease = 0; cellRelease < 10; cellRelease++)
            Owner.Helpers.ReleaseResource(parades[cellRelease], (ushort)0);
    }

    /// <summary>
    /// The citizens walk right to left from x 420 until past -48. Each of the four uses 3/2 of its
    /// word at 20290 as an x offset and its word at 20298 as a y offset. The sheet number depends
    /// on technology 35.
    /// </summary>
    public void DrawCitySceneryForHuman()
    {
        using var journalScope = Processor.Journal.Scope("RenderCitySceneryForHuman()");
        ushort[] parades = new ushort[10];
        Owner.Helpers.HaltHueCycling();
        Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, (Civ_1_5_Remastered.Core.Shared.Texts.GameText)(Owner.Advisors.PlayerKnowsTechnology(Owner.World.PersonParticipantIndex, (short)35) != 0 ? (ushort)20316 : (ushort)20306), 0);
        this.CutParadePictures(parades, 1, 66, 1, 65);
        Owner.Startup.HideMouseCursor();
        Owner.VideoCard.RenderImage(Screen.Box, 0, 100, 320, 100, Screen.BackScreenBox, 0, 0);
        ushort actor = 0;
        short draw = 0;
        for (short off = 420; off > -48; off -= 3)
        {
            Owner.Services.RestoreTimer();
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 0, 320, 100, Screen.BackScreenBox, 0, 100);
            for (short anim = 0; anim < 4; anim++)
            {
                draw = (short)((short)(3 * Processor.PullGlobalWord((ushort)((anim << 1) + 20290))) / 2 + off);
                if (draw < 320 && draw > -48)
                    Owner.Services.DrawPictureToScreenAlternate(Screen.BackScreenBox, (int)draw, Processor.PullSignedWord(Processor.SegmentData.Word, (ushort)((anim << 1) + 20298)) + 132, parades[(short)(3 * anim + actor) % 10]);
            }
            Owner.VideoCard.RenderImage(Screen.BackScreenBox, 0, 100, 320, 100, Screen.Box, 0, 100);
            actor++;
            if (this.ParadeInterrupted())
                break;
        }
        Owner.Startup.ShowMouseCursor();
        Owner.TurnLogic.WaitForKey();
        Owner.Helpers.ReleaseResource(parades[0], (ushort)0);
    }

    /// <summary>
    /// 32-bit FNV-1a over the string's UTF-16 code units. The multiplication wraps modulo 2^32, so
    /// the same text always gives the same seed.
    /// </summary>
    private static uint StableTextHash(string words)
    {
        uint hash = 2166136261u;
        for (int idx = 0; idx < words.Length; idx++)
        {
            hash ^= words[idx];
            hash *= 16777619u;
        }
        return hash;
    }

    /// <summary>
    /// The handle tables are consecutive words in global memory. Scenery pieces at 33146 take 5
    /// groups of 8 bytes, ending where the structure table at 33186 starts. The 16 wall slots at
    /// 26752 end where the wonder table at 26784 starts.
    /// </summary>
    private ushort CityStructurePicture(int structureIndex) =>
        Processor.PullGlobalWord((ushort)(33186 + (structureIndex << 1)));

    private void SetCityStructurePicture(int structureIndex, ushort handle) =>
        Processor.EmitGlobalWord((ushort)(33186 + (structureIndex << 1)), handle);

    /// <summary>
    /// horizontal picks one of four cells within a group (2 bytes each), and vertical picks the
    /// 8-byte group.
    /// </summary>
    private ushort CitySceneryPiecePicture(int horizontal, int vertical) =>
        Processor.PullGlobalWord((ushort)(33146 + (horizontal << 1) + (vertical << 3)));

    private ushort CityWallPicture(int pictureIndex) =>
        Processor.PullGlobalWord((ushort)(26752 + (pictureIndex << 1)));

    private void SetCityWallPicture(int wallIndex, ushort handle) =>
        Processor.EmitGlobalWord((ushort)(26752 + (wallIndex << 1)), handle);

    private ushort WonderPicture(int marvelIndex) =>
        Processor.PullGlobalWord((ushort)(26784 + (marvelIndex << 1)));

    private void SetWonderPicture(int wonderIndex, ushort handle) =>
        Processor.EmitGlobalWord((ushort)(26784 + (wonderIndex << 1)), handle);

    /// <summary>
    /// Draws on the visible screen and advances the caller's x position by spacing through the ref
    /// parameter.
    /// </summary>
    private void DrawSceneryCitizen(ushort[] pictures, int pictureIndex, ref ushort horizontalLocation, ushort verticalLocation, short spacing)
    {
        Owner.Services.DrawPictureToScreen(Screen.Box, (short)horizontalLocation, (short)verticalLocation, pictures[pictureIndex]);
        horizontalLocation += (ushort)spacing;
    }

    /// <summary>
    /// Loads the picture file only when the first matching marvel is found, so a town with no
    /// marvel in this group loads nothing.
    /// </summary>
    private void CutWonderPictures(short townIndex, bool inMask, ushort documentNameAddress)
    {
        bool loaded = false;
        for (int marvelLocator = 1; marvelLocator <= 21; marvelLocator++)
        {
            if (Owner.World.MarvelTownIndex[marvelLocator] == townIndex && ((1 << marvelLocator & 32906) != 0) == inMask)
            {
                if (!loaded)
                    Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, (Civ_1_5_Remastered.Core.Shared.Texts.GameText)documentNameAddress, 0);
                loaded = true;
                ushort wrkWonderPic = this.SeizeCityScenery((ushort)marvelLocator);
                this.SetWonderPicture(marvelLocator, wrkWonderPic);
            }
        }
    }

    /// <summary>
    /// Scenery boxes are 8-byte records in segment 14183 with words at offsets 0, 2, 4 and 6,
    /// indexed by marvel number.
    /// </summary>
    private ushort SceneryBoxField(int boxIndex, int fieldOffset) =>
        Processor.PullWord(14183, (ushort)(boxIndex * 8 + fieldOffset));

    private void SetSceneryBoxField(int boxIndex, int fieldOffset, ushort value) =>
        Processor.EmitWord(14183, (ushort)(boxIndex * 8 + fieldOffset), value);

    /// <summary>
    /// Cuts ten cells, four per row 79 pixels apart, each 78 wide and altitude high, with rows
    /// rowHeight apart. Example: cell 5 comes from (79+left, rowHeight+top).
    /// </summary>
    private void CutParadePictures(ushort[] pictures, ushort left, ushort rowHeight, ushort top, ushort altitude)
    {
        for (int cellIter = 0; cellIter < 10; cellIter++)
            pictures[cellIter] = Owner.VideoCard.ScreenToPicture(1, (ushort)(cellIter % 4 * 79 + left), (ushort)((cellIter >> 2) * rowHeight + top), 78, altitude);
    }

    /// <summary>
    /// Callers call RestoreTimer at the start of each frame. This waits until Beats reaches 10,
    /// then reports a waiting key or a nonzero pointer state as an interruption.
    /// </summary>
    private bool ParadeInterrupted()
    {
        do {
        } while ((short)Owner.Timer.Beats < 10);
        Owner.Startup.ReadMouseState();
        return Owner.Runtime.KeyAvailable() != 0 || Owner.MenuPointerState != 0;
    }
}
