using System.Drawing;

namespace Civ_1_5_Remastered.GameModel.Rules;

/// <summary>
/// City census helpers: approval rating, productivity, disease rate and
/// family size.
/// </summary>
public static class CensusRules
{
    /// <summary>
    /// 50 * approval / size, clamped to 0..100 with integer division. For example, approval 3 and
    /// size 4 give 150 / 4 = 37; size 0 or less gives 0.
    /// </summary>
    public static short ApprovalRating(
        short approval,
        short size
    ) => size <= 0 ? (short)0 : (short)Math.Clamp(50 * approval / size, 0, 100);

    /// <summary>
    /// Floored at 0 with no upper cap. For example, output 7 and size 3 give 70 / 3 = 23.
    /// </summary>
    public static short Productivity(
        short output,
        short size
    ) => size <= 0 ? (short)0 : (short)Math.Max(0, 10 * output / size);

    public static short DiseaseRate(
        short size,
        short health
    ) {
        // A sum of zero or less returns 0 and avoids dividing by zero. For example, size 4 and
        // health 4 give 200 / 8 = 25.
        var graded = size + health;
        return graded <= 0 ? (short)0 : (short)Math.Clamp(50 * size / graded, 0, 100);
    }

    /// <summary>
    /// An empty city gets the base 20. For example, unrest 2 and size 4 give 80 / 4 + 20 = 40;
    /// strongly negative unrest floors at 0.
    /// </summary>
    public static short FamilySize(
        short unrest,
        short size
    ) => size <= 0 ? (short)20 : (short)Math.Max(0, 40 * unrest / size + 20);
}

/// <summary>
/// City specialist markers: EIGHT 2-bit type fields, slot i at bit i*2,
/// holding 0=Entertainer/1=Tax man/2=Scientist, in the lowest 16 bits.
/// Slots from 8 on read as Tax man and are never written.
/// </summary>
public static class CitizenSpecialistRules
{
    /// <summary>
    /// 21-entry radial offset table starting at the vertical -1 then walking
    /// the inner ring and the outer ring; last = the city tile (offset 0,0).
    /// </summary>
    public static Point[] CityRadiusOffsets { get; } =
    [
        new(0, -1), new(1, 0), new(0, 1), new(-1, 0),
        new(1, -1), new(1, 1), new(-1, 1), new(-1, -1),
        new(0, -2), new(2, 0), new(0, 2), new(-2, 0),
        new(-1, -2), new(1, -2), new(2, -1), new(2, 1),
        new(1, 2), new(-1, 2), new(-2, 1), new(-2, -1),
        new(0, 0),
    ];

    /// <summary>
    /// The specialist a citizen slot holds.
    /// </summary>
    public enum SpecialistType : ushort { Entertainer, Taxman, Scientist, LowGrowthEntertainer = Entertainer }

    /// <returns>The <see cref="CityRadiusOffsets"/> index of the delta, or -1.</returns>
    public static int FindCityTileIndex(
        int deltaHorizontal,
        int deltaVertical
    ) {
        for (var index = 0; index < CityRadiusOffsets.Length; index++)
        {
            if (CityRadiusOffsets[index].X == deltaHorizontal
                && CityRadiusOffsets[index].Y == deltaVertical) return index;
        }
        return -1;
    }

    public static SpecialistType GetSpecialistType(
        ushort specialistMarkers,
        int slotIndex
    ) {
        if (slotIndex >= 8) return SpecialistType.Taxman;
        var bitOffset = slotIndex * 2;
        return (SpecialistType)((specialistMarkers >> bitOffset) & 3);
    }

    public static ushort SetSpecialistType(
        ushort specialistMarkers,
        int slotIndex,
        SpecialistType type
    ) {
        if (slotIndex >= 8) return specialistMarkers;
        var bitOffset = slotIndex * 2;
        var clearMask = (ushort)~(3 << bitOffset);
        var setMask = (ushort)(((ushort)type & 3) << bitOffset);
        return (ushort)((specialistMarkers & clearMask) | setMask);
    }

    /// <summary>Count of citizens (0..8) whose marker equals <paramref name="targetType"/>.</summary>
    public static int CountSpecialists(
        ushort specialistMarkers,
        SpecialistType targetType
    ) {
        var count = 0;
        for (var slot = 0; slot < 8; slot++)
        {
            if (GetSpecialistType(specialistMarkers, slot) == targetType) count++;
        }
        return count;
    }
}
