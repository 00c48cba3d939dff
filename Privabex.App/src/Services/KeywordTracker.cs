using Privabex.Sync.Parsing;

namespace Privabex.App.Services;

/// <summary>
/// Tracks which smart-keywords a user has COMMITTED via a trailing space and which have since been broken by editing.
/// Broken keywords are kept from being detected again by the parser.
/// </summary>
public sealed class KeywordTracker
{
    /// <summary>
    /// The value is true once a committed keyword has been broken by an edit, and false while it is
    /// still intact.
    /// </summary>
    private readonly Dictionary<string, bool> _committed = new(StringComparer.Ordinal);

    public IReadOnlyCollection<string> BrokenKeywords =>
        [.. _committed.Where(k => k.Value).Select(k => k.Key)];

    public IReadOnlyCollection<string> TrackedKeywords =>
        [.. _committed.Keys];

    /// <summary>
    /// Tracks committed keywords against a text edit: marks them broken when deleted, and forgets broken ones once their text is gone.
    /// </summary>
    public void ProcessTextChange(string? oldText, string? newText, IEnumerable<string>? dismissed = null, DateTimeOffset? now = null)
    {
        var oldStr = oldText ?? string.Empty;
        var newStr = newText ?? string.Empty;
        // An edit counts as a deletion only when the text got shorter; a same-length replacement
        // does not mark anything broken.
        var isDeletion = newStr.Length < oldStr.Length;

        if (isDeletion)
        {
            foreach (var kw in _committed.Where(k => !k.Value).Select(k => k.Key).ToList())
            {
                if (!SmartInputText.ContainsWholeToken(newStr, kw))
                    _committed[kw] = true;
            }
        }

        foreach (var kw in _committed.Where(k => k.Value).Select(k => k.Key).ToList())
        {
            // The last character is dropped for the presence test, so a keyword only partly
            // erased, like "tomorro", stays remembered as broken until more of it is gone.
            var checkStr = kw.Length > 1 ? kw[..^1] : kw;
            if (!newStr.Contains(checkStr, StringComparison.OrdinalIgnoreCase))
                _committed.Remove(kw);
        }

        // Only check on definitive text updates ending with space
        if (!isDeletion && newStr.EndsWith(' '))
        {
            // Broken keywords are passed to the parser as hidden so it does not offer them again.
            // Dismissed ones are added for this parse only.
            var hideList = dismissed != null
                ? BrokenKeywords.Concat(dismissed)
                : BrokenKeywords.ToList();
            foreach (var chip in NLParser.Parse(newStr, now, hideList).Chips)
            {
                // Keys are lowercased, so later matches are case-insensitive even though the
                // dictionary compares ordinally. TryAdd keeps an existing broken flag.
                var key = chip.MatchedText.ToLowerInvariant();
                if (key.Length > 0)
                    _committed.TryAdd(key, false);
            }
        }
    }

    /// <summary>
    /// Clears all tracked keywords entirely.
    /// </summary>
    public void Reset() => _committed.Clear();
}
