using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Privabex.App.Services.Reminders;

/// <summary>
/// Pure transformations between a <see cref="ReminderPlan"/> and the toasts the OS holds. Kept free of every platform API so the plan diffing and toast building are covered headlessly.
/// </summary>
public static class ToastSchedule
{
    /// <summary>
    /// The OS group a plan item is filed under.
    /// </summary>
    public const string GroupReminder = "reminder";

    public const string GroupSnooze = "snooze";
    public const string GroupDaily = "daily";
    public const string GroupNotice = "notice";

    /// <summary>The longest tag used as is; a longer id is digested instead so it identifies the same entry stably.</summary>
    public const int MaxTagLength = 64;

    /// <summary>Hex length of <see cref="Fingerprint"/>.</summary>
    public const int FingerprintLength = 16;

    public static string GroupFor(PlannedNotification item) => item.Kind switch
    {
        ReminderKind.Snooze => GroupSnooze,
        ReminderKind.Daily => GroupDaily,
        _ => GroupReminder,
    };

    /// <remarks>
    /// A daily summary has no task, so it keys on its <see cref="PlannedNotification.Identifier"/>. Reversible back to that identifier through <see cref="IdentifierFor"/>.
    /// </remarks>
    public static string TagFor(PlannedNotification item) => item.Kind switch
    {
        ReminderKind.Daily => item.Identifier.Replace('.', '-'),
        _ => TaskTag(item.Payload.TaskId ?? item.Identifier),
    };

    /// <summary>
    /// A 65-character id becomes 32 lowercase hex characters; an id of 64 or fewer is used as is,
    /// so it stays reversible through IdentifierFor.
    /// </summary>
    public static string TaskTag(string taskId) =>
        taskId.Length > MaxTagLength ? Digest(taskId, hexLength: 32) : taskId;

    /// <summary>
    /// Inverts TagFor only while a daily identifier holds no '-' of its own and a task tag was not
    /// digested.
    /// </summary>
    public static string IdentifierFor(string group, string tag) => group switch
    {
        GroupSnooze => PlannedNotification.SnoozeId(tag),
        GroupDaily => tag.Replace('-', '.'),
        _ => PlannedNotification.ReminderId(tag),
    };

    /// <summary>
    /// Everything the built toast embeds, including its delivery time. Fingerprinting these, rather than the record identifier alone, is what lets a title edited in place withdraw and rebuild its toast and a removed snooze action take effect: the id of a reminder does not change when it is edited, so a same-id check alone would let a stale toast stand.
    /// </summary>
    public static string Fingerprint(PlannedNotification item) => Digest(
        string.Join(
            '\x1F',
            item.Kind,
            item.Title,
            item.Body,
            item.CanComplete,
            item.CanSnooze,
            item.Payload.Encode(null),
            item.FireAt.UtcTicks),
        FingerprintLength);

    /// <summary>The OS entries to withdraw, the plan items to add, and the plan items the OS already holds.</summary>
    public sealed record Diff(
        IReadOnlyList<Scheduled> Remove,
        IReadOnlyList<PlannedNotification> Add,
        IReadOnlyList<PlannedNotification> Keep);

    /// <summary>
    /// One toast the OS still holds, as plain data, so the reconciliation is tested with no platform object in sight.
    /// </summary>
    public sealed record Scheduled(string Group, string Tag, string Id, DateTimeOffset DeliveryTime);

    public static Diff Reconcile(IEnumerable<Scheduled> scheduled, ReminderPlan plan, DateTimeOffset now)
    {
        // The dictionary alone has no order, so wantedOrder records first appearance to emit
        // additions in plan order.
        Dictionary<(string Group, string Tag), PlannedNotification> wanted = [];
        List<(string Group, string Tag)> wantedOrder = [];

        // A device with notifications turned off must hold nothing, so nothing is wanted and every held toast is withdrawn.
        if (!plan.DeviceOff)
        {
            foreach (PlannedNotification item in plan.Items)
            {
                // Badge-only items have no toast, items built at delivery and silent items stay out, and an item due at or before now is not re-added; a held toast for it is withdrawn below, since nothing wants it.
                if (item.Kind == ReminderKind.BadgeOnly || item.BuiltAtDelivery || item.Silent || item.FireAt <= now)
                {
                    continue;
                }
                (string Group, string Tag) key = (GroupFor(item), TagFor(item));

                if (!wanted.ContainsKey(key))
                {
                    wantedOrder.Add(key);
                }

                // A later item with the same key replaces the earlier one and keeps its position.
                wanted[key] = item;
            }
        }

        List<Scheduled> remove = [];
        List<PlannedNotification> keep = [];

        // A held entry that no wanted key matches, including one from another group such as
        // notices, is withdrawn here.
        foreach (Scheduled entry in scheduled)
        {
            (string Group, string Tag) key = (entry.Group, entry.Tag);

            // A held toast is kept only when its id matches the wanted item's fingerprint,
            if (wanted.TryGetValue(key, out PlannedNotification? match)

                && string.Equals(entry.Id, Fingerprint(match), StringComparison.Ordinal)

                // and its delivery time is unchanged; otherwise it is withdrawn and replaced.
                && entry.DeliveryTime == match.FireAt)
            {
                // Removing the matched key leaves only unheld items for the add pass, and a second
                // held entry with the same key is then withdrawn as a duplicate.
                wanted.Remove(key);
                keep.Add(match);
            }
            else
            {
                remove.Add(entry);
            }
        }

        // Wanted entries not already held by the OS, in plan order.
        List<PlannedNotification> add = new(wanted.Count);

        // Keys consumed by a kept match are skipped by TryGetValue.
        foreach ((string Group, string Tag) key in wantedOrder)
        {
            if (wanted.TryGetValue(key, out PlannedNotification? item))
            {
                add.Add(item);
            }
        }

        return new Diff(remove, add, keep);
    }

    public static string BuildXml(PlannedNotification item)
    {
        StringBuilder xml = new StringBuilder()
            .Append("<toast activationType=\"foreground\" launch=\"").Append(Escape(item.Payload.Encode("open"))).Append("\">")
            .Append("<visual><binding template=\"ToastGeneric\">")
            .Append("<text>").Append(Escape(item.Title)).Append("</text>")
            .Append("<text>").Append(Escape(item.Body)).Append("</text>")
            .Append("</binding></visual>");

        // An empty actions element is left out entirely when neither action applies.
        if (item.CanComplete || item.CanSnooze)
        {
            xml.Append("<actions>");

            if (item.CanComplete)
            {
                AppendAction(xml, label: "Complete", arguments: item.Payload.Encode("complete"));
            }

            if (item.CanSnooze)
            {
                // The snooze argument reuses the snooze group name as its verb, so both must stay
                // equal.
                AppendAction(xml, label: "Snooze 15 min", arguments: item.Payload.Encode(GroupSnooze));
            }

            xml.Append("</actions>");
        }

        return xml.Append("</toast>").ToString();
    }

    public static string BuildNoticeXml(string title, string body) =>
        new StringBuilder()
            .Append("<toast activationType=\"foreground\">")
            .Append("<visual><binding template=\"ToastGeneric\">")
            .Append("<text>").Append(Escape(title)).Append("</text>")
            .Append("<text>").Append(Escape(body)).Append("</text>")
            .Append("</binding></visual></toast>")
            .ToString();

    static void AppendAction(StringBuilder xml, string label, string arguments) =>

        // background activation keeps an action from stealing foreground focus from whatever app the user is in.
        xml.Append("<action activationType=\"background\" content=\"").Append(Escape(label)).Append("\" arguments=\"").Append(Escape(arguments)).Append("\"/>");

    /// <summary>
    /// Takes the leading hexLength characters of the 64-character SHA-256 hex, so hexLength must
    /// not exceed 64.
    /// </summary>
    static string Digest(string text, int hexLength) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, hexLength).ToLowerInvariant();

    static string Escape(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        // Task titles are free text and this XML is built as a string; every control character other than tab is replaced with a space before the markup is escaped, so a title cannot make the toast XML invalid.
        StringBuilder? sanitised = null;

        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];

            // Only the first replacement copies the string; text with no control characters is
            // escaped without allocation.
            if (c < ' ' && c != '\t')
            {
                sanitised ??= new StringBuilder(raw);
                sanitised[i] = ' ';
            }
        }

        // SecurityElement.Escape covers the five XML special characters, which keeps quotes inside
        // attribute values valid.
        return SecurityElement.Escape(sanitised?.ToString() ?? raw) ?? string.Empty;
    }
}
