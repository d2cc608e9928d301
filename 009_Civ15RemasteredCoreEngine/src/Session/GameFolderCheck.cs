using Civ_1_5_Remastered.Machine.Processing;

namespace Civ_1_5_Remastered.Core.Engine.Session;

/// <summary>
/// Tells whether the game folder holds the original files the start cannot go on without. The
/// window asks it before it starts a session, and the machine set-up retries on each entry.
/// </summary>
public static class GameFolderCheck
{
	/// <summary>
	/// The program whose data block the machine loads, the typefaces every text is measured with,
	/// and the credits the intro reads on every start. Names are upper case, as the folder is
	/// searched with upper-case names.
	/// </summary>
	public static IReadOnlyList<string> RequiredFiles { get; } = ["CIV.EXE", "FONTS.CV", "CREDITS.TXT"];

	/// <summary>
	/// Checks the expected folder for every required file. When one is missing, the message names
	/// the folder and the missing files, for the window's overlay.
	/// </summary>
	public static bool Verify(out string message)
	{
		string folder = ExpectedLocation();
		var missing = RequiredFiles.Where(file => !File.Exists(Path.Combine(folder, file))).ToList();
		message = missing.Count == 0
			? string.Empty
			: $"The game folder {folder} lacks {string.Join(", ", missing)}.\n"
			  + "Copy the files of the original DOS game into that folder, then choose \"Try again\".";
		return missing.Count == 0;
	}

	/// <summary>
	/// The folder the processor reads the game files from, ending in a separator.
	/// </summary>
	public static string ExpectedLocation() => CentralProcessor.ExpectedStandardFolder();
}
