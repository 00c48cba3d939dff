using Privabex.App.ViewModels;

namespace Privabex.App.Services;

/// <summary>
/// Shared "don't publish <c>Unknown</c> to other users" gate for roaming settings.
/// One path ensures a real name exists for every signed-in account; saves go through
/// this service so every surface shares the same cached/live prompt behaviour.
/// </summary>
public sealed class DisplayNameGate
{
    private readonly PrivabexDataService _data;

    public DisplayNameGate(PrivabexDataService data)
    {
        _data = data ?? throw new ArgumentNullException(nameof(data));
    }

    /// <summary>
    /// Presents the write-time prompt when no name is durably stored. Returns
    /// <see langword="false"/> only when the user chose to dismiss the prompt; callers
    /// must not continue to a path that overwrites the stored name with a guess in that case.
    /// </summary>
    public Func<DisplayNamePromptViewModel, Task<bool>>? Prompt { get; set; }

    /// <summary>Raised after a successful save; <c>source</c> is <c>prompt</c> or <c>settings</c>.</summary>
    public event Action<string>? Saved;

    /// <summary>The stored display name, or <see langword="null"/> when none is usable.</summary>
    public string? Current => DisplayNameRule.Usable(_data.SyncedSettings?.DisplayName);

    /// <summary>Settings row value: the stored name when present, otherwise <c>Not set</c>.</summary>
    public string RowValue => Current ?? "Not set";

    /// <summary>Runtime display name: stored settings name or the compatibility fallback.</summary>
    public string Name => DisplayNameRule.Resolve(
        _data.SyncedSettings?.DisplayName,
        signInName: null,
        _data.AccountEmail);

    /// <summary>
    /// Required prompt when missing; mandatory while the prompt is presented. Canceling prompt
    /// returns false because the user has not satisfied the gate.
    /// </summary>
    public async Task<bool> EnsureAsync()
    {
        // The check uses the same rule as Current, so a stored "Unknown" or a whitespace-only name
        // counts as missing and still triggers the prompt.
        if (!DisplayNameRule.NeedsPrompt(_data.SyncedSettings?.DisplayName))
        {
            return true;
        }

        // Read Prompt once so the null check and the call use the same delegate even if the
        // property is reassigned in between.
        var prompt = Prompt;
        if (prompt is null)
        {
            // No UI host (tests/headless): nothing to gate interactively.
            return true;
        }

        var vm = new DisplayNamePromptViewModel(
            DisplayNameRule.Prefill(signInName: null, _data.AccountEmail),
            isEdit: false,
            save: name => SaveAsync(name, source: "prompt"));
        // The prompt's result is passed through unchanged, so false here means the user dismissed
        // it. ConfigureAwait(true) keeps the continuation on the caller's context.
        return await prompt(vm).ConfigureAwait(true);
    }

    /// <summary>Optional edit from Settings; dismissing keeps the existing name.</summary>
    public Task<bool> EditAsync()
    {
        var prompt = Prompt;
        if (prompt is null)
        {
            // With no UI host, nothing was edited, so the result is false rather than the true
            // that EnsureAsync returns.
            return Task.FromResult(false);
        }

        var vm = new DisplayNamePromptViewModel(
            initialName: Current ?? "",
            isEdit: true,
            save: name => SaveAsync(name, source: "settings"));
        return prompt(vm);
    }

    /// <summary>Persists a non-empty name through the normal settings metadata path.</summary>
    public async Task<bool> SaveAsync(string? typed, string source)
    {
        // Blank input is rejected before anything is written, so a stored name is never replaced
        // with an empty value and no event is tracked.
        var name = DisplayNameRule.Normalize(typed);
        if (name is null)
        {
            return false;
        }

        // The name is persisted before tracking and the Saved event, so those steps only run once
        // the write has completed.
        await _data.UpdateRoamingSettingsAsync(settings =>
        {
            settings.DisplayName = name;
        }, default).ConfigureAwait(true);

        // Funnel input: how signed-in users name themselves (source=prompt|settings).
        _data.TrackSharing("display_name_set",
            new Dictionary<string, object?> { ["source"] = source });
        // A subscriber that throws must not make the save look failed. The name is already stored
        // and the method still returns true.
        try
        {
            Saved?.Invoke(source);
        }
        catch
        {
            // Caller reactions must never undo a durable save.
        }

        return true;
    }
}
