using System.Drawing;

namespace Civ_1_5_Remastered.Foundation.Support
{
    /// <summary>
    /// The window the game runs in: where the pointer is and which buttons it holds, in window
    /// pixels of the emulated display, and the host's messages.
    /// </summary>
    public interface IGameHost
    {
        Point PointerSite { get; }

        PointerButtons PointerClicks { get; }

        void OnDisplayCountChanged();

        void ShowMessage(string message, string caption);

        HostDialogResult ShowRetryCancel(string message, string caption);
    }
}
