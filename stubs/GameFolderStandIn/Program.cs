// Stand-in: the command line of the game folder stand-in tool.
using Civ_1_5_Remastered.Core.Engine.Session;
using Civ_1_5_Remastered.Stubs.GameFolderStandIn;

// Writes the stand-in folder to the directory given, or where the program looks for its game
// folder when none is given.
var folder = args.Length > 0 ? args[0] : GameFolderCheck.ExpectedLocation();
StandInFolder.Write(folder);
Console.WriteLine($"Stand-in game folder written to {folder}");
