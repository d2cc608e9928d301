/*
 * Answers settler-action queries by forwarding tile lookups to the engine's map operations or turn
 * logic and terrain-effect lookups to the game tables, reading live engine state on each call.
 */
using Civ_1_5_Remastered.Core.Shared.Services;
using Civ_1_5_Remastered.Core.Shared.Tables;
using Civ_1_5_Remastered.GameModel.Rules;

namespace Civ_1_5_Remastered.Core.Game.Turns;

/// <summary>Adapts current map/world rules to the GameModel settler action resolver.</summary>
internal sealed class GameSettlerMap : ISettlerMap
{
    private readonly IGameEngine owner;
    private readonly GameTables tables;
    public GameSettlerMap(IGameEngine owner, GameTables tables) { this.owner = owner; this.tables = tables; }
    public int Terrain(int horizontalLocation, int verticalLocation) => owner.MapOperations.ObtainTerrainType(horizontalLocation, verticalLocation);
    public int Improvements(int horizontalLocation, int verticalLocation) => owner.MapOperations.ObtainTileImprovements(horizontalLocation, verticalLocation);
    public int Continent(int horizontalLocation, int verticalLocation) => owner.MapOperations.ObtainContinentIdentifier(horizontalLocation, verticalLocation);
    /// <summary>
    /// Integer flags from the engine become booleans: any nonzero result counts as true.
    /// </summary>
    public bool HasSpecialResource(int horizontalLocation, int verticalLocation) => owner.MapOperations.ContainsSpecialResource(horizontalLocation, verticalLocation) != 0;
    public bool HasWater(int horizontalLocation, int verticalLocation) => owner.TurnLogic.CheckCoastalTile(horizontalLocation, verticalLocation) != 0;
    /// <summary>
    /// The unchecked cast keeps the table word's low 16 bits as a signed value, so 0xFFFF becomes
    /// -1.
    /// </summary>
    public int IrrigationEffect(int terrain) => unchecked((short)tables.TerrainImprovementWord(terrain, 0));
    /// <summary>
    /// Same signed 16-bit reading as IrrigationEffect, taken at offset 4 instead of 0.
    /// </summary>
    public int MiningEffect(int terrain) => unchecked((short)tables.TerrainImprovementWord(terrain, 4));
}
