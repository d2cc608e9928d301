using System;
using System.IO;
using System.Text;

namespace Civ_1_5_Remastered.Foundation.Support
{
    /// <summary>
    /// Appends an exception, with its inner exceptions, the time and where it was caught, to
    /// Crash.txt beside the program. Callable from any thread; never throws.
    /// </summary>
    public static class CrashLogger
    {
        private static readonly object latch = new object();

        public static void Log(Exception exception, string origin)
        {
            try
            {
                var report = new StringBuilder();
                report.AppendLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {origin}");
                for(Exception current = exception; current != null; current = current.InnerException)
                {
                    report.AppendLine($"{current.GetType().FullName}: {current.Message}");
                    report.AppendLine(current.StackTrace);
                }
                report.AppendLine();
                lock(latch)
                {
                    File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "Crash.txt"), report.ToString());
                }
                Console.Error.Write(report.ToString());
            }
            catch(Exception)
            {
                // Nothing more can be done for a crash that can't be written down.
            }
        }
    }
}
