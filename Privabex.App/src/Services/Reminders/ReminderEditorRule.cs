namespace Privabex.App.Services.Reminders;

/// <summary>One row of the editor's option list: what gets saved, and the words shown.</summary>
public sealed record ReminderChoice(int Minutes, string Label);

/// <summary>
/// What the reminder editor offers and how what it shows relates to what is saved — the one
/// rule every platform editor obeys, so choosing no reminder, an account default, a timed
/// lead or "no reminder time" means the same thing everywhere.
/// </summary>
/// <remarks>
/// Rules for the value itself live in <see cref="ReminderSettings"/>
/// (<c>IsStorableMinutes</c>, <c>ResolveDefaultMinutes</c>); this type owns only what the
/// editors share: the offered choices and how the <em>shown</em> value is computed.
/// </remarks>
public static class ReminderEditorRule
{
	/// <summary>
	/// Must stay ascending: Choices inserts an off-list shown value before the first lead larger
	/// than it.
	/// </summary>
	private static readonly int[] TimedLeads = [0, 5, 15, 30, 60];

	/// <summary>
	/// The options shown for a task with a time of day: None, at the time, 5/15/30/60 minutes
	/// before, and — when the shown value is none of those but is positive (e.g. 45) — that
	/// value itself, so opening and re-saving a task neither changes nor drops it. For an
	/// untimed task: just None and "no reminder time".
	/// </summary>
	public static IReadOnlyList<ReminderChoice> Choices(bool timed, int shownMinutes, bool use24Hour)
	{
		// -1 is the stored value for no reminder; 0 means at the time when timed, and "no reminder
		// time" when untimed.
		var choices = new List<ReminderChoice> { new(-1, "None") };
		if (!timed)
		{
			choices.Add(new(0, ReminderContent.UntimedChoiceLabel(use24Hour)));
			return choices;
		}

		bool shownPresent = false;
		foreach (int lead in TimedLeads)
		{
			// A stored value above a standard lead (but below the next, e.g. 45 between
			// 30 and 60) must appear at its rank, not pile onto the end.
			if (!shownPresent && shownMinutes > 0 && shownMinutes < lead)
			{
				choices.Add(new(shownMinutes, ReminderContent.TimedChoiceLabel(shownMinutes)));
				shownPresent = true;
			}

			if (lead == shownMinutes)
				shownPresent = true;
			choices.Add(new(lead, ReminderContent.TimedChoiceLabel(lead)));
		}

		if (!shownPresent && shownMinutes > 0)
			choices.Add(new(shownMinutes, ReminderContent.TimedChoiceLabel(shownMinutes)));
		return choices;
	}

	/// <summary>
	/// What the editor shows for a task. A task that just gained a time of day shows the
	/// account default from that moment — never the "no reminder" that was saved without a
	/// time. Otherwise a timed task shows its storable saved value or the account default,
	/// and an untimed task shows None or "no reminder time".
	/// </summary>
	public static int Shown(int? storedMinutes, bool timed, int accountDefaultMinutes, bool hadTime = true)
	{
		// Time of day just added → the account default, not a stored "no reminder".
		if (MinutesWhenTimeAdded(storedMinutes, hadTime, timed, accountDefaultMinutes) is { } added)
			return added;
		// A stored value that is not storable is ignored and falls back to the default or None.
		int? stored = storedMinutes is { } s && ReminderSettings.IsStorableMinutes(s) ? s : null;
		if (timed)
			return stored ?? accountDefaultMinutes;
		// An untimed task collapses every storable non-negative value to 0, the "no reminder time"
		// choice.
		if (stored is null or < 0)
			return -1;
		return 0;
	}

	/// <summary>
	/// The <c>reminderMinutes</c> value a save writes: the person's choice when they changed
	/// it; otherwise only the value from a newly added time of day (or nothing), so an
	/// untouched editor leaves the stored value alone.
	/// </summary>
	public static int? ValueToWrite(bool changedByPerson, int chosenMinutes, int? timeAddedMinutes = null) =>
		!changedByPerson ? timeAddedMinutes : chosenMinutes;

	/// <summary>
	/// The resolved account-default minutes for a task that had no time, now has one, and
	/// stored "no reminder" (-1); null in every other case, or when the default resolves to
	/// no reminder.
	/// </summary>
	public static int? MinutesWhenTimeAdded(int? storedMinutes, bool hadTime, bool timed, int accountDefaultMinutes)
	{
		if (hadTime || !timed || storedMinutes != -1)
			return null;
		int resolved = ReminderSettings.ResolveDefaultMinutes(accountDefaultMinutes);
		// A default that resolves to no reminder yields null, so Shown falls through to its normal
		// rules.
		return resolved != -1 ? resolved : null;
	}
}
