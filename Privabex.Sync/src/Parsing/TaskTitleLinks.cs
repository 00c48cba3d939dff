using System.Text;
using System.Text.RegularExpressions;

namespace Privabex.Sync.Parsing;

/// <summary>
/// The web links inside a task title: found, listed as link segments, or masked behind one
/// sentinel each so the smart-input parser never reads a date, tag or bang run out of an address.
/// </summary>
public static class TaskTitleLinks
{
    // PUA sentinel standing for one masked link; it is no word character, so no recognizer reads it.
    private const char Masked = '\uE001';

    // An address starts with a scheme or "www." at a word start and runs to the next blank.
    private static readonly Regex Candidate = new(
        @"(?<![\p{L}\p{M}\p{N}_@.])(?:https?://|www\.)[^\s<>""]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The text with every link replaced by one sentinel; <paramref name="urls"/> holds the links' text in order.</summary>
    public static string MaskUrls(string text, out List<string> urls)
    {
        urls = new List<string>();
        var links = Find(text ?? string.Empty);
        if (links.Count == 0)
            return text ?? string.Empty;
        var builder = new StringBuilder(text!.Length);
        var from = 0;
        foreach (var (start, value, _, _) in links)
        {
            builder.Append(text, from, start - from).Append(Masked);
            urls.Add(value);
            from = start + value.Length;
        }
        return builder.Append(text, from, text.Length - from).ToString();
    }

    /// <summary>Puts the masked links back, the n-th sentinel becoming the n-th link.</summary>
    public static string RestoreUrls(string text, IReadOnlyList<string> urls)
    {
        if (urls.Count == 0)
            return text;
        var builder = new StringBuilder(text.Length);
        var next = 0;
        foreach (var c in text)
        {
            // A sentinel beyond the list (typed by hand) stays as it is.
            if (c == Masked && next < urls.Count) builder.Append(urls[next++]);
            else builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>The title's links, in order: the text as typed, the absolute target (as typed, "https://" put before a bare "www.") and the host as label.</summary>
    public static IReadOnlyList<TitleSegment> Links(string text)
        => Find(text ?? string.Empty).Select(l => new TitleSegment(l.Value, l.Absolute, HostLabel(l.Host))).ToList();

    /// <summary>The text cut to <paramref name="max"/> characters by replacing its middle with an ellipsis.</summary>
    public static string MiddleTruncate(string text, int max)
    {
        if (text.Length <= max)
            return text;
        var kept = Math.Max(max, 1) - 1;
        var head = (kept + 1) / 2;
        return string.Concat(text.AsSpan(0, head), "…", text.AsSpan(text.Length - (kept - head)));
    }

    private static List<(int Start, string Value, string Absolute, string Host)> Find(string text)
    {
        var links = new List<(int, string, string, string)>();
        foreach (Match match in Candidate.Matches(text))
        {
            var value = TrimTrailing(match.Value);
            var absolute = value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + value : value;
            // What is left after the trailing punctuation goes must still name a host.
            if (Uri.TryCreate(absolute, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
                links.Add((match.Index, value, absolute, uri.Host));
        }
        return links;
    }

    // Sentence punctuation after an address is no part of it; a closing bracket stays only when
    // the address opened one ("wiki/Foo_(bar)").
    private static string TrimTrailing(string value)
    {
        var end = value.Length;
        while (end > 0)
        {
            var c = value[end - 1];
            var unbalanced = (c == ')' && Count(value, '(', end) < Count(value, ')', end))
                || (c == ']' && Count(value, '[', end) < Count(value, ']', end));
            if (!unbalanced && ".,;:!?'\"\u2019".IndexOf(c) < 0)
                break;
            end--;
        }
        return value[..end];
    }

    private static int Count(string value, char c, int end) => value.AsSpan(0, end).Count(c);

    private static string HostLabel(string host)
        => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
}
