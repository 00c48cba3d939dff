/*
 * Supplies the shell's accent colour, loads the app icon from a resource embedded in this
 * assembly, and opens URLs with xdg-open, logging rather than throwing if that launch fails.
 */
using System.Diagnostics;
using System.Reflection;
using BravelyAccountGtk;
using Gdk;
using Privabex.App.Logging;

namespace Privabex.Linux.Gtk;

/// <summary>Brand palette and small UI helpers shared by the Linux shell.</summary>
internal static class PrivabexUi
{
    public const string Accent = "#2563EB";

    public static Texture LoadAppIcon()
        => GtkUi.LoadEmbeddedTexture(Assembly.GetExecutingAssembly(), "Privabex.Assets.privabex-icon-256.png");

    public static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // ArgumentList with UseShellExecute off hands the URL to xdg-open as one argument, so
            // spaces or shell characters in it are not split or interpreted.
            Process.Start(new ProcessStartInfo
            {
                FileName = "xdg-open",
                ArgumentList = { url },
                UseShellExecute = false,
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("shell", $"Could not open {url}.", ex);
        }
    }
}
