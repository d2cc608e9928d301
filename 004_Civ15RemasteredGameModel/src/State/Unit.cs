/*
 * Holds one unit decoded from its saved record, twelve bytes read in a fixed order by ReadFrom.
 * Most properties are write-only, so only Place and TravelTowardPlace can be read back.
 */
using System.Drawing;
using Civ_1_5_Remastered.Foundation.Binary;

namespace Civ_1_5_Remastered.GameModel.State;

/// <summary>
/// One unit of a tribe's force, read from its saved record.
///  <para>
///  Place and TravelTowardPlace are (-1, -1) when not set.
/// </para>
/// </summary>
public class Unit
{
    public Point Place { get; set; } = new Point(-1, -1);
    /// <summary>
    /// Backing fields for the write-only setters below; nothing in this class reads them.
    /// </summary>
    private short condition, kindIndex, leftoverSteps, unusualSteps, travelTowardFollowingHeading;
    private ushort shownViaParticipant;
    private short followingTroopIndex, baseTownIndex;
    public short Condition { set => condition = value; }
    public short KindIndex { set => kindIndex = value; }
    public short LeftoverSteps { set => leftoverSteps = value; }
    public short UnusualSteps { set => unusualSteps = value; }
    public Point TravelTowardPlace { get; set; } = new Point(-1, -1);
    public short TravelTowardFollowingHeading { set => travelTowardFollowingHeading = value; }
    public ushort ShownViaParticipant { set => shownViaParticipant = value; }
    public short FollowingTroopIndex { set => followingTroopIndex = value; }
    public short BaseTownIndex { set => baseTownIndex = value; }

    public static Unit ReadFrom(Stream flow)
    {
        var unit = new Unit();
        // Condition and ShownViaParticipant stay unsigned (0..255); every other byte is cast to
        // sbyte so a stored 255 becomes -1.
        unit.Condition = LittleEndianStream.PullByteOrZero(flow);
        // Point is a struct returned by value from a property, so each coordinate is set by
        // building a new Point around the other one.
        unit.Place = new Point((sbyte)LittleEndianStream.PullByteOrZero(flow), unit.Place.Y);
        unit.Place = new Point(unit.Place.X, (sbyte)LittleEndianStream.PullByteOrZero(flow));
        unit.KindIndex = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        unit.LeftoverSteps = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        unit.UnusualSteps = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        unit.TravelTowardPlace = new Point((sbyte)LittleEndianStream.PullByteOrZero(flow), unit.TravelTowardPlace.Y);
        unit.TravelTowardPlace = new Point(unit.TravelTowardPlace.X, (sbyte)LittleEndianStream.PullByteOrZero(flow));
        unit.TravelTowardFollowingHeading = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        unit.ShownViaParticipant = LittleEndianStream.PullByteOrZero(flow);
        unit.FollowingTroopIndex = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        unit.BaseTownIndex = (sbyte)LittleEndianStream.PullByteOrZero(flow);
        return unit;
    }
}
