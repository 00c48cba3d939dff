namespace Privabex.Sync.Models;

/// <summary>A note, in the owner's notes or inside the shared tree it belongs to.</summary>
public sealed class TLNote
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? ProjectId { get; set; }
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public string? CreatedBy { get; set; }
}
