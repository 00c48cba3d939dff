using System.Collections.Generic;

namespace Privabex.App.Services;

/// <summary>One keyword row in the smart input bar's reference card.</summary>
/// <param name="Keyword">The keyword as the user types it (e.g. <c>today</c>,
/// <c>every monday</c>), or an example (e.g. <c>every 2 days</c>).</param>
/// <param name="Description">The user-visible meaning of <paramref name="Keyword"/>.</param>
public sealed record SmartInputReferenceRow(string Keyword, string Description);

/// <summary>One section in the smart input bar's reference card.</summary>
/// <param name="Emoji">The section's emoji (e.g. <c>📅</c>).</param>
/// <param name="Title">The section's heading (e.g. "Dates", "Times").</param>
/// <param name="Rows">Every keyword row in this section, in display order.</param>
public sealed record SmartInputReferenceSection(string Emoji, string Title, IReadOnlyList<SmartInputReferenceRow> Rows);

/// <summary>One tip in the smart input bar's reference card.</summary>
/// <param name="Emoji">The tip's emoji prefix (e.g. <c>💡</c>).</param>
/// <param name="Text">The tip's body copy.</param>
public sealed record SmartInputTip(string Emoji, string Text);
