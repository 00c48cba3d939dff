namespace Privabex.App.Services;

public sealed partial class PrivabexDataService
{
    /// <summary>The one undo stack of this account's session.</summary>
    public UndoService Undo { get; } = new();
}
