using System;
using System.Linq;
using System.Windows;
using Privabex.App.Logging;

namespace Privabex.Windows;

/// <summary>
/// The app's own themed alert/confirmation dialog. Destructive-action confirmations and the "done" and
/// "something went wrong" alerts use it rather than a bare native <see cref="MessageBox"/>, so they carry
/// the app's look. The visuals live in PrivabexDialog.xaml.
/// </summary>
public sealed partial class PrivabexDialog : Window
{
    /// <summary>True once the user has answered affirmatively. Cancel, Escape and closing leave it false.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// Private, so instances come only through Alert and Confirm, which set up the buttons.
    /// </summary>
    private PrivabexDialog() => InitializeComponent();

    /// <summary>
    /// Shows a single-button informational alert, owned by the calling window and centered on it. Safe to call
    /// from any thread (it marshals onto the WPF dispatcher). Use this in place of a bare native
    /// <see cref="MessageBox"/> for "done" or "something went wrong" messages, so they carry the app's look.
    /// </summary>
    public static void Alert(Window? owner, string title, string message, string? detail = null, string buttonText = "OK")
    {
        var app = Application.Current;
        // Dispatcher.Invoke blocks the calling thread until the dialog closes, so a background
        // caller waits for the answer. With no Application, the dialog is built on the current
        // thread.
        if (app is not null && !app.Dispatcher.CheckAccess()) { app.Dispatcher.Invoke(() => Alert(owner, title, message, detail, buttonText)); return; }

        try
        {
            var dlg = Build(owner, title, message, detail);
            dlg.CancelButton.Visibility = Visibility.Collapsed;
            dlg.AffirmButton.Content = buttonText;
            // FindResource throws when "PrimaryButton" cannot be found; the catch below then shows
            // the native box.
            dlg.AffirmButton.Style = (Style)dlg.FindResource("PrimaryButton");
            dlg.AffirmButton.IsDefault = true;
            // IsCancel ties Escape and a closed title bar to OK on an alert, where there is no cancel action.
            dlg.AffirmButton.IsCancel = true;
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            // Any WPF failure (a missing resource, an owner-window ownership problem, ...) must not
            // kill the app or silently swallow the message: fall back to a native MessageBox so the
            // user still sees the alert. Log the failure either way so a recurring breakage is findable.
            AppLog.Warn("dialog", "Branded Alert failed to show; falling back to MessageBox", ex);
            try
            {
                // The detail goes below the message after a blank line. Null or whitespace detail
                // is left out.
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(detail) ? message : message + "\n\n" + detail,
                    title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception nativeEx)
            {
                // Even the native MessageBox failed - there is nothing left to show, but still record
                // that the alert was lost rather than swallowing it without trace.
                AppLog.Warn("dialog", "MessageBox fallback for Alert also failed", nativeEx);
            }
        }
    }

    /// <summary>
    /// Shows a themed confirmation, owned by the calling window and centered on it. Returns true only when the
    /// affirmative action was chosen. Safe to call from any thread (it marshals onto the WPF dispatcher).
    /// <paramref name="detail"/> is optional subdued body text under the message; <paramref name="destructive"/>
    /// renders the affirmative button as the red danger action. Use this in place of a MessageBox so destructive
    /// prompts are consistent with the rest of the app's flat styling.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string message,
        string confirmText = "OK", string cancelText = "Cancel", bool destructive = false, string? detail = null)
    {
        var app = Application.Current;
        if (app is not null && !app.Dispatcher.CheckAccess())
        {
            // Re-enters Confirm on the UI thread and hands its bool back to the waiting background
            // caller.
            return app.Dispatcher.Invoke(() => Confirm(owner, title, message, confirmText, cancelText, destructive, detail));
        }

        try
        {
            var dlg         = Build(owner, title, message, detail);
            dlg.CancelButton.Visibility = Visibility.Visible;
            dlg.CancelButton.Content    = cancelText;
            dlg.CancelButton.IsCancel   = true;
            dlg.AffirmButton.Content    = confirmText;
            // A missing style key throws here, and the user gets the MessageBox fallback instead.
            dlg.AffirmButton.Style      = (Style)dlg.FindResource(destructive ? "DangerButton" : "PrimaryButton");
            if (destructive)
            {
                // Cancel is the Return default for a destructive confirmation.
                dlg.CancelButton.IsDefault = true;
                // Only one default button may exist, so the affirmative button must drop it when
                // Cancel takes it.
                dlg.AffirmButton.IsDefault = false;
                // Focus is set before ShowDialog, so the keyboard starts on Cancel and a stray
                // Space or Return does not delete anything.
                dlg.CancelButton.Focus();
            }
            else
            {
                dlg.AffirmButton.IsDefault = true;
                dlg.AffirmButton.Focus();
            }
            dlg.ShowDialog();
            // False unless AffirmButton_Click ran. Cancel, Escape and the title-bar close all
            // leave it false.
            return dlg.Confirmed;
        }
        catch (Exception ex)
        {
            // Same safety net as Alert: a broken WPF show must not crash the caller. Surface a native
            // MessageBox so the user still gets a prompt, with an OK/Cancel choice and the default
            // button pre-selected the way the WPF dialog would have set it. Log the failure either way so a
            // recurring breakage is findable.
            AppLog.Warn("dialog", "Branded Confirm failed to show; falling back to MessageBox", ex);
            try
            {
                var choice = MessageBox.Show(
                    string.IsNullOrWhiteSpace(detail) ? message : message + "\n\n" + detail,
                    title, MessageBoxButton.OKCancel, destructive ? MessageBoxImage.Warning : MessageBoxImage.Question,
                    destructive ? MessageBoxResult.Cancel : MessageBoxResult.OK);
                // Cancel, Escape and closing the native box all return something other than OK,
                // and so count as not confirmed.
                return choice == MessageBoxResult.OK;
            }
            catch (Exception nativeEx)
            {
                // Even the native MessageBox failed - fall back to "not confirmed" (the safe choice for a
                // destructive prompt) while still recording that the confirmation could not be shown.
                AppLog.Warn("dialog", "MessageBox fallback for Confirm also failed", nativeEx);
                // With no prompt shown, the answer is "no", so a destructive action never runs
                // unconfirmed.
                return false;
            }
        }
    }

    private static PrivabexDialog Build(Window? owner, string title, string message, string? detail)
    {
        var dlg = new PrivabexDialog { Title = title, Owner = ResolveOwner(owner) };
        // CenterOwner from the XAML has nothing to center on without an owner, so switch to screen
        // centering.
        if (dlg.Owner is null) { dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen; }
        dlg.HeadlineLabel.Text = title;
        dlg.MessageLabel.Text = message;
        // Null or whitespace detail leaves the panel collapsed, so no empty box shows.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            dlg.DetailLabel.Text       = detail;
            dlg.DetailPanel.Visibility = Visibility.Visible;
        }
        return dlg;
    }

    /// <summary>
    /// Picks the window to own the dialog. The caller passes its own window, but if that is hidden, minimized,
    /// or otherwise not on screen, we fall back to the app's active visible window, then to a visible main
    /// window, so the dialog still appears centered on one of the app's windows.
    /// </summary>
    private static Window? ResolveOwner(Window? owner)
    {
        // A visible caller window always wins. Hidden or minimized owners are swapped out below.
        if (owner is not null && owner.IsVisible) { return owner; }

        var app = Application.Current;
        if (app is null) { return owner; }

        // Prefer the app's own active window over forcing MainWindow.
        var active = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
        // The active window must be visible to get here. The reference check keeps the passed-in
        // owner from being picked again through this path.
        if (active is not null && !ReferenceEquals(active, owner)) { return active; }

        // If neither the passed owner nor any app window is visible, the passed owner is returned
        // as it stands, and Build then treats a null result as "center on screen".
        return (app.MainWindow is { IsVisible: true } main) ? main : owner;
    }

    /// <summary>
    /// Closing a modal dialog ends ShowDialog, and the caller then reads Confirmed.
    /// </summary>
    private void AffirmButton_Click(object sender, RoutedEventArgs e) { Confirmed = true; Close(); }
    private void CancelButton_Click(object sender, RoutedEventArgs e) { Confirmed = false; Close(); }
}
