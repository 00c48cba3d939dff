using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Privabex.App.Logging;
using Privabex.App.Models;
using Privabex.App.Services;
using Privabex.App.Utilities;
using Privabex.App.ViewModels;
using Privabex.App.Views;

namespace Privabex.App;

/// <summary>
/// The Avalonia application of the Windows start: the shell brushes from the default theme's
/// palette, then the main window over the one <see cref="MainWindowViewModel"/>.
/// </summary>
public partial class App : Application
{
    private readonly IPlatform _platform;

    public App(IPlatform platform)
    {
        _platform = platform;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // The views look these up as StaticResource, so they are in place before any window loads.
        ShellPalette p = CosmosThemes.Resolve(CosmosThemes.DefaultThemeId, "light");
        Resources["PrivabexCanvasBrush"] = Brush(p.Canvas);
        // The sidebar's text is drawn light (#fff, #d5d9e0) in the window, so it takes the dark sidebar.
        Resources["PrivabexSidebarBrush"] = Brush(CosmosThemes.Resolve(CosmosThemes.DefaultThemeId, "dark").Sidebar);
        Resources["PrivabexTextBrush"] = Brush(p.Text);
        Resources["PrivabexMutedBrush"] = Brush(p.Muted);
        Resources["PrivabexAccentBrush"] = Brush(p.Accent);
        Resources["PrivabexCardBrush"] = Brush(p.Surface);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        AppLog.Initialize(_platform.ConfigDir);
        UiDispatcher.Initialize(action => Dispatcher.UIThread.Post(action));
        CrashHandler.InstallDispatcherHook();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainWindowViewModel(_platform);
            vm.AttachOnboardingHost(new Privabex.Windows.WindowsOnboardingHost());
            // A first-run experience waits for the main screen, as in the GTK shell; its end
            // routes on to the plans the access calls for.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainWindowViewModel.Screen) && vm.IsMain)
                    vm.StartPendingExperience();
            };
            desktop.MainWindow = new MainWindow { DataContext = vm };
            desktop.Exit += (_, _) =>
            {
                try
                {
                    vm.ApplyPendingUpdateOnExit();
                }
                catch
                {
                }
            };
            vm.InitializeAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static SolidColorBrush Brush(string hex) => new(Color.Parse(hex));
}
