namespace Civ_1_5_Remastered.Core.Shared.State;

using Civ_1_5_Remastered.Machine.Processing;

public sealed class TimerState(CentralProcessor processor)
{
	// assetsx/DOS: unsigned.ASM

	// start                   DGROUP:dfca   48 bytes  the timer's saved interrupt environment
	public byte[] Content { get; } = new byte[48];

	/// <summary>
	/// Read live from DGROUP:0x5C, not from Content.
	/// </summary>
	public ushort Beats => processor.PullGlobalWord(0x5C);
}
