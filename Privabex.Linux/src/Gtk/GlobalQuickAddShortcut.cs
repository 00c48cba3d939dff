/*
 * Binds a desktop-wide "quick add" key through the XDG GlobalShortcuts portal and relays each
 * press to the app. Start runs RunAsync on the thread pool, which connects to the session bus,
 * subscribes to the Activated and ShortcutsChanged signals, then creates a portal session and asks
 * it to bind one shortcut. Each request's answer arrives as a Request.Response signal on a path
 * derived from the connection's unique name and a chosen token, so the match is added before the
 * call. State, Trigger and Settled are published through SetState and StateChanged, which
 * callbacks on D-Bus threads also reach. Dispose stops all of it.
 */
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using Privabex.App.Logging;
using Privabex.App.Services;

namespace Privabex.Linux.Gtk;

/// <summary>
/// The system-wide "Quick add" shortcut on Linux: the XDG Desktop Portal
/// GlobalShortcuts interface, spoken directly over D-Bus with Tmds.DBus.Protocol,
/// so the binding is the user's own (the desktop shows a dialog and remembers)
/// rather than an X11 grab that fails silently on Wayland.
///
/// Portal sequence: CreateSession -> Request.Response -> BindShortcuts (the
/// user confirms once) -> Activated signals. A portal absent from the
/// session bus, or one without this interface, settles the
/// shortcut as unavailable rather than failing.
/// </summary>
internal sealed class GlobalQuickAddShortcut : IDisposable
{
    private const string PortalService = "org.freedesktop.portal.Desktop";
    private const string PortalPath = "/org/freedesktop/portal/desktop";
    private const string ShortcutsIface = "org.freedesktop.portal.GlobalShortcuts";
    private const string ShortcutId = "quick-add";

    /// <summary>
    /// Called before the Activated event on every matching press; the owner supplies it once at
    /// Start.
    /// </summary>
    private readonly Action _onActivated;
    private Connection? _connection;
    private IDisposable? _activatedWatch;
    private IDisposable? _changedWatch;
    /// <summary>
    /// Volatile because signal callbacks on D-Bus threads read it while Dispose may set it from
    /// another thread.
    /// </summary>
    private volatile bool _disposed;

    public event EventHandler? Activated;
    /// <summary>The key the user's desktop settled on ("CTRL+SHIFT+space"), or null.</summary>
    public string? Trigger { get; private set; }
    /// <summary>Whether the portal, or the absence of one, has had its say yet.</summary>
    public bool Settled { get; private set; }
    /// <summary>
    /// Starts as Waiting with Settled false, so listeners can tell "not asked yet" from "no
    /// portal".
    /// </summary>
    public LinuxHotkeyState State { get; private set; } = LinuxHotkeyState.Waiting;
    public event Action? StateChanged;

    /// <summary>
    /// Publishes a new state and notifies listeners, doing nothing once disposed; a listener that
    /// throws is logged so the caller's flow keeps going.
    /// </summary>
    private void SetState(LinuxHotkeyState state, string? trigger, bool settled = true)
    {
        if (_disposed)
        {
            return;
        }

        State = state;
        Trigger = trigger;
        // OR-ing makes Settled sticky: once any call marks it true, a later settled: false call
        // leaves it true.
        Settled |= settled;
        try { StateChanged?.Invoke(); }
        catch (Exception ex) { AppLog.Warn("hotkey", "A hotkey status listener threw.", ex); }
    }

    private GlobalQuickAddShortcut(Action onActivated) => _onActivated = onActivated;

    /// <summary>Binds the shortcut off the UI thread. Fire and forget: if it fails, nobody waits.</summary>
    public static GlobalQuickAddShortcut Start(Action onActivated)
    {
        var shortcut = new GlobalQuickAddShortcut(onActivated);
        // The task is discarded; RunAsync catches its own exceptions and reports failure as
        // PortalMissing.
        _ = Task.Run(shortcut.RunAsync);
        return shortcut;
    }

    private async Task RunAsync()
    {
        try
        {
            var address = Address.Session;
            // Without a session bus address there is nothing to connect to, so the shortcut
            // settles as PortalMissing at once.
            if (string.IsNullOrEmpty(address))
            {
                AppLog.Info("hotkey", "No D-Bus session bus; global quick-add shortcut unavailable.");
                SetState(LinuxHotkeyState.PortalMissing, null);
                return;
            }

            var connection = new Connection(address);
            await connection.ConnectAsync().ConfigureAwait(false);
            // Stored only after the connection succeeds, so Dispose closes only a connected bus.
            _connection = connection;

            // Watch for activations and re-bindings before asking the portal
            // anything, so a response already in flight cannot be missed.
            _activatedWatch = await connection.AddMatchAsync(
                new MatchRule
                {
                    Type = MessageType.Signal,
                    Sender = PortalService,
                    Interface = ShortcutsIface,
                    Member = "Activated",
                },
                static (Message message, object? _) =>
                {
                    // Reads the session path, then the shortcut id; the remaining signal arguments
                    // are not read.
                    var reader = message.GetBodyReader();
                    _ = reader.ReadObjectPathAsString();
                    return reader.ReadString();
                },
                (Exception? exception, string shortcutId, object? _, object? _) =>
                {
                    if (exception is not null || _disposed)
                    {
                        return;
                    }

                    // Presses of any other shortcut id on the portal are ignored.
                    if (shortcutId == ShortcutId)
                    {
                        try
                        {
                            // Checked again so a Dispose that lands between the first check and
                            // here suppresses the callbacks.
                            if (!_disposed)
                            {
                                _onActivated?.Invoke();
                                Activated?.Invoke(this, EventArgs.Empty);
                            }
                        }
                        catch (Exception ex) { AppLog.Warn("hotkey", "Quick-add shortcut handler threw.", ex); }
                    }
                },
                emitOnCapturedContext: false).ConfigureAwait(false);

            _changedWatch = await connection.AddMatchAsync(
                new MatchRule
                {
                    Type = MessageType.Signal,
                    Sender = PortalService,
                    Interface = ShortcutsIface,
                    Member = "ShortcutsChanged",
                },
                static (Message message, object? _) =>
                {
                    var reader = message.GetBodyReader();
                    _ = reader.ReadObjectPathAsString();
                    // The reader is passed by ref because the trigger lookup must advance the same
                    // body position past the session path.
                    return ReadOurTrigger(ref reader);
                },
                (Exception? exception, string? trigger, object? _, object? _) =>
                {
                    if (exception is not null || _disposed)
                    {
                        return;
                    }

                    // An empty or missing trigger means the desktop has no key for our id yet, so
                    // the state drops back to Waiting rather than PortalMissing.
                    SetState(string.IsNullOrWhiteSpace(trigger)
                        ? LinuxHotkeyState.Waiting
                        : LinuxHotkeyState.Bound, trigger);
                },
                emitOnCapturedContext: false).ConfigureAwait(false);

            var sessionHandle = await CreateSessionAsync(connection).ConfigureAwait(false);
            // A null handle covers a refused request, an unreadable response and the ten-second
            // timeout alike; all mean the portal cannot serve this.
            if (string.IsNullOrEmpty(sessionHandle))
            {
                AppLog.Info("hotkey", "GlobalShortcuts portal unavailable; using tray quick-add only.");
                SetState(LinuxHotkeyState.PortalMissing, null);
                return;
            }

            // Waiting is shown while the user decides, but settled: false keeps Settled from
            // claiming the portal has answered.
            SetState(LinuxHotkeyState.Waiting, null, settled: false);
            var boundTrigger = await BindShortcutAsync(connection, sessionHandle).ConfigureAwait(false);
            // Null from a dismissed dialog or the two-minute timeout leaves the state Waiting,
            // since a later ShortcutsChanged signal can still bind it.
            SetState(string.IsNullOrWhiteSpace(boundTrigger) ? LinuxHotkeyState.Waiting : LinuxHotkeyState.Bound, boundTrigger);
            AppLog.Info("hotkey", string.IsNullOrWhiteSpace(boundTrigger)
                ? "Global quick-add shortcut requested; the desktop has not bound a key yet."
                : "Global quick-add shortcut bound by the desktop portal.");
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, at info level, since a missing portal is
            // an expected outcome.
            AppLog.Info("hotkey", $"Global quick-add shortcut unavailable ({ex.GetType().Name}); using tray quick-add only.");
            SetState(LinuxHotkeyState.PortalMissing, null);
        }
    }

    /// <summary>
    /// After the session path, a ShortcutsChanged body is a(sa{sv}): each
    /// shortcut id with options that say what is actually bound.
    /// trigger_description is the human-readable key ("CTRL+SHIFT+space") this
    /// exists to show.
    /// </summary>
    private static string? ReadOurTrigger(ref Reader reader)
    {
        // If our id appears more than once, the last trigger_description read wins; without one,
        // null.
        string? trigger = null;
        var array = reader.ReadArrayStart(DBusType.Struct);
        while (reader.HasNext(array))
        {
            // Each array element is a struct, so the reader aligns to the struct boundary before
            // reading its id and options.
            reader.AlignStruct();
            var shortcutId = reader.ReadString();
            var options = reader.ReadDictionaryOfStringToVariantValue();
            // The whole options dictionary is read even when skipped, so the reader stays
            // positioned for the next element.
            if (shortcutId == ShortcutId && options.TryGetValue("trigger_description", out var value))
            {
                trigger = AsString(value);
            }
        }

        return trigger;
    }

    /// <summary>
    /// The same lookup for the shortcuts a BindShortcuts response returns
    /// (possibly within a v container).
    /// </summary>
    private static string? OurTrigger(VariantValue shortcuts)
    {
        try
        {
            // One layer of variant wrapping is removed before the list is walked as an array of
            // (id, options) structs.
            if (shortcuts.Type == VariantValueType.Variant)
            {
                shortcuts = shortcuts.GetVariantValue();
            }

            for (var i = 0; i < shortcuts.Count; i++)
            {
                var shortcut = shortcuts.GetItem(i);
                // Item 0 of each struct is the shortcut id and item 1 its options dictionary.
                if (shortcut.GetItem(0).GetString() != ShortcutId)
                {
                    continue;
                }

                var options = shortcut.GetItem(1);
                for (var entry = 0; entry < options.Count; entry++)
                {
                    var pair = options.GetDictionaryEntry(entry);
                    if (pair.Key.GetString() == "trigger_description")
                    {
                        return AsString(pair.Value);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A list in any other shape lands here and yields null instead of failing the bind.
            AppLog.Info("hotkey", $"Unexpected shortcut list from the portal ({ex.GetType().Name}).");
        }

        return null;
    }

    private static string? AsString(VariantValue value)
    {
        // A value nested inside a variant is unwrapped once; anything not a string afterwards
        // gives null.
        if (value.Type == VariantValueType.Variant)
        {
            value = value.GetVariantValue();
        }

        return value.Type == VariantValueType.String ? value.GetString() : null;
    }

    private async Task<string?> CreateSessionAsync(Connection connection)
    {
        // Builds the sender part of the portal's request path: a unique name ":1.42" trims to
        // "1.42" and becomes "1_42".
        var unique = (connection.UniqueName ?? string.Empty).TrimStart(':').Replace('.', '_');
        var handleToken = "privabex_qa_" + Environment.TickCount64.ToString("x");
        var sessionToken = "privabex_qa_s_" + Environment.TickCount64.ToString("x");
        // The portal emits the Response on /org/freedesktop/portal/desktop/request/SENDER/TOKEN,
        // so this path must use the same handle_token sent in the call.
        var requestPath = "/org/freedesktop/portal/desktop/request/" + unique + "/" + handleToken;

        // Continuations run asynchronously so completing the source from the signal callback does
        // not run the awaiting code inline on that callback.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var responseWatch = await connection.AddMatchAsync(
            new MatchRule
            {
                Type = MessageType.Signal,
                Sender = PortalService,
                Path = requestPath,
                Interface = "org.freedesktop.portal.Request",
                Member = "Response",
            },
            static (Message message, object? _) =>
            {
                // (ua{sv}); response 0 is success. The session handle arrives
                // here rather than as the CreateSession return value.
                return ReadSessionHandleFromResponse(message);
            },
            (exception, sessionHandle, _, _) => tcs.TrySetResult(exception is null ? sessionHandle : null),
            emitOnCapturedContext: false).ConfigureAwait(false);

        try
        {
            await connection.CallMethodAsync(CreateSessionMessage(connection, handleToken, sessionToken)).ConfigureAwait(false);
            // The Response can lag the method return, so the wait is capped at ten seconds; a
            // timeout returns null.
            return await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) == tcs.Task
                ? tcs.Task.Result
                : null;
        }
        finally
        {
            // The match is removed whether the call succeeded, timed out or threw, so it never
            // outlives this one request.
            responseWatch.Dispose();
        }
    }

    /// <summary>
    /// Encodes CreateSession's a{sv} options: handle_token fixes the request path being watched and
    /// session_handle_token names the session.
    /// </summary>
    private static MessageBuffer CreateSessionMessage(Connection connection, string handleToken, string sessionToken)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: PortalService,
            path: PortalPath,
            @interface: ShortcutsIface,
            member: "CreateSession",
            signature: "a{sv}");
        var options = writer.WriteDictionaryStart();
        writer.WriteDictionaryEntryStart();
        writer.WriteString("handle_token");
        writer.WriteVariantString(handleToken);
        writer.WriteDictionaryEntryStart();
        writer.WriteString("session_handle_token");
        writer.WriteVariantString(sessionToken);
        writer.WriteDictionaryEnd(options);
        return writer.CreateMessage();
    }

    /// <summary>
    /// Returns null for any non-zero response code or any body that fails to parse, so the caller
    /// sees one "no session" outcome.
    /// </summary>
    private static string? ReadSessionHandleFromResponse(Message message)
    {
        try
        {
            var reader = message.GetBodyReader();
            if (reader.ReadUInt32() != 0)
            {
                return null;
            }

            var results = reader.ReadDictionaryOfStringToVariantValue();
            // The session handle is read from the results here instead of from CreateSession's
            // return value.
            return results.TryGetValue("session_handle", out var value) ? value.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <returns>The bound key ("CTRL+SHIFT+space"), or null if the user dismisses the dialog.</returns>
    private async Task<string?> BindShortcutAsync(Connection connection, string sessionHandle)
    {
        // Same sender derivation as CreateSessionAsync; a distinct token prefix gives this request
        // its own path.
        var unique = (connection.UniqueName ?? string.Empty).TrimStart(':').Replace('.', '_');
        var handleToken = "privabex_qa_b_" + Environment.TickCount64.ToString("x");
        var requestPath = "/org/freedesktop/portal/desktop/request/" + unique + "/" + handleToken;

        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var responseWatch = await connection.AddMatchAsync(
            new MatchRule
            {
                Type = MessageType.Signal,
                Sender = PortalService,
                Path = requestPath,
                Interface = "org.freedesktop.portal.Request",
                Member = "Response",
            },
            static (Message message, object? _) =>
            {
                var reader = message.GetBodyReader();
                // A non-zero response code, such as a dismissed dialog, resolves the wait with
                // null.
                if (reader.ReadUInt32() != 0)
                {
                    return null;
                }

                var results = reader.ReadDictionaryOfStringToVariantValue();
                // Without a shortcuts entry, or with our id absent from it, the bind answer
                // carries no trigger.
                return results.TryGetValue("shortcuts", out var shortcuts) ? OurTrigger(shortcuts) : null;
            },
            (exception, trigger, _, _) => tcs.TrySetResult(exception is null ? trigger : null),
            emitOnCapturedContext: false).ConfigureAwait(false);

        try
        {
            await connection.CallMethodAsync(BindShortcutsMessage(connection, sessionHandle, handleToken)).ConfigureAwait(false);

            // The user confirms in a desktop dialog, so the answer may take a while.
            return await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(2))).ConfigureAwait(false) == tcs.Task
                ? tcs.Task.Result
                : null;
        }
        finally
        {
            responseWatch.Dispose();
        }
    }

    /// <summary>
    /// Encodes BindShortcuts(o session, a(sa{sv}) shortcuts, s parent_window, a{sv} options) in
    /// that order, matching the signature string.
    /// </summary>
    private static MessageBuffer BindShortcutsMessage(Connection connection, string sessionHandle, string handleToken)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: PortalService,
            path: PortalPath,
            @interface: ShortcutsIface,
            member: "BindShortcuts",
            signature: "oa(sa{sv})sa{sv}");
        writer.WriteObjectPath(sessionHandle);

        // a(sa{sv}): one shortcut, with a suggested trigger the user can accept or replace.
        var array = writer.WriteArrayStart(DBusType.Struct);
        writer.WriteStructureStart();
        writer.WriteString(ShortcutId);
        var options = writer.WriteDictionaryStart();
        writer.WriteDictionaryEntryStart();
        writer.WriteString("description");
        writer.WriteVariantString("Quick add a Todoing.ly task");
        writer.WriteDictionaryEntryStart();
        writer.WriteString("preferred_trigger");
        // Only a suggestion; the desktop may bind a different key, which is why the trigger is
        // read back from its answers.
        writer.WriteVariantString("CTRL+SHIFT+space");
        writer.WriteDictionaryEnd(options);
        writer.WriteArrayEnd(array);

        // parent_window: no window handle to give, so the desktop dialog is unparented.
        writer.WriteString(string.Empty);

        // handle_token here must equal the one in BindShortcutAsync's request path, or the
        // Response match never fires.
        var responseOptions = writer.WriteDictionaryStart();
        writer.WriteDictionaryEntryStart();
        writer.WriteString("handle_token");
        writer.WriteVariantString(handleToken);
        writer.WriteDictionaryEnd(responseOptions);
        return writer.CreateMessage();
    }

    /// <summary>
    /// Idempotent; the flag is set first so in-flight callbacks and SetState stop acting before the
    /// watches and connection close.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Each release is attempted on its own, so one that throws does not stop the others.
        try { _activatedWatch?.Dispose(); } catch { }
        try { _changedWatch?.Dispose(); } catch { }
        try { _connection?.Dispose(); } catch { }
        _connection = null;
        // Clearing both events drops all subscribers, so the shortcut keeps no listener alive
        // after disposal.
        Activated = null;
        StateChanged = null;
    }
}
