/*
 * Builds one window in a chosen Smart Input state from a fresh MainWindowViewModel, drives input
 * into it where the state calls for it, and logs the view model state at start and again after a
 * timeout before quitting. The state picks both the widgets (reference, settings, or a QuickAddBar
 * for any other value) and the text fed in (draft, pinned, popup; other states get none). Any
 * exception during setup is logged as a failure and quits the app at once.
 */
using System;
using System.IO;
using System.Linq;

using Gtk;

using Privabex.App.Services;
using Privabex.App.Utilities;
using Privabex.App.ViewModels;

namespace Privabex.Linux.Gtk.Views;

// Automation for the Smart Input pass. PRIVABEX_SELFTEST_STATE picks the state to present
// (default "draft"). Every PRESENTED/STATE/FINAL line goes to stdout and, when
// PRIVABEX_SELFTEST_MARKER (a file path) is set, is appended to that file as well. The run quits
// after PRIVABEX_SELFTEST_SECONDS (default 20s).
internal static class SmartInputSelfTest
{
    public static void Present(global::Gtk.Application app, IPlatform platform)
    {
        var marker = Environment.GetEnvironmentVariable("PRIVABEX_SELFTEST_MARKER");
        void Line(string line)
        {
            Console.WriteLine(line);
            // Each line is appended to the marker file as it is written, so the file holds every
            // line logged so far.
            if (marker != null) File.AppendAllText(marker, line + "\n");
        }
        var state = Environment.GetEnvironmentVariable("PRIVABEX_SELFTEST_STATE") ?? "draft";
        try
        {
            var vm = new MainWindowViewModel(platform);
            // The theme is applied from the view model's head theme and appearance before any
            // widget is created.
            new PrivabexTheme().Apply(vm.HeadThemeId, vm.HeadAppearanceMode);

            var win = ApplicationWindow.New(app);
            win.SetTitle("Privabex Smart Input selftest");
            win.SetDefaultSize(820, 620);
            win.AddCssClass("bravely-root");
            win.AddCssClass("td-root");

            var body = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 12);
            body.MarginStart = 18;
            body.MarginEnd = 18;
            body.MarginTop = 18;
            body.MarginBottom = 18;

            // Stays null for the reference and settings states, so the focus calls further down do
            // nothing there.
            QuickAddBar? quickAdd = null;
            switch (state)
            {
                case "reference":
                    body.Append(SmartInputReferenceWindow.Build());
                    break;
                case "settings":
                    body.Append(SmartInputViews.SettingsRows(vm));
                    body.Append(SmartInputViews.TodayTips());
                    break;
                // Any state other than reference or settings, including draft, pinned and popup,
                // shows the quick-add bar.
                default:
                    quickAdd = new QuickAddBar(vm);
                    body.Append(quickAdd);
                    break;
            }

            win.SetChild(body);
            win.Present();

            // Logged once the window is presented, before any text is set.
            Line("PRESENTED state=" + state);

            // Draft state carries natural-language cues so the live parse path runs.
            switch (state)
            {
                case "draft":
                    vm.QuickAddText = "Email Sam tomorrow at 9am !!! #wo";
                    break;
                case "pinned":
                    vm.QuickAddText = "Email Sam tomorrow at 9am !!! #wo";
                    // Pinned uses the draft text and then accepts a project tag suggestion, so the
                    // quick-add project is set.
                    vm.AcceptProjectTag(new ProjectTagSuggestion("selftest", "Work", "📁", false));
                    break;
                case "popup":
                    vm.QuickAddText = "Call mom friday at 5pm #ho";
                    // Popup opens the quick-add window over the test window with the same view
                    // model.
                    QuickAddWindow.Present(win, vm);
                    break;
            }
            quickAdd?.Entry.GrabFocus();
            // Position -1 puts the cursor at the end of the entry text.
            quickAdd?.Entry.SetPosition(-1);

            // Snapshot taken right after the input is set, to compare with the FINAL line.
            Line($"STATE draft=\"{vm.QuickAddText}\" chips={vm.QuickAddChips.Count} stripRows={vm.ProjectTagSuggestions.Count} "
                  + $"pinned={vm.HasQuickAddProject} glow={vm.QuickAddHasContent} toast={vm.InboxToastVisible} canClear={vm.CanClearQuickAdd}");

            // One window per run: stay up for the time budget, then log the final state and exit cleanly.
            int seconds = int.TryParse(Environment.GetEnvironmentVariable("PRIVABEX_SELFTEST_SECONDS"), out var selected) && selected > 0
                ? selected : 20;
            // The delay is in milliseconds: a value of 5 gives 5000; a missing, zero, negative or
            // non-numeric value falls back to 20, giving 20000.
            GLib.Functions.TimeoutAdd(0, (uint)(seconds * 1000), () =>
            {
                Line($"FINAL draft=\"{vm.QuickAddText}\" chips={vm.QuickAddChips.Count} stripRows={vm.ProjectTagSuggestions.Count} "
                      + $"highlight={vm.ProjectTagHighlight} pinned={vm.HasQuickAddProject} pin=\"{vm.QuickAddProjectName}\" glow={vm.QuickAddHasContent} canClear={vm.CanClearQuickAdd} "
                      + $"popupOpen={vm.IsQuickAddPopupOpen} notice=\"{vm.TaskNotice}\"");
                Line("SELFTEST OK");
                app.Quit();
                // Returning false makes the timeout fire only once.
                return false;
            });
        }
        catch (Exception ex)
        {
            Line("SELFTEST FAILED: " + ex.GetType().Name + ": " + ex.Message);
            Line(ex.ToString());
            app.Quit();
        }
    }
}
