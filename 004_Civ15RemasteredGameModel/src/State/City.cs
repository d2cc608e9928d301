using System.Drawing;
using Civ_1_5_Remastered.Foundation.Binary;

namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>
/// One town slot (GameState.Towns[i]), read from and written to its 28-byte saved record.
/// <para>
/// A ConditionMarker of 255 marks a free slot. Structure bit n means CityStructure n is built
/// (improvement n + 1); bits 21..23 are never set.
/// </para>
/// </summary>
public sealed class City
{
    public Point Place { get; set; }
    public byte ConditionMarker { get; set; }
    public short ParticipantIndex { get; set; }
    /// <summary>
    /// The town's entry in GameState.TownLabels and TownPlaces.
    /// </summary>
    public byte LabelIndex { get; set; }
    public sbyte TrueExtent { get; set; }
    /// <summary>
    /// The size the human last saw; 0 while the human has not seen the town.
    /// </summary>
    public sbyte ShownExtent { get; set; }
    /// <summary>
    /// 0 and up a unit kind, -1..-24 improvement 1..24, -25..-45 a wonder, -100..-102 the special
    /// projects.
    /// </summary>
    public sbyte PresentMakingIndex { get; set; }
    public short GrainTally { get; set; }
    public short MaterialsTally { get; set; }
    public sbyte RootCommerce { get; set; }
    /// <summary>
    /// Eight 2-bit specialist types (CitizenSpecialistRules).
    /// </summary>
    public ushort SpecialistMarkers { get; set; }
    public ushort StructureMarkersLow { get; set; }
    public ushort StructureMarkersHigh { get; set; }
    /// <summary>
    /// With <see cref="LaborerMarkersHigh"/> one 32-bit word: bits 0-19 flag the worked squares,
    /// bits 26 and up count the specialists.
    /// </summary>
    public ushort LaborerMarkersLow { get; set; }
    public ushort LaborerMarkersHigh { get; set; }
    /// <summary>
    /// The three trade-route partner towns; -1 when unused.
    /// </summary>
    public sbyte[] CommerceTownIndices { get; } = new sbyte[3];
    /// <summary>
    /// Two units kept inside the town: the kind in the low six bits, -1 when empty.
    /// </summary>
    public sbyte[] Unfamiliar { get; } = new sbyte[2];

    /// <summary>
    /// The structure bits as one word: StructureMarkersHigh above StructureMarkersLow.
    /// </summary>
    public uint Structures
    {
        get => (uint)(StructureMarkersHigh << 16 | StructureMarkersLow);
        set
        {
            StructureMarkersLow = (ushort)value;
            StructureMarkersHigh = (ushort)(value >> 16);
        }
    }

    public bool Has(CityStructure structure) => (Structures & 1u << (int)structure) != 0;

    public void Remove(CityStructure structure) => Structures &= ~(1u << (int)structure);

    /// <summary>
    /// Tests the structure through a 16-bit mask widened with its sign, as the random-destruction
    /// code builds it: codes 0..14 test their own bit, 15 tests bit 15 or any bit of the high word,
    /// and 16 and up shift out of the word and test nothing.
    /// </summary>
    public bool HasStructureSignExtended(ushort structureCode) => (Structures & (uint)(short)(1 << structureCode)) != 0;

    /// <summary>
    /// Reads one record: the structure words, then one byte per field, the food and shield words,
    /// the laborer and specialist words, the two kept units, the three trade partners and the
    /// label. Changing the order breaks every saved game.
    /// </summary>
    public static City ReadFrom(Stream flow)
    {
        var town = new City();
        town.StructureMarkersLow = LittleEndianStream.PullWordOrZero(flow);
        town.StructureMarkersHigh = LittleEndianStream.PullWordOrZero(flow);
        // Bytes are sign-extended, so a stored 255 reads back as -1.
        var horizontal = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        town.Place = new Point(horizontal, (sbyte)LittleEndianStream.PullByteOrZero(flow));
        town.ConditionMarker = LittleEndianStream.PullByteOrZero(flow);
        town.TrueExtent = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        town.ShownExtent = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        town.PresentMakingIndex = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        town.RootCommerce = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        // The owner stays unsigned (0..255), like the unit's ShownViaParticipant.
        town.ParticipantIndex = LittleEndianStream.PullByteOrZero(flow);
        town.GrainTally = LittleEndianStream.PullSignedWordOrZero(flow);
        town.MaterialsTally = LittleEndianStream.PullSignedWordOrZero(flow);
        town.LaborerMarkersLow = LittleEndianStream.PullWordOrZero(flow);
        town.LaborerMarkersHigh = LittleEndianStream.PullWordOrZero(flow);
        town.SpecialistMarkers = LittleEndianStream.PullWordOrZero(flow);
        for (var slot = 0; slot < town.Unfamiliar.Length; slot++)
            town.Unfamiliar[slot] = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        for (var route = 0; route < town.CommerceTownIndices.Length; route++)
            town.CommerceTownIndices[route] = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        town.LabelIndex = LittleEndianStream.PullByteOrZero(flow);
        return town;
    }

    /// <summary>
    /// Writes the record in the order <see cref="ReadFrom"/> reads it, 28 bytes; each byte field
    /// keeps only its low byte.
    /// </summary>
    public void WriteTo(Stream flow)
    {
        LittleEndianStream.EmitWord(flow, StructureMarkersLow);
        LittleEndianStream.EmitWord(flow, StructureMarkersHigh);
        flow.WriteByte((byte)Place.X);
        flow.WriteByte((byte)Place.Y);
        flow.WriteByte(ConditionMarker);
        flow.WriteByte((byte)TrueExtent);
        flow.WriteByte((byte)ShownExtent);
        flow.WriteByte((byte)PresentMakingIndex);
        flow.WriteByte((byte)RootCommerce);
        flow.WriteByte((byte)ParticipantIndex);
        LittleEndianStream.EmitSignedWord(flow, GrainTally);
        LittleEndianStream.EmitSignedWord(flow, MaterialsTally);
        LittleEndianStream.EmitWord(flow, LaborerMarkersLow);
        LittleEndianStream.EmitWord(flow, LaborerMarkersHigh);
        LittleEndianStream.EmitWord(flow, SpecialistMarkers);
        foreach (var kept in Unfamiliar) flow.WriteByte((byte)kept);
        foreach (var partner in CommerceTownIndices) flow.WriteByte((byte)partner);
        flow.WriteByte(LabelIndex);
    }
}
