/*
 * Immutable record pairing a TLTask with a TaskGone flag; equality compares both.
 */
using Privabex.Sync.Models;

namespace Privabex.App.Services.Reminders
{
    public sealed record ReminderOpenRequest(TLTask Task, bool TaskGone);
}
