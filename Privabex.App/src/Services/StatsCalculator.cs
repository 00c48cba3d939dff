using Privabex.Sync.Models;
using Privabex.Sync.Sync;

namespace Privabex.App.Services;

/// <summary>
/// The streak rules (<see cref="StreakRules"/>) as ops: the updated <c>streak</c> document is
/// written whole, as a Set on its single doc; <c>null</c> when the rules change nothing.
/// </summary>
public static class StatsCalculator
{
    /// <summary>The <c>streak</c> collection name.</summary>
    public const string StreakCollection = "streak";

    /// <summary>The single streak document id.</summary>
    public const string StreakDocId = "streak";

    /// <summary>The streak after a completion at <paramref name="now"/> (device-local day).</summary>
    public static SyncOp? StreakOnCompletionOp(StreakData? streak, DateTimeOffset now) =>
        SetOp(StreakRules.OnCompletion(streak, now.LocalDateTime.Date, StreakRules.IanaZoneId(), now));

    /// <summary>The decayed streak on app open, when the recorded one has lapsed.</summary>
    public static SyncOp? StreakResetOnOpenOp(StreakData? streak, DateTimeOffset now) =>
        SetOp(StreakRules.OnOpen(streak, now.LocalDateTime.Date, now));

    private static SyncOp? SetOp(StreakData? updated) =>
        updated is null ? null : SyncOp.ForModel(StreakCollection, StreakDocId, SyncOpType.Set, updated);
}
