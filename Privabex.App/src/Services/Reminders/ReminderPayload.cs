using System.Globalization;
using System.Text;

namespace Privabex.App.Services.Reminders;

/// <summary>
/// Identifies the task and tree a notification refers to, carried in the
/// notification's user info. The tree id is the shared project id, or
/// <see cref="PersonalTree"/> for personal lists. The account id routes an
/// action back to the account that owns the task.
/// </summary>
public sealed record ReminderPayload(ReminderKind Kind, string TaskId,
    string TreeId, long FireAtMs, string AccountId, int? Slot = null)
{
    /// <summary>The tree id used for a personal (non shared) list.</summary>
    public const string PersonalTree = "personal";

    /// <summary>When the notification fires, as an instant.</summary>
    public DateTimeOffset FireAt => DateTimeOffset.FromUnixTimeMilliseconds(FireAtMs);

    /// <summary>The shared project id, or null when the task is personal.</summary>
    public string? SharedProjectId =>
        string.IsNullOrEmpty(TreeId) || TreeId == PersonalTree ? null : TreeId;

    /// <summary>Renders the payload as a compact query string for the platform notification.</summary>
    public string Encode(string? action = null)
    {
        var text = new StringBuilder();
        if (!string.IsNullOrEmpty(action)) Append(text, "action", action);
        Append(text, "kind", KindName(Kind));
        // Empty optional fields are left out, so they decode as null rather than as an empty
        // string.
        if (!string.IsNullOrEmpty(TaskId)) Append(text, "taskId", TaskId);
        if (!string.IsNullOrEmpty(TreeId)) Append(text, "treeId", TreeId);
        Append(text, "fireAt", FireAtMs.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(AccountId)) Append(text, "accountId", AccountId);
        // Numbers use the invariant culture so TryDecode reads them back the same on any device
        // locale.
        if (Slot is { } slot) Append(text, "slot", slot.ToString(CultureInfo.InvariantCulture));
        return text.ToString();
    }

    /// <summary>
    /// Reads a payload written by <see cref="Encode"/>. Returns false when
    /// the text carries none or cannot be read.
    /// </summary>
    public static bool TryDecode(string text, out ReminderPayload? payload, out string? action)
    {
        payload = null;
        action = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        string? kind = null, taskId = null, treeId = null, account = null;
        long? fireAt = null;
        int? slot = null;

        foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            // Pairs without '=' or with an empty key are skipped, not treated as a failure.
            if (separator <= 0) continue;
            string key = pair[..separator];
            string value;
            // A malformed escape rejects the whole text, since Encode never writes one.
            try { value = Uri.UnescapeDataString(pair[(separator + 1)..]); }
            catch (UriFormatException) { return false; }

            switch (key)
            {
                case "action": action = value; break;
                case "kind": kind = value; break;
                case "taskId": taskId = value; break;
                case "treeId": treeId = value; break;
                case "accountId": account = value; break;
                // A fireAt or slot that fails to parse is ignored, so a bad fireAt ends as a
                // missing one below.
                case "fireAt" when long.TryParse(value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var epoch): fireAt = epoch; break;
                case "slot" when int.TryParse(value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var parsed): slot = parsed; break;
            }
        }

        var decodedKind = kind switch
        {
            "reminder" => ReminderKind.Reminder,
            "snooze" => ReminderKind.Snooze,
            "daily" => ReminderKind.Daily,
            _ => (ReminderKind?)null,
        };
        // A payload needs a known kind and a parseable fireAt; unknown kinds and bad numbers fail
        // the whole decode rather than defaulting.
        if (decodedKind is not { } parsedKind ||
            fireAt is not { } parsedFireAt) return false;
        // Daily summaries carry no task, so only they may omit taskId; TaskId, TreeId and
        // AccountId may still be null on the result despite their non-nullable types.
        if (parsedKind != ReminderKind.Daily && string.IsNullOrEmpty(taskId))
            return false;

        payload = new ReminderPayload(parsedKind, taskId!, treeId!, parsedFireAt,
            account!, slot);
        return true;
    }

    /// <summary>
    /// Any kind without its own name is written as "reminder", which decodes as Reminder.
    /// </summary>
    private static string KindName(ReminderKind kind) => kind switch
    {
        ReminderKind.Snooze => "snooze",
        ReminderKind.Daily => "daily",
        _ => "reminder",
    };

    private static void Append(StringBuilder text, string key, string value)
    {
        if (text.Length > 0) text.Append('&');
        // Escaping keeps '&' and '=' inside values from splitting pairs; for example "a&b" is
        // written as "a%26b".
        text.Append(key).Append('=').Append(Uri.EscapeDataString(value));
    }
}
