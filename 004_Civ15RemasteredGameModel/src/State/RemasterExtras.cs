namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>The remastered extras: the per-city production queues, the per-unit
///  automation modes and the per-map tileset choice, kept in one place so a save captures
///  them whole and a new game wipes them whole.
///  <para>Save layout: an <c>OCRX</c> stamp, a revision byte, the queues (128 * 7 bytes), the
///   automation tables (8 * 128 * 3 bytes) and the tileset byte.  Revisions 1 and 2 are still
///   read; any other stamp or size is refused and the extras stay wiped.</para></summary>
public class RemasterExtras
{
    /// <summary>
    /// The participant that owns each town slot's queue; 255 marks a slot that nobody owns.
    /// </summary>
    private readonly byte[] queueOwners = new byte[128];
    /// <summary>The owning city's label index, checked together with the owner.</summary>
    private readonly byte[] queueLabels = new byte[128];
    /// <summary>
    /// Up to five entries per town, packed at the front; 127 marks an empty position and ends the
    /// queue.
    /// </summary>
    private readonly sbyte[,] queues = new sbyte[128, 5];
    /// <summary>
    /// The troop kind each automation was assigned for; 255 when the slot has no automation.
    /// </summary>
    private readonly byte[,] automationKinds = new byte[8, 128];
    private readonly byte[,] automationModes = new byte[8, 128];
    /// <summary>
    /// The town each automation works for; 255 when none, which reads back as -1.
    /// </summary>
    private readonly byte[,] automationTowns = new byte[8, 128];
    private static readonly byte[] DocumentSignature = [(byte)'O', (byte)'C', (byte)'R', (byte)'X'];

    /// <summary>
    /// All-zero fields would read as five-entry queues of entry 0 owned by participant 0, so the
    /// 255 and 127 markers must be set first.
    /// </summary>
    public RemasterExtras() => WipeAll();

    /// <summary>The tileset choice.</summary>
    public byte World { get; set; }

    /// <summary>Resets queues, automations and the per-map choices to their defaults.</summary>
    public void WipeAll()
    {
        World = 0;
        for (var town = 0; town < 128; town++) ClearQueue(town);
        for (var participant = 0; participant < 8; participant++)
            for (var troop = 0; troop < 128; troop++)
                ClearAutomation(participant, troop);
    }

    #region Production queues

    /// <summary>
    /// Counts the entries before the first 127. A town that does not own the slot sees an empty
    /// queue.
    /// </summary>
    public int QueueCount(int townIndex, City town) => !OwnsQueue(townIndex, town)
        ? 0
        : Enumerable.Range(0, 5).TakeWhile(p => queues[townIndex, p] != 127).Count();

    /// <returns>The entry at <paramref name="position"/>, or 127 when beyond the end.</returns>
    public sbyte QueueItem(int townIndex, City town, int position) =>
        position < 0 || position >= QueueCount(townIndex, town) ? (sbyte)127 : queues[townIndex, position];

    /// <summary>Push one entry onto the town's queue; a town that no longer owns the slot
    ///  starts it fresh (a captured city keeps nobody's queue).</summary>
    public bool Enqueue(int townIndex, City town, sbyte making)
    {
        // 127 is the end marker, so pushing it would add an entry that never counts.
        if (!ValidTown(townIndex) || making == 127) return false;
        // Taking over the slot discards the previous owner's entries before this push.
        if (!OwnsQueue(townIndex, town))
        {
            ClearQueue(townIndex);
            queueOwners[townIndex] = (byte)town.ParticipantIndex;
            queueLabels[townIndex] = town.LabelIndex;
        }
        var size = QueueCount(townIndex, town);
        // A full queue refuses the push and leaves the entries unchanged.
        if (size >= 5) return false;
        queues[townIndex, size] = making;
        return true;
    }

    /// <returns>The dequeued entry, or 127 when the queue was empty.</returns>
    public sbyte Dequeue(int townIndex, City town)
    {
        var making = QueueItem(townIndex, town, 0);
        if (making != 127) RemoveAt(townIndex, town, 0);
        return making;
    }

    public void RemoveAt(int townIndex, City town, int position)
    {
        var size = QueueCount(townIndex, town);
        if (position < 0 || position >= size) return;
        // Shifts later entries down and refills the tail with 127, so the queue stays packed:
        // removing position 0 from [3,4,5,127,127] gives [4,5,127,127,127].
        for (var at = position; at < 5 - 1; at++)
            queues[townIndex, at] = queues[townIndex, at + 1];
        queues[townIndex, 5 - 1] = 127;
    }

    public void ClearQueue(int townIndex)
    {
        if (!ValidTown(townIndex)) return;
        queueOwners[townIndex] = 255;
        queueLabels[townIndex] = 0;
        for (var position = 0; position < 5; position++)
            queues[townIndex, position] = 127;
    }

    #endregion

    #region Troop automation

    /// <returns>The slot's mode, only while the slot still holds a troop of the kind it
    ///  was assigned for (a reused slot starts dormant); <see cref="SettlerAutomation.None"/>
    ///  otherwise.</returns>
    public SettlerAutomation AutomationMode(int participantIndex, int troopIndex, int troopKind) =>
        !ValidTroop(participantIndex, troopIndex) || automationKinds[participantIndex, troopIndex] != (byte)troopKind
            ? SettlerAutomation.None
            : (SettlerAutomation)automationModes[participantIndex, troopIndex];

    /// <summary>
    /// -1 when the slot has no live automation or when its stored town is 255.
    /// </summary>
    public int AutomationTown(int participantIndex, int troopIndex, int troopKind) =>
        AutomationMode(participantIndex, troopIndex, troopKind) == SettlerAutomation.None
            ? -1
            : automationTowns[participantIndex, troopIndex] is var t && t < 128
                ? t : -1;

    public void AssignAutomation(int participantIndex, int troopIndex, int troopKind,
        SettlerAutomation mode, int townIndex = -1)
    {
        if (!ValidTroop(participantIndex, troopIndex)) return;
        // Clearing stores kind 255, so AutomationMode reads None until the slot is assigned again.
        automationKinds[participantIndex, troopIndex] =
            mode == SettlerAutomation.None ? (byte)255 : (byte)troopKind;
        automationModes[participantIndex, troopIndex] = (byte)mode;
        // An out-of-range town, or any town with mode None, is stored as 255.
        automationTowns[participantIndex, troopIndex] =
            mode != SettlerAutomation.None && ValidTown(townIndex) ? (byte)townIndex : (byte)255;
    }

    /// <summary>
    /// The kind passed here is not stored, because mode None always writes 255.
    /// </summary>
    public void ClearAutomation(int participantIndex, int troopIndex) =>
        AssignAutomation(participantIndex, troopIndex, 255, SettlerAutomation.None);

    #endregion

    #region Persistence

    /// <summary>Write the extras block in the current revision (3).</summary>
    public void Store(Stream flow)
    {
        // The write order must match Import byte for byte: 4 + 1 + 128*7 + 8*128*3 + 1 = 3974
        // bytes.
        flow.Write(DocumentSignature);
        flow.WriteByte(3);
        for (var town = 0; town < 128; town++)
        {
            flow.WriteByte(queueOwners[town]);
            flow.WriteByte(queueLabels[town]);
            for (var position = 0; position < 5; position++)
                flow.WriteByte((byte)queues[town, position]);
        }
        for (var participant = 0; participant < 8; participant++)
            for (var troop = 0; troop < 128; troop++)
            {
                flow.WriteByte(automationKinds[participant, troop]);
                flow.WriteByte(automationModes[participant, troop]);
                flow.WriteByte(automationTowns[participant, troop]);
            }
        flow.WriteByte(World);
    }

    /// <summary>
    /// Restore the extras; a foreign or missing stamp, an unknown revision or a wrong size
    ///  leaves them wiped and returns false.
    /// </summary>
    public bool Import(Stream flow)
    {
        WipeAll();
        // Sized for revision 3, the largest layout at 3974 bytes; older revisions are shorter.
        var buffer = new byte[DocumentSignature.Length + 1 + 128 * (2 + 5)
                              + 8 * 128 * 3 + 1];
        var filled = 0;
        int read;
        // Stream.Read may return fewer bytes than asked, so reading continues until the buffer is
        // full or the stream ends.
        while (filled < buffer.Length && (read = flow.Read(buffer, filled, buffer.Length - filled)) > 0)
            filled += read;

        // The revision byte follows the stamp. A stream too short to hold it gives 0, which is
        // refused below.
        var revision = filled > DocumentSignature.Length ? buffer[DocumentSignature.Length] : (byte)0;
        var townBlock = revision == 1 ? 2 : 3; // revision 1 stores no automation town
        // The expected sizes are 2949 bytes for revision 1, 3973 for revision 2 and 3974 for
        // revision 3.
        var expected = DocumentSignature.Length + 1
                       + 128 * (2 + 5)
                       + 8 * 128 * townBlock
                       + (revision == 3 ? 1 : 0);
        // The size and revision are checked before the stamp. Any refusal returns with the extras
        // still wiped from the call above.
        if (revision is not 3 and not 2 and not 1 || filled != expected) return false;

        var position_ = 0;
        for (var signatureIndex = 0; signatureIndex < DocumentSignature.Length; signatureIndex++)
            if (buffer[signatureIndex] != DocumentSignature[signatureIndex]) return false;
        position_ = DocumentSignature.Length + 1;

        for (var town = 0; town < 128; town++)
        {
            queueOwners[town] = buffer[position_++];
            queueLabels[town] = buffer[position_++];
            // Casting back to sbyte restores the negative production markers and keeps 127 as the
            // end marker.
            for (var p = 0; p < 5; p++) queues[town, p] = (sbyte)buffer[position_++];
        }
        for (var participant = 0; participant < 8; participant++)
            for (var troop = 0; troop < 128; troop++)
            {
                automationKinds[participant, troop] = buffer[position_++];
                var mode = buffer[position_++];
                // An unknown mode is read as no automation.
                automationModes[participant, troop] = Enum.IsDefined(typeof(SettlerAutomation), (int)mode) ? mode : (byte)0;
                // Revisions without a town byte load every automation with no town (255).
                automationTowns[participant, troop] = townBlock == 3 ? buffer[position_++] : (byte)255;
            }
        // Only revision 3 stores the tileset; older saves get tileset 0.
        World = revision == 3 ? buffer[position_] : (byte)0;
        return true;
    }

    #endregion

    private static bool ValidTown(int townIndex) => townIndex >= 0 && townIndex < 128;
    private static bool ValidTroop(int participantIndex, int troopIndex) =>
        participantIndex >= 0 && participantIndex < 8 && troopIndex >= 0 && troopIndex < 128;
    /// <summary>
    /// Both the participant and the label must match, so a slot reused by another city does not
    /// inherit the queue. A town whose ConditionMarker is 255 owns no queue.
    /// </summary>
    private bool OwnsQueue(int townIndex, City town) => ValidTown(townIndex)
        && town.ConditionMarker != 255
        && queueOwners[townIndex] == (byte)town.ParticipantIndex
        && queueLabels[townIndex] == town.LabelIndex;
}
