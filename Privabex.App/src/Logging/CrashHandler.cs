using System.Globalization;
using System.IO;
using System.Text;
using Privabex.App.Services;

namespace Privabex.App.Logging;

/// <summary>
/// Last-chance reporting: an exception nothing caught is written to a crash file under
/// <c>configDir/crashes</c> and to the Diagnostic Log, which is flushed before the process ends.
/// </summary>
public static class CrashHandler
{
    private static string? _crashDir;
    private static int _installed;

    public static void Install(string configDir)
    {
        _crashDir = Path.Combine(configDir, "crashes");
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Report("unhandled", e.ExceptionObject as Exception, e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Report("unobserved-task", e.Exception, terminating: false);
            e.SetObserved();
        };
    }

    /// <summary>Logs what an action posted through <see cref="UiDispatcher"/> threw.</summary>
    public static void InstallDispatcherHook() =>
        UiDispatcher.UnhandledException = ex => AppLog.Error("ui", "A UI action failed.", ex);

    private static void Report(string kind, Exception? ex, bool terminating)
    {
        try
        {
            AppLog.Error("crash", $"{kind}{(terminating ? " (terminating)" : "")}", ex);
            if (_crashDir is { } dir)
            {
                Directory.CreateDirectory(dir);
                var now = DateTime.UtcNow;
                var text = new StringBuilder()
                    .AppendLine(now.ToString("o", CultureInfo.InvariantCulture))
                    .AppendLine($"{kind} terminating={terminating} version={Privabex.App.Utilities.AppVersionInfo.Display}")
                    .AppendLine(ex?.ToString() ?? "(no exception object)")
                    .ToString();
                File.WriteAllText(Path.Combine(dir,
                    $"crash-{now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)}.txt"), text);
            }
            AppLog.Flush();
        }
        catch
        {
            // Reporting a crash must not throw from the crash path itself.
        }
    }
}
