using System;
using System.Collections.Generic;
using System.Linq;
using Privabex.App.ViewModels;
using Privabex.Sync.Parsing;

namespace Privabex.App.Services;

/// <summary>One chip on the smart input bar: what the tokenizer found (<see cref="Category"/>),
/// its ready-made display (<see cref="Emoji"/> + <see cref="Label"/> — a time chip's label is
/// already 12h or 24h per the caller's setting by the time it arrives here), and the exact source
/// text (<see cref="MatchedText"/>) removing this one chip deletes from the input.</summary>
public sealed record QuickAddChip(NLChipCategory Category, string Emoji, string Label, string MatchedText)
{
    /// <summary>The display string — emoji, a space, the label — or just the label when a
    /// chip has no emoji.</summary>
    public string Text => string.IsNullOrEmpty(Emoji) ? Label : $"{Emoji} {Label}";

    /// <summary>Accessibility label for removing this chip — "Remove " followed by its label.</summary>
    public string RemoveLabel => $"Remove {Label}";

    // Analytics category: priority, project, recurring and date map to their own names;
    // everything else counts as time.
    public string AnalyticsCategory => Category switch
    {
        NLChipCategory.Priority => "priority",
        NLChipCategory.Project => "project",
        NLChipCategory.Recurring => "recurring",
        NLChipCategory.Date => "date",
        _ => "time",
    };
}

/// <summary>Pure logic for the smart input bar — chip display/prune/dismiss/skip bookkeeping.
/// No UI types.</summary>
public static class SmartInputBar
{
    // Bar labels.
    public const string Placeholder = "Add a task...";
    public const string AddTaskLabel = "Add task";
    public const string ClearInputLabel = "Clear input";
    public const string ChooseProjectLabel = "Choose project";
    public const string InboxLabel = "Inbox";
    public const string AddingToLabel = "Adding to";
    public const string StripHint = "← → to choose · Tab to pick · Esc to dismiss";
    public const string AddedToInboxLabel = "Added to Inbox";
    public const string DismissLabel = "Dismiss";

    /// <summary>Analytics surface value for the bar shown in the popup.</summary>
    public const string PopupSurface = "tray";

    /// <summary>Uncertain-project offer button's label.</summary>
    public static string DontAddTo(string projectName) => $"Don't add to {projectName ?? string.Empty}";

    /// <summary>Builds the bar's chips from a parsed result. A time chip's label is replaced with
    /// the parser's <c>DueTime</c> wherever the caller's 24h toggle is on and <c>DueTime</c> is
    /// non-empty. Empty when there's no parse result or no chips.</summary>
    public static IReadOnlyList<QuickAddChip> Chips(NLParseResult? parsed, bool use24HourTime)
    {
        // A missing parse result and a parse with no chips both yield the shared empty array, so
        // callers never get null.
        if (parsed is null || parsed.Chips.Count == 0)
            return Array.Empty<QuickAddChip>();

        // Only a Time chip's label is swapped, and only when 24h is on and DueTime has text; an
        // empty or null DueTime keeps the tokenizer's label, as does every other category.
        return parsed.Chips
            .Select(c => new QuickAddChip(
                c.Category,
                c.Emoji,
                c.Category == NLChipCategory.Time && use24HourTime
                    && parsed.DueTime is { Length: > 0 } dueTime
                        ? dueTime
                        : c.Label,
                c.MatchedText))
            .ToList();
    }

    /// <summary>Drops any dismissed signal the draft no longer contains — so re-typing that project
    /// later can suggest it again. Mutates <paramref name="dismissed"/> in place; true when anything
    /// was removed.</summary>
    public static bool PruneDismissed(ISet<string> dismissed, string? draft)
    {
        // Nothing to prune, so skip scanning the draft and report no change.
        if (dismissed.Count == 0) return false;

        // A null draft counts as empty text, so every dismissed signal is stale and all are
        // removed.
        var text = draft ?? string.Empty;
        // Matching ignores case: dismissing "Work" survives while the draft still says "work".
        // Stale entries are gathered into a list first because removing from the set while
        // enumerating it would throw.
        var stale = dismissed.Where(d => !text.Contains(d, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var d in stale) dismissed.Remove(d);
        // True only when at least one entry was dropped, letting the caller re-parse just when the
        // skip list changed.
        return stale.Count > 0;
    }

    /// <summary>The list handed to the parse pass: the known-broken project signals plus anything
    /// the user dismissed — so neither is re-suggested.</summary>
    public static IReadOnlyCollection<string> Skipping(IEnumerable<string> broken, IEnumerable<string> dismissed)
        => broken.Concat(dismissed).ToList();

    /// <summary>Analytics surface for the sidebar section the quick-add bar is shown on.</summary>
    public static string Surface(SidebarSection section) => section switch
    {
        SidebarSection.Inbox => "inbox",
        SidebarSection.AllTasks or SidebarSection.Completed => "all_tasks",
        _ => "today",
    };
}
