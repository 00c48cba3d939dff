using BravelyAccountGtk;

namespace LanvabexAccountGtk;

/// <summary>What a manual diagnostic upload came to: the report's short code, or the server's refusal.</summary>
public sealed class LanvabexDiagnosticReportOutcome
{
    private LanvabexDiagnosticReportOutcome(bool sent, string? shortCode, string? serverError)
    {
        Sent = sent;
        ShortCode = shortCode;
        ServerError = serverError;
    }

    public bool Sent { get; }
    /// <summary>The code support asks for; a success without one shows a plain thank-you.</summary>
    public string? ShortCode { get; }
    /// <summary>The server's named reason; null keeps the generic not-sent copy.</summary>
    public string? ServerError { get; }

    public static LanvabexDiagnosticReportOutcome Success(string? shortCode) => new(true, shortCode, null);
    public static LanvabexDiagnosticReportOutcome Failure(string? serverError) => new(false, null, serverError);
}

/// <summary>
/// The modal that follows a manual diagnostic report: the code with a copy button on success,
/// the reason with Try again on failure.
/// </summary>
public static class LanvabexDiagnosticReportDialog
{
    public static void Present(Gtk.Window? owner, LanvabexDiagnosticReportOutcome outcome, Func<Task> retry)
    {
        var dialog = Gtk.Window.New();
        dialog.SetModal(true);
        dialog.SetTransientFor(owner);
        dialog.SetTitle(outcome.Sent ? "Report sent" : "Report not sent");
        dialog.SetDefaultSize(420, -1);
        dialog.SetResizable(false);
        dialog.AddCssClass("bravely-root");

        var root = GtkUi.Box(Gtk.Orientation.Vertical, 12);
        root.MarginStart = 20; root.MarginEnd = 20;
        root.MarginTop = 20; root.MarginBottom = 20;

        var heading = Gtk.Label.New(outcome.Sent ? "Thanks, your report is on its way" : "We couldn't send the report");
        heading.AddCssClass("h2");
        heading.Halign = Gtk.Align.Start;
        root.Append(heading);

        var body = Gtk.Label.New(outcome.Sent
            ? outcome.ShortCode is null
                ? "Thank you. Support can now look into what happened."
                : "If you write to support, quote this reference so they can find your report:"
            : outcome.ServerError ?? "Check your connection and try again.");
        body.AddCssClass("muted");
        body.Wrap = true;
        body.MaxWidthChars = 48;
        body.Xalign = 0;
        root.Append(body);

        var buttons = GtkUi.Box();
        buttons.Halign = Gtk.Align.End;

        if (outcome.Sent && outcome.ShortCode is { } code)
        {
            var codeRow = GtkUi.Box();
            var codeLabel = Gtk.Label.New(code);
            codeLabel.AddCssClass("value");
            codeLabel.Selectable = true;
            codeLabel.Hexpand = true;
            codeLabel.Xalign = 0;
            codeRow.Append(codeLabel);
            var copy = Gtk.Button.NewWithLabel("Copy");
            copy.AddCssClass("btn-secondary");
            copy.OnClicked += (_, _) =>
            {
                dialog.GetClipboard().SetText(code);
                copy.SetLabel("Copied");
            };
            codeRow.Append(copy);
            root.Append(codeRow);
        }

        if (!outcome.Sent)
        {
            var close = Gtk.Button.NewWithLabel("Close");
            close.AddCssClass("btn-secondary");
            close.OnClicked += (_, _) => dialog.Close();
            buttons.Append(close);
            var again = Gtk.Button.NewWithLabel("Try again");
            again.AddCssClass("cta-default");
            // The upload presents its own new dialog when it ends, so this one closes first.
            again.OnClicked += async (_, _) =>
            {
                dialog.Close();
                await retry();
            };
            buttons.Append(again);
        }
        else
        {
            var done = Gtk.Button.NewWithLabel("Done");
            done.AddCssClass("cta-default");
            done.OnClicked += (_, _) => dialog.Close();
            buttons.Append(done);
        }
        root.Append(buttons);

        dialog.SetChild(root);
        dialog.Present();
    }
}
