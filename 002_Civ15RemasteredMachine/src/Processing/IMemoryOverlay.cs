/*
 * A byte region of some Length, read and written one byte per integer place.
 */
namespace Civ_1_5_Remastered.Machine.Processing
{
    public interface IMemoryOverlay
    {
        int Length
        {
            get;
        }

        byte Read(int place);

        void Write(int place, byte value);
    }
}
