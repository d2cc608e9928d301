/*
 * Turns DOS-style paths into bare file names, and finds a named game folder by searching upward
 * from the application's base directory.
 */
using System;
using System.IO;

namespace Civ_1_5_Remastered.Machine.Library
{
    public static class OperatingSystemPaths
    {
        public static string ObtainOperatingSystemFileLabel(string route)
        {
            string candidate = route;

            // A colon at index 1 marks a drive letter, so "C:\GAME\CIV.EXE" becomes
            // "\GAME\CIV.EXE", and then "CIV.EXE" below.
            if(candidate.IndexOf(':') == 1)
            {
                candidate = candidate.Substring(2);
            }

            if(candidate.IndexOf('\\') >= 0)
            {
                candidate = candidate.Substring(candidate.LastIndexOf('\\') + 1);
            }

            return candidate;
        }

        public static string LocateGameDirectory(string directoryLabel)
        {
            DirectoryInfo currentDirectory = new DirectoryInfo(AppContext.BaseDirectory);

            // Checks the base directory first, then each parent up to the root. Returns the first
            // match with a trailing separator, or null if none matches.
            while(currentDirectory != null)
            {
                string candidate = Path.Combine(currentDirectory.FullName, directoryLabel);
                if(Directory.Exists(candidate))
                    return candidate + Path.DirectorySeparatorChar;

                currentDirectory = currentDirectory.Parent;
            }

            return null;
        }
    }
}
