namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>
/// One civilization's state (GameState.Participants[i]). Per-kind arrays hold the 28 unit kinds;
/// per-participant arrays hold the 8 slots.
/// </summary>
public sealed class Player
{
    public Player()
    {
        for (var landmass = 0; landmass < Landmasses.Length; landmass++) Landmasses[landmass] = new PlayerContinent();
        for (var site = 0; site < TacticalSites.Length; site++) TacticalSites[site] = new StrategicLocation();
    }

    /// <summary>
    /// Relation bits towards each participant (DiplomacyRules reads them).
    /// </summary>
    public ushort[] Relations { get; } = new ushort[8];
    public short[] LiveTroops { get; } = new short[28];
    /// <summary>
    /// Units of each kind that this civilization's towns are making.
    /// </summary>
    public short[] TroopsInsideMaking { get; } = new short[28];
    public short[] MissingTroops { get; } = new short[28];
    public PlayerContinent[] Landmasses { get; } = new PlayerContinent[16];
    /// <summary>
    /// Known technologies, sixteen to a word (ScienceRules.PlayerKnowsTechnology).
    /// </summary>
    public ushort[] FoundScienceMarkers { get; } = new ushort[5];
    /// <summary>
    /// Per technology: the participant it was obtained from, or -1.
    /// </summary>
    public short[] ScienceObtainedSince { get; } = new short[72];
    public short[] TroopsRuined { get; } = new short[8];
    /// <summary>
    /// The unit records as parsed at load; the live copy is in emulated memory.
    /// </summary>
    public Unit[] Troops { get; } = new Unit[128];
    public StrategicLocation[] TacticalSites { get; } = new StrategicLocation[16];

    /// <summary>
    /// Counts a town starting to make a unit; building and wonder indices (negative) count nothing.
    /// </summary>
    public void StartMaking(sbyte presentMakingIndex)
    {
        if (presentMakingIndex >= 0) TroopsInsideMaking[presentMakingIndex]++;
    }

    /// <summary>
    /// Undoes <see cref="StartMaking"/> for the town's present item.
    /// </summary>
    public void StopMaking(sbyte presentMakingIndex)
    {
        if (presentMakingIndex >= 0) TroopsInsideMaking[presentMakingIndex]--;
    }

    public short Gold { get; set; }
    public short RegimeKind { get; set; }
    /// <summary>
    /// The leader record in use: 0..7, the alternates 8..15, then 16 and 17.
    /// </summary>
    public short ChiefVisuals { get; set; }
    public short MartialMight { get; set; }
    /// <summary>
    /// Rank among the civilizations; 7 leads.
    /// </summary>
    public short Standing { get; set; }
    public short TownTally { get; set; }
    public short TroopTally { get; set; }
    public short ColonistTally { get; set; }
    public short SoilTally { get; set; }
    public short Tally { get; set; }
    public short GrandTownExtent { get; set; }
    public short ComingScienceTally { get; set; }
    public short FoundScienceTally { get; set; }
    public short InquiryHeadway { get; set; }
    public short PresentInquiryIndex { get; set; }
    /// <summary>
    /// Tax share in tenths.
    /// </summary>
    public short LevyRatio { get; set; }
    /// <summary>
    /// Science share in tenths.
    /// </summary>
    public short ResearchLevyRatio { get; set; }
    public short HorizontalBegin { get; set; }
    public short RunningSagaStanding { get; set; }
    public short StarshipArrivalSeason { get; set; }
    public short StarshipInhabitants { get; set; }
    public short StarshipLiftoffSeason { get; set; }
    public short StarshipVictoryRatio { get; set; }
    public short TouchParticipantTimeLeft { get; set; }
}
