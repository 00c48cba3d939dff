using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Gio;
using GLib;
using Gtk;
using Privabex.App.Logging;
using Privabex.App.Services;
using Privabex.App.Utilities;
using Privabex.App.ViewModels;
using Privabex.Linux.Gtk;
using Privabex.Linux.Gtk.Views;
using Velopack;
using GtkApplication = Gtk.Application;

namespace Privabex.Linux;

/// <summary>
/// Linux entry point. Bootstraps logging + Velopack + GTK4, then opens the main window.
/// </summary>
/// <remarks>
/// Bootstrap order, fail-soft: a Velopack startup crash could otherwise take down the
/// whole app before the user ever sees a window.
/// </remarks>
internal static class Program
{
    private const string LaunchRequestAction = "launch-request";

    internal static readonly LinuxPlatform Platform = new();

    [STAThread]
    public static int Main(string[] args)
    {
        // GirCore 0.8.1 allocates a boxed record it builds itself (new Gdk.RGBA) with g_malloc but
        // releases it through the type's free function, on GTK 4.8 g_slice_free, which corrupts
        // GLib's slice allocator (before GLib 2.76). G_SLICE=always-malloc makes g_slice plain
        // malloc/free; GLib reads it once, when it loads, so it is set before any GLib call.
        setenv("G_SLICE", "always-malloc", 1);

        // A shell launched from a desktop launcher may not have a usable current directory at all, so the working
        // directory is corrected before GTK starts.
        if (OperatingSystem.IsLinux())
        {
            string? currentDirectory = null;
            try
            {
                // This can throw when the inherited directory was deleted.
                currentDirectory = Directory.GetCurrentDirectory();
            }
            catch (Exception)
            {
                // Directory.GetCurrentDirectory() throws if the current directory no longer exists.
            }

            // Relocate if the inherited directory is missing or unusable.
            if (currentDirectory == null || !Directory.Exists(currentDirectory))
            {
                var home = Environment.GetEnvironmentVariable("HOME");
                // Falls back to "/" when HOME is unset, empty or missing, so relative paths always
                // resolve somewhere that exists.
                Directory.SetCurrentDirectory(!string.IsNullOrEmpty(home) && Directory.Exists(home)
                    ? home
                    : "/");
            }
        }

        // Read before CrashHandler and AppLog initialize, which may create files in ConfigDir and
        // would make this look like an earlier run.
        var earlierRunSeen = LinuxDesktopIntegration.EarlierRunSeen(Platform.ConfigDir);
        var launch = App.Services.LaunchRequests.Parse(args, "desktop_action");

        CrashHandler.Install(Platform.ConfigDir);
        CrashHandler.InstallDispatcherHook();
        AppLog.Initialize(Platform.ConfigDir);

        try
        {
            // Velopack's hook may act on update or install arguments and end the process, so it
            // runs before GTK is built.
            VelopackApp.Build().Run();
        }
        catch (Exception ex)
        {
            AppLog.Error("velopack", "Startup hook failed.", ex);
        }

        var app = GtkApplication.New("dev.bravely.privabex", ApplicationFlags.DefaultFlags);

        // Both UI boundaries share one dispatcher onto the GLib main loop.
        Action<System.Action> dispatchOntoUi = action => GLib.Functions.IdleAdd(200, () =>
        {
            action();
            return false;
        });
        Privabex.App.Services.UiDispatcher.Initialize(dispatchOntoUi);
        BravelyAccountGtk.UiDispatcher.Initialize(dispatchOntoUi);

        MainWindowViewModel? vm = null;
        MainShellWindow? shell = null;

        if (SelfTestSwitches.IsRequested(args, "--selftest-links"))
        {
            app.OnActivate += (_, _) => TaskLinkSelfTest.Present(app);
            // Self-test modes return before the single-instance action is added, so they never
            // forward to or receive from another instance.
            return app.RunWithSynchronizationContext(null);
        }

        if (SelfTestSwitches.IsRequested(args, "--selftest-smart-input"))
        {
            app.OnActivate += (_, _) => SmartInputSelfTest.Present(app, Platform);
            return app.RunWithSynchronizationContext(null);
        }

        string[]? forwardedBeforeShell = null;

        // Activated when a second launch forwards its arguments to the running instance.
        var launchRequestAction = SimpleAction.New(
            LaunchRequestAction,
            GLib.VariantType.New("s"));

        launchRequestAction.OnActivate += (_, e) =>
        {
            string[] forwarded;

            try
            {
                nuint length;
                // The argument list arrives as one JSON string; malformed JSON drops the forward
                // rather than throwing into GLib.
                forwarded = JsonSerializer.Deserialize<string[]>(
                    e.Parameter?.GetString(out length) ?? "[]")
                    ?? System.Array.Empty<string>();
            }
            catch (JsonException)
            {
                return;
            }

            // A forward that arrives before the window exists is kept and replayed once it does.
            if (shell == null)
            {
                // Only the latest early forward is kept; an earlier one that arrived before the
                // shell is overwritten.
                forwardedBeforeShell = forwarded;
                return;
            }

            shell.HandleForwardedLaunch(forwarded);
        };

        app.AddAction(launchRequestAction);

        // A second local launch with work to do forwards it to the primary instance instead of building a window.
        var all = false;
        try
        {
            // Registration must come after AddAction so the primary instance exports
            // launch-request; a failure leaves all false and this launch runs as its own instance.
            all = app.Register(null);
        }
        catch (Exception ex)
        {
            AppLog.Warn("launch", "Registering the single instance failed; starting on our own.", ex);
        }

        // A second launch with no work falls through and activates, which the primary handles as a
        // plain bring-to-front.
        if (all && app.GetIsRemote() && launch.HasWork)
        {
            app.ActivateAction(
                LaunchRequestAction,
                GLib.Variant.NewString(JsonSerializer.Serialize(args)));

            // A few passes let pending work run; the connection is then flushed so the short-lived instance does not
            // quit before the forward is sent.
            var context = GLib.MainContext.Default();

            // Fifty non-blocking iterations give the D-Bus call time to flush without waiting for
            // a reply.
            for (var tick = 0; tick < 50; tick++)
            {
                context.Iteration(false);
            }

            try
            {
                app.GetDbusConnection()?.FlushSync(null);
            }
            catch (Exception ex)
            {
                AppLog.Warn("launch", "Sending the launch to the running instance failed.", ex);
            }

            return 0;
        }

        app.OnActivate += (_, _) =>
        {
            // A repeat activation on the primary only re-presents the existing shell.
            if (shell != null)
            {
                shell.HandleForwardedLaunch(System.Array.Empty<string>());
                return;
            }

            vm = new MainWindowViewModel(Platform);
            shell = new MainShellWindow(app, vm);

            var openAtLoginDefault = App.Services.OpenAtLoginDefault.AtFirstRead(
                earlierRunSeen,
                LinuxPrefs.OpenAtLoginPendingDefault,
                LinuxPrefs.OpenAtLoginDefaultApplied);
            // Stored at once so a crash later in launch does not re-decide the default on the next
            // start.
            LinuxPrefs.SetOpenAtLoginDefault(
                openAtLoginDefault.PendingDefault,
                openAtLoginDefault.DefaultApplied);

            shell.BeginLaunch(launch, openAtLoginDefault);

            // A forward that arrived first was deferred rather than dropped; replay it on the live shell.
            if (forwardedBeforeShell != null)
            {
                var deferred = forwardedBeforeShell;
                forwardedBeforeShell = null;
                shell.HandleForwardedLaunch(deferred);
            }

            vm.InitializeAsync();
        };

        app.OnShutdown += (_, _) =>
        {
            try
            {
                vm?.ApplyPendingUpdateOnExit();
            }
            catch
            {
            }
        };

        return app.RunWithSynchronizationContext(null);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
