namespace Privabex.App.Services;

/// <summary>
/// One tip line: its symbol and copy.
/// </summary>
public sealed record EmptyStateTip(string Glyph, string Text);
