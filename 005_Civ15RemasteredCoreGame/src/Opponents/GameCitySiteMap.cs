/*
 * Answers city-site queries from engine state: terrain and continent come from the map chart,
 * landmass size from processor memory, and site value from a video plane.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.GameModel.Rules;

namespace Civ_1_5_Remastered.Core.Game.Opponents;

/// <summary>
/// Maps game-engine memory onto <see cref="ICitySiteMap"/>. <c>LandMassSize</c> reads the
/// per-landmass word table; <c>SiteValue</c> reads the site-value plane of the video card.
/// </summary>
internal sealed class GameCitySiteMap : ICitySiteMap
{
    private readonly IGameEngine owner;

    public GameCitySiteMap(IGameEngine owner)
    {
        this.owner = owner;
    }

    public int Terrain(int horizontalLocation, int verticalLocation) =>
        owner.MapOperations.Chart.Terrain(horizontalLocation, verticalLocation);

    public int Continent(int horizontalLocation, int verticalLocation) =>
        owner.MapOperations.Chart.Continent(horizontalLocation, verticalLocation);

    public int LandMassSize(int horizontalLocation, int verticalLocation)
    {
        var landMass = owner.MapOperations.Chart.Continent(horizontalLocation, verticalLocation);
        // Entries are two bytes apiece, so continent 3 reads the word at 56574 + 6 = 56580.
        return owner.Processor.PullGlobalWord((ushort)(56574 + (landMass * 2)));
    }

    public int SiteValue(int horizontalLocation, int verticalLocation) =>
        owner.VideoCard.ObtainDot((ushort)2, horizontalLocation + 80, verticalLocation);

    public bool HasSpecialResource(int horizontalLocation, int verticalLocation) =>
        owner.MapOperations.ContainsSpecialResource(horizontalLocation, verticalLocation) != 0;

    public (int Food, int Shield, int Trade) TerrainYield(int terrain) =>
        ((sbyte)owner.Tables.TerrainField(terrain, 14),
            (sbyte)owner.Tables.TerrainField(terrain, 15), (sbyte)owner.Tables.TerrainField(terrain, 16));
}
