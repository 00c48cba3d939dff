using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BravelyAccount.Diagnostics;

/// <summary>The single owner of the device-local crash-report consent: load,
/// default, first-launch disclosure, persist, and the per-process opt-out. One record, one
/// key; last write wins.</summary>
public sealed partial class ErrorTelemetryConsent
{
    private readonly IBravelyStorage storage;
    /// <summary>
    /// Single permit and not reentrant: methods named Locked or InGate expect the caller to hold it
    /// already, and calling LoadAsync or RecordChoiceAsync from inside the gate would wait forever.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Renaming this key leaves records stored under the old key unread, so every device would
    /// start from defaults again.
    /// </summary>
    private const string StorageKey = "error_telemetry_consent.v1";

    internal ErrorTelemetryConsent(IBravelyStorage storage)
    {
        this.storage = storage;
    }

    /// <summary>The consent toggle label.</summary>
    public const string ToggleLabel = "Send anonymous error reports automatically";

    /// <summary>The consent settings-section helper line, parameterized by the app's plural
    /// attachment noun.</summary>
    public static string HelperText(string appNoun)
    {
        // appNoun is inserted as given, so pass the plural form.
        return $"When something goes wrong, a brief technical summary is sent to help us improve the app. " +
               $"It includes only error types, app version, and OS version. " +
               $"No personal information, {appNoun} contents, or user data is ever included.";
    }

    /// <summary>True when reports may be sent. An unreadable record reads as disabled.</summary>
    public async Task<bool> IsEnabledAsync(CancellationToken ct = default)
    {
        // A failed read gives (false, false), so this answers false and reports stay off.
        return (await ReadForTelemetryAsync(ct).ConfigureAwait(false)).enabled;
    }

    /// <summary>True when the stored consent record could not be read.</summary>
    public async Task<bool> IsUnreadableAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only whether the read throws counts; the bytes are discarded. Cancellation is not
            // caught and propagates.
            await storage.GetSecretAsync(StorageKey, ct).ConfigureAwait(false);
            return false;
        }
        catch (BravelyStorageUnreadableException)
        {
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Other read failures degrade to false.
            return false;
        }
        finally { gate.Release(); }
    }

    internal async Task<(bool enabled, bool proven)> ReadForTelemetryAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var record = await LoadLockedAsync(ct).ConfigureAwait(false);
            // proven is true only when a record was actually read, so callers can tell a real
            // "off" from a failed read.
            return (record.Enabled && !disabledForProcess, true);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return (false, false); // fail closed on a retryably unreadable record
        }
        finally { gate.Release(); }
    }

    /// <summary>True once the first-launch opt-out note is presented.</summary>
    public async Task<bool> IsOptOutShownAsync(CancellationToken ct = default)
    {
        return (await LoadAsync(ct).ConfigureAwait(false)).OptOutShown;
    }

    /// <summary>True once this device's region has been sampled once.</summary>
    public async Task<bool> IsRegionResolvedAsync(CancellationToken ct = default)
    {
        return (await LoadAsync(ct).ConfigureAwait(false)).RegionResolved;
    }

    /// <summary>True when the resolved region needs the opt-in note.</summary>
    public async Task<bool> IsEuRegionAsync(CancellationToken ct = default)
    {
        return (await LoadAsync(ct).ConfigureAwait(false)).EuRegion;
    }

    /// <summary>True once the EU opt-in dialog has been offered and dismissed.</summary>
    public async Task<bool> IsEuOptInShownAsync(CancellationToken ct = default)
    {
        return (await LoadAsync(ct).ConfigureAwait(false)).OptInEuShown;
    }

    /// <summary>Persist one successful region lookup: RegionResolved, the EU flag, and the
    /// matching enabled state. A load failure or a lost compare-and-update persists nothing.</summary>
    public async Task ResolveRegionAsync(GeoResult geoResult, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Note the latest choice before the load; a choice landing meanwhile owns the state.
            long choiceBefore;
            // Every recorded choice increments latestChoice, so a changed value after the write
            // means a user choice landed during the lookup.
            lock (choiceLock) { choiceBefore = latestChoice; }
            ConsentRecord record;
            bool existed;
            byte[]? priorBytes;
            try
            {
                (record, existed, priorBytes) = await LoadWithAbsenceLockedAsync(ct).ConfigureAwait(false);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return; // unreadable: nothing persisted
            }
            // A resolved region is pinned and never changes the state again.
            if (record.RegionResolved) return;
            record.EuRegion = geoResult.Eu;
            record.RegionResolved = true;
            // Only an existing record has its enabled state set by region, and only the EU turns it
            // off until the opt-in. An absent record keeps the defaults it loaded with.
            if (existed && geoResult.Eu)
            {
                record.Enabled = false;
                record.OptInEuShown = false;
            }

            // Latched before the write, so a disabled result stops reports even if the
            // compare-and-update below loses.
            if (!record.Enabled) disabledForProcess = true;

            // Skip the write when the stored value changed between the load and here.
            var encoded = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record, ConsentJsonContext.Default.ConsentRecord));
            // Writes only if the stored bytes still equal priorBytes. A lost race returns without
            // writing and without noting a marker.
            if (!await StorageTransaction.TryCompareAndUpdateAsync(
                storage, new Dictionary<string, byte[]?> { [StorageKey] = priorBytes },
                new Cas<KeyValuePair<string, byte[]>>(new KeyValuePair<string, byte[]>(StorageKey, encoded)), ct).ConfigureAwait(false))
            {
                return;
            }
            NoteConsentRecorded();
            // A choice that landed mid-lookup owns the state.
            lock (choiceLock) { if (latestChoice == choiceBefore && optOutsWaiting == 0) disabledForProcess = !record.Enabled; }
        }
        finally { gate.Release(); }
    }

    /// <summary>The single arming rule behind both the row toggle and one-time dialog: an
    /// unshown note must show BEFORE an off change persists. A NeedsOptOutNote result means
    /// nothing was written — show the note, then confirm or keep.</summary>
    public async Task<ConsentToggleResult> TryRequestOptOutAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ConsentRecord record;
            // setAsideUnreadable is false, so an unreadable record surfaces here as its own
            // exception instead of reading as defaults.
            try { (record, _, _) = await LoadWithAbsenceLockedAsync(ct, forUserChoice: true, setAsideUnreadable: false).ConfigureAwait(false); }
            catch (BravelyStorageUnreadableException) when (!ct.IsCancellationRequested)
            {
                // With no readable record, turning off is written at once without the note, since
                // off is the fail-closed direction.
                await RecordChoiceInGateAsync(optOut: true, a => a.Enabled = false, ct).ConfigureAwait(false);
                return ConsentToggleResult.Updated;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return ConsentToggleResult.NeedsOptOutNote; // fail-closed: surface the note, never throw
            }
            // Already off: nothing to write.
            if (!record.Enabled) return ConsentToggleResult.Updated;
            if (record.OptOutShown)
            {
                await RecordChoiceInGateAsync(optOut: true, a => a.Enabled = false, ct).ConfigureAwait(false);
                return ConsentToggleResult.Updated;
            }
            return ConsentToggleResult.NeedsOptOutNote;
        }
        finally { gate.Release(); }
    }

    /// <summary>The EU opt-in note is offered exactly once per device and touches nothing
    /// when not pending.</summary>
    public async Task<ConsentToggleResult> TryRequestEuOptInAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var record = await LoadLockedAsync(ct, forUserChoice: true).ConfigureAwait(false);
            // Never pending when not EU — not shown, nothing written.
            if (!record.EuRegion) return ConsentToggleResult.Updated;
            if (!record.OptInEuShown)
            {
                // Marked shown before the dialog appears, so the offer is made once even if the
                // app exits before confirm or dismiss.
                await RecordChoiceInGateAsync(optOut: false, a => a.OptInEuShown = true, ct).ConfigureAwait(false);
                return ConsentToggleResult.NeedsEuOptInNote;
            }
            return ConsentToggleResult.Updated;
        }
        finally { gate.Release(); }
    }

    /// <summary>Persist one explicit enable from the one-time EU opt-in confirm.</summary>
    public Task ConfirmEuOptInAsync(CancellationToken ct = default)
        => RecordChoiceAsync(optOut: false, a => { a.Enabled = true; a.OptInEuShown = true; }, ct);

    /// <summary>Persist one off from the one-time EU opt-in dismiss.</summary>
    public Task DismissEuOptInAsync(CancellationToken ct = default)
        => RecordChoiceAsync(optOut: true, a => { a.Enabled = false; a.OptInEuShown = true; }, ct);

    /// <summary>Confirm after the dialog, then persist one explicit off.</summary>
    public Task ConfirmOptOutAsync(CancellationToken ct = default)
    {
        // Also marks the note shown, so a later opt-out writes directly.
        return RecordChoiceAsync(optOut: true, a => { a.Enabled = false; a.OptOutShown = true; }, ct);
    }

    /// <summary>Record that the opt-out note was shown while keeping reports on.</summary>
    public Task KeepEnabledAsync(CancellationToken ct = default)
    {
        return RecordChoiceAsync(optOut: false, a => a.OptOutShown = true, ct);
    }

    /// <summary>Persist one explicit enable.</summary>
    public Task EnableAsync(CancellationToken ct = default)
    {
        return RecordChoiceAsync(optOut: false, a => a.Enabled = true, ct);
    }

    private async Task<ConsentRecord> LoadAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await LoadLockedAsync(ct).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private async Task<ConsentRecord> LoadLockedAsync(CancellationToken ct, bool forUserChoice = false)
    {
        return (await LoadWithAbsenceLockedAsync(ct, forUserChoice).ConfigureAwait(false)).Item1;
    }

    /// <summary>Whether a marker records that consent was written on this device.</summary>
    private enum MarkerStatus { NotRecorded = 0, Recorded = 1, Unknown = 2 }

    /// <summary>When this returns false, absence is never confirmed.</summary>
    internal Func<bool>? Initialized { get; init; }

    /// <summary>Per-process: any opt-out has been recorded this boot — telemetry stays off
    /// even if the write then fails.</summary>
    internal bool IsDisabledForProcess => disabledForProcess;

    /// <summary>Sequence number of the latest recorded choice.</summary>
    private long latestChoice;
    /// <summary>
    /// Counts opt-outs still waiting for the gate. While it is above zero, no landing or lookup may
    /// clear the latch.
    /// </summary>
    private int optOutsWaiting;

    /// <summary>Guards the choice sequence, the waiting opt-outs and the process latch.</summary>
    private readonly object choiceLock = new();
    /// <summary>
    /// A separate key, so the probe never overwrites the consent record.
    /// </summary>
    internal const string AbsenceProbeKey = "error_telemetry_consent.probe.v1";

    private volatile bool disabledForProcess;

    /// <summary>Absence confirmed by a probe since the last recorded choice.</summary>
    private volatile bool absenceConfirmed;

    /// <summary>Confirm absence with a single-use probe write and read-back; only a proven
    /// result counts.</summary>
    private async Task<bool> AbsenceConfirmedLockedAsync(CancellationToken ct)
    {
        // With no initialization, a marker present, or a marker state unknown, absence is never
        // confirmed, and defaults cannot be reopened over an earlier choice.
        if (Initialized?.Invoke() == false) return false;
        if (MarkerState() != MarkerStatus.NotRecorded) return false;

        // Cached until NoteConsentRecorded resets it.
        if (absenceConfirmed) return true;
        // 16 fresh CSPRNG bytes.
        var probe = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        Exception? thrown = null;
        bool confirmed;
        try
        {
            await storage.SetSecretAsync(AbsenceProbeKey, probe, ct).ConfigureAwait(false);
            var read = await storage.GetSecretAsync(AbsenceProbeKey, ct).ConfigureAwait(false);
            // Absence counts only when the probe reads back byte for byte (storage really works)
            // and the consent key then reads as null.
            confirmed = read != null && read.AsSpan().SequenceEqual(probe)
                     && (await storage.GetSecretAsync(StorageKey, ct).ConfigureAwait(false)) == null;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            confirmed = false;
        }
        catch (Exception e)
        {
            // Cancellation is held and rethrown after the probe is removed, keeping its original
            // stack trace.
            thrown = e; // cancellation: the cleanup still runs below
            confirmed = false;
        }

        // Removal is idempotent; a failure here is swallowed.
        try { await storage.RemoveSecretAsync(AbsenceProbeKey, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception) { }
        if (thrown != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(thrown).Throw();
        }
        if (!confirmed) return false;
        absenceConfirmed = true;
        return true;
    }

    /// <summary>Test seam: the path an adapter/test injects so Recorded markers read
    /// back (and FileNotFound reads as NotRecorded). Null keeps the no-port behavior.</summary>
    internal Func<string?>? RecordedMarkerPath { get; init; }

    private MarkerStatus MarkerState()
    {
        // With no marker path, the marker cannot rule absence out, and the probe alone decides.
        if (RecordedMarkerPath == null) return MarkerStatus.NotRecorded;
        var path = RecordedMarkerPath();
        if (path == null) return MarkerStatus.Unknown;
        try
        {
            // An access or IO error counts as recorded, so an unreadable marker never lets
            // defaults replace an earlier choice.
            File.GetAttributes(path); // NOT File.Exists — absent only on FileNotFound
            return MarkerStatus.Recorded;
        }
        catch (FileNotFoundException) { return MarkerStatus.NotRecorded; }
        catch (DirectoryNotFoundException) { return MarkerStatus.NotRecorded; }
        catch (Exception) { return MarkerStatus.Recorded; } // an unreadable marker counts as recorded
    }

    /// <summary>Write the durable device marker once a choice is recorded.</summary>
    private void NoteConsentRecorded()
    {
        // A record now exists, so a cached absence no longer holds.
        absenceConfirmed = false;
        var recordedPath = RecordedMarkerPath?.Invoke();
        if (recordedPath == null) return;
        try
        {
            // Only the marker's existence is checked; its content is never read. A failed write is
            // swallowed and the consent write still counts.
            if (File.Exists(recordedPath)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(recordedPath)!);
            File.WriteAllText(recordedPath, "1");
        }
        catch (Exception) { }
    }

    /// <summary>Load-modify-write serialized under the gate, then latch a successful off.
    /// An opt-out latches before any await, so telemetry stops at once.</summary>
    private async Task RecordChoiceAsync(bool optOut, Action<ConsentRecord> change, CancellationToken ct)
    {
        var waiting = false;
        if (optOut)
        {
            lock (choiceLock)
            {
                optOutsWaiting++;
                // Set before waiting on the gate, so reports stop while earlier writes are still
                // queued.
                disabledForProcess = true; // before any await: the in-flight attempt stops now
            }
            waiting = true;
        }
        try
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                long choice;
                lock (choiceLock)
                {
                    if (waiting) optOutsWaiting--;
                    waiting = false;
                    if (optOut) disabledForProcess = true;
                    // Incrementing here makes any region lookup that began earlier skip its latch
                    // update.
                    choice = ++latestChoice; // queued choices win over a concurrent region resolution
                }
                await RecordChoiceLockedAsync(choice, change, ct).ConfigureAwait(false);

                return;
            }
            finally { gate.Release(); }
        }
        finally
        {
            // Reached when the gate wait is cancelled. The count is undone but the latch stays
            // set.
            if (waiting) lock (choiceLock) optOutsWaiting--;
        }
    }

    /// <summary>Records a choice while the caller already holds the gate.</summary>
    private Task RecordChoiceInGateAsync(bool optOut, Action<ConsentRecord> change, CancellationToken ct)
    {
        long choice;
        lock (choiceLock)
        {
            if (optOut) disabledForProcess = true;
            choice = ++latestChoice;
        }
        return RecordChoiceLockedAsync(choice, change, ct);
    }

    private async Task RecordChoiceLockedAsync(long choice, Action<ConsentRecord> change, CancellationToken ct)
    {
        var b = storage as BoundedStorage;
        var landing = b != null
            ? b.Keep(store => WriteChoiceAsync(store, change))
            : WriteChoiceAsync(storage, change);
        // If the caller stops waiting, this continuation still applies the landed record. When the
        // inline path below also runs, both apply the same result, and the second marker write
        // returns early.
        landing.ContinueWith(landed => OnChoiceLanded(choice, landed.Result),
            CancellationToken.None,
            TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        try
        {
            var recorded = b != null ? await b.WaitKeptAsync(landing, ct).ConfigureAwait(false) : await landing.ConfigureAwait(false);
            OnChoiceLanded(choice, recorded);
        }
        catch (BravelyStorageUnavailableException) when (!landing.IsFaulted && !landing.IsCanceled)
        {
            // The write keeps running; its continuation applies the landed record.
        }
    }

    private void OnChoiceLanded(long choice, ConsentRecord landed)
    {
        // Only the newest choice, with no opt-out queued, sets the latch. Example: choice 3
        // enables and choice 4 opts out while queued. Choice 3 landing sees latestChoice 4 and
        // optOutsWaiting 1, so the latch stays set.
        lock (choiceLock) { if (latestChoice == choice && optOutsWaiting == 0) disabledForProcess = !landed.Enabled; }
        NoteConsentRecorded();
    }

    private static async Task<ConsentRecord> WriteChoiceAsync(IBravelyStorage store, Action<ConsentRecord> change)
    {
        byte[]? bytes;
        // CancellationToken.None: once started, the write finishes even if the caller cancels.
        try { bytes = await store.GetSecretAsync(StorageKey, CancellationToken.None).ConfigureAwait(false); }
        catch (BravelyStorageUnreadableException)
        {
            // The user already chose: set the undecodable bytes aside before writing,
            // so a restart cannot reopen defaults over the chosen value.
            if (store is SuccessorView successorView)
            {
                var outcome = await successorView.SetAsideOrSupersedeAsync(new Cas<string>(StorageKey), CancellationToken.None).ConfigureAwait(false);
                // If nothing was set aside or superseded, the unreadable error is rethrown and
                // nothing is written.
                if (outcome.Resolved.Count == 0) throw;
            }
            else if (store is IBravelySetAsideStorage setAside)
            {
                await setAside.SetAsideUnreadableAsync(new Cas<string>(StorageKey), CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                throw;
            }
            bytes = await store.GetSecretAsync(StorageKey, CancellationToken.None).ConfigureAwait(false);
        }
        // Absent bytes start from a fresh record. JSON that deserializes to null throws instead of
        // being treated as absent.
        var record = bytes != null
            ? (JsonSerializer.Deserialize<ConsentRecord>(bytes, ConsentJsonContext.Default.ConsentRecord)
               ?? throw new JsonException("Unreadable consent record."))
            : new ConsentRecord();
        change(record);
        await store.SetSecretAsync(StorageKey,
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record, ConsentJsonContext.Default.ConsentRecord)), CancellationToken.None).ConfigureAwait(false);
        return record;
    }
}
