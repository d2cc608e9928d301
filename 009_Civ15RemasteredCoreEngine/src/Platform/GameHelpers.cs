/*
 * Small engine helpers that read and write the shared game state held by the owning engine. They
 * seed randomness from the clock, clamp values, and find cities or units by position or nearest
 * distance. They also total and format a player's population, tile or flood a screen box, load a
 * palette, and report failed memory releases. The nearest-city and nearest-unit searches leave
 * their best distance in Search.FoundDistance, and the text helpers append to the shared
 * Owner.Words buffer. SetupHueCycling assigns the three hue-cycle spans that LaunchHueCycling and
 * HaltHueCycling switch on and off, guarded by Screen.HueCyclingOn.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.State;
using Civ_1_5_Remastered.Core.Shared.Texts;
using Civ_1_5_Remastered.Foundation.Support;
using Civ_1_5_Remastered.GameModel.Rules;
using Civ_1_5_Remastered.GameModel.State;
using Civ_1_5_Remastered.Imaging.Pictures;
using System;

namespace Civ_1_5_Remastered.Core.Engine.Platform;

public class GameHelpers : GameComponent, IGameHelpers
{
    /// <summary>
    /// Per-participant unit records read through the processor; only FindNearestUnit uses them.
    /// </summary>
    private readonly UnitMemory troops;

    public GameHelpers(IGameEngine owner) : base(owner) =>
       troops = new UnitMemory(owner.Processor);

    public void SeedRandomizer()
    {
        // Masking to 15 bits keeps the seed in 0..32767 (for example 0x9234 becomes 0x1234), and
        // the same value is stored in ChanceRoot so the world keeps the seed it was given.
        ushort currentTime = (ushort)(Owner.Runtime.CurrentTime(0) & 0x7FFF);
        Owner.World.ChanceRoot = currentTime;
        Owner.Runtime.SeedRandom(currentTime);
    }

    public int ClampValue(int amount, int floorAmount, int peakAmount)
    {
        // An inverted range throws before any clamping; equal bounds return that bound, and
        // ClampValue(12, 0, 10) gives 10.
        if (floorAmount > peakAmount)
            throw new Exception("Minimum value is greater than maximum value");
        return Math.Min(Math.Max(amount, floorAmount), peakAmount);
    }

    public ushort FindCityAtPosition(int horizontalLocation, int verticalLocation)
    {
        using var jf = Processor.Journal.Scope(
            $"LocateCityAtPosition({horizontalLocation}, {verticalLocation})");

        // 0xFFFF means no city matched; slots whose ConditionMarker is 0xFF are skipped, and the
        // first match in index order wins.
        ushort foundCity = 0xFFFF;
        for (int cityIndex = 0; cityIndex < Owner.World.Towns.Length; cityIndex++)
        {
            City town = Owner.World.Towns[cityIndex];
            if (town.ConditionMarker != 0xFF)
                if (town.Place.X == horizontalLocation)
                    if (town.Place.Y == verticalLocation)
                    {
                        foundCity = (ushort)cityIndex;
                        break;
                    }
        }
        return foundCity;
    }

    public ushort FindNearestCity(int horizontalLocation, int verticalLocation)
    {
        using var jf = Processor.Journal.Scope(
            $"LocateNearestCity({horizontalLocation}, {verticalLocation})");

        // The 999 start and the strict less-than mean ties keep the lower city index; with no live
        // city the result is 0xFFFF and the stored distance stays 999.
        int foundDistance = 999;
        ushort foundCity = 0xFFFF;

        for (int cityIndex = 0; cityIndex < Owner.World.Towns.Length; cityIndex++)
        {
            City town = Owner.World.Towns[cityIndex];
            if (town.ConditionMarker != 0xFF)
            {
                int currentDistance = ObtainDistance(horizontalLocation, town.Place.X, verticalLocation, town.Place.Y);
                if (currentDistance < foundDistance)
                {
                    foundDistance = currentDistance;
                    foundCity = (ushort)cityIndex;
                }
            }
        }

        // The winning distance is published through shared Search state for the caller, and it is
        // written even when no city was found.
        Search.FoundDistance = (ushort)foundDistance;

        return foundCity;
    }

    public ushort FindNearestUnit(short participantIndex, short troopIndex, int horizontalLocation, int verticalLocation)
    {
        using var jf = Processor.Journal.Scope(
            $"LocateNearestUnit({participantIndex}, {troopIndex}, {horizontalLocation}, {verticalLocation})");

        int foundDistance = 999;
        ushort foundUnit = 0xFFFF;

        // Scans all 128 unit slots of one participant, excluding the unit at troopIndex, and reads
        // fields 1 and 2 as its X and Y.
        for (int otherUnitIndex = 0; otherUnitIndex < 128; otherUnitIndex++)
            if (troops.Exists(participantIndex, otherUnitIndex) && otherUnitIndex != troopIndex)
            {
                int currentDistance = ObtainDistance(
                    horizontalLocation,
                    troops.PullSigned(participantIndex, otherUnitIndex, 1),
                    verticalLocation,
                    troops.PullSigned(participantIndex, otherUnitIndex, 2));

                if (currentDistance < foundDistance)
                {
                    foundDistance = currentDistance;
                    foundUnit = (ushort)otherUnitIndex;
                }
            }

        Search.FoundDistance = (ushort)foundDistance;

        return foundUnit;
    }

    public int MergeCoordinates(int horizontalLocation, int verticalLocation) =>
        MapRules.LongerPlusHalfShorter(horizontalLocation, verticalLocation);

    public ushort ComputeDistanceFromOffsets(int horizontalLocation, int verticalLocation)
    {
        using var jf = Owner.Journal.Scope(
            $"ObtainDistanceFromOffsets({horizontalLocation}, {verticalLocation})");

        return (ushort)MapRules.DoubledDistance(horizontalLocation, verticalLocation);
    }

    /// <summary>
    /// The arguments arrive as x, otherX, y, otherY and are reordered into the x, y, otherX, otherY
    /// order that MapRules.Distance takes.
    /// </summary>
    public int ObtainDistance(int horizontalLocation, int firstHorizontalSpot, int verticalLocation, int firstVerticalSpot) =>
        MapRules.Distance(horizontalLocation, verticalLocation, firstHorizontalSpot, firstVerticalSpot);

    public ushort ComputePlayerPopulation(short participantIndex)
    {
        using var jf = Processor.Journal.Scope(
            $"ObtainPlayerPopulation({participantIndex})");

        // Counts only live cities owned by the participant, summing each city's population derived
        // from its size.
        ushort totalPeople = 0;
        foreach (City town in Owner.World.Towns)
            if (town.ParticipantIndex == participantIndex)
                if (town.ConditionMarker != 0xFF)
                    totalPeople += (ushort)PopulationRules.CityPopulation(town.TrueExtent);

        // Besides returning the total, this appends its formatted text to Owner.Words.
        FormatPopulation((short)totalPeople);

        return totalPeople;
    }

    /// <summary>
    /// The value is in units of ten thousand: 1234 gives "12," then "34" then "0,000" for
    /// 12,340,000, 1205 pads to "12,050,000", and 7 gives "70,000".
    /// </summary>
    public void FormatPopulation(int inhabitants)
    {
        if (inhabitants >= 100)
        {
            Owner.Words.Append(Owner.Runtime.IntegerToText(inhabitants / 100, 10));
            Owner.Words.Append(",");
            if (inhabitants % 100 < 10)
                Owner.Words.Append("0");
        }
        Owner.Words.Append(Owner.Runtime.IntegerToText(inhabitants % 100, 10));
        Owner.Words.Append("0,000");
    }

    public void FillBoxWithMotif(int horizontalLocation, int verticalLocation, int breadth, int altitude)
    {
        // In graphics mode the box is tiled with 32x16 pieces of the picture at (0x120, 0x78); a
        // 70x20 box takes widths 32, 32 and 6 and heights 16 and 4. Otherwise it is flooded with
        // colour 7.
        if (Screen.VideoGraphicsMode != 0)
        {
            int yy = verticalLocation;
            for (int remainingAltitude = altitude; remainingAltitude > 0;)
            {
                int partHeight = Math.Min(remainingAltitude, 16);
                int xx = horizontalLocation;
                for (int remainingBreadth = breadth; remainingBreadth > 0;)
                {
                    int partWidth = Math.Min(remainingBreadth, 32);
                    Owner.VideoCard.RenderImage(Screen.PictureScreenBox, 0x120, 0x78, partWidth, partHeight, Screen.Box, xx, yy);
                    xx += partWidth;
                    remainingBreadth -= partWidth;
                }
                yy += partHeight;
                remainingAltitude -= partHeight;
            }
        }
        else
            Owner.Services.FloodBox(Screen.Box, horizontalLocation, verticalLocation, breadth, altitude, 7);
    }

    public void PullAndAssignColors(ushort documentNameAddress)
    {
        using var jf = Processor.Journal.Scope(
            $"PullAndAssignColors(0x{documentNameAddress:x4})");

        if (Screen.VideoGraphicsMode != 0)
        {
            // Loads the named palette into the hue structure at 0xBDEE.
            Owner.ImageToolkit.LoadPictureOrColors(
                -1, 0, 0, (GameText)documentNameAddress, 0xBDEE);

            // Copies 48 bytes from 0x6B34 into the structure starting at 0xBDF4, overwriting that
            // part of the loaded palette before it is applied.
            for (int slotIndex = 0; slotIndex < 48; slotIndex++)
                Processor.EmitGlobalByte((ushort)(0xBDF4 + slotIndex), Processor.PullGlobalByte((ushort)(0x6B34 + slotIndex)));

            Owner.VideoCard.AssignHuesFromHueStructure(0xBDEE);
            // Hue 45 is set after the structure is applied, so the structure cannot overwrite it.
            Owner.VideoCard.AssignHue(45, VideoGraphicsBitmap.HueFromDigitalLevels(51, 39, 25));
        }
    }

    public void ReleaseResource(ushort resource, ushort charactersAddress)
    {
        using var jf = Processor.Journal.Scope(
            $"ReleaseResource({resource}, 0x{charactersAddress:x4})");

        // Only a failed release builds a message; the address is appended only when it is nonzero,
        // and the dialog then shows the text.
        if (!Owner.Runtime.OperatingSystemReleaseMemory(resource))
        {
            Owner.Words.Set("MEM.ERR:");
            if (charactersAddress != 0)
                Owner.Words.Append(charactersAddress);
            Owner.Words.Append("\n");

            Owner.TurnHooks.ShowDialog(0xBA06, 100, 80);
        }
    }

    public void SetupHueCycling()
    {
        using var jf = Processor.Journal.Scope($"SetupHueCycling()");

        // Span 1 covers hues 0x60 to 0x67, span 2 covers 0x68 to 0x6F, and span 3 covers 0x70 to
        // 0x7F.
        Owner.Services.AssignHueCycleSpan(1, 0xF, 0x60, 0x67);
        Owner.Services.AssignHueCycleSpan(2, 0xF, 0x68, 0x6f);
        Owner.Services.AssignHueCycleSpan(3, 0xF, 0x70, 0x7f);
    }

    public void LaunchHueCycling()
    {
        // Cycles are activated only on the off-to-on change and only in graphics mode; the flag is
        // set in every case, so repeated calls do not reactivate them.
        if (Screen.HueCyclingOn == 0 && Screen.VideoGraphicsMode != 0)
        {
            Owner.Services.ActivateHueCycle(1);
            Owner.Services.ActivateHueCycle(2);
            Owner.Services.ActivateHueCycle(3);
        }
        Screen.HueCyclingOn = 1;
    }

    public void HaltHueCycling()
    {
        using var jf = Processor.Journal.Scope($"HaltHueCycling()");

        // Mirrors LaunchHueCycling, deactivating only when cycling was on and leaving the flag off
        // in every case.
        if (Screen.HueCyclingOn != 0 && Screen.VideoGraphicsMode != 0)
        {
            Owner.Services.DeactivateHueCycle(1);
            Owner.Services.DeactivateHueCycle(2);
            Owner.Services.DeactivateHueCycle(3);
        }
        Screen.HueCyclingOn = 0;
    }
}
