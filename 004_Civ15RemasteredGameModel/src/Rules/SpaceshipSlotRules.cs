/*
 * PartName steps 26 per kind, and CompleteBit subtracts 3 per group.
 */
using Civ_1_5_Remastered.GameModel.State;

namespace Civ_1_5_Remastered.GameModel.Rules;

public static class SpaceshipSlotRules
{
	public static ushort PartName(int kind) => (ushort)(kind * 26 + 19408);

	public static int CompleteBit(int kind, int partGroup) => kind - 3 * partGroup;

	/// <summary>
	/// Falls back to other when chosen is 99, and gives 0xFFFF when both are 99.
	/// </summary>
	public static ushort StructureSlot(ushort chosen, ushort other) => chosen != 99 ? chosen
		: other == 99 ? (ushort)0xFFFF : other;
}
