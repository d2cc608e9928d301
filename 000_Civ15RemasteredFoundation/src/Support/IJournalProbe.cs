namespace Civ_1_5_Remastered.Foundation.Support
{
    /// <summary>
    /// The machine a journal reports on (the processor): its state, e.g. segments and stack,
    /// is added to the lines a journal emits directly.
    /// </summary>
    public interface IJournalProbe
    {
        string DescribeState();
    }
}
