/*
 * Launches the Windows desktop app: a crash handler is set up, Velopack startup hooks run, and an
 * Avalonia app built around one shared platform object starts under the classic desktop lifetime.
 */
using Avalonia;
using Privabex.App.Logging;
using Velopack;

namespace Privabex.Windows;

internal static class Program
{
    private static readonly WindowsPlatform Platform = new();

    [STAThread]
    public static void Main(string[] args)
    {
        CrashHandler.Install(Platform.ConfigDir);
        try
        {
            // Runs Velopack's startup hooks (install/update/uninstall bootstrap) before the UI.
            VelopackApp.Build().Run();
        }
        catch (Exception ex)
        {
            // A failed hook is only logged, so the UI still starts.
            AppLog.Error("velopack", "Startup hook failed.", ex);
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure(() => new Privabex.App.App(Platform))
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}
