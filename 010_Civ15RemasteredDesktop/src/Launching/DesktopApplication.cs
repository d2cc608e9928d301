/*
 * Avalonia application class. It loads its XAML, then, once the framework is ready, gives a
 * classic desktop lifetime a new MainWindow before the base completion runs.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Civ_1_5_Remastered.Desktop.Windows;

namespace Civ_1_5_Remastered.Desktop.Launching;

public class DesktopApplication : Application
{
    public override void Initialize()
        => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime, no main window is created here.
        if (
            ApplicationLifetime is
            IClassicDesktopStyleApplicationLifetime desktop
        )
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
