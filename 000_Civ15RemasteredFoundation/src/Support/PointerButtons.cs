using System;

namespace Civ_1_5_Remastered.Foundation.Support
{
    /// <summary>
    /// The pointer buttons held, one bit each (the video driver names this type MouseEventType).
    /// </summary>
    [Flags]
    public enum PointerButtons
    {
        None = 0,
        Left = 1,
        Right = 2
    }
}
