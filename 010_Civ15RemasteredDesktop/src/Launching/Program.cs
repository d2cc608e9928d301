/*
 * Entry point. It attaches two process-wide handlers that pass stray exceptions to CrashLogger,
 * then builds the Avalonia app around DesktopApplication and runs it under the classic desktop
 * lifetime.
 */
using Avalonia;
using Avalonia.Logging;
using Civ_1_5_Remastered.Foundation.Support;

namespace Civ_1_5_Remastered.Desktop.Launching;

internal class Program
{
    [STAThread]
    public static void Main(string[] commandLine)
    {
        AppDomain.CurrentDomain.UnhandledException +=
            (sender, arguments) =>
            {
                // Thrown objects that do not derive from Exception are not logged.
                if (arguments.ExceptionObject is Exception exception)
                {
                    CrashLogger.Log(
                        exception,
                        "AppDomain.UnhandledException");
                }
            };

        TaskScheduler.UnobservedTaskException +=
            (sender, arguments) =>
            {
                CrashLogger.Log(
                    arguments.Exception,
                    "TaskScheduler.UnobservedTaskException");
            };

        // The handlers are attached before this call, so unhandled failures during startup are
        // logged too.
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(commandLine);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<DesktopApplication>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
