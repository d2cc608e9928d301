namespace Civ_1_5_Remastered.Machine.Tick
{
}
