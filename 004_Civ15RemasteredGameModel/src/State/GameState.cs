using System.Drawing;
using Civ_1_5_Remastered.GameModel.Rules;

namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>
/// The whole state of one game, as the save file holds it: the round, the eight participants, the
/// 128 town slots with the 256 town labels, the map sight grid, the remastered extras and the
/// unit health.
/// <para>
/// The array sizes are the save layout: SaveGameStore walks most arrays by their Length, so
/// resizing one shifts every field after it in the file.
/// </para>
/// </summary>
public sealed class GameState
{
    /// <summary>
    /// A fresh state holds the stock town labels, numbered placeholders; RestoreOriginalCivilizations
    /// copies them back from a new instance.
    /// </summary>
    public GameState()
    {
        for (var participant = 0; participant < Participants.Length; participant++) Participants[participant] = new Player();
        for (var town = 0; town < Towns.Length; town++) Towns[town] = new City();
        for (var landmass = 0; landmass < Landmasses.Length; landmass++) Landmasses[landmass] = new WorldLandmass();
        // Each label is 12 characters padded with spaces plus a terminating NUL, the fixed
        // 13-byte field of the save file.
        for (var label = 0; label < TownLabels.Length; label++) TownLabels[label] = $"City {label + 1}".PadRight(12) + "\0";
    }

    public Player[] Participants { get; } = new Player[8];
    public City[] Towns { get; } = new City[128];
    /// <summary>
    /// 16 labels per civilization block (block = visual code - 1, codes from 7 shifted down one)
    /// and 32 reserve labels from 224.
    /// </summary>
    public string[] TownLabels { get; } = new string[256];
    /// <summary>
    /// Where each label's town was founded; X of -1 marks a label that is still free.
    /// </summary>
    public Point[] TownPlaces { get; } = new Point[256];
    public WorldLandmass[] Landmasses { get; } = new WorldLandmass[16];
    public ChartSightGrid ChartSight { get; } = new ChartSightGrid();
    public RemasterExtras Extras { get; } = new RemasterExtras();
    public UnitHealth Vitals { get; } = new UnitHealth();
    /// <summary>
    /// The town holding each wonder (1..21); -1 while unbuilt.
    /// </summary>
    public short[] MarvelTownIndex { get; } = new short[22];
    /// <summary>
    /// Per technology: the participant that found it first in the low three bits.
    /// </summary>
    public short[] ScienceLeadingFoundVia { get; } = new short[72];
    /// <summary>
    /// The replay log; RerunContentSpan bytes of it are in use.
    /// </summary>
    public byte[] RerunContent { get; } = new byte[4096];
    /// <summary>
    /// 150 graph columns of one byte per participant.
    /// </summary>
    public byte[] TrucePlotContent { get; } = new byte[1200];

    /// <summary>
    /// True when the participant's bit is set in <see cref="ParticipantMarkers"/>.
    /// </summary>
    public bool IsHuman(int participantIndex) => (ParticipantMarkers & (1 << participantIndex)) != 0;

    public short PersonParticipantIndex { get; set; }
    public short RoundTally { get; set; }
    /// <summary>
    /// The year; negative is BC.
    /// </summary>
    public short Season { get; set; }
    public ushort ChanceRoot { get; set; }
    public short CastleTier { get; set; }
    public short ComputerRivalTally { get; set; }
    public short ComputerStarshipVictoryRatio { get; set; }
    public short DiagonalMarkers { get; set; }
    public short DirtyCellTally { get; set; }
    public short FollowingCollectionRound { get; set; }
    public short HardnessTier { get; set; }
    public short HighestScienceTally { get; set; }
    /// <summary>
    /// One bit per participant slot in play.
    /// </summary>
    public short LiveRealms { get; set; }
    /// <summary>
    /// One bit per slot that began on an alternate leader; such a slot is reborn only once.
    /// </summary>
    public short ParticipantIdentifierMarkers { get; set; }
    /// <summary>
    /// One bit per human participant.
    /// </summary>
    public short ParticipantMarkers { get; set; }
    public short RerunContentSpan { get; set; }
    public short SessionPreferenceMarkers { get; set; }
    public short SmogImpactTier { get; set; }
    public short StarshipMarkers { get; set; }
    public short TruceRoundTally { get; set; }
    public short WorldHeatingTally { get; set; }
}
