namespace Privabex.Sync.Parsing;

/// <summary>One piece of a displayed title: plain text, or a link with its absolute target.</summary>
public readonly record struct TitleSegment(string Text, string? Url, string? Label)
{
    /// <summary>True when the segment is a link (has an absolute target).</summary>
    public bool IsLink => Url is not null;
}
