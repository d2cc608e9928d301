/*
 * Draws the map view and reads and writes the per-tile planes behind it. FocusMapView repaints the
 * viewport by calling RepaintMapTile for each square the participant can see. RepaintMapTile draws
 * terrain through DrawMapTile and then the square's unit through RepaintUnitTile and
 * DrawUnitOnWorldMap. City squares queue name labels in cityLabels, which FocusMapView prints once
 * every square is down, before it paints the 80 by 50 overview and its frames. The lower methods
 * wrap chart reads and writes for terrain, owner and occupancy bits, true and known improvements,
 * continents, resources and huts; the tile queries also leave their result in
 * Processor.RegisterAccumulator through ReturnAccumulator, and ObtainUnitAtTile and FindCityAtTile
 * overwrite MapView.UnitAtTilePlayer and Search.FoundPlayer as a side effect.
 */
using System;
using System.Collections.Generic;
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;

namespace Civ_1_5_Remastered.Core.Game.Map;

/// <summary>
/// Map rendering and tile state service.
/// </summary>
public class MapService : GameComponent, IMapService
{
    /// <summary>
    /// Plane store built from the owner engine; every terrain, owner, improvement and continent
    /// read or write below goes through it.
    /// </summary>
    private readonly MapPlanes chart;
    /// <summary>
    /// Unit record reader over owner.Processor; the field numbers passed to Pull and PullSigned
    /// select bytes of one unit's record, with the column in field 1 and the row in field 2.
    /// </summary>
    private readonly UnitMemory troops;
    /// <summary>
    /// City squares met during one FocusMapView pass, kept as screen left, screen top and city
    /// index; DrawCityOnTile appends at most 128, and FocusMapView clears the list before the pass
    /// and prints the names after it.
    /// </summary>
    private readonly List<(short Left, short Top, short Place)> cityLabels = [];

    public MapService(IGameEngine owner) : base(owner)
    {
        this.chart = new MapPlanes(owner);
        this.troops = new UnitMemory(owner.Processor);
    }

    /// <summary>
    /// The world map planes.
    /// </summary>
    public IMapPlanes Chart => this.chart;

    /// <summary>
    /// Recentre and repaint the on screen map over a fresh viewport.
    /// </summary>
    public void FocusMapView(short participantIndex, int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"FocusMapView({participantIndex}, {horizontalLocation}, {verticalLocation})");
        // The cursor stays hidden for the whole repaint and comes back only after the frame boxes
        // are drawn.
        this.Owner.Startup.HideMouseCursor();
        this.Owner.VideoCard.Wide = true;
        this.Screen.RepaintRequest = 0;
        this.Owner.TurnHooks.ClearStatusLine();
        this.Owner.TurnHooks.DrawStatusBar();
        // Saved because the per-square repaints below call ObtainUnitAtTile, which overwrites
        // UnitAtTilePlayer; the value is put back at the end.
        ushort unitAtTilePlayer = this.MapView.UnitAtTilePlayer;
        // The column goes through TunePosition, the same call used for every horizontal offset in
        // this class, while the row is clamped to 0..LastTopRow, so only rows are bounded here.
        this.MapView.Horizontal = (ushort)this.Owner.Routing.TunePosition(horizontalLocation);
        this.MapView.Vertical = (ushort)this.Owner.Helpers.ClampValue(verticalLocation, 0, this.Viewport.LastTopRow);
        // Sight mask for the requested participant, shifted by the low byte of the index;
        // participant 3 tests bit 0x0008 of each ChartSight entry.
        ushort playerBit = (ushort)(1 << (participantIndex & 0xFF));
        // Count and list are reset together so the count DrawCityOnTile writes back always matches
        // the list length.
        this.MapView.CityLabelCount = 0;
        this.cityLabels.Clear();
        // Squares are painted in a scrambled order over a rectangle padded to powers of two.
        // Example: 15 columns and 12 rows give rotationRun 16 and rotationDepth 256. A viewport
        // with zero columns or rows gives a depth of 0, and the modulo below then throws.
        int rotationRun = (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)this.Viewport.Columns);
        int rotationDepth = rotationRun * (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)this.Viewport.Rows);
        // Random start inside the padded rectangle; any start works, because the step at the
        // bottom of the loop visits every index once.
        int rotation = this.Owner.Runtime.Dice.DrawInteger(256) % rotationDepth;
        for (int tileStep = 0; tileStep < rotationDepth; tileStep++)
        {
            // The index splits into column and row by the padded width: with rotationRun 16, index
            // 37 is column 5, row 2. Indexes whose column or row lies past the real viewport are
            // skipped.
            short column = (short)(rotation % rotationRun);
            short row = (short)(rotation / rotationRun);
            if (row < this.Viewport.Rows && column < this.Viewport.Columns)
            {
                // With the whole map revealed every square is drawn; otherwise the square needs
                // this participant's sight bit.
                bool revealed = this.MapView.Revealed != 0;
                if (!revealed)
                {
                    // The sight lookup uses the wrapped world column and the unclamped world row,
                    // the same coordinates handed to RepaintMapTile below.
                    ushort sightColumn = (ushort)this.Owner.Routing.TunePosition(column + (short)this.MapView.Horizontal);
                    ushort sightRow = (ushort)(row + (short)this.MapView.Vertical);
                    revealed = (this.Owner.World.ChartSight[sightColumn, sightRow] & playerBit) != 0;
                }
                if (revealed)
                {
                    RepaintMapTile(this.Owner.Routing.TunePosition(column + (short)this.MapView.Horizontal),
                        row + (short)this.MapView.Vertical);
                }
                else
                {
                    // Unseen squares are blanked as a black 16 by 16 cell at the spot DrawMapTile
                    // would use, 80 pixels in and 8 down.
                    this.Owner.Services.FloodBox(this.Screen.Box, column * 16 + 80, row * 16 + 8, 16, 16, 0);
                }
            }
            // The step x -> 5x + 1 modulo a power of two has a full period, so every index from 0
            // to rotationDepth - 1 comes up exactly once in rotationDepth steps. Example with
            // depth 256: 3, 16, 81, 150 and so on.
            rotation = (rotation * 5 + 1) % rotationDepth;
        }
        // Names are printed only after every square is down, so a square painted later cannot
        // cover a label that spills onto it.
        foreach (var label in this.cityLabels)
        {
            short leftEdge = label.Left;
            short topEdge = label.Top;
            short townPlace = label.Place;
            // A label sits 16 pixels below its city square, so a city in the last row of the
            // viewport gets none.
            if (topEdge < this.Viewport.Bottom - 16)
            {
                EmptyMessage().City(townPlace);
                // The text is cut to the room between the square's left edge and the screen's
                // right edge plus 7 pixels. It is drawn 8 pixels left of the square, but never
                // left of x 80, in colour 11.
                this.Owner.BlockText.ShrinkTextToWidth(0xBA06, (ushort)(this.Viewport.ScreenWidth + 7 - leftEdge));
                this.Owner.TextPainter.DrawTextWithShadow(this.Owner.Words.ToString(), this.Owner.Helpers.ClampValue(leftEdge - 8, 80, 999), (short)(topEdge + 16), 11);
            }
        }
        // Overview window: 80 columns by 50 rows copied from the PictureScreenBox strip that
        // starts at x 240, offset so the requested square sits 32 columns in and 19 rows down.
        short focusLeft = (short)(horizontalLocation - 32);
        short focusTop = (short)(verticalLocation - 19);
        short focusPan = (short)horizontalLocation;
        // When PlayerKnowsTechnology(participantIndex, 8) is non-zero, rows are never shifted and
        // the overview starts at row 0.
        if (this.Owner.Advisors.PlayerKnowsTechnology(participantIndex, 8) != 0)
        {
            focusTop = 0;
        }
        // A revealed map shows the strip with no offset, and the viewport box then follows the
        // current view column rather than the requested one; on the Europe map only the horizontal
        // offset is dropped.
        if (this.MapView.Revealed != 0)
        {
            focusLeft = 0;
            focusTop = 0;
            focusPan = (short)this.MapView.Horizontal;
        }
        else if (EuropeMap.Played(this.Owner.World.Extras.World))
        {
            focusLeft = 0;
            focusPan = (short)this.MapView.Horizontal;
        }
        // A negative left offset wraps into 0..79. Example: horizontalLocation 10 gives focusLeft
        // -22, leftOffset 58 and wideField 22. Source columns 58..79 fill screen columns 0..21,
        // and the second copy puts columns 0..57 at 22..79.
        int leftDelta = focusLeft >= 0 ? focusLeft : focusLeft + 80;
        ushort leftOffset = (ushort)leftDelta;
        ushort wideField = (ushort)((short)leftOffset > 0 ? 80 - leftOffset : 80);
        // A negative top shifts the picture down instead. Example: verticalLocation 5 gives
        // focusTop -14, clamped 0, collapsedTop 14 and remainingField 36, so 36 rows land from
        // screen row 22. verticalLocation 30 gives focusTop 11, collapsedTop 0 and 39 rows read
        // from source row 11.
        ushort focusTopClamped = (ushort)(focusTop < 0 ? 0 : focusTop);
        ushort collapsedTop = (ushort)(focusTopClamped - focusTop);
        ushort remainingField = (ushort)(50 - collapsedTop - (focusTop <= 0 ? 0 : focusTop));
        // The stored offsets are the unwrapped, unclamped values, not leftOffset and
        // focusTopClamped.
        this.MapView.FocusLeft = (ushort)focusLeft;
        this.MapView.FocusTop = (ushort)focusTop;
        // The black fill clears the whole window first, so rows that a shifted picture leaves
        // empty stay black.
        this.Owner.Services.FloodBox(this.Screen.Box, 0, 8, 80, 50, 0);
        if (this.MapView.Revealed != 0)
        {
            this.Owner.VideoCard.RenderImage(this.Screen.PictureScreenBox, 0, 0, 80, 50, this.Screen.Box, 0, 8);
        }
        else
        {
            this.Owner.VideoCard.RenderImage(this.Screen.PictureScreenBox, (ushort)(leftOffset + 240), focusTopClamped, wideField, remainingField, this.Screen.Box, 0, (ushort)(collapsedTop + 8));
            // The second copy fills the wrap: the strip's first columns go to the right of the
            // first copy.
            if (wideField < 80)
            {
                this.Owner.VideoCard.RenderImage(this.Screen.PictureScreenBox, 240, focusTopClamped, (ushort)(80 - wideField), remainingField, this.Screen.Box, wideField, (ushort)(collapsedTop + 8));
            }
        }
        // Each of the 128 city slots whose ConditionMarker is not 255 gets a dot; foreign cities
        // also need a non-zero ShownExtent. Dots use the same wrap and row shift as the picture,
        // and dots outside rows 0..49 of the window are skipped.
        for (short townIndex = 0; townIndex < 128; townIndex++)
        {
            City community = this.Owner.World.Towns[townIndex];
            if (community.ConditionMarker != 255)
            {
                if (community.ShownExtent != 0 || community.ParticipantIndex == this.Owner.World.PersonParticipantIndex)
                {
                    short screenX = (short)this.Owner.Routing.TunePosition(community.Place.X - (short)leftOffset);
                    short screenY = (short)(community.Place.Y - focusTopClamped + collapsedTop);
                    if (screenY >= 0 && screenY < 50)
                    {
                        this.Owner.Services.AssignDot(screenX, screenY + 8, this.Tables.PlayerColour(community.ParticipantIndex));
                    }
                }
            }
        }
        // Outline of the overview window, then a box marking the main viewport inside it.
        this.Owner.Dialogs.DrawShadowBox(0, 8, 79, 49, 15, 8);
        // Example: horizontalLocation 40 gives focusLeft 8 and focusPan 40, so the box starts at
        // column 31 and is Columns + 2 wide. The row is verticalLocation - focusTop + 7, which is
        // row 26 whenever focusTop was not overridden.
        int frameLeft = focusPan - focusLeft - 1;
        int frameWidth = this.Viewport.Columns + 2;
        // Only when the pan column changed or the left offset is 0 is the box clamped to start at
        // column 0 or later and to end by column 79.
        if (focusPan != horizontalLocation || focusLeft == 0)
        {
            frameLeft = Math.Max(frameLeft, 0);
            frameWidth = Math.Min(frameWidth, 79 - frameLeft);
        }
        this.Owner.Dialogs.DrawBox(frameLeft, verticalLocation - focusTop + 7, frameWidth, this.Viewport.Rows - 2, 15);
        // Restores the value saved before the repaints.
        this.MapView.UnitAtTilePlayer = unitAtTilePlayer;
        this.Owner.Startup.ShowMouseCursor();
    }

    /// <summary>
    /// Paint one map square, dispatching between the world map overview and the detailed tile view. Yields zero where the square falls outside.
    /// </summary>
    public ushort DrawMapTile(int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"RenderMapTile({horizontalLocation}, {verticalLocation})");
        // World map overview: each square is a 4 by 4 block, and the result is whatever
        // DrawWorldMapTileBlock yields, not 1.
        if (this.MapView.WorldMapView == 1)
        {
            ushort terrainClass = DrawWorldMapTileBlock(horizontalLocation, verticalLocation);
            return FinishRenderMapTile(terrainClass);
        }
        // Squares are 16 pixels, with the viewport 80 pixels from the left and 8 from the top.
        // Example: column 35 with MapView.Horizontal 30 lands at x 160. Subtraction binds before
        // the shift, so the row gives (row - Vertical) * 16 + 8.
        short screenHorizontal = (short)((this.Owner.Routing.TunePosition(horizontalLocation - (short)this.MapView.Horizontal) << 4) + 80);
        short screenVertical = (short)((verticalLocation - (short)this.MapView.Vertical << 4) + 8);
        // Off-view squares draw nothing and yield 0, and drawn squares yield 1; both results also
        // go to the accumulator.
        if (screenHorizontal < 80 || screenHorizontal >= this.Viewport.ScreenWidth || screenVertical < 8 || screenVertical > this.Viewport.Bottom - 8)
        {
            return FinishRenderMapTile(0);
        }
        ushort tileTerrain = ObtainTerrainType(horizontalLocation, verticalLocation);
        // By default the square shows the improvements known to the player; a revealed map swaps
        // in the true mask.
        ushort tileImprovements = ObtainKnownTileImprovements(horizontalLocation, verticalLocation);
        if (this.MapView.Revealed != 0)
        {
            tileImprovements = ObtainTileImprovements(horizontalLocation, verticalLocation);
        }
        this.Owner.Startup.HideMouseCursor();
        // Layers are painted back to front, each on top of the last: base, the bit 2 sprite, the
        // terrain overlay, improvements and features, then the city.
        if (tileTerrain == 10)
        {
            DrawOceanTile(horizontalLocation, verticalLocation, screenHorizontal, screenVertical);
        }
        // Class 10 squares take their whole base from DrawOceanTile. Every other class starts from
        // one 16 by 16 base cell, taken from the sprite sheet in graphics mode 0 and from the
        // picture sheet otherwise.
        if (tileTerrain != 10)
        {
            if (this.Screen.VideoGraphicsMode == 0)
            {
                this.Owner.VideoCard.RenderImage(this.Screen.SpriteScreenBox, 0, 80, 16, 16, this.Screen.Box, screenHorizontal, screenVertical);
            }
            else
            {
                this.Owner.VideoCard.RenderImage(this.Screen.PictureScreenBox, 256, 120, 16, 16, this.Screen.Box, screenHorizontal, screenVertical);
            }
        }
        // Sprite 4 goes down for improvement bit 2 on squares not of class 10, only while units
        // are shown and the square has no city bit 1.
        if ((tileImprovements & 2) != 0 && tileTerrain != 10 && this.MapView.UnitsHidden == 0 && (tileImprovements & 1) == 0)
        {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical, this.Tables.SpritePicture(4));
        }
        // Class 11 gets the river picture instead of the land overlay; class 10 gets neither.
        if (tileTerrain == 11)
        {
            DrawRiverTile(horizontalLocation, verticalLocation, screenHorizontal, screenVertical);
        }
        else if (tileTerrain != 10)
        {
            DrawLandTerrainOverlay(horizontalLocation, verticalLocation, screenHorizontal, screenVertical, tileTerrain, tileImprovements);
        }
        DrawTileImprovementsAndFeatures(horizontalLocation, verticalLocation, screenHorizontal, screenVertical, tileTerrain, tileImprovements);
        ObtainTileOwnerBits(horizontalLocation, verticalLocation);
        // The city goes on last so it covers every earlier layer; hiding units hides cities too.
        if ((tileImprovements & 1) != 0 && this.MapView.UnitsHidden == 0)
        {
            DrawCityOnTile(horizontalLocation, verticalLocation, screenHorizontal, screenVertical);
        }
        this.Owner.Startup.ShowMouseCursor();
        return FinishRenderMapTile(1);
    }

    /// <summary>
    /// Every exit of DrawMapTile goes through here, so its result is always in the accumulator word
    /// as well as returned.
    /// </summary>
    private ushort FinishRenderMapTile(ushort result)
    {
        this.Processor.RegisterAccumulator.Word = result;
        return result;
    }

    /// <summary>
    /// Block at 4 pixels per square, with no viewport offset. A square with true improvement bit 1
    /// takes its owner's colour and yields the owner bits; class 10 yields 10 in colour 1; every
    /// other square yields 2 in colour 2.
    /// </summary>
    private ushort DrawWorldMapTileBlock(int horizontalLocation, int verticalLocation)
    {
        if ((ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) != 0)
        {
            ushort owner = ObtainTileOwnerBits(horizontalLocation, verticalLocation);
            this.Owner.Services.FloodBox(this.Screen.Box, horizontalLocation * 4, verticalLocation * 4, 4, 4, this.Tables.PlayerColour(owner));
            return owner;
        }
        if (ObtainTerrainType(horizontalLocation, verticalLocation) == 10)
        {
            this.Owner.Services.FloodBox(this.Screen.Box, horizontalLocation * 4, verticalLocation * 4, 4, 4, 1);
            return 10;
        }
        this.Owner.Services.FloodBox(this.Screen.Box, horizontalLocation * 4, verticalLocation * 4, 4, 4, 2);
        return 2;
    }

    /// <summary>
    /// Builds a neighbour bit mask. Each pass shifts the mask right one place before it may set
    /// bit, so the first direction tested ends lowest. With step 2 and bit 8, directions 1, 3, 5
    /// and 7 end in bits 0 to 3, giving 0..15; with step 1 and bit 128, direction d ends in bit d -
    /// 1. A neighbour counts only when fits accepts its terrain and its row is on the map;
    /// CheckMapLimits gets column 0, so only the row is tested.
    /// </summary>
    private ushort MaskNeighbours(int horizontalLocation, int verticalLocation, ushort mask, ushort step, ushort bit, Func<ushort, bool> fits)
    {
        for (ushort direction = 1; direction < 9; direction += step)
        {
            mask = (ushort)((short)mask >> 1);
            ushort shiftedX = (ushort)this.Owner.Routing.TunePosition((short)this.Tables.DirectionHorizontal(direction) + horizontalLocation);
            int shiftedY = (short)this.Tables.DirectionVertical(direction) + verticalLocation;
            if (fits(ObtainTerrainType((short)shiftedX, shiftedY)) && CheckMapLimits(0, shiftedY) != 0)
            {
                mask |= bit;
            }
        }
        return mask;
    }

    private void DrawOceanTile(int horizontalLocation, int verticalLocation, short screenHorizontal, short screenVertical)
    {
        ushort neighbourMask = 0;
        // Graphics mode 0 uses a 4-bit mask of odd-direction neighbours that are not class 10,
        // picking one of 16 cells spaced 16 pixels apart on sprite row 64.
        if (this.Screen.VideoGraphicsMode == 0)
        {
            neighbourMask = MaskNeighbours(horizontalLocation, verticalLocation, neighbourMask, 2, 8, terrainType => terrainType != 10);
            this.Owner.VideoCard.RenderImage(this.Screen.SpriteScreenBox, (ushort)(neighbourMask << 4), 64, 16, 16, this.Screen.Box, screenHorizontal, screenVertical);
            return;
        }
        neighbourMask = MaskNeighbours(horizontalLocation, verticalLocation, neighbourMask, 1, 128, terrainType => terrainType != 10);
        ushort fullMask = neighbourMask;
        // Rotates the 8-bit mask left by two so each quadrant reads three neighbours in a row at
        // bits 2q..2q+2. Quadrant 0 gets directions 7, 8 and 1, quadrant 1 gets 1, 2 and 3,
        // quadrant 2 gets 3, 4 and 5, and quadrant 3 gets 5, 6 and 7, its bit 8 coming from mask
        // bit 6.
        ushort quadrantMask = (ushort)(((short)neighbourMask >> 6 & 3) + (neighbourMask << 2));
        for (ushort quadrant = 0; quadrant < 4; quadrant++)
        {
            ushort shortSide = (ushort)((short)quadrantMask >> (quadrant << 1) & 7);
            // The piece comes from a word table in the data segment, eight bytes per three-bit
            // pattern and two bytes per quadrant.
            ushort picture = this.Processor.PullWord(this.Processor.SegmentData.Word, (ushort)((quadrant << 1) + (shortSide << 3) + 53908));
            // Quadrants are 8 by 8 pieces laid clockwise: 0 top left, 1 top right, 2 bottom right,
            // 3 bottom left.
            short side = quadrant >= 2 ? (short)(screenHorizontal - ((quadrant & 1) << 3) + 8) : (short)(screenHorizontal + ((quadrant & 1) << 3));
            short cap = quadrant >= 2 ? (short)(screenVertical + 8) : screenVertical;
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, side, cap, picture);
        }
        // Six exact full masks get an extra 16 by 16 piece from picture row 100; for instance 28
        // means only directions 3, 4 and 5 have such neighbours. Any other mask gets none.
        int capOverlay = fullMask switch
        {
            28 => 224,
            193 => 240,
            7 => 256,
            112 => 272,
            143 => 288,
            248 => 304,
            _ => -1
        };
        if (capOverlay >= 0)
        {
            this.Owner.VideoCard.RenderImage(this.Screen.PictureScreenBox, (ushort)capOverlay, 100, 16, 16, this.Screen.Box, screenHorizontal, screenVertical);
        }
        // Each odd direction whose neighbour is class 11 lays a further piece over the square,
        // indexed by direction / 2, so 0..3.
        for (ushort direction = 1; direction < 9; direction += 2)
        {
            ushort shiftedX = (ushort)this.Owner.Routing.TunePosition((short)this.Tables.DirectionHorizontal(direction) + horizontalLocation);
            int shiftedY = (short)this.Tables.DirectionVertical(direction) + verticalLocation;
            if (ObtainTerrainType((short)shiftedX, shiftedY) == 11)
            {
                this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical, this.Processor.PullWord(this.Processor.SegmentData.Word, (ushort)((direction / 2 << 1) + 53972)));
            }
        }
    }

    private void DrawRiverTile(int horizontalLocation, int verticalLocation, short screenHorizontal, short screenVertical)
    {
        // Mask 0..15 of odd-direction neighbours that are class 11 or 10, built with the same
        // shift-then-set pattern as MaskNeighbours.
        ushort riverMask = 0;
        for (ushort direction = 1; direction < 9; direction += 2)
        {
            riverMask = (ushort)((short)riverMask >> 1);
            ushort neighbourTerrain = ObtainTerrainType((short)this.Tables.DirectionHorizontal(direction) + horizontalLocation,
                (short)this.Tables.DirectionVertical(direction) + verticalLocation);
            if (neighbourTerrain == 11 || neighbourTerrain == 10)
            {
                riverMask |= 8;
            }
        }
        // Adding 16 selects the second half of the 32-entry table. This always happens in graphics
        // mode 0; otherwise plane 2 at row offset 150 must have bit 8. AssignTileImprovements
        // writes improvements >> 4 at that offset, so that bit is improvement value 128.
        if (this.Screen.VideoGraphicsMode == 0 || (this.Owner.VideoCard.ObtainDot(2, horizontalLocation, verticalLocation + 150) & 8) != 0)
        {
            riverMask += 16;
        }
        this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical,
            this.Processor.PullWord(this.Processor.SegmentData.Word, (ushort)((riverMask << 1) + 28158)));
        // (7x + 11y) & 2 is fixed per square, so the same squares get the extra symbol on every
        // repaint: squares (0,0) and (3,0) do, (1,0) and (0,1) do not.
        if (this.Screen.VideoGraphicsMode != 0 && (byte)(7 * horizontalLocation + 11 * verticalLocation & 2) == 0)
        {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical, this.Icons.MiniSymbolPicture);
        }
    }

    private void DrawLandTerrainOverlay(int horizontalLocation, int verticalLocation, short screenHorizontal, short screenVertical, ushort terrain, ushort improvements)
    {
        // In graphics modes other than 0, the overlay comes from a 16-entry block of 32 bytes per
        // terrain class, picked by the 4-bit mask of odd-direction neighbours with the same class.
        if (this.Screen.VideoGraphicsMode != 0)
        {
            ushort neighbourMask = 0;
            neighbourMask = MaskNeighbours(horizontalLocation, verticalLocation, neighbourMask, 2, 8, terrainType => terrainType == terrain);
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical,
                this.Processor.PullWord(this.Processor.SegmentData.Word, (ushort)((neighbourMask << 1) + (terrain << 5) + 47238)));
            // Class 2 squares passing the same (7x + 11y) & 2 test also get the mini symbol, moved
            // 4 pixels right and down unless improvement bit 8 or 16 is set.
            if (terrain == 2 && (byte)(7 * horizontalLocation + 11 * verticalLocation & 2) == 0)
            {
                short offset = (improvements & 24) != 0 ? (short)0 : (short)4;
                this.Owner.Services.DrawPictureToScreen(this.Screen.Box, (short)(screenHorizontal + offset), (short)(screenVertical + offset), this.Icons.MiniSymbolPicture);
            }
        }
        else
        {
            // Mode 0 uses only the first two entries of each block: class 2 picks by bit 1 of 11y
            // + 7x, other classes by the parity of x + y, which gives a checkerboard.
            ushort patch = terrain == 2
                ? (ushort)((byte)(11 * verticalLocation + 7 * horizontalLocation & 2) >> 1)
                : (ushort)((horizontalLocation + verticalLocation) & 1);
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical,
                this.Processor.PullWord(this.Processor.SegmentData.Word, (ushort)((terrain << 5) + (patch << 1) + 47238)));
        }
    }

    private void DrawTileImprovementsAndFeatures(int horizontalLocation, int verticalLocation, short screenHorizontal, short screenVertical, ushort terrain, ushort improvements)
    {
        // Bit 64 draws the fortress picture. In mode 0 it instead makes four colour swaps on the
        // cell, applied in this order so each swap works on the result of the one before.
        if ((improvements & 64) != 0)
        {
            if (this.Screen.VideoGraphicsMode != 0)
            {
                this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical, this.Icons.TileFortressPicture);
            }
            else
            {
                this.Owner.VideoCard.SubstituteHue(this.Screen.Box, screenHorizontal, screenVertical, 16, 16, 2, 0);
                this.Owner.VideoCard.SubstituteHue(this.Screen.Box, screenHorizontal, screenVertical, 16, 16, 10, 15);
                this.Owner.VideoCard.SubstituteHue(this.Screen.Box, screenHorizontal, screenVertical, 16, 16, 9, 8);
                this.Owner.VideoCard.SubstituteHue(this.Screen.Box, screenHorizontal, screenVertical, 16, 16, 11, 0);
            }
        }
        // Bit 8, the bit ContainsRoad tests, links the square to each of the eight neighbours
        // whose known mask also has bit 8. The link piece comes from the second table when both
        // squares have bit 1 or 16. With no linked neighbour, a 2 by 2 dot marks the centre in
        // colour 6, or 0 when bit 16 is set; 0xFFFF records that some link was drawn.
        if ((improvements & 8) != 0)
        {
            ushort neighbourColour = (improvements & 16) == 0 ? (ushort)6 : (ushort)0;
            for (ushort direction = 1; direction <= 8; direction++)
            {
                ushort neighbourImprovements = ObtainKnownTileImprovements((short)this.Tables.DirectionHorizontal(direction) + horizontalLocation,
                    (short)this.Tables.DirectionVertical(direction) + verticalLocation);
                if ((neighbourImprovements & 8) != 0)
                {
                    neighbourColour = 0xFFFF;
                    ushort picture = (improvements & 17) != 0 && (neighbourImprovements & 17) != 0 ? (ushort)45720 : (ushort)45688;
                    this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical, this.Processor.PullWord(this.Processor.SegmentData.Word, (ushort)((direction << 1) + picture)));
                }
            }
            if (neighbourColour != 0xFFFF)
            {
                this.Owner.Services.FloodBox(this.Screen.Box, (short)(screenHorizontal + 7), (short)(screenVertical + 7), 2, 2, neighbourColour);
            }
        }
        // The bit 4 sprite is hidden along with units.
        if ((improvements & 4) != 0 && this.MapView.UnitsHidden == 0)
        {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical, this.Tables.SpritePicture(5));
        }
        // Resource sprites run per terrain class as sprite terrain + 16; the hut is sprite 31 and
        // bit 32 is sprite 30, drawn in that order.
        if (ContainsSpecialResource(horizontalLocation, verticalLocation) != 0)
        {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical, this.Tables.SpritePicture(terrain + 16));
        }
        if (ContainsHut(terrain, horizontalLocation, verticalLocation) != 0)
        {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical, this.Tables.SpritePicture(31));
        }
        if ((improvements & 32) != 0)
        {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical, this.Tables.SpritePicture(30));
        }
        // Unless the map is revealed, each odd-direction neighbour the person player has not seen
        // adds an edge piece on that side, indexed by direction / 2.
        if (this.MapView.Revealed == 0)
        {
            ushort playerBit = (ushort)(1 << (this.Owner.World.PersonParticipantIndex & 0xFF));
            for (ushort direction = 1; direction <= 8; direction += 2)
            {
                ushort chartX = (ushort)this.Owner.Routing.TunePosition((short)this.Tables.DirectionHorizontal(direction) + horizontalLocation);
                ushort chartY = (ushort)(this.Tables.DirectionVertical(direction) + (ushort)verticalLocation);
                if (((ushort)this.Owner.World.ChartSight[chartX, chartY] & playerBit) == 0)
                {
                    this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal, screenVertical, this.Processor.PullWord(this.Processor.SegmentData.Word, (ushort)((direction / 2 << 1) + 32492)));
                }
            }
        }
    }

    private void DrawCityOnTile(int horizontalLocation, int verticalLocation, short screenHorizontal, short screenVertical)
    {
        ushort townId = this.Owner.Helpers.FindCityAtPosition(horizontalLocation, verticalLocation);
        City community = this.Owner.World.Towns[townId];
        // Foreign cities with zero ShownExtent are skipped unless the map is revealed, and a
        // skipped city gets no label either.
        if (community.ParticipantIndex != this.Owner.World.PersonParticipantIndex && community.ShownExtent == 0 && this.MapView.Revealed == 0)
        {
            return;
        }
        // White outline, then a box in a per-participant colour from a word table indexed by
        // participant * 2, a fill in the participant's colour, city sprite 28, and colour 5 in the
        // cell swapped for the same table colour.
        this.Owner.Dialogs.DrawBox(screenHorizontal + 1, screenVertical + 1, 13, 13, 15);
        short cityLeft = (short)(screenHorizontal + 2);
        ushort playerOffset = (ushort)(community.ParticipantIndex << 1);
        this.Owner.Dialogs.DrawBox(screenHorizontal + 2, screenVertical + 1, 12, 12, this.Processor.PullWord(this.Processor.SegmentData.Word, (ushort)(playerOffset + 6486)));
        short cityTop = (short)(screenVertical + 2);
        this.Owner.Services.FloodBox(this.Screen.Box, cityLeft, cityTop, 12, 12, this.Tables.PlayerColourAt(playerOffset));
        this.Owner.Services.DrawPictureToScreen(this.Screen.Box, (short)(screenHorizontal + 1), (short)(screenVertical + 1), this.Tables.SpritePicture(28));
        this.Owner.VideoCard.SubstituteHue(this.Screen.Box, cityLeft, cityTop, 12, 12, 5, (byte)this.Processor.PullWord(this.Processor.SegmentData.Word, (ushort)(playerOffset + 6486)));
        // The person player's own cities and revealed maps show TrueExtent; other cities show
        // ShownExtent.
        short extent = community.ParticipantIndex == this.Owner.World.PersonParticipantIndex || this.MapView.Revealed != 0 ? community.TrueExtent : community.ShownExtent;
        EmptyMessage().Number(extent);
        // ConditionMarker bit 1 shows the unhappy picture in place of the number; a one-digit
        // number starts 3 pixels further right than a longer one.
        if ((community.ConditionMarker & 1) != 0)
        {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal + 5, cityTop, this.Icons.UnhappyCitizenPicture);
        }
        else
        {
            this.Owner.TextPainter.DrawTextToPrimaryScreen(this.Owner.Words.ToString(), extent < 10 ? 6 + screenHorizontal : 3 + screenHorizontal, screenVertical + 5, 0);
        }
        // A black outline marks a city that has a unit on its square or a first Unfamiliar entry
        // other than 255; this ObtainUnitAtTile call also rewrites UnitAtTilePlayer.
        if (ObtainUnitAtTile(horizontalLocation, verticalLocation) != 0xFFFF || (byte)community.Unfamiliar[0] != 255)
        {
            this.Owner.Dialogs.DrawBox(screenHorizontal, screenVertical, 15, 15, 0);
        }
        if (community.Has(CityStructure.PalaceWalls))
        {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal + 1, screenVertical + 1, this.Tables.SpritePicture(29));
        }
        // Past 128 labels, further cities are still drawn but not labelled; the count is written
        // back to stay equal to the list length.
        if (this.cityLabels.Count < 128)
        {
            this.cityLabels.Add((screenHorizontal, screenVertical, (short)townId));
            this.MapView.CityLabelCount = (ushort)this.cityLabels.Count;
        }
    }

    private void AssignChartDot(int horizontalLocation, int verticalLocation, ushort style)
    {
        this.Owner.Services.AssignDot((ushort)2, horizontalLocation, verticalLocation, style);
    }

    /// <summary>
    /// Narrows to 16 bits and stores the value in the accumulator: -1 becomes 65535 and 70000
    /// becomes 4464.
    /// </summary>
    private ushort ReturnAccumulator(int amount)
    {
        ushort answer = (ushort)amount;
        this.Processor.RegisterAccumulator.Word = answer;
        return answer;
    }

    /// <summary>
    /// Paint a unit on the map, as a small block on the world map view or as its sprite where it lies inside the viewport.
    /// </summary>
    public ushort DrawUnitOnWorldMap(short participantIndex, short troopIndex)
    {
        using var scope = this.Processor.Journal.Scope($"RenderUnitOnWorldMap({participantIndex}, {troopIndex})");
        // Column and row are read as signed bytes.
        sbyte horizontalPosition = this.troops.PullSigned(participantIndex, troopIndex, 1);
        sbyte verticalPosition = this.troops.PullSigned(participantIndex, troopIndex, 2);
        sbyte troopKind = this.troops.TroopKind(participantIndex, troopIndex);
        // World map: a 3 by 3 shadow one pixel down and right, in colour 6 for kind 0 and 0
        // otherwise, under a 3 by 3 block in the participant's colour. The result is the
        // accumulator word as it stands after the fills, seeded with troopIndex * 12.
        if (this.MapView.WorldMapView == 1)
        {
            this.Processor.RegisterAccumulator.Word = (ushort)(troopIndex * 12);
            this.Owner.Services.FloodBox(this.Screen.Box, horizontalPosition * 4 + 1, verticalPosition * 4 + 1, 3, 3, (ushort)(troopKind == 0 ? 6 : 0));
            this.Owner.Services.FloodBox(this.Screen.Box, horizontalPosition * 4, verticalPosition * 4, 3, 3, this.Tables.PlayerColour(participantIndex));
            return this.Processor.RegisterAccumulator.Word;
        }
        // Same 16-pixel placement as DrawMapTile, with the row taken as an unsigned byte.
        short screenHorizontal = (short)((this.Owner.Routing.TunePosition(horizontalPosition - (short)this.MapView.Horizontal) << 4) + 80);
        short screenVertical = (short)(((byte)verticalPosition - this.MapView.Vertical << 4) + 8);
        ushort unitDrawn = 0;
        // Drawn only inside the viewport; on a class 10 square the unit also needs status bit 1
        // clear or kind field 14 equal to 2. The result is 1 when drawn and 0 otherwise.
        if (screenHorizontal >= 80 && screenHorizontal < this.Viewport.ScreenWidth && screenVertical >= 8 && screenVertical <= this.Viewport.Bottom - 8
            && (ObtainTerrainType(horizontalPosition, verticalPosition) != 10 || (this.troops.Pull(participantIndex, troopIndex, 0) & 1) == 0 || this.troops.KindField(participantIndex, troopIndex, 14) == 2))
        {
            this.Owner.Startup.HideMouseCursor();
            // A unit with a following unit gets a second copy of its sprite one pixel down and
            // right, drawn first so the main sprite lies on top.
            if (this.troops.Following(participantIndex, troopIndex) != -1)
            {
                this.Owner.Services.DrawPictureToScreen(this.Screen.Box, screenHorizontal + 1, screenVertical + 1,
                    this.Tables.SpritePicture((participantIndex << 5) + troopKind + 64));
            }
            DrawUnitSprite(participantIndex, troopIndex, screenHorizontal, screenVertical);
            this.Owner.Startup.ShowMouseCursor();
            unitDrawn = 1;
        }
        this.Processor.RegisterAccumulator.Word = unitDrawn;
        return unitDrawn;
    }

    /// <summary>
    /// Draw the strength-bar overlay along the top of a unit's sprite, one pip per strike mark yet to expend.
    /// </summary>
    public void DrawHealthBar(int horizontalLocation, int verticalLocation, int completeStrikeMarks, int strikeMarks)
    {
        ushort canvas = this.Screen.Box;
        // A black strip 3 pixels high and 2 pixels per pip plus 1 wide, at most 16, centred in the
        // 15-pixel cell. Example: 3 pips give width 7 and left = horizontalLocation + 5. The pips
        // sit at left + 1, + 3 and + 5 on the middle row, the first strikeMarks in colour 10 and
        // the rest in colour 8.
        int barWidth = Math.Min(completeStrikeMarks * 2 + 1, 16);
        int left = horizontalLocation + 1 + Math.Max(0, (15 - barWidth) / 2);
        int top = verticalLocation + 1;
        this.Owner.Services.FloodBox(canvas, left, top, barWidth, 3, 0);
        for (int pip = 0; pip < completeStrikeMarks; pip++)
        {
            this.Owner.Services.FloodBox(canvas, left + 1 + pip * 2, top + 1, 1, 1, (ushort)(pip < strikeMarks ? 10 : 8));
        }
    }

    /// <summary>
    /// Draw the sprite of a unit in place on the map, with its status letters, highlight frame and health bar.
    /// </summary>
    public void DrawUnitSprite(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"RenderUnitSprite({participantIndex}, {troopIndex}, {horizontalLocation}, {verticalLocation})");
        // Field 3 picks the sprite from 32 per participant after sprite 64, so participant 2 with
        // kind 5 draws sprite 133.
        byte unitKind = this.troops.Pull(participantIndex, troopIndex, 3);
        // Status letters use colour 9 for participant 1 and 15 for every other participant.
        ushort textTint = (ushort)(participantIndex == 1 ? 9 : 0x0F);
        this.Owner.Services.DrawPictureToScreen(this.Screen.Box, horizontalLocation, verticalLocation,
            this.Tables.SpritePicture(unitKind + (participantIndex << 5) + 64));
        // Status field 0: bit 8 lays sprite 29 over the unit; otherwise bit 4 draws the fortress
        // letter.
        if ((this.troops.Pull(participantIndex, troopIndex, 0) & 8) != 0)
        {
            this.Owner.Services.DrawPictureToScreen(this.Screen.Box, horizontalLocation, verticalLocation, this.Tables.SpritePicture(29));
        }
        else if ((this.troops.Pull(participantIndex, troopIndex, 0) & 4) != 0)
        {
            this.Owner.TextPainter.DrawTextWithShadow(GameTexts.TextFortressLetter, horizontalLocation + 4, verticalLocation + 7, textTint);
        }
        // Kind 0 units with automation on show an A, plus a grey frame when status bit 2, 64 or
        // 128 (mask 194) is set. Otherwise the person player's units whose field 6 is not 0xFF
        // show the goto letter.
        bool automated = unitKind == 0 && this.Owner.World.Extras.AutomationMode(participantIndex, troopIndex, 0) != 0;
        if (automated)
        {
            this.Owner.TextPainter.DrawTextWithShadow("A", horizontalLocation + 4, verticalLocation + 7, textTint);
            if ((this.troops.Pull(participantIndex, troopIndex, 0) & 194) != 0)
            {
                this.Owner.Dialogs.DrawBox(horizontalLocation - 1, verticalLocation - 1, 15, 15, 7);
            }
        }
        else if (participantIndex == this.Owner.World.PersonParticipantIndex && this.troops.Pull(participantIndex, troopIndex, 6) != 0xFF)
        {
            this.Owner.TextPainter.DrawTextWithShadow(GameTexts.TextGotoLetter, horizontalLocation + 4, verticalLocation + 7, textTint);
        }
        // Units that are not automated, have a bit of mask 194 set and whose kind word 14 is not 1
        // get a one-character glyph and a grey frame. The glyph starts as 82; bit 64 makes it 73
        // for kind 0 and 63 for others; bit 128 overrides it with 70 when bit 64 is also set or 77
        // when not, and with bit 128 set, bit 2 gives 80.
        if (!automated && (this.troops.Pull(participantIndex, troopIndex, 0) & 194) != 0
            && this.Tables.UnitKindWord((sbyte)unitKind, 14) != 1)
        {
            byte unitStatus = this.troops.Pull(participantIndex, troopIndex, 0);
            byte glyphId = 82;
            if ((unitStatus & 64) != 0)
            {
                glyphId = (byte)(unitKind == 0 ? 73 : 63);
            }
            if ((unitStatus & 128) != 0)
            {
                glyphId = (byte)((unitStatus & 64) != 0 ? 70 : 77);
                if ((this.troops.Pull(participantIndex, troopIndex, 0) & 2) != 0)
                {
                    glyphId = 80;
                }
            }
            // Words is set to one space and the glyph byte is written at global 0xBA06, the
            // address also passed to ShrinkTextToWidth; the text drawn is then read back from
            // Words.
            this.Owner.Words.Set(" ");
            this.Processor.EmitGlobalByte(0xBA06, glyphId);
            this.Owner.TextPainter.DrawTextWithShadow(this.Owner.Words.ToString(), horizontalLocation + 4, verticalLocation + 7, textTint);
            this.Owner.Dialogs.DrawBox(horizontalLocation - 1, verticalLocation - 1, 15, 15, 7);
        }
        // Status bit 1 turns colours 5 and 8 of the cell into 7.
        if ((this.troops.Pull(participantIndex, troopIndex, 0) & 1) != 0)
        {
            this.Owner.VideoCard.SubstituteHue(this.Screen.Box, horizontalLocation, verticalLocation, 16, 16, 5, 7);
            this.Owner.VideoCard.SubstituteHue(this.Screen.Box, horizontalLocation, verticalLocation, 16, 16, 8, 7);
        }
        // Field 3, the same field read as unitKind above, is handed to Vitals for the full and
        // lost strike marks, and 0xFF skips the bar. The bar sits one pixel up and left of the
        // sprite, where the grey frames start.
        int completeStrikeMarks = this.Troops.Pull(participantIndex, troopIndex, 3);
        int lostStrikeMarks = this.Owner.World.Vitals.ObtainLostHitPoints(participantIndex, troopIndex, completeStrikeMarks);
        if (completeStrikeMarks != 0xFF)
        {
            // Status bit 32 is passed on to ObtainFullHitPoints.
            bool agape = (this.Troops.Pull(participantIndex, troopIndex, 0) & 32) != 0;
            int fullStrikeMarks = this.Owner.World.Vitals.ObtainFullHitPoints(participantIndex, troopIndex, completeStrikeMarks, agape);
            DrawHealthBar(horizontalLocation - 1, verticalLocation - 1, fullStrikeMarks, fullStrikeMarks - lostStrikeMarks);
        }
    }

    /// <summary>
    /// Repaint a square from scratch together with whatever unit shares it, restacked onto a guardian if needed.
    /// </summary>
    public void RepaintMapTile(int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"RepaintMapTile({horizontalLocation}, {verticalLocation})");
        // The square is redrawn first so the unit lies on fresh terrain.
        DrawMapTile(horizontalLocation, verticalLocation);
        if (this.MapView.UnitsHidden == 0)
        {
            // ObtainUnitAtTile sets MapView.UnitAtTilePlayer when it finds a unit, so the owner is
            // read straight after.
            ushort troopIndex = ObtainUnitAtTile(horizontalLocation, verticalLocation);
            if (troopIndex != 0xFFFF)
            {
                short owningPlayer = (short)this.MapView.UnitAtTilePlayer;
                short personPlayer = this.Owner.World.PersonParticipantIndex;
                // The unit is shown when the map is revealed, when it belongs to the person
                // player, or when bit (1 << person) of its field 9 is set, since << binds before
                // &. A unit on a square with city bit 1 is not drawn here.
                if ((this.MapView.Revealed != 0 || owningPlayer == personPlayer
                        || (this.troops.Pull(owningPlayer, troopIndex, 9) & 1 << personPlayer) != 0)
                    && (ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) == 0)
                {
                    RepaintUnitTile((short)this.MapView.UnitAtTilePlayer, (short)troopIndex);
                }
            }
        }
    }

    /// <summary>
    /// Repaint a single unit after a move, walking any shipboard contents and deferring to the stack guardian where one leads.
    /// </summary>
    public void RepaintUnitTile(short participantIndex, short troopIndex)
    {
        using var scope = this.Processor.Journal.Scope($"RepaintUnitTile({participantIndex}, {troopIndex})");
        // A unit on a class 10 square that has followers and whose kind field 14 is not 2 is shown
        // by the first unit with kind field 14 equal to 2 met along its Following chain. When the
        // chain comes back to this unit without one, the unit itself is drawn; when the chain
        // reaches -1 first, nothing is drawn.
        if (ObtainTerrainType(this.troops.PullSigned(participantIndex, troopIndex, 1), this.troops.PullSigned(participantIndex, troopIndex, 2)) == 10
            && this.troops.Following(participantIndex, troopIndex) != -1
            && this.troops.KindField(participantIndex, troopIndex, 14) != 2)
        {
            short cargo = troopIndex;
            do
            {
                cargo = this.troops.Following(participantIndex, cargo);
                if (this.troops.KindField(participantIndex, cargo, 14) == 2)
                {
                    DrawUnitOnWorldMap(participantIndex, cargo);
                    cargo = -1;
                }
            }
            while (cargo != -1 && cargo != troopIndex);
            if (cargo == troopIndex)
            {
                DrawUnitOnWorldMap(participantIndex, troopIndex);
            }
            return;
        }
        // In every other case the unit picked by FindBestGuardianInStack is drawn in its place.
        DrawUnitOnWorldMap(participantIndex, (short)this.Owner.UnitOperations.FindBestGuardianInStack(participantIndex, troopIndex));
    }

    /// <summary>
    /// Confirm that a square lies within the map limits, yielding one when it does.
    /// </summary>
    public ushort CheckMapLimits(int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"VerifyMapLimits({horizontalLocation}, {verticalLocation})");
        return ReturnAccumulator(MapRules.IsOnMap(horizontalLocation, verticalLocation) ? 1 : 0);
    }

    /// <summary>
    /// Read the terrain class recorded in the terrain plane for the given square.
    /// </summary>
    public ushort ObtainTerrainType(int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"ObtainTerrainType({horizontalLocation}, {verticalLocation})");
        return ReturnAccumulator(this.chart.Terrain(horizontalLocation, verticalLocation));
    }

    /// <summary>
    /// Read the owner bits recorded against the given tile, the low three bits of the tile owner plane entry.
    /// </summary>
    public ushort ObtainTileOwnerBits(int horizontalLocation, int verticalLocation) => ReturnAccumulator(this.chart.OwnerBits(horizontalLocation, verticalLocation) & 0x07);

    /// <summary>
    /// Preserve the occupied bit while stamping a new city owner onto the tile.
    /// </summary>
    public void MapAssignCityOwner(short participantIndex, int horizontalLocation, int verticalLocation)
    {
        // Bit 0x08 is kept and the low bits are replaced by the participant, which must be 0..7 to
        // stay clear of 0x08. Example: 0x0B with participant 5 becomes 0x0D. The old value is left
        // in the accumulator.
        int ownerBits = ReturnAccumulator(this.chart.OwnerBits(horizontalLocation, verticalLocation));
        this.chart.AssignOwnerBits(horizontalLocation, verticalLocation, (ownerBits & 0x08) + participantIndex);
    }

    /// <summary>
    /// Mark a tile as occupied by the given unit of the given participant.
    /// </summary>
    public void PlaceUnitOnTile(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"SituateUnitOnTile({participantIndex}, {troopIndex}, {horizontalLocation}, {verticalLocation})");
        // When a unit already stands here, the new one is first attached to its stack.
        ushort stackedAt = ObtainUnitAtTile(horizontalLocation, verticalLocation);
        if (stackedAt != 0xFFFF)
        {
            this.Owner.Combat.AttachUnitToStack(participantIndex, troopIndex, stackedAt);
        }
        // Writes participant + 8 at column offset 160 of plane 2: bit 0x08 plus the owner in the
        // low bits, the layout ObtainTileOwner decodes, so participant 3 gives 11.
        this.AssignChartDot(horizontalLocation + 160, verticalLocation, (ushort)(participantIndex + 8));
    }

    /// <summary>
    /// Free a tile occupied by the given unit, either by detaching it from a stack or by reverting the tile to the owner of a city standing there, or else to the unit's participant.
    /// </summary>
    public void RemoveUnitFromTile(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"DiscardUnitFromTile({participantIndex}, {troopIndex}, {horizontalLocation}, {verticalLocation})");
        // A unit with a follower only leaves its stack, and the tile mark is left as it is.
        if (this.troops.Following(participantIndex, troopIndex) != -1)
        {
            this.Owner.Combat.RemoveUnitFromStack(participantIndex, troopIndex);
            return;
        }
        ushort townId = this.Owner.Helpers.FindCityAtPosition(horizontalLocation, verticalLocation);
        // Otherwise the mark is rewritten without bit 0x08, to a live city's owner or else to the
        // unit's own participant, so ObtainTileOwner then yields 65535.
        byte owner = townId != 0xFFFF && townId < this.Owner.World.Towns.Length && this.Owner.World.Towns[townId].ConditionMarker != 255 ? (byte)this.Owner.World.Towns[townId].ParticipantIndex : (byte)participantIndex;
        this.AssignChartDot(horizontalLocation + 160, verticalLocation, owner);
    }

    /// <summary>
    /// Discover which unit, if any, occupies a tile, recording its participant as the found and viewed player, and stamping the tile with the city owner where an occupied tile holds no unit.
    /// </summary>
    public ushort ObtainUnitAtTile(int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"ObtainUnitAtTile({horizontalLocation}, {verticalLocation})");
        ushort foundTroop = 0xFFFF;
        // Only the participant named by the square's occupied mark is searched; with no mark, the
        // result is 0xFFFF at once.
        ushort foundPlayer = this.ObtainTileOwner(horizontalLocation, verticalLocation);
        if (foundPlayer != 0xFFFF)
        {
            // The first of that participant's 128 unit slots that exists and stands on this square
            // wins.
            for (int troop = 0; troop < 128; troop++)
            {
                if (this.troops.Exists(foundPlayer, troop) && this.troops.StandsAt(foundPlayer, troop, horizontalLocation, verticalLocation))
                {
                    foundTroop = (ushort)troop;
                    break;
                }
            }
            if (foundTroop != 0xFFFF)
            {
                this.Search.FoundPlayer = foundPlayer;
                this.MapView.UnitAtTilePlayer = foundPlayer;
            }
            else
            {
                // An occupied mark with no unit behind it is rewritten without bit 0x08, to a live
                // city's owner or else 0, which clears the occupancy.
                ushort townId = this.Owner.Helpers.FindCityAtPosition(horizontalLocation, verticalLocation);
                byte owner = townId != 0xFFFF && townId < this.Owner.World.Towns.Length && this.Owner.World.Towns[townId].ConditionMarker != 255 ? (byte)this.Owner.World.Towns[townId].ParticipantIndex : (byte)0;
                this.Owner.Services.AssignDot((ushort)2, horizontalLocation + 160, verticalLocation, (ushort)owner);
            }
        }
        ReturnAccumulator(foundTroop);
        return foundTroop;
    }

    /// <summary>
    /// Obtain the participant occupying a tile, or 65535 where none does.
    /// </summary>
    public ushort ObtainTileOwner(int horizontalLocation, int verticalLocation)
    {
        int ownerBits = this.chart.OwnerBits(horizontalLocation, verticalLocation);
        // Example: 0x0D yields 5, while 0x05, lacking bit 0x08, yields 65535.
        return ReturnAccumulator((ownerBits & 0x08) != 0 ? ownerBits & 0x07 : 65535);
    }

    /// <summary>
    /// Mark a tile as occupied, preserving the low three bits of the tile owner plane entry.
    /// </summary>
    public void TagTileOwned(int horizontalLocation, int verticalLocation)
    {
        int ownerBits = ReturnAccumulator(this.chart.OwnerBits(horizontalLocation, verticalLocation));
        // Sets 0x08 and keeps the low three bits, so 0x05 becomes 0x0D; bits above 0x08 are
        // dropped.
        this.chart.AssignOwnerBits(horizontalLocation, verticalLocation, (ownerBits & 0x07) + 8);
    }

    /// <summary>
    /// Determine whether a tile carries a road.
    /// </summary>
    public ushort ContainsRoad(int horizontalLocation, int verticalLocation) => ReturnAccumulator(this.chart.Improvements(horizontalLocation, verticalLocation) & 0x08);

    /// <summary>
    /// Read the improvement mask recorded for the tile.
    /// </summary>
    public ushort ObtainTileImprovements(int horizontalLocation, int verticalLocation) => ReturnAccumulator(this.chart.Improvements(horizontalLocation, verticalLocation));

    /// <summary>
    /// Read the combined improvement mask as currently revealed to the playing participant.
    /// </summary>
    public ushort ObtainKnownTileImprovements(int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"ObtainKnownTileImprovements({horizontalLocation}, {verticalLocation})");
        return ReturnAccumulator(this.chart.KnownImprovements(horizontalLocation, verticalLocation));
    }

    /// <summary>
    /// Reveal whatever is currently true on a tile to the playing participant.
    /// </summary>
    public void KeepKnownTileImprovements(int horizontalLocation, int verticalLocation)
    {
        this.chart.RevealImprovements(horizontalLocation, verticalLocation);
        // After revealing, the true mask shifted down four places is left in the accumulator;
        // nothing is returned.
        ReturnAccumulator(this.chart.Improvements(horizontalLocation, verticalLocation) >> 4);
    }

    /// <summary>
    /// Record an improvement, filing it against the low or high plane of the tile by its weight, then reveal it to the playing participant where they hold the turn.
    /// </summary>
    public void AssignTileImprovements(ushort improvements, int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"AssignTileImprovements({improvements}, {horizontalLocation}, {verticalLocation})");
        // Zero clears both planes, the low one at row offset 100 and the high one at 150, rather
        // than adding nothing.
        if (improvements == 0)
        {
            this.AssignChartDot(horizontalLocation, verticalLocation + 100, 0);
            this.AssignChartDot(horizontalLocation, verticalLocation + 150, 0);
        }
        else if (improvements >= 16)
        {
            // Values of 16 and above are ORed into the high plane shifted down four places, so low
            // bits in the same call are dropped: 0x12 adds only 0x1 there.
            int current = ReturnAccumulator(this.chart.HighImprovements(horizontalLocation, verticalLocation));
            this.AssignChartDot(horizontalLocation, verticalLocation + 150, (ushort)((improvements >> 4) | current));
        }
        else
        {
            // Smaller values are ORed into the low plane as they are; this method never clears a
            // bit, which is left to RemoveTileImprovements.
            int current = ReturnAccumulator(this.chart.LowImprovements(horizontalLocation, verticalLocation));
            this.AssignChartDot(horizontalLocation, verticalLocation + 100, (ushort)(current | improvements));
        }
        // The new mask is revealed to the person player only when they hold the turn.
        if ((short)this.Turn.Player == this.Owner.World.PersonParticipantIndex)
        {
            this.KeepKnownTileImprovements(horizontalLocation, verticalLocation);
        }
    }

    /// <summary>
    /// Strip the given improvement bits from the tile wherever they stand, true and revealed alike.
    /// </summary>
    public void RemoveTileImprovements(ushort improvements, int horizontalLocation, int verticalLocation)
    {
        this.chart.ClearImprovements(improvements, horizontalLocation, verticalLocation);
    }

    /// <summary>
    /// Find which city stands on a tile, recording the tile owner as the found player, yielding its index or 65535.
    /// </summary>
    public ushort FindCityAtTile(int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"LocateCityAtTile({horizontalLocation}, {verticalLocation})");
        // The owner bits are read before the scan and recorded only when a city is found.
        ushort ownerBits = ObtainTileOwnerBits(horizontalLocation, verticalLocation);
        ushort found = 0xFFFF;
        // The first live city whose place equals the square wins.
        for (int community = 0; community < this.Owner.World.Towns.Length; community++)
        {
            City town = this.Owner.World.Towns[community];
            if (town.ConditionMarker != 255 && town.Place.X == horizontalLocation && town.Place.Y == verticalLocation)
            {
                this.Search.FoundPlayer = ownerBits;
                this.MapView.UnitAtTilePlayer = ownerBits;
                found = (ushort)community;
                break;
            }
        }
        // When no city stands here, the TextCityAtError dialog is shown and the result is 0xFFFF.
        if (found == 0xFFFF)
        {
            this.Owner.TurnHooks.ShowDialog((ushort)GameTexts.TextCityAtError, 100, 80);
        }
        ReturnAccumulator(found);
        return found;
    }

    /// <summary>
    /// Report whether a special resource stands on a tile, including the extra ones of the Europe map.
    /// </summary>
    public ushort ContainsSpecialResource(int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"ContainsSpecialResource({horizontalLocation}, {verticalLocation})");
        // && binds before ||, so a Europe map rich resource counts, and so does the seeded rule
        // from ChanceRoot on any map.
        bool special = EuropeMap.Played(this.Owner.World.Extras.World) && EuropeMap.RichResource(horizontalLocation, verticalLocation)
            || MapRules.HasSpecialResource(horizontalLocation, verticalLocation, this.Owner.World.ChanceRoot);
        return ReturnAccumulator(special ? 1 : 0);
    }

    /// <summary>
    /// Determine whether a land tile holds a hut not yet explored, from the map seed or the extra villages of the Europe map, where no city stands.
    /// </summary>
    public ushort ContainsHut(ushort terrain, int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"ContainsHut({terrain}, {horizontalLocation}, {verticalLocation})");
        // All four tests must hold: terrain not class 10, ChartSight bit 1 clear (the bit
        // FocusMapView would test for participant 0), a hut place from ChanceRoot or a Europe
        // extra village, and no city bit 1.
        bool hut = terrain != 10
            && (this.Owner.World.ChartSight[horizontalLocation, verticalLocation] & 1) == 0
            && (MapRules.IsHutPlace(horizontalLocation, verticalLocation, this.Owner.World.ChanceRoot)
                || (EuropeMap.Played(this.Owner.World.Extras.World) && EuropeMap.ExtraVillage(horizontalLocation, verticalLocation)))
            && (this.ObtainTileImprovements(horizontalLocation, verticalLocation) & 1) == 0;
        return ReturnAccumulator(hut ? 1 : 0);
    }

    /// <summary>
    /// Obtain the continent identifier a tile is grouped within.
    /// </summary>
    public ushort ObtainContinentIdentifier(int horizontalLocation, int verticalLocation) => ReturnAccumulator(this.chart.Continent(horizontalLocation, verticalLocation));

    /// <summary>
    /// Obtain the number of squares in the land or sea mass of a tile, read from the mass size tables.
    /// </summary>
    public ushort ObtainLandMassSize(int horizontalLocation, int verticalLocation)
    {
        using var scope = this.Processor.Journal.Scope($"ObtainLandMassSize({horizontalLocation}, {verticalLocation})");
        // Two word tables indexed by continent, one for squares not of class 10 and one for class
        // 10; continent 3 reads the word 6 bytes past the chosen table.
        ushort tableOffset = this.ObtainTerrainType(horizontalLocation, verticalLocation) != 10 ? (ushort)0xDCFE : (ushort)0xDD7E;
        int continent = this.ObtainContinentIdentifier(horizontalLocation, verticalLocation);
        return ReturnAccumulator(this.Processor.PullGlobalWord((ushort)(tableOffset + (continent << 1))));
    }
}
