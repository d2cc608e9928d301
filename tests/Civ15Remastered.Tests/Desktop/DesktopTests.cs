using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Civ_1_5_Remastered.Desktop.Launching;
using Civ_1_5_Remastered.Desktop.Settings;
using Civ_1_5_Remastered.Desktop.Windows;

[assembly: AvaloniaTestApplication(typeof(Civ15Remastered.Tests.Desktop.DesktopTests))]

namespace Civ15Remastered.Tests.Desktop
{
    public class DesktopTests
    {
        private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "settings.json");

        /// <summary>
        /// The desktop application without a display, for the windows the tests build.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<DesktopApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

        private static (int, int, int) Stored()
        {
            var settings = ApplicationSettings.Load();
            return (settings.Scale, settings.MapColumns, settings.MapRows);
        }

        [Fact]
        public void SettingsRoundTripThroughTheFileAndABadFileGivesTheDefaults()
        {
            new ApplicationSettings { Scale = 3, MapColumns = 30, MapRows = 24 }.Save();
            Assert.Equal((3, 30, 24), Stored());
            // Values the file leaves out keep their defaults.
            File.WriteAllText(SettingsPath, """{ "Scale": 2 }""");
            Assert.Equal((2, 15, 12), Stored());
            File.WriteAllText(SettingsPath, "{ Scale: ");
            Assert.Equal((4, 15, 12), Stored());
            File.Delete(SettingsPath);
            Assert.Equal((4, 15, 12), Stored());
        }

        [AvaloniaFact]
        public void TheWindowClampsTheStoredSizesAndSavesThemSo()
        {
            // A scale of 0 or less means 4; the map keeps to 15..60 columns and 12..46 rows.
            foreach (var (stored, kept) in new[] { ((0, 70, 5), (4, 60, 12)), ((2, 5, 50), (2, 15, 46)) })
            {
                new ApplicationSettings { Scale = stored.Item1, MapColumns = stored.Item2, MapRows = stored.Item3 }.Save();
                var window = new MainWindow();
                Assert.Equal((320.0 * kept.Item1, 200.0 * kept.Item1 + 30), (window.Width, window.Height));
                // The maximized window keeps the scale it had and saves the settings it holds.
                var maximized = window.FindControl<MenuItem>("ViewMenu")!.Items.OfType<MenuItem>().Single(item => "-1".Equals(item.Tag));
                maximized.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Assert.Equal(kept, Stored());
            }
            File.Delete(SettingsPath);
        }
    }
}
