namespace Civ_1_5_Remastered.Foundation.Support
{
    /// <summary>
    /// The answer to IGameHost.ShowRetryCancel; the engine stops waiting for a file on Cancel.
    /// </summary>
    public enum HostDialogResult
    {
        Retry = 0,
        Cancel = 1
    }
}
