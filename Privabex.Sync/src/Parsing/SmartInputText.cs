using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Privabex.Sync.Parsing;

/// <summary>
/// Half-open character range [Start, End) inside a string; the recognizer's common currency. A
/// struct so collecting and testing spans allocates nothing in the keystroke path.
/// </summary>
public readonly record struct TextSpan(int Start, int End)
{
    /// <summary>Length in characters.</summary>
    public int Length => End - Start;

    /// <summary>True when [Start, End) intersects [<paramref name="start"/>, <paramref name="end"/>).</summary>
    public bool Overlaps(int start, int end) => start < End && Start < end;
}

/// <summary>
/// Character classes and lexical rules shared by the smart-input recognizers, so every recognizer
/// agrees on where a word begins and ends.
/// </summary>
public static class SmartInputText
{
    /// <summary>
    /// The character class of "inside a word": a letter, combining mark or digit in any script, or
    /// an underscore.
    /// </summary>
    public const string WordClass = @"[\p{L}\p{M}\p{N}_]";

    /// <summary>The lookaround that opens the word boundary: the previous character is not a word character.</summary>
    public const string StartBoundary = @"(?<![\p{L}\p{M}\p{N}_])";

    /// <summary>
    /// The lookaround that closes the word boundary: the next character is not a word character, and
    /// an apostrophe directly before a letter does not close it either – "friday’s report" is no
    /// marker. A dangling apostrophe at the very end still closes: only an actual letter after it
    /// keeps the token open.
    /// </summary>
    public const string EndBoundary = @"(?![\p{L}\p{M}\p{N}_])(?!['\u2019]\p{L})";

    /// <summary>The gap between the words of one multi-word marker: blanks and no-break spaces only.</summary>
    public const string Gap = @"[ \t\u00A0]+";

    /// <summary>An optional gap: zero or more blanks or no-break spaces.</summary>
    public const string OptionalGap = @"[ \t\u00A0]*";

    /// <summary>True for a character inside a word: a letter or combining mark in any script, a digit, or an underscore.</summary>
    public static bool IsWordChar(char c)
    {
        if (c == '_')
            return true;
        // These categories are exactly \p{L}, \p{M} and \p{N} of WordClass, so the char checks
        // agree with the regexes. A lone surrogate half belongs to none of them and is no word
        // character.
        var category = char.GetUnicodeCategory(c);
        return category is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter or UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
            or UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber
            or UnicodeCategory.OtherNumber;
    }

    /// <summary>True for the gap inside a multi-word marker phrase: a blank or a no-break space.</summary>
    public static bool IsGapChar(char c) => c is ' ' or '\t' or '\u00A0';

    /// <summary>
    /// True for any character the tag pattern treats as whitespace: a blank, a tab, a line feed, a
    /// carriage return or a no-break space.
    /// </summary>
    public static bool IsWhitespace(char c) => c is ' ' or '\t' or '\n' or '\r' or '\u00A0';

    /// <summary>The word-start boundary as the recognizers' regexes spell it (see <see cref="StartBoundary"/>).</summary>
    public static bool HasStartBoundary(string text, int index) => index <= 0 || !IsWordChar(text[index - 1]);

    /// <summary>The word-end boundary as the recognizers' regexes spell it (see <see cref="EndBoundary"/>).</summary>
    public static bool HasEndBoundary(string text, int end)
    {
        // The end of the text always closes the word, as the lookahead does when no character
        // follows.
        if (end >= text.Length) return true;
        var c = text[end];
        if (IsWordChar(c)) return false;
        // char.IsLetter matches \p{L}. In "friday’s", end 6 sees ’ followed by s, so there is no
        // boundary; "friday’" at the very end of the text still closes.
        return !((c == '\'' || c == '\u2019') && end + 1 < text.Length && char.IsLetter(text[end + 1]));
    }

    /// <summary>
    /// Trims the characters the tag pattern treats as whitespace (see <see cref="IsWhitespace"/>).
    /// </summary>
    public static string Trim(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && IsWhitespace(text[start]))
            start++;
        while (end > start && IsWhitespace(text[end - 1]))
            end--;
        // When nothing is trimmed, the same instance is returned and no substring is allocated.
        return start == 0 && end == text.Length ? text : text.Substring(start, end - start);
    }

    /// <summary>Collapses every run of whitespace to a single blank and drops it at the edges.</summary>
    public static string CollapseWhitespace(string text)
    {
        var builder = new StringBuilder(text.Length);
        var pending = false;
        foreach (var c in text)
        {
            // A separator that leads, or directly follows one, is dropped.
            if (IsWhitespace(c)) pending = builder.Length > 0;
            else
            {
                if (pending) builder.Append(' ');
                pending = false;
                builder.Append(c);
            }
        }
        // A trailing run leaves pending set and is never flushed, so "  a \t b  " gives "a b".
        return builder.ToString();
    }

    /// <summary>The text lower-cased so that only ASCII A-Z folds (everything else unchanged, same length).</summary>
    public static string AsciiLower(string text)
    {
        var firstUpper = -1;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c >= 'A' && c <= 'Z') { firstUpper = i; break; }
        }
        // Without an ASCII capital, the original instance is returned with no allocation.
        if (firstUpper < 0)
            return text;
        return string.Create(text.Length, text, static (span, source) =>
        {
            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];
                // Folding only A-Z, one char for one, keeps every index of the result valid in the
                // source. No culture-specific mapping, such as the Turkish dotted I, applies.
                span[i] = c is >= 'A' and <= 'Z' ? (char)(c + ('a' - 'A')) : c;
            }
        });
    }

    /// <summary>
    /// Spans of the skipping tokens' whole occurrences, ordinally case-insensitive.
    /// </summary>
    public static List<TextSpan> ProtectedSpans(string text, IReadOnlyCollection<string> skipping)
    {
        var spans = new List<TextSpan>();
        if (text.Length == 0 || skipping.Count == 0)
            return spans;

        static void AddOccurrences(string text, string token, List<TextSpan> spans)
        {
            // An empty token would match at every index, so it is skipped.
            if (string.IsNullOrEmpty(token) || token.Length > text.Length)
                return;
            var from = 0;
            while (from + token.Length <= text.Length)
            {
                var occurrence = text.IndexOf(token, from, StringComparison.OrdinalIgnoreCase);
                if (occurrence < 0)
                    break;
                if (IsWholeOccurrence(text, occurrence, token))
                    spans.Add(new TextSpan(occurrence, occurrence + token.Length));
                // Advancing by one char finds overlapping occurrences ("aa" twice in "aaa"). It
                // also keeps a rejected, embedded match from hiding a later whole one.
                from = occurrence + 1;
            }
        }

        // Spans of different tokens are appended unsorted and may overlap. Overlaps scans them
        // all, so their order does not matter.
        foreach (var token in skipping)
            AddOccurrences(text, token, spans);
        return spans;
    }

    /// <summary>
    /// True when the token appears in the text as an occurrence of its own, ordinally case-insensitive.
    /// </summary>
    public static bool ContainsWholeToken(string text, string token)
    {
        if (string.IsNullOrEmpty(token) || token.Length > text.Length)
            return false;
        var from = 0;
        while (from + token.Length <= text.Length)
        {
            var occurrence = text.IndexOf(token, from, StringComparison.OrdinalIgnoreCase);
            if (occurrence < 0)
                return false;
            if (IsWholeOccurrence(text, occurrence, token))
                return true;
            from = occurrence + 1;
        }
        return false;
    }

    /// <summary>True when [<paramref name="start"/>, <paramref name="end"/>) intersects any span.</summary>
    public static bool Overlaps(List<TextSpan> spans, int start, int end)
    {
        for (var i = 0; i < spans.Count; i++)
            if (spans[i].Overlaps(start, end))
                return true;
        return false;
    }

    private static bool IsWholeOccurrence(string text, int index, string token)
    {
        var afterIndex = index + token.Length;
        // An edge decides only when the token's own edge is a word character.
        if (IsWordChar(token[0]) && index > 0 && IsWordChar(text[index - 1]))
            return false;
        if (IsWordChar(token[token.Length - 1]) && afterIndex < text.Length && IsWordChar(text[afterIndex]))
            return false;
        return true;
    }
}
