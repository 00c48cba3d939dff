using Privabex.Sync.Models;

namespace Privabex.Sync.Parsing;

/// <summary>What kind of phrase a chip stands for.</summary>
public enum NLChipCategory
{
    Date,
    Time,
    Priority,
    Project,
    Recurring,
}

/// <summary>
/// One phrase the parser consumed: its display (<see cref="Emoji"/> + <see cref="Label"/>) and the
/// exact source text (<see cref="MatchedText"/>) it was read from.
/// </summary>
public sealed record NLChip(NLChipCategory Category, string Emoji, string Label, string MatchedText);

/// <summary>
/// A parsed input line: the title left once the consumed phrases are gone, the fields they set and
/// one chip per phrase, in the order they stand in the text.
/// </summary>
public sealed class NLParseResult
{
    public string Title { get; set; } = string.Empty;
    public DateTimeOffset? DueDate { get; set; }

    /// <summary>Stored form, <c>HH:mm</c> 24-hour.</summary>
    public string? DueTime { get; set; }
    public TaskPriority? Priority { get; set; }
    public RecurringRule? RecurringRule { get; set; }

    /// <summary>The <c>#tag</c> text without its <c>#</c>; empty while only the <c>#</c> is typed, null without a tag.</summary>
    public string? ProjectQuery { get; set; }
    public List<NLChip> Chips { get; set; } = new();

    /// <summary>True when the parser read anything from the line.</summary>
    public bool HasNLContent => Chips.Count > 0;
}
