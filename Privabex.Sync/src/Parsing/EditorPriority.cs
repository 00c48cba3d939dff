using Privabex.Sync.Models;

namespace Privabex.Sync.Parsing;

/// <summary>
/// What Apply hands back: the title for the canvas and the priority to keep.
/// </summary>
public readonly record struct EditorPriorityResult(string Title, TaskPriority? Priority);

/// <summary>
/// Editor-side priority read.
///
/// The test is an onChange intake rule: acting means the change introduced a
/// run of bangs the old title didn't have. A title whose runs are unchanged
/// never acts. A first pass from nothing (no old title) may act. Links are
/// masked and restored, so URL sigils survive the re-parse.
/// </summary>
public static class EditorPriority
{
    // PUA sentinel marking a parked span.
    private const char Hidden = '\uE002';

    /// <summary>
    /// Reads one generation of the editor text. oldTitle is the title before
    /// this pass (null on the first); newTitle is the live text, sigils and all.
    /// No act → title unchanged, Priority null ("no override"). An act → the
    /// cleaned title and the parser's priority; a read without a priority
    /// leaves the title unchanged.
    /// smartInputOn is the Smart Edit toggle, handed in rather than read from
    /// the settings so the rule is testable.
    /// </summary>
    public static EditorPriorityResult Apply(string? oldTitle, string newTitle, bool smartInputOn)
    {
        // A null newTitle is read as empty, which has no runs and returns inert.
        var title = newTitle ?? string.Empty;
        var inert = new EditorPriorityResult(title, null);

        // An off pass never acts.
        if (!smartInputOn)
        {
            return inert;
        }

        // No run typed → nothing to act on.
        var runs = Runs(title);
        if (runs.Count == 0)
        {
            return inert;
        }

        // onChange rule: runs that were already in the old title aren't an act.
        if (oldTitle is not null && runs.SequenceEqual(Runs(oldTitle)))
        {
            return inert;
        }

        // A read with no priority, or one whose sentinels don't match, falls back to the unchanged
        // title with no priority.
        return ReadByTheBar(title) ?? inert;
    }

    /// <summary>
    /// Lengths of the maximal '!' runs in the masked title, in write order.
    /// Runs of 1 are ignored — only 2+ are priority-shaped. Counted per run, not
    /// as a whole-text tally, so bangs that move or recombine across an edit
    /// still read as a change.
    /// </summary>
    private static List<int> Runs(string title)
    {
        // Masking first keeps bangs inside a URL from counting as a run.
        var masked = TaskTitleLinks.MaskUrls(title, out _);
        var runs = new List<int>();
        var i = 0;
        while (i < masked.Length)
        {
            if (masked[i] != '!') { i++; continue; }

            var j = i + 1;
            while (j < masked.Length && masked[j] == '!') { j++; }
            // A lone '!' is skipped; "a!!b!!!c" yields [2, 3].
            if (j - i >= 2) { runs.Add(j - i); }
            i = j;
        }

        return runs;
    }

    /// <summary>
    /// Runs the parser over the title with every non-visible span parked behind
    /// a sentinel. Returns null when the parser finds no priority or the
    /// sentinels don't map back onto the parked spans one to one.
    /// </summary>
    private static EditorPriorityResult? ReadByTheBar(string typed)
    {
        // The same masking as Runs, so run counting and parsing see identical text; urls is kept
        // for the restore at the end.
        var masked = TaskTitleLinks.MaskUrls(typed, out var urls);

        // Park each hidden span (a maximal run of non-left-visible chars) and
        // leave a sentinel in its place.
        var parked = new List<string>();
        var maskedOut = new System.Text.StringBuilder(masked.Length);
        var s = 0;
        while (s < masked.Length)
        {
            if (IsLeftVisible(masked[s]))
            {
                maskedOut.Append(masked[s++]);
                continue;
            }

            var e = s + 1;
            // Adjacent non-visible chars share one sentinel, so "#work" parks as a single span.
            while (e < masked.Length && !IsLeftVisible(masked[e])) { e++; }
            parked.Add(masked.Substring(s, e - s));
            maskedOut.Append(Hidden);
            s = e;
        }

        // The parser sees only whitespace, '!' and one sentinel per parked span, so it can read a
        // priority from the bang runs but cannot rewrite words, tags or masked links.
        var result = NLParser.Parse(maskedOut.ToString());

        // Only a read that yields a priority acts.
        if (result.Priority is not { } priority)
        {
            return null;
        }

        // Map each surviving sentinel back to the span it marked, in order, then
        // let RestoreUrls un-mask the link spans to their original text.
        var restored = new System.Text.StringBuilder(typed.Length);
        var ordinal = 0;
        foreach (var ch in result.Title)
        {
            if (ch != Hidden)
            {
                restored.Append(ch);
                continue;
            }

            // More sentinels than parked spans means the parser added one; the whole read is
            // dropped rather than guessing which span it stands for.
            if (ordinal == parked.Count)
            {
                return null;
            }
            restored.Append(parked[ordinal++]);
        }

        // Fewer sentinels means the parser removed a parked span; acting would lose text, so the
        // title stays as typed.
        if (ordinal != parked.Count)
        {
            return null;
        }

        return new EditorPriorityResult(
            TaskTitleLinks.RestoreUrls(restored.ToString(), urls),
            priority);
    }

    // A char left visible to the parser: any whitespace or a '!'. Everything
    // else belongs to a parked span.
    private static bool IsLeftVisible(char c) => c == '!' || char.IsWhiteSpace(c);
}
