/*
 * Names the two modes a file stream can take: binary or text.
 */
namespace Civ_1_5_Remastered.Machine.Library
{
    public enum FileStreamType
    {
        Binary,
        Text
    }
}
