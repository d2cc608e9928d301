namespace Civ_1_5_Remastered.Core.Shared.State;

using System;
using System.Linq;

/// World geometry, start positions and the new-world resource pattern of the
/// Earth opening. Openings 2 and 3 are the chosen game; opening 3 also uses
/// the true start lineup.
public static class EuropeMap
{
    public static readonly int[] PlayableLeaders = { 16, 1, 9, 3, 11, 14, 6, 2, 4, 15 };

    private static readonly System.Collections.Generic.Dictionary<int, (byte X, byte Y)> Starts =
        new()
        {
            [1] = (38, 34), [2] = (72, 45), [3] = (39, 22), [4] = (58, 47),
            [5] = (19, 21), [6] = (50, 39), [7] = (73, 41), [9] = (65, 18),
            [10] = (36, 40), [11] = (28, 26), [12] = (22, 36), [13] = (76, 18),
            [14] = (25, 23), [15] = (73, 27), [16] = (46, 25), [17] = (44, 14),
        };

    private static readonly int[] RivalLeaders = { -1, 9, 2, 11, 4, 13, 14, 15 };

    public static bool Chosen(ushort earthGame) => earthGame == 2 || earthGame == 3;

    public static bool TrueStarts(ushort earthGame) => earthGame == 3;

    /// <summary>The eight-slot lineup of the chosen game: the player's leader
    /// takes the slot given by its low three bits, and leader 16 takes slot
    /// five on an even draw when free, otherwise a drawn slot among the
    /// remaining ones. When the player is leader 16, its own slot is drawn
    /// the same way.</summary>
    public static int[] TrueStartLineup(int playerLeader, System.Func<int, int> draw)
    {
        int PolishSlot(int taken)
        {
            if (taken != 5 && draw(2) == 0)
            {
                return 5;
            }

            var free = Enumerable.Range(1, 7).Where(index => index != taken && index != 5).ToList();
            // Five or six slots remain, so draw must return below that count or the index throws.
            return free[draw(free.Count)];
        }

        // Cloned so the shared table stays unchanged between calls.
        int[] lineup = (int[])RivalLeaders.Clone();
        // Leader 16 would get slot 0 from its low bits, so its slot is drawn; leader 11 takes slot
        // 3.
        int slot = playerLeader == 16 ? PolishSlot(0) : playerLeader & 7;
        lineup[slot] = playerLeader;
        if (playerLeader != 16)
        {
            // Never the player's slot, so only a rival is replaced.
            lineup[PolishSlot(slot)] = 16;
        }

        return lineup;
    }

    public static bool Played(byte world) => world == 2;

    public static bool CrossesEdge(int fromColumn, int toColumn) => Math.Abs(fromColumn - toColumn) > 1;

    public static bool InNewWorld(int column) => column is >= 2 and <= 12;

    public static bool RichResource(int column, int row) => InNewWorld(column) && row > 1 && row < 48 && Mix(column, row) % 4 == 0;

    /// <summary>
    /// Rich tiles are excluded, so a tile is never both.
    /// </summary>
    public static bool ExtraVillage(int column, int row) =>
        InNewWorld(column) && row > 1 && row < 48 && !RichResource(column, row) && Mix(column, row) % 7 == 3;

    /// <summary>The start tile of a leader; a leader without a listed start
    /// is placed at (40, 25).</summary>
    public static (short X, short Y) Start(int leader) =>
        Starts.TryGetValue(leader, out var start) ? ((short)start.X, (short)start.Y) : ((short)40, (short)25);

    private static int Mix(int column, int row)
    {
        // The unchecked casts let the 32-bit constants become negative ints.
        int h = column * unchecked((int)0x9e3779b1) ^ row * 40503 ^ unchecked((int)0x5bd1e995);
        // Read as unsigned before the modulo, so the result is always 0 to 1008.
        return (int)((uint)(h ^ (h >>> 13)) % 1009);
    }
}
