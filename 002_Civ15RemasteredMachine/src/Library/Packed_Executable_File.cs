namespace Civ_1_5_Remastered.Machine.Library
{
}
