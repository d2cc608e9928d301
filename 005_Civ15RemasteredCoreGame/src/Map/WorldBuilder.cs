/*
 * Builds a random world map as dot values in screen buffers while an intro story plays, then
 * labels and ranks land and sea areas and records which coarse blocks connect. OpeningSequence
 * drives the work: unless an Earth map is loaded, repeated cloud layers raise dot values in the
 * top-left 80×50 area, and latitude, moisture, ageing and elevation passes then rewrite those
 * values. ProduceTerrain labels connected areas, paints their ranks 50 rows lower, builds the land
 * and sea link bitmaps and scores cells 80 columns to the right. Most long loops call
 * ShowStoryIntro, which advances the shared Story record and leaves DrawingBox.DisplayIndex at 1,
 * the display that ObtainTerrainTypeFromScreen reads. EnactGlobalWarming runs separately on the
 * live map.
 */
using System;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.Game.Map;

public class WorldBuilder : GameComponent, IWorldBuilder
{
    /// <summary>
    /// Word frame that LabelLandOrSea, JoinRowAbove and RankLandOrSea use for their counters, rank
    /// tables and terrain counts. It exists only while ProduceTerrain runs, because ProduceTerrain
    /// creates it and then puts the prior frame back.
    /// </summary>
    private FrameWords terrainFrame;

    /// <summary>
    /// Last song position seen while the story waits for a line. It starts at MaxValue, so the
    /// first reading always counts as a change and starts a new silence interval.
    /// </summary>
    private ushort storySongPosition = ushort.MaxValue;
    /// <summary>
    /// Measures how long the song position has stayed the same. StoryStep restarts it on every
    /// change and forces the story on after 1.5 seconds without movement.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch storySilence = System.Diagnostics.Stopwatch.StartNew();



    public WorldBuilder(IGameEngine owner) : base(owner)
    {

    }

    /// <summary>
    /// Generates or loads the map, builds terrain data, and then lets the story run to its end
    /// before copying the whole screen to the picture screen.
    /// </summary>
    public void OpeningSequence()
    {
        using var journalScope = Processor.Journal.Scope("OpeningSequence()");

        Owner.Startup.AskForDisk(7, 1);

        ushort screenArea = Screen.Box;

        Processor.EmitWord(Processor.SegmentData.Word, screenArea, 1);

        // Keys cannot end the story while the map is being built. The flag is set back to 1 only
        // after ProduceTerrain.
        Story.KeyAllowed = 0;

        if (NewWorld.EarthGame != 0)
        {
            if (EuropeMap.Chosen(NewWorld.EarthGame))
            {
                Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, "europe.pic", 1);
            }
            else
            {
                Owner.ImageToolkit.LoadPictureOrColors(1, 0, 0, GameTexts.FileMapPicture, 1);
            }
        }
        else
        {
            // Opens the story file on the first call (Story.State 0) so that the music and the
            // first lines start before generation.
            ShowStoryIntro();

            // Zeroes the whole screen. Each cell's dot then counts how many cloud layers covered
            // it.
            Owner.Services.FloodBox(Screen.Box, 0, 0, 320, 200, 0);

            do
            {
                ProduceCloudLayer();

                ShowStoryIntro();
            } while ((short)((NewWorld.LandMass << 3) * 40 + 640) > (short)Story.LightenedPixels);

            // Draws two zero-valued box outlines along the map edges, which clears the outer rings
            // of cloud counts before they are turned into terrain.
            Owner.Dialogs.DrawBox(0, 0, 79, 49, 0);
            Owner.Dialogs.DrawBox(1, 1, 77, 47, 0);

            // The order matters: each pass reads the dot values that the previous pass wrote.
            // Cloud counts become base types, then moisture, ageing and elevation walks change
            // them.
            SmoothDiagonalCoastlines();
            AssignLatitudeAndElevationTerrain();
            ApplyMoisturePasses();
            AgeTerrain();

            ProduceElevation();

        }

        // Clears the right half, which ProduceElevation used for its undo copy, before
        // ProduceTerrain writes its scores and labels there.
        Owner.Services.FloodBox(Screen.Box, 160, 0, 160, 200, 0);

        ProduceTerrain();

        Story.KeyAllowed = 1;

        // Waits for the story to finish. ShowStoryIntro returns 0 once StoryStep reports that no
        // more steps are pending.
        do
        {

        } while (ShowStoryIntro() != 0);

        DrawingBox.TypefaceIndex = 1;

        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.PictureScreenBox, 0, 0);

    }

    /// <summary>
    /// Points drawing at display 1. Every return path of StoryStep calls this, so ShowStoryIntro's
    /// switch to display 0 never outlasts the call.
    /// </summary>
    private void MarkScreenChanged()
    {
        DrawingBox.DisplayIndex = 1;
    }

    /// <summary>
    /// Builds a 20×13 bitmap of blocks 4 tiles apart that lie on the same continent and can be
    /// reached by route. Block (column, row) is stored at byte 13×column+row, and bit i−1 marks a
    /// link toward direction i.
    /// </summary>
    public void LabelLandmasses()
    {
        using var journalScope = Processor.Journal.Scope("LabelLandmasses()");

        // Clears all 260 link bytes, so links left from a previous map do not survive.
        Owner.Runtime.FillBytes((ushort)56132, 0, 260);

        (short, short)? landHorizontalLocation = null;
        (short, short)? v2HorizontalLocation = null;

        for (short hs = 0; hs < 20; hs++)
        {
            for (short vs = 0; vs < 13; vs++)
            {

                // Samples each block at (4×column+1, 4×row+1). For example, block (2,3) starts at
                // tile (9,13), and FindBlockLand checks its 2×2 neighbourhood.
                short center = (short)((hs << 2) + 1);
                short middle = (short)((vs << 2) + 1);
                short start = FindBlockLand(center, middle, ref landHorizontalLocation);

                if (start != -1)
                {
                    // Checks only directions 1 to 4. The reverse link is written below, so each
                    // connected pair still gets bits on both sides.
                    for (short i = 1; i <= 4; i++)
                    {
                        short nextHorizontalLocation = (short)((Tables.DirectionHorizontal(i) << 2) + center);
                        short nextVerticalLocation = (short)((Tables.DirectionVertical(i) << 2) + middle);

                        short next = FindBlockLand(nextHorizontalLocation, nextVerticalLocation, ref v2HorizontalLocation);

                        // A link needs both samples on the same continent and a route cost from 0
                        // to 19. A cost of −1 (no route) or a cost of 20 or more is rejected. Both
                        // nullable positions are set here because start and next both matched a
                        // land tile.
                        if ((start == next) &&
                            ((short)Owner.Routing.ComputeRouteCost(
                                landHorizontalLocation!.Value.Item1,
                                landHorizontalLocation!.Value.Item2,
                                v2HorizontalLocation!.Value.Item1,
                                v2HorizontalLocation!.Value.Item2,
                                0, 20) is var routeCost and not -1) &&
                            (routeCost < 20))
                        {
                            LinkLandmassBlock(hs, vs, i - 1);

                            short horizontalLocation = (short)(Tables.DirectionHorizontal(i) + hs);
                            short verticalLocation = (short)(Tables.DirectionVertical(i) + vs);

                            if ((horizontalLocation >= 0) && (horizontalLocation < 0x14) && (verticalLocation >= 0) && (verticalLocation < 0xD))
                            {
                                // Marks the neighbour with bit (i+3)&7, which is four bit
                                // positions round from i−1. For example, i=1 sets bit 0 here and
                                // bit 4 on the neighbour. The bounds check leaves out neighbours
                                // beyond the 20×13 grid.
                                LinkLandmassBlock(horizontalLocation, verticalLocation, (i + 3) & 7);
                            }

                        }
                    }


                }



            }
        }

    }

    /// <summary>
    /// Builds the 20×13 sea-link bitmap at 32568 in the same byte layout as the land links, and
    /// then forces some edge bits. A non-zero marker makes the story advance after each column.
    /// </summary>
    public void ReckonContinentSizes(ushort marker)
    {
        using var journalScope = Processor.Journal.Scope($"ReckonContinentSizes({marker})");

        Owner.Runtime.FillBytes((ushort)32568, 0, 260); // 13*20 records

        // Shared through every LinkSeaBlock call. A neighbour block with no sea keeps the id from
        // the previous direction or the previous block.
        short lastNextSea = 0;

        for (short hs = 0; hs < 20; hs++)
        {
            // Sample rows 0 to 11 only. Row 12 of each column receives bits only as the reverse
            // link from row 11.
            for (short vs = 0; vs < 12; vs++)
            {
                LinkSeaBlock(hs, vs, ref lastNextSea);
            }

            if (marker != 0)
            {
                ShowStoryIntro();
            }
        }

        for (ushort offset = 0; offset < 12; offset++)
        {
            // Rows 0 to 11 of column 0 get bits 5, 6 and 7 set (224), and the same rows of column
            // 19 get bits 1, 2 and 3 (14).
            Processor.EmitGlobalByte((ushort)(offset + 32568), (byte)(Processor.PullGlobalByte((ushort)(offset + 32568)) | 224));
            Processor.EmitGlobalByte((ushort)(offset + 13 * 19 + 32568), (byte)(Processor.PullGlobalByte((ushort)(offset + 13 * 19 + 32568)) | 14));
        }


        // Then removes one of those forced bits at each corner: bit 7 at (0,0), bit 5 at (0,11),
        // bit 1 at (19,0) and bit 3 at (19,11), using masks 127, 223, 253 and 247.
        Processor.EmitGlobalByte(32568, (byte)(Processor.PullGlobalByte(32568) & 127));
        Processor.EmitGlobalByte((ushort)(32568 + 11), (byte)(Processor.PullGlobalByte((ushort)(32568 + 11)) & 223));

        Processor.EmitGlobalByte((ushort)(32568 + 13 * 19), (byte)(Processor.PullGlobalByte((ushort)(32568 + 13 * 19)) & 253));
        Processor.EmitGlobalByte((ushort)(32568 + 13 * 19 + 11), (byte)(Processor.PullGlobalByte((ushort)(32568 + 13 * 19 + 11)) & 247));
    }
    /// <summary>
    /// Reads the dot 50 rows below the given cell on the current display. That band holds the land
    /// or sea rank that RankLandOrSea painted there.
    /// </summary>
    public ushort ObtainContinentIdentifierFromScreen(short horizontalLocation, short verticalLocation)
    {
        using var journalScope = Processor.Journal.Scope($"ObtainContinentIDFromScreen({horizontalLocation}, {verticalLocation})");


        return Owner.VideoCard.ObtainDot(DrawingBox.DisplayIndex, horizontalLocation, verticalLocation + 50);
    }


    /// <summary>
    /// Word address of a label's cell count. Each pass has 64 words. For example, pass 1, label 3
    /// gives 6+128+56574 = 56708.
    /// </summary>
    private ushort LabelSizeAddress(ushort pass, int label) => (ushort)((label << 1) + (pass << 7) + 56574);
    /// <summary>
    /// Gives a label to each connected area of one kind, scanning row by row. Pass 0 labels non-sea
    /// cells (type other than 10) and pass 1 labels sea cells. Labels go into ChartSight and cell
    /// counts go into the per-pass size words. Pass 0 also counts every terrain type into frame
    /// words at terrainCounts−2×type.
    /// </summary>
    private void LabelLandOrSea(ushort pass, int terrainCounts)
    {
        ushort horizontalLocation=0;
        ushort verticalLocation;
        for (; horizontalLocation < 80; horizontalLocation++)
        {
            verticalLocation=0;

            
            for(; verticalLocation <50; verticalLocation++)
            {
                // ChartSight is zeroed as the label buffer. Label 0 means unlabelled, and
                // JoinRowAbove ignores it.
                Owner.World.ChartSight[horizontalLocation, verticalLocation] = 0;
            }

            terrainFrame.SetFrame(0xA8, verticalLocation);
        }

        terrainFrame.SetFrame(0x24, horizontalLocation);
        ushort nextLabel = 0;
        terrainFrame.SetFrame(0xAE, nextLabel);

        for (verticalLocation = 0; verticalLocation < 50; verticalLocation++)
        {
            terrainFrame.SetFrame(0xA8, verticalLocation);
            short currentLabel = -1;
            bool inRun = false;

            terrainFrame.SetFrame(0x22, 0xFFFF);
            terrainFrame.SetFrame(0x6, 0x0000);

            for (horizontalLocation = 0; horizontalLocation < 80; horizontalLocation++)
            {
                terrainFrame.SetFrame(0x24, horizontalLocation);

                ushort landAxis = ObtainTerrainTypeFromScreen((short)horizontalLocation, (short)verticalLocation);
                terrainFrame.SetFrame(0xAA, landAxis);

                if (pass == 0)
                {
                    // With terrainCounts 0x20, type 3 is counted in frame word 0x1A.
                    // ProduceTerrain clears words 0x20 down to 0x0A, which covers types 0 to 11.
                    int terrainOffset = terrainCounts - (landAxis << 1);
                    terrainFrame.SetFrame(terrainOffset, (ushort)(terrainFrame.Frame(terrainOffset) + 1));
                }


                // True when the cell is not of the kind this pass labels. The run ends there, so
                // the next matching cell starts over.
                if ((landAxis == (ushort)10) == (pass == 0))
                {
                    inRun = false;
                    currentLabel = -1;
                    terrainFrame.SetFrame(0x6, 0x0000);
                    terrainFrame.SetFrame(0x22, 0xFFFF);
                }
                else
                {
                    if ((short)verticalLocation > 0)
                    {
                        // Takes a label from the three cells above, merging labels if the run
                        // touches two of them.
                        currentLabel = JoinRowAbove(pass, (short)horizontalLocation, (short)verticalLocation, currentLabel);
                    }

                    if (currentLabel == -1)
                    {
                        if (!inRun)
                        {
                            // New labels use the lowest label from 1 upward whose size word is
                            // zero, so labels freed by merging are reused.
                            nextLabel = 0;

                            do
                            {
                                nextLabel++;

                            }
                            while (Processor.PullGlobalWord(LabelSizeAddress(pass, nextLabel)) != 0);

                            terrainFrame.SetFrame(0xAE, nextLabel);

                        }

                        currentLabel = (short)nextLabel;

                        terrainFrame.SetFrame(0x22, (ushort)currentLabel);
                    }
                    // Labels are stored as signed bytes, and RankLandOrSea gives any value outside
                    // 0–63 rank 15.
                    Owner.World.ChartSight[horizontalLocation, verticalLocation] = (sbyte)(byte)currentLabel;

                    ushort labelSizeAddress = LabelSizeAddress(pass, currentLabel);
                    Processor.EmitGlobalWord(labelSizeAddress, (ushort)(Processor.PullGlobalWord(labelSizeAddress) + 1));

                    inRun = true;
                    terrainFrame.SetFrame(0x6, 0x0001);


                }
            }
            terrainFrame.SetFrame(0x24, horizontalLocation);
            ShowStoryIntro();
        }
        terrainFrame.SetFrame(0xA8, verticalLocation);
    }

    /// <summary>
    /// Looks at the cells above (x−1, x, x+1), clipped at columns 0 and 79, and returns the label
    /// the run should carry. When the run already has a label and meets a different non-zero one
    /// above, every cell with the run's label in rows 0..y is relabelled to the upper label. The
    /// run's count is added to that label, and its own count is set to zero.
    /// </summary>
    private short JoinRowAbove(ushort pass, short horizontalLocation, short verticalLocation, short run)
    {

        short wrap = (short)((horizontalLocation < 79) ? 1 : 0);
        short minimum = (horizontalLocation != 0) ? (short)-1 : (short)0;

        // minimum runs from −1 (or 0 at the left edge) up to wrap, which is 1 (or 0 at the right
        // edge). This gives three, or at the edges two, cells above.
        for (; wrap >= minimum; minimum++)
        {
            terrainFrame.SetFrame(0xAC, (ushort)minimum);

            short result = Owner.World.ChartSight[(int)(ushort)(horizontalLocation + (int)minimum), (int)(ushort)(verticalLocation - 1)];

            terrainFrame.SetFrame(0xD0, (ushort)result);

            if (result != 0)
            {
                if ((run != -1) && (run != result))
                {
                    ushort row = 0;

                    for (; (int)row <= verticalLocation; row++)
                    {
                        terrainFrame.SetFrame(4, row);


                        ushort col = 0;

                        for (; col < 80; col++)
                        {
                            if (Owner.World.ChartSight[col, row] == run)
                            {
                                Owner.World.ChartSight[col, row] = (sbyte)(byte)result;
                            }

                            ushort labelTo = LabelSizeAddress(pass, run);
                            ushort labelFrom = LabelSizeAddress(pass, result);

                            // Moves the count from run to result. Example: run 5 (size 7) meets
                            // label 3 (size 10) above, so label 3 becomes 17 and label 5 becomes
                            // 0. Later passes of the column loop add the now-zero count.
                            Processor.EmitGlobalWord(labelFrom, (ushort)(Processor.PullGlobalWord(labelFrom) + Processor.PullGlobalWord(labelTo)));
                            Processor.EmitGlobalWord(labelTo, 0);

                        }

                        terrainFrame.SetFrame(0x2, col);
                    }

                    terrainFrame.SetFrame(0x4, row);
                }


                // Even without a merge, the run takes the upper label, so later cells of this row
                // join that area.
                run = result;
                terrainFrame.SetFrame(0x22, (ushort)run);
                ShowStoryIntro();
            }
        }

        terrainFrame.SetFrame(0xAC, (ushort)minimum);

        return run;
    }

    /// <summary>
    /// Ranks a pass's labels by cell count, paints each cell's rank 50 rows below, and rewrites the
    /// size table so that it is indexed by rank. Frame word 206−2r holds the label at rank r (1 to
    /// 15), and frame word 164−2×label holds that label's rank.
    /// </summary>
    private void RankLandOrSea(ushort pass)
    {

        for (ushort i = 0; i < 16; i++)
        {
            // Empty rank slots hold label 0. While label 0's size word is zero, any label with a
            // positive count outranks these slots.
            terrainFrame.SetFrame(206 - (i << 1), 0x00);
        }

        terrainFrame.SetFrame(0xA4, 0x00);

        ushort area;
        for (area = 1; area < 64; area++)
        {
            terrainFrame.SetFrame(0x24, area);

            // Each label starts at rank 15, which means not among the largest 14.
            terrainFrame.SetFrame(164 - (area << 1), 0x000F);

            ushort sizeOne = Processor.PullGlobalWord(LabelSizeAddress(pass, area));

            ushort rank = 1;

            for (; rank < 0xF; rank++)
            {
                ushort prev = terrainFrame.Frame(206 - (rank << 1));
                ushort sizeTwo = Processor.PullGlobalWord(LabelSizeAddress(pass, prev));

                // Strictly smaller, so on equal counts the lower-numbered label keeps the better
                // rank. Example: ranks 1:A(50), 2:B(30); C(40) passes rank 1 and is inserted at 2,
                // and B moves to 3.
                if ((short)sizeTwo < (short)sizeOne)
                {
                    ushort i2 = 0xF;

                    // Moves the labels at ranks rank..14 down one place and updates their stored
                    // ranks. The label pushed from 14 ends at 15.
                    for(; (short)i2 > (short)rank; i2--)
                    {
                        ushort rs = terrainFrame.Frame(206 - ((i2 << 1) - 2));
                        
                        terrainFrame.SetFrame(164 - (rs << 1), i2);
                        
                        terrainFrame.SetFrame(206 - ((i2 << 1)), rs);
                    }

                    terrainFrame.SetFrame(0xAC, i2);

                    terrainFrame.SetFrame(164 - (area << 1), rank);

                    terrainFrame.SetFrame(206 - (rank << 1), area);

                    break;
                }

            }

            terrainFrame.SetFrame(0xA8, rank);
        }

        // Label 0 may have been given a rank while it sat in empty slots. It is reset to 0 so
        // unlabelled cells are not painted.
        terrainFrame.SetFrame(164, 0x00);
        ushort verticalLocation =0;
        for(ushort horizontalLocation = 0; horizontalLocation < 80; horizontalLocation++) 
        {
            terrainFrame.SetFrame(36, horizontalLocation);

            for (verticalLocation = 0; verticalLocation < 50; verticalLocation++)
            {
                terrainFrame.SetFrame(168, verticalLocation);

                short region = Owner.World.ChartSight[horizontalLocation, verticalLocation];

                ushort rank = (region >= 0 && region < 64)
                        ? terrainFrame.Frame(164 - (region << 1))
                        : (ushort)15;

                terrainFrame.SetFrame(0xA6, rank);

                // Cells of the other kind have label 0 and rank 0 and are skipped. Because of
                // this, the sea pass keeps the land ranks already painted.
                if (rank != 0)
                {
                    Owner.Services.AssignDot(horizontalLocation, (short)verticalLocation + 50, rank);
                }
            }
        }

        terrainFrame.SetFrame(168, verticalLocation);

        // First reads every ranked label's count into the frame, and only then writes counts by
        // rank. Writing in the same loop could overwrite a label's count before it is read.
        for (ushort i = 1; i < 0xF; i++)
        {
            int offset = 206 - (i << 1);
            terrainFrame.SetFrame(offset, Processor.PullGlobalWord(LabelSizeAddress(pass, terrainFrame.Frame(offset))));
        }

        for (ushort i = 1; i < 15; i++)
        {
            Processor.EmitGlobalWord(LabelSizeAddress(pass, i), terrainFrame.Frame(206 - (i << 1)));
        }

        terrainFrame.SetFrame(36, 0x000F);
        // After this, the size words hold the count for ranks 1 to 14, 0 for label 0, and 1 for
        // rank 15.
        Processor.EmitGlobalWord(LabelSizeAddress(pass, 0), 0x0000);
        Processor.EmitGlobalWord(LabelSizeAddress(pass, 15), 0x0001);
    }

    /// <summary>
    /// Returns the continent id of the first non-sea cell in the 2×2 square at (x,y), (x+1,y),
    /// (x,y+1), (x+1,y+1), and stores that cell in land. Returns −1 and leaves land unchanged when
    /// all four are sea.
    /// </summary>
    private short FindBlockLand(short horizontalLocation, short verticalLocation, ref (short,short)? land)
    {
        foreach (var location in new (short, short)[]
        {
            (horizontalLocation, verticalLocation),
            ((short)(horizontalLocation + 1), verticalLocation),
            (horizontalLocation, (short)(verticalLocation + 1)),
            ((short)(horizontalLocation + 1), (short)(verticalLocation + 1))
        })
        {
            if (ObtainTerrainTypeFromScreen(location.Item1, location.Item2) != 10)
            {
                land = (location.Item1, location.Item2); //Later used only to pass it to routing
                return (short)Owner.MapOperations.ObtainContinentIdentifier(location.Item1, location.Item2);
            }
        }

        return -1;
    }

    /// <summary>
    /// Sets one direction bit in the land-link byte for block (column, row).
    /// </summary>
    private void LinkLandmassBlock(short column, short row, int bitIndex)
    {
        // 13 per row
        ushort offset = (ushort)(13 * column + row + 56132);
        Processor.EmitGlobalByte(offset, (byte)(Processor.PullGlobalByte(offset) | (1 << bitIndex)));
    }

    /// <summary>
    /// Links a sea block to neighbouring blocks that share its sea id, for each of 8 directions,
    /// when SeaPassageOpen finds an open path. The direction tables are read through index i×2.
    /// Blocks with no sea cell get no links.
    /// </summary>
    private void LinkSeaBlock(short column, short row, ref short lastNextSea)
    {
        short column2x2 = (short)((column << 2) + 1);
        short row2x2 = (short)((row << 2) + 1);

        ushort start;

        {
            var findBlockSea = FindBlockSea(column2x2, row2x2);
            if (findBlockSea.HasValue)
            {
                start = findBlockSea.Value;
            }
            else
            {
                return; // no sea block; nothing to link from here
            }
        }

        for (short i = 1; i <= 8; i += 1)
        {
            ushort index = (ushort)(i << 1);
            {
                short nextColumn = (short)((Tables.DirectionHorizontalAt(index) << 2) + column2x2);
                short nextRow = (short)((Tables.DirectionVerticalAt(index) << 2) + row2x2);

                var findBlockSea = FindBlockSea(nextColumn, nextRow);
                if (findBlockSea.HasValue) 
                {
                    lastNextSea = (short)findBlockSea.Value;
                }
            }

            // Compares with lastNextSea, which may still hold a value from an earlier direction or
            // an earlier block when this neighbour had no sea.
            if ((short)start == lastNextSea)
            {
                // Direction 3 from row 11 is accepted without the passage check.
                if (SeaPassageOpen(column2x2, row2x2, index) || ((row == 11) && (i == 3)))
                {
                    short nextRow = (short)(Tables.DirectionVerticalAt(index) + row);


                    // Links are only made toward rows 0 to 11. The reverse bit uses (i+3)&7, four
                    // bit positions round from i−1, and is written only inside the 20-column grid.
                    if (nextRow < 12)
                    {
                        LinkSeaBlockBit(column, row, i - 1);

                        short nextColumn = (short)(Tables.DirectionHorizontalAt(index) + column);


                        if ((nextColumn >= 0) && (nextColumn < 20) && (nextRow >= 0) && (nextRow <= 12))
                        {
                            LinkSeaBlockBit(nextColumn, nextRow, (i + 3) & 7);
                        }



                    }
                }
            }
        }


    }

    /// <summary>
    /// Returns the sea rank painted below the first sea cell (type 10) in the 2×2 square at the
    /// given cell, or null if none of the four is sea.
    /// </summary>
    private ushort? FindBlockSea(short horizontalLocation, short verticalLocation)
    {

        foreach (var location in new (short, short)[]
        {
            (horizontalLocation, verticalLocation),
            ((short)(horizontalLocation + 1), verticalLocation),
            (horizontalLocation, (short)(verticalLocation + 1)),
            ((short)(horizontalLocation + 1), (short)(verticalLocation + 1))
        })
        {
            if (ObtainTerrainTypeFromScreen(location.Item1, location.Item2) == 10)
            {
                return ObtainContinentIdentifierFromScreen(location.Item1, location.Item2);
            }
        }

        return null;
    }

    /// <summary>
    /// Steps five times, one table step each, from the block origin toward the given direction. The
    /// path is open only if every step's 2×2 square has at least two sea cells inside the map
    /// limits. For example, a square with three land cells leaves v at 1 and closes the path.
    /// </summary>
    private bool SeaPassageOpen(short horizontalLocation, short verticalLocation, ushort offset)
    {
        for (short i = 0; i <= 4; i++)
        {
            horizontalLocation = (short)(horizontalLocation + Tables.DirectionHorizontalAt(offset));
            verticalLocation = (short)(verticalLocation + Tables.DirectionVerticalAt(offset));

            short v = 4;

            foreach (var location in new (short, short)[]
            {
                (horizontalLocation, verticalLocation),
                ((short)(horizontalLocation + 1), verticalLocation),
                (horizontalLocation, (short)(verticalLocation + 1)),
                ((short)(horizontalLocation + 1), (short)(verticalLocation + 1))
            })
            {
                if (ObtainTerrainTypeFromScreen(location.Item1, location.Item2) != 10 || (Owner.MapOperations.CheckMapLimits(location.Item1, location.Item2) == 0))
                {
                    v--;
                }
            }


            if (v < 2)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sets one direction bit in the sea-link byte for block (column, row), using the same
    /// 13-per-column layout as the land links.
    /// </summary>
    private void LinkSeaBlockBit(short column, short row, int bitIndex)
    {
        // 13 per row
        ushort offset = (ushort)(13 * column + row + 32568);
        Processor.EmitGlobalByte(offset, (byte)(Processor.PullGlobalByte(offset) | (1 << bitIndex)));
    }

    /// <summary>
    /// Advances the intro story by one step. Returns 1 while StoryStep reports more steps pending
    /// and 0 otherwise. The display is set to 0 for the step and back to 1 before it returns.
    /// </summary>
    public ushort ShowStoryIntro()
    {
        using var journal = Processor.Journal.Scope("DisplayStoryIntro()");

        DrawingBox.DisplayIndex = 0;

        return (ushort)(StoryStep() ? 1 : 0);


    }
    /// <summary>
    /// Story state machine. State 0 opens story.txt; state 1 shows lines timed to the song
    /// position; EndStory sets state 2. While no key is waiting, states 2 to 4 step up once per
    /// call, state 5 clears the text strip once, and after that the status text blinks.
    /// </summary>
    private bool StoryStep()
    {

        if ((short)Story.State >= 2 && Owner.Runtime.KeyAvailable() == 0)
        {

            if ((short)Story.State < 5)
            {
                Story.State += 1;
                if (Story.State == 5)
                {
                    Owner.Services.FloodBox(Screen.Box, 40, 160, 240, 8, 0);
                }
            }
            else
            {
                Story.MusicTime = (ushort)(CentralProcessor.SignedQuotient((short)Owner.Timer.Beats, 60));
                // Colour 15 on odd and 3 on even values of Beats/60.
                ushort textColour = (ushort)((Story.MusicTime & 0x00000001) != 0 ? 15 : 3);
                Owner.TextPainter.DrawCenteredTextToPrimaryScreen(GameTexts.TextBuildingNewWorld, 160, 160, textColour);
            }

            MarkScreenChanged();

            return false;

        }

        if (Story.State == 0)
        {
            Story.File = (ushort)Owner.Runtime.OpenStream("story.txt", "rt");
            Story.State = 1;
            Story.LineTime = 0;
            Story.MusicTime = 0;
            Owner.Words.Set(string.Empty);
            DrawingBox.TypefaceIndex = 7;
            Story.LinesTold = 0;
        }


        // Once a line has been told, the music's position is the clock. Before that, MusicTime
        // stays at the 0 set on opening.
        if (Story.LinesTold != 0)
        {
            Story.MusicTime = Owner.Services.ReadSongPosition();
        }

        if ((short)Story.MusicTime < (short)Story.LineTime)
        {
            // Keeps the story moving when the song position stops changing. After 1.5 seconds with
            // the same value, the position is treated as having reached LineTime.
            if (Story.MusicTime != storySongPosition)
            {
                storySongPosition = Story.MusicTime;
                storySilence.Restart();
            }
            else if (storySilence.ElapsedMilliseconds > 1500)
            {
                storySilence.Restart();
                Story.MusicTime = Story.LineTime;
            }
        }

        // Check if we can progress
        if ((short)Story.MusicTime < (short)Story.LineTime)
        {
            MarkScreenChanged();
            return true;
        }

        // Redraws the current line in the dim colour before the next one is read, for up to 40
        // counted lines.
        if ((Story.State != 2) && (short)Story.LinesTold < 40)
        {
            Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 160, 3);
            Owner.TextPainter.WaitForTime(5);
        }

        // Reads the next line from the story file into the global buffer at 47622. −1 means end of
        // file.
        short lineCheck = Owner.Runtime.ScanStream((short)Story.File, "%[^\n]\n", 47622);
        // A key ends the story only once OpeningSequence has set KeyAllowed. End of file also adds
        // a 180-tick wait before closing.
        if (lineCheck == -1 || (Owner.Runtime.KeyAvailable() != 0 && Story.KeyAllowed != 0))
        {
            EndStory(lineCheck == -1);
        }
        else
        {
            TellStoryLine();
        }

        Owner.Services.ShowScreen(0);

        MarkScreenChanged();


        return Story.State != 2;
    }

    /// <summary>
    /// Shows the line just read, dim and then bright. Lines of 3 characters or fewer load the next
    /// picture instead of being counted. The method then sets the song position at which the
    /// following line may appear.
    /// </summary>
    private void TellStoryLine()
    {
        // Restores the 320×8 text strip at y=160 from the picture screen, so old text is cleared
        // over the current picture.
        if ((short)Icons.BirthPicture > 1)
        {
            Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 0, 160, 320, 8, Screen.Box, 0, 160);
        }

        Owner.TextPainter.WaitForTime(10);

        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 160, 3);
        Owner.TextPainter.WaitForTime(5);
        Owner.TextPainter.DrawCenteredTextToPrimaryScreen(Owner.Words.ToString(), 160, 160, 11);

        Story.LineTime = 0;


        if ((short)Owner.Words.Length > 3)
        {
            // The first counted line starts the timer and plays sounds 1 and 4.
            if (Story.LinesTold == 0)
            {
                Owner.Services.RestoreTimer();
                Owner.Services.PerformSound(1, 0);
                Owner.Services.PerformSound(4, 0);
            }
            Story.LineTime += 2;
            Story.LinesTold += 1;
        }
        else
        {
            //Otherwise it's the end of an image and we need to show it
            ShowStoryPicture();
        }

        if ((short)Owner.Words.Length > 19)
        {
            Story.LineTime += 1;
        }

        // The table word for the new line count is clamped between 45×LineTime+MusicTime and
        // 32767. For example, a 25-character line gives LineTime 3 and a lower bound of
        // 135+MusicTime. A picture line keeps LineTime 0, so its bound is just MusicTime.
        Story.LineTime = (ushort)Owner.Helpers.ClampValue(Processor.PullSignedWord(14096, (ushort)((Story.LinesTold << 1) + 131)), 45 * (short)Story.LineTime + (short)Story.MusicTime, 32767);
    }

    /// <summary>
    /// Loads picture birth{n}.pic, where n is BirthPicture before the increment, and copies it to
    /// the screen. In a non-zero video mode it also loads birth{n}.pal and starts the hue cycles
    /// listed at Story.CycleRecord.
    /// </summary>
    private void ShowStoryPicture()
    {
        byte imageNumber = (byte)Icons.BirthPicture;
        Icons.BirthPicture += 1;

        string fileName = $"birth{imageNumber}.pic";

        if (Screen.VideoGraphicsMode != 0)
        {
            // Stops the previous picture's cycles before its colours are replaced.
            StopStoryColourCycles();
        }

        Owner.ImageToolkit.LoadPictureOrColors(0x2, 0, 0, fileName, 0);

        if (Screen.VideoGraphicsMode != 0)
        {
            Owner.Services.FillColors(0x8, 0x0, 0x0, 0x0);
        }

        Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 0, 0, 320, 200, Screen.Box, 0, 0);

        if (Screen.VideoGraphicsMode == 0)
            return; // no hue cycles in standard/plain display modes

        //Hue Cycle management
        string palName = $"birth{imageNumber}.pal";
        Owner.ImageToolkit.LoadPictureOrColors((short)(-1), 0, 0, palName, 0xC5DE);

        Owner.Services.LoadColorsFromBuffer(8, 0xC5DE);

        Story.CycleCount = 0;

        // Cycle records are byte triples (start, end, speed) ending with a zero byte. The byte
        // tested here is read again as start.
        while (Processor.PullByte(14096, Story.CycleRecord) != 0)
        {
            ushort start = NextStoryCycleByte();
            ushort end = NextStoryCycleByte();
            ushort speedPercent = NextStoryCycleByte();

            if (speedPercent == 0)
            {
                throw new Exception("Division by zero");
            }

            // Speed becomes a cycle period of 300/speed. For example, speed 10 gives 30 and speed
            // 3 gives 100.
            ushort cycleSpeed = (ushort)(300 / speedPercent);

            Story.CycleCount += 1;

            Owner.Services.AssignHueCycleSpan(Story.CycleCount, cycleSpeed, start, end);
        }

        // Steps past the zero terminator, so the next picture reads its own record list.
        Story.CycleRecord += 1;

        for (short i = 1; i <= (short)Story.CycleCount; i++)
        {
            Owner.Services.ActivateHueCycle((ushort)i);
        }
    }

    /// <summary>
    /// Returns the byte at Story.CycleRecord and moves the cursor on by one.
    /// </summary>
    ushort NextStoryCycleByte()
    {
        ushort cycleRecord = Story.CycleRecord;

        Story.CycleRecord += 1;

        return Processor.PullByte(14096, cycleRecord);
    }

    /// <summary>
    /// Closes the story file, plays sound 1, stops hue cycles in non-zero video modes and sets
    /// Story.State to 2. StoryStep then stops reading lines.
    /// </summary>
    private void EndStory(bool endOfFile)
    {
        if (endOfFile)
        {
            Owner.TextPainter.WaitForTime(180);
        }

        Owner.Runtime.CloseStream((short)Story.File);
        Owner.Services.PerformSound(1, 0);

        if (Screen.VideoGraphicsMode != 0)
        {
            StopStoryColourCycles();
        }

        Story.State = 2;
    }

    private void StopStoryColourCycles()
    {
        for (short i = 1; i <= (short)Story.CycleCount; i++)
        {
            Owner.Services.DeactivateHueCycle((ushort)i);
        }
    }

    /// <summary>
    /// Sets the cell to 1 on display 1 only if none of its four diagonal neighbours is already 1.
    /// </summary>
    public void BlendTerrainTile(short horizontalLocation, short verticalLocation)
    {
        using var journalScope = Processor.Journal.Scope($"BlendTerrainTile({horizontalLocation}, {verticalLocation})");

        if (!(Owner.VideoCard.ObtainDot(1, horizontalLocation - 1, verticalLocation - 1) == 1
            || Owner.VideoCard.ObtainDot(1, horizontalLocation - 1, verticalLocation + 1) == 1
            || Owner.VideoCard.ObtainDot(1, horizontalLocation + 1, verticalLocation - 1) == 1
            || Owner.VideoCard.ObtainDot(1, horizontalLocation + 1, verticalLocation + 1) == 1))
        {
            Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 1);
        }
    }

    /// <summary>
    /// Runs random walks from cells of value 12 and keeps a walk only if it is at least 5 steps
    /// long and ends next to value 1 or on a cell of value 9. It stops when the kept count reaches
    /// (LandMass+Climate)×2+6 or after 256 attempts. For example, LandMass 1 and Climate 1 need 10.
    /// </summary>
    public void ProduceElevation()
    {
        using var journalScope = Processor.Journal.Scope("ProduceElevation()");

        var chart = Owner.MapOperations.Chart;

        short landmass = 0;
        short attempt = 0;
        do
        {
            // Copies the 160×100 top-left area to the right, so a rejected walk can be undone by
            // copying it back.
            Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 160, 100, Screen.Box, 160, 0);

            short horizontalLocation;
            short verticalLocation;
            do
            {
                horizontalLocation = (short)Owner.Runtime.Dice.DrawInteger(80);
                verticalLocation = (short)Owner.Runtime.Dice.DrawInteger(50);
            } while (Owner.VideoCard.ObtainDot(1, horizontalLocation, verticalLocation) != 12);

            short horizontalLocation2 = horizontalLocation;
            short verticalLocation2 = verticalLocation;

            short direction = (short)(Owner.Runtime.Dice.DrawInteger(4) << 1);
            short run = 0;

            bool foundAdjacentLand;
            ushort dotAfterWalk;
            // Marks the path with 9 and notes whether any of the four table neighbours 1, 3, 5 and
            // 7 is 1.
            do
            {
                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 9);

                foundAdjacentLand = false;
                for (int i = 1; i <= 8; i += 2)
                {
                    if (Owner.VideoCard.ObtainDot(1, chart.DirectionHorizontal(i) + horizontalLocation, chart.DirectionVertical(i) + verticalLocation) == 1)
                    {
                        foundAdjacentLand = true;
                    }
                }

                short prevDirection = direction;
                // Direction stays even. On even steps it changes by 0 or +2, on odd steps by −2 or
                // 0, modulo 8. The table entry used is direction+1.
                direction = (short)(((short)Owner.Runtime.Dice.DrawInteger(2) - (run & 1) << 1) + direction & 7);

                // When prevDirection XOR 4 is greater than the new direction, the cell 50 rows
                // below is marked 8. For example, going from 2 to 2 gives 6 > 2.
                if ((prevDirection ^ 4) > direction)
                {
                    Owner.Services.AssignDot(1, horizontalLocation, verticalLocation + 50, 8);
                }

                horizontalLocation += (short)chart.DirectionHorizontal(direction + 1);
                verticalLocation += (short)chart.DirectionVertical(direction + 1);

                dotAfterWalk = Owner.VideoCard.ObtainDot(1, horizontalLocation, verticalLocation);

                run++;

            } while (!foundAdjacentLand && ((dotAfterWalk != 13) && (dotAfterWalk != 1) && (dotAfterWalk != 9)));

            if ((foundAdjacentLand || dotAfterWalk == 9) && (run >= 5))
            {
                landmass += 1;

                // Around the start cell, the 21 table offsets change dots of value 2 to 11.
                for (int i = 1; i <= 21; i++)
                {
                    horizontalLocation = (short)(chart.DirectionHorizontal(i) + horizontalLocation2);
                    verticalLocation = (short)(chart.DirectionVertical(i) + verticalLocation2);

                    if (Owner.VideoCard.ObtainDot(1, horizontalLocation, verticalLocation) == 2)
                    {
                        Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 11);
                    }

                }
            }
            else
            {
                //Restore
                Owner.VideoCard.RenderImage(Screen.Box, 160, 0, 160, 100, Screen.Box, 0, 0);
            }

            ShowStoryIntro();

            attempt++;

        } while ((attempt < 256) && (((short)((NewWorld.LandMass + NewWorld.Climate << 1) + 6)) > landmass));

        // Moves the band of value-8 marks from rows 50–99 to rows 150–199 and clears the original.
        Owner.VideoCard.RenderImage(Screen.Box, 0, 50, 80, 50, Screen.Box, 0, 150);
        Owner.Services.FloodBox(Screen.Box, 0, 50, 80, 50, 0);
    }

    /// <summary>
    /// Adds one cloud layer. It draws a random cloud in the scratch area at x 160–239 and raises by
    /// 1 every matching cell in the 80×50 map area. Story.LightenedPixels counts these raises.
    /// </summary>
    public void ProduceCloudLayer()
    {
        using var journalScope = Processor.Journal.Scope("ProduceCloudLayer()");


        Owner.Services.FloodBox(Screen.Box, 160, 0, 80, 50, 0);

        short horizontalLocation = (short)(Owner.Runtime.Dice.DrawInteger(72) + 4);
        short verticalLocation = (short)(Owner.Runtime.Dice.DrawInteger(34) + 8);
        ProduceCloud(horizontalLocation, verticalLocation);

        for (int horizontalLocationNormalized = 0; horizontalLocationNormalized < 80; horizontalLocationNormalized++)
        {
            for (int verticalLocationNormalized = 0; verticalLocationNormalized < 50; verticalLocationNormalized++)
            {
                if (Owner.VideoCard.ObtainDot(1, horizontalLocationNormalized + 160, verticalLocationNormalized) != 0)
                {
                    ushort dot = Owner.VideoCard.ObtainDot(1, horizontalLocationNormalized, verticalLocationNormalized);

                    Owner.Services.AssignDot(1, horizontalLocationNormalized, verticalLocationNormalized, (ushort)(dot + 1));

                    Story.LightenedPixels = (ushort)(Story.LightenedPixels + 1);
                }
            }
        }
    }

    /// <summary>
    /// Random walk that stamps three cells of value 15 at an offset of 160 columns. It runs for
    /// DrawInteger(64)+1 steps, or stops earlier once x leaves 3–76 or y leaves 3–45.
    /// </summary>
    public void ProduceCloud(short horizontalLocation,short verticalLocation)
    {
        using var journalScope = Processor.Journal.Scope($"ProduceCloud({horizontalLocation}, {verticalLocation})");


        int initialSize = Owner.Runtime.Dice.DrawInteger(64) + 1;

        do
        {
            Owner.Services.AssignDot(1,horizontalLocation + 160, verticalLocation, 15);
            Owner.Services.AssignDot(1,horizontalLocation + 161, verticalLocation, 15);
            Owner.Services.AssignDot(1,horizontalLocation + 160, (short)(verticalLocation + 1), 15);

            switch (Owner.Runtime.Dice.DrawInteger(4))
            {
                case 0:
                    {
                        horizontalLocation = horizontalLocation;
                        verticalLocation += -1;
                    }

                    break;
                case 1:
                    {
                        horizontalLocation += 1;
                        verticalLocation = verticalLocation;
                    }
                    break;
                case 2:
                    {
                        horizontalLocation = horizontalLocation;
                        verticalLocation += 1;
                    }
                    break;
                case 3:
                    {
                        horizontalLocation += -1;
                        verticalLocation = verticalLocation;
                    }
                    break;
            }
            initialSize -= 1;
        } while ((initialSize > 0) && (horizontalLocation > 2 && horizontalLocation < 77 && verticalLocation > 2 && verticalLocation < 46));
    }

    /// <summary>
    /// Labels and ranks land and sea, builds the land and sea link bitmaps, scores sites, and marks
    /// the top and (unless on the Europe map) bottom rows. It works in a new 0xD4 frame and
    /// restores the previous one at the end.
    /// </summary>
    public void ProduceTerrain()
    {
        using var journalScope = Processor.Journal.Scope("ProduceTerrain()");

        var priorFrame = terrainFrame;
        terrainFrame = new FrameWords(Processor, 0xD4);

        for (ushort i = 0; i < 12; i++)
        {
            // Zeroes the per-type counters for terrain types 0 to 11, which LabelLandOrSea fills
            // on pass 0.
            terrainFrame.SetFrame(0x20 - (i << 1), 0x0000);
        }

        ushort passOrType;
        // Pass 0 (land) must come before pass 1 (sea). The sea pass paints only sea cells, so both
        // sets of ranks stay in the band below.
        for (passOrType = 0; passOrType < 2; passOrType++)
        {
            terrainFrame.SetFrame(0x8, passOrType);

            LabelLandOrSea(passOrType, 0x20);
            RankLandOrSea(passOrType);

        }

        terrainFrame.SetFrame(0x8, passOrType);

        ShowStoryIntro();

        Owner.VideoCard.RenderImage(Screen.Box, 0, 0, 320, 200, Screen.PictureScreenBox, 0, 0);

        // Both link builders read the ranks just painted, through ObtainContinentIdentifier and
        // ObtainContinentIdentifierFromScreen.
        LabelLandmasses();
        ReckonContinentSizes(1);

        ShowStoryIntro();

        PlaceSpecialTerrain();

        bool isNotEurope = !EuropeMap.Chosen(NewWorld.EarthGame);

        Owner.VideoCard.RenderLine(Screen.Box, 0, 0, 79, 0, 15);

        if (isNotEurope)
        {
            Owner.VideoCard.RenderLine(Screen.Box, 0, 49, 79, 49, 15);
        }

        ushort bias;
        for (bias = 0; bias < 20; bias++)
        {
            int q = Owner.Runtime.Dice.DrawInteger(80);
            int w = Owner.Runtime.Dice.DrawInteger(80);
            int e = Owner.Runtime.Dice.DrawInteger(80);
            int r = Owner.Runtime.Dice.DrawInteger(80);

            // Scatters 20 random cells of value 7 over rows 0 and 1, and over rows 48 and 49 when
            // not on the Europe map.
            Owner.Services.AssignDot(q, 0, 7);
            Owner.Services.AssignDot(w, 1, 7);

            if (isNotEurope)
            {
                Owner.Services.AssignDot(e, 48, 7);
                Owner.Services.AssignDot(r, 49, 7);
            }
        }

        terrainFrame.SetFrame(0x24, bias);
        terrainFrame = priorFrame;
    }

    /// <summary>
    /// Scores each candidate cell (types 1, 2 and 11) with values 8 to 15 from a weighted sum over
    /// 21 nearby offsets. The score is written 80 columns to the right in both bands, and the
    /// candidate is counted in its landmass's ConstructionSpotTally. Other cells get a zero score.
    /// </summary>
    public void PlaceSpecialTerrain()
    {
        using var journalScope = Processor.Journal.Scope("SituateSpecialTerrain()");


        for (int i = 0; i < 16; i++)
        {
            Owner.World.Landmasses[i].ConstructionSpotTally = 0;
        }

        // Entries 12 to 23 score the same types with a special resource. The loop below adds 12 to
        // the type when a resource is present.
        ushort[] terrainTypeValues = new ushort[24];

        for (int i = 0; i < 24; i++)
        {
            int terrainType = i % 12;
            terrainTypeValues[i] =
                (ushort)(3 * (sbyte)Tables.TerrainField(i, 14) + (sbyte)Tables.TerrainField(i, 16));

            switch (terrainType)
            {
                case 2:
                case 11:
                    break;
                default:
                    terrainTypeValues[i] += (ushort)((sbyte)Tables.TerrainField(i, 15) << 1);
                    break;
            }

            short ds_E = (short)Tables.TerrainImprovementWord(terrainType, 4);

            if (ds_E < 0)
            {
                // ushort arithmetic: a negative word w adds |w|−1. For example, −2 gives 65537,
                // which wraps to 1. The word-0 branch adds 2×(|w|−1).
                terrainTypeValues[i] += (ushort)(65535 - ds_E);
            }
            else
            {
                short ds_F = (short)Tables.TerrainImprovementWord(terrainType, 0);

                if (ds_F < 0)
                {
                    terrainTypeValues[i] += (ushort)((65535 - ds_F) << 1);
                }
            }
        }

        for (short horizontalLocation = 2; horizontalLocation < 78; horizontalLocation++)
        {
            for (short verticalLocation = 2; verticalLocation < 48; verticalLocation++)
            {
                ushort terrain = ObtainTerrainTypeFromScreen(horizontalLocation, verticalLocation);
                if (terrain != 11 && terrain != 2 && terrain != 1)
                {
                    Owner.Services.AssignDot(horizontalLocation + 80, verticalLocation, 0);
                    Owner.Services.AssignDot(horizontalLocation + 80, (short)(verticalLocation + 50), 0);
                    continue;
                }

                short terrainAgeSum;
                {
                    terrainAgeSum = 0;
                    short surroundingTerrain;

                    for (int offsetIndex = 0; offsetIndex <= 20; offsetIndex++)
                    {
                        surroundingTerrain = 0;
                        short nextHorizontalLocation = (short)(Owner.TownDeltas[offsetIndex].X + horizontalLocation);
                        short nextVerticalLocation = (short)(Owner.TownDeltas[offsetIndex].Y + verticalLocation);

                        ushort terrainAtDeltaOffset = ObtainTerrainTypeFromScreen(nextHorizontalLocation, nextVerticalLocation);
                        if (terrainAtDeltaOffset == 2 || terrainAtDeltaOffset == 11)
                        {
                            if (!OffRiverPattern(nextHorizontalLocation, nextVerticalLocation))
                            {
                                surroundingTerrain += 2;
                            }
                        }

                        if (Owner.MapOperations.ContainsSpecialResource(nextHorizontalLocation, nextVerticalLocation) != 0)
                        {
                            terrainAtDeltaOffset += 12;
                        }

                        surroundingTerrain = (short)(surroundingTerrain + terrainTypeValues[(int)terrainAtDeltaOffset]);

                        // Offsets 0 to 8 count double, and offset 0 counts four times.
                        if (offsetIndex < 9)
                        {
                            surroundingTerrain = (short)(surroundingTerrain + surroundingTerrain);
                        }

                        if (offsetIndex == 0)
                        {
                            surroundingTerrain = (short)(surroundingTerrain + surroundingTerrain);
                        }

                        terrainAgeSum = (short)(terrainAgeSum + surroundingTerrain);
                    }

                    if (ObtainTerrainTypeFromScreen(horizontalLocation, verticalLocation) != 1
                        && OffRiverPattern(horizontalLocation, verticalLocation))
                    {
                        terrainAgeSum -= 16;
                    }
                }

                // Maps the sum to 8..15. For example, a sum of 200 gives (200−120)/8=10, then
                // 10/2+8=13. A sum of 100 gives −2, which is clamped to 1, giving 8.
                short newTerrainValue = (short)((short)Owner.Helpers.ClampValue((terrainAgeSum - 120) / 8, 1, 15) / 2 + 8);

                Owner.Services.AssignDot(horizontalLocation + 80, verticalLocation, (ushort)newTerrainValue);
                Owner.Services.AssignDot(horizontalLocation + 80, (short)(verticalLocation + 50), (ushort)newTerrainValue);
                // Indexed by the painted rank, which is 1 to 15 for labelled cells, within the 16
                // tallies reset above.
                Owner.World.Landmasses[ObtainContinentIdentifierFromScreen(horizontalLocation, verticalLocation)].ConstructionSpotTally++;
            }
        }

    }

    /// <summary>
    /// Converts a dot on the current display to a terrain type through the word table at 11174, two
    /// bytes per pixel value. The display in use depends on the last ShowStoryIntro or
    /// MarkScreenChanged call.
    /// </summary>
    public ushort ObtainTerrainTypeFromScreen(short horizontalLocation, short verticalLocation)
    {
        using var journalScope = Processor.Journal.Scope($"ObtainTerrainTypeFromScreen({horizontalLocation}, {verticalLocation})");

        ushort displayIndex = DrawingBox.DisplayIndex;
        ushort pixelValue = Owner.VideoCard.ObtainDot(displayIndex, horizontalLocation, verticalLocation);

        return Processor.PullGlobalWord((ushort)(11174 + (pixelValue << 1)));
    }

    /// <summary>
    /// Changes every cell of type 0 to 3. A cell becomes type 3 or 11 when it has at least
    /// 7−worldHeatingTally sea neighbours, and then loses improvement 6. Otherwise cells whose
    /// (11x+13y)&amp;7 equals the tally become 14 or 6. Changed cells get bit 0 set in ChartSight
    /// and are repainted if the player's bit is set. For example, tally 3 needs 4 sea neighbours.
    /// </summary>
    public void EnactGlobalWarming(short worldHeatingTally)
    {
        using var journalScope = Processor.Journal.Scope($"EnactGlobalWarming({worldHeatingTally})");

        Owner.Words.Set($"Global temperature\nrises! Icecaps melt.\nSevere Drought.\n");

        Owner.Paper.ShowNewspaper(-1);

        var chart = Owner.MapOperations.Chart;

        for (int i = 0; i < 80; i++)
        {
            for (int j = 0; j < 50; j++)
            {
                ushort terrainType = Owner.MapOperations.ObtainTerrainType(i, j);
                if ((short)terrainType <= 3)
                {
                    short ag = 0;
                    int k;

                    for (k = 1; k <= 8; k++)
                    {
                        if (Owner.MapOperations.ObtainTerrainType(chart.DirectionHorizontal(k) + i, chart.DirectionVertical(k) + j) == 10)
                        {
                            ag++;
                        }
                    }

                    if ((7 - worldHeatingTally) <= ag)
                    {
                        Owner.World.ChartSight[i, j] |= 1;
                        Owner.Services.AssignDot(2, i, j, (ushort)(terrainType != 3 ? 3 : 11));
                        Owner.MapOperations.RemoveTileImprovements(6, i, j);
                    }
                    else if (((11 * i + 13 * j & 7) == (ushort)worldHeatingTally))
                    {
                        Owner.World.ChartSight[i, j] |= 1;
                        Owner.Services.AssignDot(2, i, j, (ushort)((short)terrainType <= 1 ? 14 : 6));
                    }
                    else
                    {
                        continue;
                    }

                    if ((Owner.World.ChartSight[i, j] & (1 << Owner.World.PersonParticipantIndex)) != 0)
                    {
                        Owner.MapOperations.RepaintMapTile(i, j);
                    }
                }
            }
        }
    }

    /// <summary>
    /// True when bit 1 of 7x+11y is set. For example, (1,0) gives 7 and returns true, and (0,0)
    /// returns false.
    /// </summary>
    private static bool OffRiverPattern(short horizontalLocation, short verticalLocation)
    {
        return ((horizontalLocation * 7 + verticalLocation * 11) & 2) != 0;
    }

    /// <summary>
    /// Finds 2×2 squares where exactly two diagonal cells are non-zero (masks 6 or 9) and sets the
    /// other three cells to 1, leaving (x,y) unchanged. It then steps back one in x and y, so the
    /// area around the change is scanned again. Because the x step-back also changes the outer
    /// loop, the previous column is rescanned.
    /// </summary>
    private void SmoothDiagonalCoastlines()
    {
        for (short horizontalLocation = 1; horizontalLocation < 79; horizontalLocation++)
        {
            for (short verticalLocation = 1; verticalLocation < 49; verticalLocation++)
            {
                // Mask bits: 1 is (x,y), 2 is (x+1,y), 4 is (x,y+1) and 8 is (x+1,y+1).
                byte dotSurrounding = 0;

                if (Owner.VideoCard.ObtainDot(1, horizontalLocation, verticalLocation) != 0)
                {
                    dotSurrounding |= 1;
                }

                if (Owner.VideoCard.ObtainDot(1, horizontalLocation + 1, verticalLocation) != 0)
                {
                    dotSurrounding |= 2;
                }

                if (Owner.VideoCard.ObtainDot(1, horizontalLocation, verticalLocation + 1) != 0)
                {
                    dotSurrounding |= 4;
                }

                if (Owner.VideoCard.ObtainDot(1, horizontalLocation + 1, verticalLocation + 1) != 0)
                {
                    dotSurrounding |= 8;
                }

                // Matches a 2x2 corner pattern whose dot code is exactly 6 (binary 0110) or 9 (binary 1001)
                if (dotSurrounding == 6 || dotSurrounding == 9)
                {
                    Owner.Services.AssignDot(1, (short)(horizontalLocation + 1), verticalLocation, 1);
                    Owner.Services.AssignDot(1, horizontalLocation, (short)(verticalLocation + 1), 1);
                    Owner.Services.AssignDot(1, (short)(horizontalLocation + 1), (short)(verticalLocation + 1), 1);

                    // Keeps the step-back from going below 0, because a step-back can already have
                    // moved x or y to 0.
                    if (horizontalLocation != 0)
                    {
                        horizontalLocation -= 1;
                    }

                    if (verticalLocation != 0)
                    {
                        verticalLocation -= 1;
                    }
                }
            }

            ShowStoryIntro();
        }
    }

    /// <summary>
    /// Turns cloud-layer counts into base values: 0 becomes 1, 2 becomes 12, 3 or more becomes 13.
    /// Cells of 1 get a value from latitude: 14, 6, 7 or 15.
    /// </summary>
    private void AssignLatitudeAndElevationTerrain()
    {
        for (short horizontalLocation = 0; horizontalLocation < 80; horizontalLocation++)
        {
            for (short verticalLocation = 0; verticalLocation < 50; verticalLocation++)
            {
                ushort dot = Owner.VideoCard.ObtainDot(1, horizontalLocation, verticalLocation);

                switch (dot)
                {
                    case 0:
                        {
                            Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 1);
                            break;
                        }
                    case 1:
                        {
                            // The base is 29−y minus a random 0..7 term. The value is
                            // (|base|+1−Temperature)/6+1, and elevation/2 selects the result. For
                            // example, y=25 with a zero random term and Temperature 1 gives 1,
                            // which becomes 14. y=0 gives 5, which becomes 7. Values above 7 leave
                            // the cell at 1.
                            short baseLTitude = (short)(-(short)(Owner.Runtime.Dice.DrawInteger(8) + verticalLocation - 29));
                            ushort elevation = (ushort)(CentralProcessor.SignedQuotient((short)((ushort)Owner.Runtime.AbsoluteValue(baseLTitude) + (1 - (short)NewWorld.Temperature)), 6) + 1);

                            if (elevation <= 7)
                            {
                                ushort land;

                                switch (elevation / 2)
                                {
                                    case 0:
                                        land = 14;
                                        break;
                                    case 1:
                                        land = 6;
                                        break;
                                    case 2:
                                        land = 7;
                                        break;
                                    default:
                                        land = 15;
                                        break;
                                }

                                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, land);
                            }
                            break;
                        }
                    case 2:
                        {
                            Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 12);
                            break;
                        }
                    default:
                        {
                            Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 13);
                            break;
                        }
                }
            }

            ShowStoryIntro();
        }
    }

    /// <summary>
    /// Sweeps each row west to east and then east to west. Moisture builds up over cells of value 1
    /// and is used up over other cells, which are changed while it is positive. The eastward sweep
    /// sees the westward sweep's changes; for example, a 6 turned into 10 can then become 11 or 3.
    /// </summary>
    private void ApplyMoisturePasses()
    {
        for (short verticalLocation = 0; verticalLocation < 50; verticalLocation++)
        {
            // Distance from row 25. For example, row 10 gives 15.
            short totalMoisture = Owner.Runtime.AbsoluteValue((short)(25 - verticalLocation));

            short moisture = 0;
            short horizontalLocation = 0;

            for (; horizontalLocation < 80; horizontalLocation++)
            {
                ushort dot = Owner.VideoCard.ObtainDot(1, horizontalLocation, verticalLocation);

                if (dot == 1)
                {
                    // Westward cap: |12−distance|+4×Climate. Moisture grows by 1 per cell up to
                    // that cap.
                    if ((short)(Owner.Runtime.AbsoluteValue((short)(12 - totalMoisture)) + ((short)NewWorld.Climate << 2)) > moisture)
                    {
                        moisture += 1;
                    }
                    continue;
                }

                if (moisture > 0)
                {
                    // Each cell subtracts a random amount below 7−2×Climate, and then its value
                    // changes if moisture was positive before the subtraction.
                    ushort v = (ushort)Owner.Runtime.Dice.DrawInteger((ushort)(7 - ((short)NewWorld.Climate << 1)));
                    moisture = (short)(moisture - v);

                    switch (dot)
                    {
                        case 6:
                            {
                                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 10);
                                break;
                            }
                        case 7:
                            {
                                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 15);
                                break;
                            }
                        case 12:
                            {
                                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 2);
                                break;
                            }
                        case 13:
                            {
                                moisture -= 3;
                                break;
                            }
                        case 14:
                            {
                                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 6);
                                break;
                            }
                    }
                }
            }

            moisture = 0;
            horizontalLocation = 79;

            for (; horizontalLocation >= 0; horizontalLocation--)
            {
                ushort dot = Owner.VideoCard.ObtainDot(1, horizontalLocation, verticalLocation);

                if (dot == 1)
                {
                    // Eastward cap is distance/2+Climate. For example, row 10 with Climate 1 caps
                    // at 8.
                    if ((short)((totalMoisture / 2) + (short)NewWorld.Climate) > moisture)
                    {
                        moisture += 1;
                    }
                    continue;
                }

                if (moisture > 0)
                {
                    ushort v = (ushort)Owner.Runtime.Dice.DrawInteger((ushort)(7 - ((short)NewWorld.Climate << 1)));
                    moisture = (short)(moisture - v);

                    switch (dot)
                    {
                        case 7:
                        case 8:
                        case 9:
                        case 11:
                            break;
                        case 3:
                        case 12:
                            {
                                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 2);
                                break;
                            }
                        case 6:
                            {
                                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 10);
                                break;
                            }
                        case 10:
                            {
                                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, totalMoisture < 10 ? (byte)11 : (byte)3);
                                // A cell of value 10 sets moisture to −2, so no further cells
                                // change until it builds up again over cells of value 1.
                                moisture = -2;
                                break;
                            }
                        case 13:
                            {
                                moisture -= 3;
                                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 2);
                                break;
                            }
                        case 14:
                            {
                                Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 6);
                                break;
                            }
                    }
                }
            }

            ShowStoryIntro();
        }
    }

    /// <summary>
    /// Runs WorldAge×800+800 changes in pairs: a random cell, then one random table step from it.
    /// Each cell changes along a fixed map (2→11→3→10→2, 6 and 7→12, 12 and 15→13, 14→6). A cell of
    /// 13 becomes 1 through BlendTerrainTile.
    /// </summary>
    private void AgeTerrain()
    {
        short horizontalLocation = -1;
        short verticalLocation = 50;

        for (short a = 0; (short)((short)NewWorld.WorldAge * 800 + 800) > a; a++)
        {
            // Even steps pick a new random cell, so the −1/50 start values are replaced before
            // first use.
            if ((a & 1) == 0)
            {
                horizontalLocation = (short)Owner.Runtime.Dice.DrawInteger(80);
                verticalLocation = (short)Owner.Runtime.Dice.DrawInteger(50);
            }
            else
            {
                ushort direction = (ushort)(Owner.Runtime.Dice.DrawInteger(8) + 1);

                horizontalLocation += (short)Tables.DirectionHorizontal(direction);
                verticalLocation += (short)Tables.DirectionVertical(direction);
            }

            switch (Owner.VideoCard.ObtainDot(1, horizontalLocation, verticalLocation))
            {
                case 2:
                    {
                        Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 11);
                        break;
                    }
                case 3:
                    {
                        Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 10);
                        break;
                    }
                case 6:
                case 7:
                    {
                        Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 12);
                        break;
                    }
                case 10:
                    {
                        Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 2);
                        break;
                    }
                case 11:
                    {
                        Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 3);
                        break;
                    }
                case 12:
                case 15:
                    {
                        Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 13);
                        break;
                    }
                case 13:
                    {
                        BlendTerrainTile(horizontalLocation, verticalLocation);
                        break;
                    }
                case 14:
                    {
                        Owner.Services.AssignDot(1, horizontalLocation, verticalLocation, 6);
                        break;
                    }
            }

        }
    }
}
