using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Tmds.DBus.Protocol;
using Privabex.App.Services;
using Logging = Privabex.App.Logging;

namespace Privabex.Linux.Gtk;

/// <summary>
/// The StatusNotifierItem wire adapter: exports an object the desktop's status area (the
/// tray) talks *to*, on its own session-bus connection.
///
/// Exports:
///   - <c>org.kde.StatusNotifierItem</c> at <c>/StatusNotifierItem</c> — the item.
///     Activate (left-click) and SecondaryActivate (middle-click) open the window;
///     Scroll is accepted and ignored.
///   - <c>com.canonical.dbusmenu</c> at <c>/MenuBar</c> — its right-click menu: Quick add,
///     (when a due-today count is available) a disabled "N due today" status line, a
///     separator, Open, and Quit.
/// It registers itself with the <c>org.kde.StatusNotifierWatcher</c> and re-registers
/// whenever a watcher appears on the bus, then serves until disposed.
/// </summary>
internal sealed class TrayController : IDisposable
{
    private const string SniWatcherService = "org.kde.StatusNotifierWatcher";
    private const string SniWatcherPath = "/StatusNotifierWatcher";
    private const string SniWatcherIface = "org.kde.StatusNotifierWatcher";
    private const string SniItemIface = "org.kde.StatusNotifierItem";
    private const string SniItemPath = "/StatusNotifierItem";
    private const string MenuIface = "com.canonical.dbusmenu";
    private const string MenuPath = "/MenuBar";
    private const string PropsIface = "org.freedesktop.DBus.Properties";
    private const string DBusService = "org.freedesktop.DBus";
    private const string DBusPath = "/org/freedesktop/DBus";
    private const string DBusIface = "org.freedesktop.DBus";

    /// <summary>Quiet window: "activity ended" = no bus method call has started for
    /// this long since the last one completed.</summary>
    internal const int QuietWindowMs = 300;

    /// <summary>Hard cap on the shutdown drain, so exit always terminates.</summary>
    internal const int DrainCapMs = 1000;

    private const int DrainPollMs = 25;

    /// <summary>Debounce window for re-registers on watcher appearance.</summary>
    internal const int ReRegisterDebounceMs = 400;

    private Connection? _connection;
    private IDisposable? _ownerWatch;
    private SniItemHandler? _itemHandler;
    private string _uniqueName = string.Empty;
    private string? _iconBackgroundHex;
    private readonly object _iconGate = new();
    private readonly SemaphoreSlim _registerGate = new(1, 1);
    private int _registerEpoch;
    private int _registeredFired; // Interlocked: the one-shot startup hook

    // ── Bus-activity bookkeeping (drain-before-close) ─────────────────────────
    // Every bus callback runs through ActivityTrackingHandler, which stamps this.
    // Dispose() holds exit until activity has been quiet (nothing in flight, nothing
    // received/completed within QuietWindowMs) or the hard cap expires.
    private long _lastBusActivityTicks; // Stamp() source: Environment.TickCount64
    private int _inFlightHandlerCalls; // Interlocked: handler invocation in flight
    [ThreadStatic]
    private static int _handlerDepth; // Dispose runs inside a handler (Quit), never drains

    // ── dbusmenu layout (our menu object, for the right-click popup) ─────────
    // Entries are rebuilt on every GetLayout/GetGroupProperties so the status line
    // follows the current count.
    private uint _menuRevision = 1;

    // LayoutUpdated emission state: fire only when the count moved since the last
    // value signalled. int.MinValue = "nothing signalled yet, including unknown" so the
    // first real count always emits.
    private int _lastSignalledDueCount = int.MinValue;
    private readonly object _dueSignalLock = new();

    private volatile bool _quitting;
    private bool _disposed;

    public event EventHandler? OpenRequested;
    public event EventHandler? QuickAddRequested;
    public event EventHandler? QuitRequested;

    /// <summary>Due-today count provider (for the menu's status line), or null while the
    /// app wiring isn't attached. Without a provider the line is not shown.</summary>
    public Func<int>? DueTodayCountProvider { get; set; }

    // Last count read from the provider; kept when the provider throws.
    private int _dueTodayCache;

    private int DueTodayCountSafe()
    {
        var provider = DueTodayCountProvider;
        // -1 means "no provider"; BuildEntries leaves the status line out for any negative value.
        if (provider == null) return -1;
        // If the provider throws, the last good count stays in place. Before any successful read
        // that value is 0.
        try { _dueTodayCache = provider(); }
        catch { /* keep the cached value */ }
        return _dueTodayCache;
    }

    public void RefreshDueTodayCount()
    {
        if (_quitting) return;
        // The lock keeps read, compare, emit and commit in one step, so two concurrent refreshes
        // cannot send the same revision twice or store an out-of-order count.
        lock (_dueSignalLock)
        {
            var count = DueTodayCountSafe();
            // int.MinValue can never equal a real count or the -1 "no provider" value, so the
            // first call always emits.
            if (count == _lastSignalledDueCount) return; // nothing observable changed
            // The revision is only committed once the signal was sent. A failed send leaves both
            // the revision and the last count unchanged, so the next call retries with the same
            // number.
            var revision = _menuRevision + 1;
            if (EmitLayoutUpdated(revision))
            {
                _menuRevision = revision;
                _lastSignalledDueCount = count;
            }
        }
    }

    private bool EmitLayoutUpdated(uint revision)
    {
        var connection = _connection;
        if (connection == null || _quitting) return false;
        try
        {
            using var writer = connection.GetMessageWriter();
            writer.WriteSignalHeader(null, MenuPath, MenuIface, "LayoutUpdated", "ui");
            writer.WriteUInt32(revision);
            // Parent 0 is the root node, so consumers fetch the whole layout again rather than one
            // submenu.
            writer.WriteInt32(0); // parent: the root — consumers refresh the whole menu
            // TrySendMessage returning false counts as not delivered, so the revision is not
            // advanced.
            if (!connection.TrySendMessage(writer.CreateMessage())) return false;
            Touch();
            return true;
        }
        catch (Exception ex)
        {
            // Not delivered: the next RefreshDueTodayCount call retries, and consumers
            // fetch GetLayout fresh when they open the menu.
            Logging.AppLog.Info("tray", $"LayoutUpdated signal not delivered ({ex.GetType().Name}); the count still refreshes on the next menu fetch.");
            return false;
        }
    }

    /// <summary>Fires once — on the first successful StatusNotifierItem registration —
    /// so the window host can apply its startup tray policy when the tray icon
    /// can actually exist.</summary>
    public event EventHandler? Registered;

    // ── lifecycle ────────────────────────────────────────────────────────

    /// <summary>
    /// Starts the connect / export / register sequence without awaiting it. Setup
    /// failures are logged inside and never escape to the caller.
    /// </summary>
    public void Start()
    {
        // Fire-and-forget. StartAsync catches every exception itself, so the returned task never
        // faults unobserved.
        StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            // Session bus only — the tray is always a session-desktop concern.
            var address = Address.Session;
            if (string.IsNullOrEmpty(address))
            {
                Logging.AppLog.Info("tray", "No D-Bus session bus; tray unavailable — window-first (closing the window quits).");
                return;
            }

            var connection = new Connection(address);
            await connection.ConnectAsync().ConfigureAwait(false);
            // _connection is published only after ConnectAsync succeeds. Until then every emit and
            // register call sees null and returns.
            _connection = connection;
            _uniqueName = connection.UniqueName ?? string.Empty;

            Touch();
            // Not awaited on purpose: this only logs once the connection ends, and it swallows its
            // own errors.
            LogDisconnectAsync(connection);

            // Export BOTH objects on this connection (the item plus its own menu object)
            // before registering, so a watcher probe of Menu gets a real layout. Every
            // callback is wrapped in the activity tracker (drain-before-close).
            SniItemHandler itemHandler;
            (int Width, int Height, byte[] Argb) initialIcon;
            // The icon is loaded and the handler published under _iconGate, so an ApplyIconColor
            // racing with startup either sets the colour before the load or updates the published
            // handler after it.
            lock (_iconGate)
            {
                initialIcon = LoadIconArgb(_iconBackgroundHex);
                itemHandler = new SniItemHandler(this, initialIcon);
                _itemHandler = itemHandler;
            }
            // Both handlers are added before any RegisterStatusNotifierItem call, so the watcher's
            // first property or menu probe finds live objects.
            connection.AddMethodHandler(new ActivityTrackingHandler(this, itemHandler));
            connection.AddMethodHandler(new ActivityTrackingHandler(this, new DbusMenuHandler(this)));

            // Watcher owner changes: a (re)appearing watcher gets one debounced re-register.
            _ownerWatch = await connection.AddMatchAsync(new MatchRule
            {
                Type = MessageType.Signal,
                Sender = DBusService,
                Path = DBusPath,
                Interface = DBusIface,
                Member = "NameOwnerChanged",
                Arg0 = SniWatcherService
            },
            reader: (Message message, object? _) =>
            {
                var body = message.GetBodyReader();
                body.ReadString(); // name
                body.ReadString(); // old owner
                // The body of NameOwnerChanged is (name, old owner, new owner). Only the new owner
                // is kept; it is empty when the name was released.
                return body.ReadString(); // new owner
            },
            handler: (exception, newOwner, _, _) =>
            {
                if (exception != null || _quitting) return;
                OnWatcherOwnerChanged(newOwner);
            },
            emitOnCapturedContext: false).ConfigureAwait(false);

            // Initial watcher state: host present → register now; missing host → stay
            // dormant until the watch above reports one.
            if (!string.IsNullOrEmpty(await GetWatcherOwnerAsync(connection).ConfigureAwait(false)))
                await RegisterWithWatcherAsync("startup").ConfigureAwait(false);
            else
                Logging.AppLog.Info("tray", "No status-area host on the bus; window-first until one appears (closing the window quits).");
        }
        catch (Exception ex)
        {
            // No tray is not an error state: plain launch/quit lifecycle still works.
            Logging.AppLog.Warn("tray", "Tray setup failed; window-first (closing the window quits).", ex);
        }
    }

    private static async Task<string?> GetWatcherOwnerAsync(Connection connection)
    {
        try
        {
            return await connection.CallMethodAsync(
                CreateGetNameOwnerMessage(connection),
                static (Message message, object? _) => message.GetBodyReader().ReadString(),
                null).ConfigureAwait(false);
        }
        catch
        {
            // NameHasNoOwner (the watcher isn't running) — the expected dormant case.
            return null;
        }

        static MessageBuffer CreateGetNameOwnerMessage(Connection connection)
        {
            using var writer = connection.GetMessageWriter();
            writer.WriteMethodCallHeader(DBusService, DBusPath, DBusIface, "GetNameOwner", "s");
            writer.WriteString(SniWatcherService);
            return writer.CreateMessage();
        }
    }

    private void OnWatcherOwnerChanged(string? newOwner)
    {
        // An empty new owner means the watcher left. Nothing to unregister; the icon waits for the
        // next owner.
        if (string.IsNullOrEmpty(newOwner))
        {
            Logging.AppLog.Info(
                "tray",
                "Status-area host left the bus; icon dormant until a new one appears.");
            return;
        }

        // Coalesce a burst of owner changes into ONE re-register after the debounce
        // window; a newer change bumps the epoch and supersedes the pending one.
        int epoch = Interlocked.Increment(ref _registerEpoch);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(ReRegisterDebounceMs).ConfigureAwait(false);
                // _quitting is checked again after the delay, because Dispose may have run while
                // the task slept.
                if (_quitting || Volatile.Read(ref _registerEpoch) != epoch) return;
                await RegisterWithWatcherAsync("watcher-appeared").ConfigureAwait(false);
            }
            catch { /* best-effort — the next watcher appearance retries */ }
        });
    }

    private async Task RegisterWithWatcherAsync(string reason)
    {
        var connection = _connection;
        if (connection == null || _quitting) return;

        // One backoff retry; a second failure leaves the icon dormant until the next
        // watcher appearance.
        await _registerGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // At most two attempts, with a 750 ms pause between them; a second failure logs and
            // gives up.
            for (int attempt = 1; attempt <= 2; attempt++)
            {
                if (_quitting) return;
                try
                {
                    await connection.CallMethodAsync(CreateRegisterMessage()).ConfigureAwait(false);
                    Touch();
                    Logging.AppLog.Info("tray", $"StatusNotifierItem registered ({reason}).");
                    // One-shot: the window host's startup policy keys off this.
                    if (Interlocked.Exchange(ref _registeredFired, 1) == 0)
                        Registered?.Invoke(this, EventArgs.Empty);
                    return;
                }
                catch (Exception) when (attempt == 1 && !_quitting)
                {
                    // one backoff retry — the watcher can be momentarily busy.
                    await Task.Delay(750).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logging.AppLog.Warn("tray", $"Tray registration failed ({reason}); icon dormant until a watcher accepts us.", ex);
                    return;
                }
            }
        }
        finally
        {
            _registerGate.Release();
        }

        MessageBuffer CreateRegisterMessage()
        {
            using var writer = connection.GetMessageWriter();
            writer.WriteMethodCallHeader(SniWatcherService, SniWatcherPath, SniWatcherIface,
                "RegisterStatusNotifierItem", "s");
            // The connection's unique bus name is sent as the item's service; the item is served
            // at /StatusNotifierItem on that name.
            writer.WriteString(_uniqueName);
            return writer.CreateMessage();
        }
    }

    // ── drain bookkeeping ────────────────────────────────────────────────

    private void Touch() => Volatile.Write(ref _lastBusActivityTicks, Environment.TickCount64);

    private static async Task LogDisconnectAsync(Connection connection)
    {
        try
        {
            var ex = await connection.DisconnectedAsync().ConfigureAwait(false);
            if (ex != null)
                Logging.AppLog.Warn("tray", $"Tray D-Bus connection dropped: {ex.GetType().Name}: {ex.Message}", ex);
            else
                Logging.AppLog.Info("tray", "Tray D-Bus connection closed.");
        }
        catch { /* logging only */ }
    }

    internal void RaiseOpen()
    {
        if (!_quitting) OpenRequested?.Invoke(this, EventArgs.Empty);
    }
    internal void RaiseQuickAdd()
    {
        if (!_quitting) QuickAddRequested?.Invoke(this, EventArgs.Empty);
    }
    internal void RaiseQuit()
    {
        if (!_quitting) QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Applies a tray-icon color change to the live icon and pings hosts to
    /// re-read it (SNI <c>NewIcon</c>) — no relaunch or re-registration needed. Not
    /// drained/tracked: it's a one-shot outbound signal on the already-running
    /// connection.</summary>
    public void ApplyIconColor(string? iconBackgroundHex)
    {
        // Storing the colour and swapping the pixels happen under the same lock as startup, so the
        // handler never keeps an icon rendered from an older colour.
        lock (_iconGate)
        {
            _iconBackgroundHex = iconBackgroundHex;
            _itemHandler?.UpdateIcon(LoadIconArgb(iconBackgroundHex));
        }

        // The signal is sent outside the lock. If the connection is not up yet, nothing is sent,
        // and the handler created at startup renders with the stored colour.
        EmitNewIcon();
    }

    private void EmitNewIcon()
    {
        var connection = _connection;
        if (connection == null || _quitting) return;

        try
        {
            using var writer = connection.GetMessageWriter();
            writer.WriteSignalHeader(null, SniItemPath, SniItemIface, "NewIcon", string.Empty);
            // A false result from TrySendMessage is ignored. Hosts still read the new pixels on
            // their next IconPixmap fetch.
            connection.TrySendMessage(writer.CreateMessage());
        }
        catch (Exception ex)
        {
            // Not delivered: hosts read the new pixels on their next IconPixmap fetch.
            Logging.AppLog.Info("tray", $"NewIcon signal not delivered ({ex.GetType().Name}); the new color still applies on the next fetch/launch.");
        }
    }

    // ── icon ─────────────────────────────────────────────────────────────

    /// <summary>Loads the tray icon as the ARGB32 *big-endian* (<c>A,R,G,B</c>) pixel
    /// layout the StatusNotifierItem <c>IconPixmap</c> property takes: a rendered tile when
    /// a background color is set, otherwise the embedded 256px asset. Falls back to a
    /// single transparent pixel so the item still registers if the asset is missing or
    /// fails to decode.</summary>
    private static (int Width, int Height, byte[] Argb) LoadIconArgb(string? iconBackgroundHex)
    {
        // Any non-blank value asks for a rendered tile. If rendering throws, the embedded asset is
        // used.
        if (!string.IsNullOrWhiteSpace(iconBackgroundHex))
        {
            try
            {
                return RenderTileArgb(iconBackgroundHex);
            }
            catch (Exception ex)
            {
                Logging.AppLog.Warn("tray", "Themed tray icon render failed; using packaged icon.", ex);
            }
        }

        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Privabex.Assets.privabex-icon-256.png");
            if (stream != null)
            {
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                using var bitmap = SKBitmap.Decode(buffer.ToArray());
                if (bitmap != null)
                {
                    var width = bitmap.Width;
                    var height = bitmap.Height;
                    // Four bytes per pixel; the 256px asset gives 256*256*4 = 262144 bytes.
                    var data = new byte[width * height * 4];
                    var offset = 0;
                    for (var y = 0; y < height; y++)
                    {
                        for (var x = 0; x < width; x++)
                        {
                            var pixel = bitmap.GetPixel(x, y);
                            // Bytes are written as A,R,G,B per pixel, row-major from the top-left.
                            // This is the network-order ARGB32 that IconPixmap expects.
                            data[offset++] = pixel.Alpha;
                            data[offset++] = pixel.Red;
                            data[offset++] = pixel.Green;
                            data[offset++] = pixel.Blue;
                        }
                    }
                    return (width, height, data);
                }
            }
        }
        catch (Exception ex)
        {
            // A decode/load failure must not block the tray — keep going with a generic
            // single-pixel icon rather than refusing to register.
            Logging.AppLog.Warn("tray", "Tray icon decode failed; using generic icon.", ex);
        }

        // One fully transparent pixel, 1x1 with four zero bytes, so the item can still register.
        return (1, 1, new byte[4]);
    }

    /// <summary>Renders the tray icon's rounded-square tile on a solid
    /// <paramref name="iconBackgroundHex"/> background with a white check mark, at
    /// <paramref name="size"/>px, in the same ARGB32-big-endian pixel layout
    /// <see cref="LoadIconArgb"/> emits. Geometry is laid out on a 32px grid and scaled
    /// to the requested size.</summary>
    private static (int Width, int Height, byte[] Argb) RenderTileArgb(string iconBackgroundHex, int size = 256)
    {
        var background = ParseHexColor(iconBackgroundHex);

        // Unpremultiplied RGBA, so GetPixel returns straight colour values and no alpha division
        // is needed when packing.
        var info = new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var surface = SKSurface.Create(info);
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // Grid coordinates are scaled by size/32. At 256 px the scale is 8: corner radius 56,
        // stroke width 32, and the check runs from (64,136) through (104,184) to (192,72).
        var scale = size / 32f;

        using (var tilePaint = new SKPaint { Color = background, IsAntialias = true })
        {
            // Opaque solid tile — just the rounded square the glyph below reads against.
            canvas.DrawRoundRect(new SKRect(0, 0, size, size), 7 * scale, 7 * scale, tilePaint);
        }

        // Glyph: a check mark in white, so it stays visible on any chosen background.
        // Path-drawn with round caps/joins, scaled from the 32px grid.
        using (var glyphPaint = new SKPaint
        {
            Color = SKColors.White,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 4f * scale,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        })
        using (var path = new SKPath())
        {
            path.MoveTo(8f * scale, 17f * scale);
            path.LineTo(13f * scale, 23f * scale);
            path.LineTo(24f * scale, 9f * scale);
            canvas.DrawPath(path, glyphPaint);
        }

        // ARGB32 *big-endian* (A,R,G,B per pixel), read back pixel by pixel.
        using var image = surface.Snapshot();
        using var flatBitmap = SKBitmap.FromImage(image);
        var data = new byte[size * size * 4];
        var offset = 0;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var pixel = flatBitmap.GetPixel(x, y);
                data[offset++] = pixel.Alpha;
                data[offset++] = pixel.Red;
                data[offset++] = pixel.Green;
                data[offset++] = pixel.Blue;
            }
        }

        return (size, size, data);
    }

    private static SKColor ParseHexColor(string hex)
    {
        var trimmed = hex.TrimStart('#');
        // With eight digits the first two are dropped as alpha, so "#80FF0000" gives opaque red.
        // The tile is always drawn opaque.
        if (trimmed.Length == 8) trimmed = trimmed[2..]; // tolerate "#AARRGGBB"
        // Any length other than six or eight hex digits, or a non-hex digit, falls back to one
        // fixed colour instead of throwing.
        if (trimmed.Length != 6) return new SKColor(0x25, 0x63, 0xEB); // elementary-blue fallback
        try
        {
            var r = Convert.ToByte(trimmed[0..2], 16);
            var g = Convert.ToByte(trimmed[2..4], 16);
            var b = Convert.ToByte(trimmed[4..6], 16);
            return new SKColor(r, g, b);
        }
        catch
        {
            return new SKColor(0x25, 0x63, 0xEB);
        }
    }

    // ── lifecycle ────────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        // A second Dispose returns at once, so the connection and the watch are released only
        // once.
        _disposed = true;
        // _quitting is set before the drain so new opens, quits, signals and registrations stop
        // while pending traffic settles.
        _quitting = true;
        // Bumping the epoch makes any pending debounced re-register find a different epoch when it
        // wakes, so it returns without registering.
        Interlocked.Increment(ref _registerEpoch); // stale debounce work aborts

        // Hold graceful exit until the connection's bus activity has quiesced, for at
        // most DrainCapMs. Called from inside a handler the drain is skipped — blocking a
        // handler on its own reply would only wait out the full cap.
        try
        {
            // A Quit clicked in the menu reaches Dispose inside a handler. Draining there would
            // wait on the handler's own in-flight count and use up the whole cap.
            if (_connection != null && _handlerDepth == 0)
            {
                var drainStart = Environment.TickCount64;
                // The loop is bounded by the cap whatever the bus does. With the defaults it gives
                // up after 1000 ms, polling every 25 ms, about 40 checks.
                while (Environment.TickCount64 - drainStart < DrainCapMs)
                {
                    var inFlight = Volatile.Read(ref _inFlightHandlerCalls) != 0;
                    var quiet = Environment.TickCount64 - Volatile.Read(ref _lastBusActivityTicks)
                        >= QuietWindowMs;
                    // Leaving needs both conditions: nothing in flight, and at least 300 ms since
                    // the last stamp. A call that just finished still holds exit for the quiet
                    // window.
                    if (!inFlight && quiet) break;
                    Thread.Sleep(DrainPollMs);
                }
            }
        }
        catch { /* a wedged bus must never block quit — the cap already bounds it */ }

        // The owner watch goes before the connection, so no NameOwnerChanged callback arrives on a
        // connection being torn down.
        try { _ownerWatch?.Dispose(); } catch { }
        try { _connection?.Dispose(); } catch { }
        // Handlers are dropped last, after the drain, so replies already in flight can still raise
        // events until the connection closes.
        OpenRequested = null;
        QuickAddRequested = null;
        QuitRequested = null;
        Registered = null;
    }

    /// <summary>Tracking wrapper: every inbound callback runs through here so the
    /// shutdown drain can see handler calls in flight and the last bus activity.</summary>
    private sealed class ActivityTrackingHandler : IMethodHandler
    {
        private readonly TrayController _owner;
        private readonly IMethodHandler _inner;
        public ActivityTrackingHandler(TrayController owner, IMethodHandler inner)
            { _owner = owner; _inner = inner; }
        public string Path => _inner.Path;
        public bool RunMethodHandlerSynchronously(Message message)
            => _inner.RunMethodHandlerSynchronously(message);
        public async ValueTask HandleMethodAsync(MethodContext context)
        {
            // _handlerDepth is per thread, so Dispose called from a handler on this same thread
            // sees a non-zero depth and skips the drain. An await that resumes on another thread
            // would leave that thread's count unbalanced.
            _handlerDepth++;
            // The in-flight count goes up before the stamp, so the drain never sees a quiet stamp
            // with this call still uncounted.
            Interlocked.Increment(ref _owner._inFlightHandlerCalls);
            _owner.Touch();
            try
            {
                await _inner.HandleMethodAsync(context).ConfigureAwait(false);
            }
            finally
            {
                // The stamp is taken again on completion, so the quiet window is measured from
                // when the last call finished, not when it started.
                _owner.Touch();
                Interlocked.Decrement(ref _owner._inFlightHandlerCalls);
                _handlerDepth--;
            }
        }
    }

    // ═════════════════════════════════════════════════════════════ DbusMenuHandler
    // Object path /MenuBar, interface com.canonical.dbusmenu: the right-click popup —
    // Quick add, the optional due-today status line, a separator, Open and Quit.

    private sealed class DbusMenuHandler : IMethodHandler
    {
        private readonly TrayController _owner;
        public DbusMenuHandler(TrayController owner) => _owner = owner;
        public string Path => MenuPath;

        /// <summary>
        /// The handlers only read or build the layout synchronously, so they run inline on the
        /// connection's receive path.
        /// </summary>
        public bool RunMethodHandlerSynchronously(Message message) => true;

        // Menu item ids — stable ints dbusmenu consumers send back on Event.
        private const int IdOpen = 1;
        private const int IdQuickAdd = 2;
        private const int IdQuit = 3;
        private const int IdDueToday = 4;
        private const int IdSeparator = 5;

        /// <summary>The menu, rebuilt on EVERY fetch so the due-today status line tracks
        /// the current count. Without a count (no provider) the line is left out.</summary>
        private MenuEntry[] BuildEntries()
        {
            // The capacity is only a hint; the list can hold five entries.
            var entries = new List<MenuEntry>(3);
            entries.Add(new MenuEntry(IdQuickAdd, "Quick add task…"));
            var due = _owner.DueTodayCountSafe();
            // A count of zero still shows the line. Only a negative count (no provider) leaves it
            // out.
            if (due >= 0)
            {
                entries.Add(new MenuEntry(IdDueToday, DueTodayCounter.Label(due), Enabled: false));
            }
            entries.Add(new MenuEntry(IdSeparator, string.Empty, Separator: true));
            entries.Add(new MenuEntry(IdOpen, "Open Todoing.ly"));
            entries.Add(new MenuEntry(IdQuit, "Quit Todoing.ly"));
            return entries.ToArray();
        }

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            var member = context.Request.MemberAsString;
            switch (member)
            {
                case "GetLayout":
                    ReplyLayout(context);
                    break;
                case "Event":
                    HandleEvent(context);
                    break;
                case "EventGroup":
                    HandleEventGroup(context);
                    break;
                case "AboutToShow":
                    ReplyAboutToShow(context);
                    break;
                case "GetGroupProperties":
                    ReplyGroupProperties(context);
                    break;
                case "GetProperty":
                    ReplyItemProperty(context);
                    break;
                case "Introspect":
                    context.ReplyIntrospectXml([MenuIntrospectXmlBytes]);
                    break;
                default:
                    context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", member);
                    break;
            }

            return ValueTask.CompletedTask;
        }

        private void ReplyLayout(MethodContext context)
        {
            var writer = context.CreateReplyWriter("u(ia{sv}av)");
            try
            {
                // The revision is read without _dueSignalLock, so a GetLayout racing a refresh may
                // report the old revision with the new entries. A later LayoutUpdated corrects
                // this.
                writer.WriteUInt32(Volatile.Read(ref _owner._menuRevision));
                // root node: id 0, root properties, the full child list as variants
                writer.WriteStructureStart();
                writer.WriteInt32(0);
                WriteRootProps(ref writer);
                // Children are nested as variants, so each child's signature is written before its
                // struct.
                var children = writer.WriteArrayStart(DBusType.Variant); // av
                foreach (var entry in BuildEntries())
                {
                    writer.WriteSignature("(ia{sv}av)");
                    writer.WriteStructureStart();
                    writer.WriteInt32(entry.Id);
                    WriteEntryProps(ref writer, entry);
                    // Every entry gets an empty child list; the menu has one level.
                    var empty = writer.WriteArrayStart(DBusType.Variant); // empty av
                    writer.WriteArrayEnd(empty);
                }

                writer.WriteArrayEnd(children);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private void ReplyGroupProperties(MethodContext context)
        {
            // Every entry's id and properties; there are no second-level items.
            var writer = context.CreateReplyWriter("a(ia{sv})");
            try
            {
                var start = writer.WriteArrayStart(DBusType.Struct);
                foreach (var entry in BuildEntries())
                {
                    writer.WriteStructureStart();
                    writer.WriteInt32(entry.Id);
                    WriteEntryProps(ref writer, entry);
                }

                writer.WriteArrayEnd(start);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private void ReplyItemProperty(MethodContext context)
        {
            // A malformed request leaves id -1 and an empty name, which falls to the default
            // branch and returns an empty string variant.
            var id = -1;
            var name = string.Empty;
            try
            {
                var r = context.Request.GetBodyReader();
                id = r.ReadInt32();
                name = r.ReadString();
            }
            catch
            {
            }

            MenuEntry? entry = null;
            foreach (var candidate in BuildEntries())
            {
                if (candidate.Id == id)
                {
                    entry = candidate;
                    break;
                }
            }

            using var writer = context.CreateReplyWriter("v");
            switch (name)
            {
                case "label":
                    writer.WriteVariantString(entry?.Label ?? string.Empty);
                    break;
                case "enabled":
                    // An unknown id reports enabled=true, because null falls back to true.
                    writer.WriteVariantBool(entry?.Enabled ?? true);
                    break;
                case "visible":
                    writer.WriteVariantBool(true);
                    break;
                case "type":
                    writer.WriteVariantString(entry is { Separator: true } ? "separator" : "standard");
                    break;
                default:
                    writer.WriteVariantString(string.Empty);
                    break;
            }

            context.Reply(writer.CreateMessage());
        }

        private void HandleEvent(MethodContext context)
        {
            try
            {
                var reader = context.Request.GetBodyReader();
                var id = reader.ReadInt32();
                var eventId = reader.ReadString();
                // Only "clicked" does anything. Hover and other events, and clicks on the status
                // line or the separator, are accepted without effect.
                if (eventId == "clicked")
                {
                    Clicked(id);
                }
            }
            catch (Exception ex)
            {
                Logging.AppLog.Warn("tray", "Menu event parse failed.", ex);
            }

            // Event gets an empty reply.
            ReplyEmpty(context, "Event");
        }

        private void Clicked(int id)
        {
            switch (id)
            {
                case IdOpen:
                    _owner.RaiseOpen();
                    break;
                case IdQuickAdd:
                    _owner.RaiseQuickAdd();
                    break;
                case IdQuit:
                    _owner.RaiseQuit();
                    break;
            }
        }

        private void HandleEventGroup(MethodContext context)
        {
            try
            {
                var reader = context.Request.GetBodyReader();
                var end = reader.ReadArrayStart(DBusType.Struct);
                while (reader.HasNext(end))
                {
                    reader.AlignStruct();
                    var id = reader.ReadInt32();
                    var eventId = reader.ReadString();
                    reader.ReadVariantValue(); // data
                    reader.ReadUInt32(); // timestamp
                    if (eventId == "clicked") Clicked(id);
                }
            }
            catch (Exception ex)
            {
                Logging.AppLog.Warn("tray", "Menu event group parse failed.", ex);
            }

            // EventGroup replies with the ids that were not found: none.
            if (context.NoReplyExpected) return;
            using var writer = context.CreateReplyWriter("ai");
            var ids = writer.WriteArrayStart(DBusType.Int32);
            writer.WriteArrayEnd(ids);
            context.Reply(writer.CreateMessage());
        }

        private static void ReplyAboutToShow(MethodContext context)
        {
            using var writer = context.CreateReplyWriter("b");
            writer.WriteBool(true); // always true so panels refetch — layout can move
            context.Reply(writer.CreateMessage());
        }

        private static void ReplyEmpty(MethodContext context, string member)
        {
            _ = member;
            // Method calls flagged no-reply-expected get no reply message.
            if (context.NoReplyExpected) return;
            using var writer = context.CreateReplyWriter(string.Empty);
            context.Reply(writer.CreateMessage());
        }

        private static void WriteRootProps(ref MessageWriter w)
        {
            // children-display tells watchers to render the "children" list as submenu
            // content.
            var dict = w.WriteDictionaryStart();
            w.WriteDictionaryEntryStart();
            w.WriteString("children-display");
            w.WriteVariantString("submenu");
            w.WriteDictionaryEnd(dict);
        }

        private static void WriteEntryProps(ref MessageWriter w, MenuEntry entry)
        {
            var dict = w.WriteDictionaryStart();
            // A separator carries only type and visible; it has no label or enabled entry.
            if (entry.Separator)
            {
                w.WriteDictionaryEntryStart();
                w.WriteString("type");
                w.WriteVariantString("separator");
                w.WriteDictionaryEntryStart();
                w.WriteString("visible");
                w.WriteVariantBool(true);
                w.WriteDictionaryEnd(dict);
                return;
            }
            w.WriteDictionaryEntryStart();
            w.WriteString("label");
            w.WriteVariantString(entry.Label);
            w.WriteDictionaryEntryStart();
            w.WriteString("enabled");
            w.WriteVariantBool(entry.Enabled);
            w.WriteDictionaryEntryStart();
            w.WriteString("visible");
            w.WriteVariantBool(true);
            w.WriteDictionaryEnd(dict);
        }

        private static readonly System.ReadOnlyMemory<byte> MenuIntrospectXmlBytes = System.Text.Encoding.UTF8.GetBytes(
                $$"""
                <interface name="{{MenuIface}}"><method name="GetLayout"><arg type="i" direction="in"/><arg type="i" direction="in"/><arg type="as" direction="in"/><arg type="u" direction="out"/><arg type="(ia{sv}av)" direction="out"/></method><method name="GetGroupProperties"><arg type="ai" direction="in"/><arg type="as" direction="in"/><arg type="a(ia{sv})" direction="out"/></method><method name="GetProperty"><arg type="i" direction="in"/><arg type="s" direction="in"/><arg type="v" direction="out"/></method><method name="Event"><arg type="i" direction="in"/><arg type="s" direction="in"/><arg type="v" direction="in"/><arg type="u" direction="in"/></method><method name="AboutToShow"><arg type="i" direction="in"/><arg type="b" direction="out"/></method><signal name="LayoutUpdated"><arg type="u" name="revision"/><arg type="i" name="parent"/></signal></interface>
                """);

        private readonly record struct MenuEntry(int Id, string Label, bool Enabled = true, bool Separator = false);
    }

    // ═════════════════════════════════════════════════════════════ SniItemHandler
    // Object path /StatusNotifierItem, interface org.kde.StatusNotifierItem.

    private sealed class SniItemHandler : IMethodHandler
    {
        private readonly TrayController _owner;
        private IconPixmap _icon;
        public SniItemHandler(TrayController owner, (int Width, int Height, byte[] Argb) icon)
        {
            _owner = owner;
            _icon = new IconPixmap(icon.Width, icon.Height, icon.Argb);
        }

        /// <summary>Swaps the rendered icon (e.g. a themed color change) so the next
        /// <c>IconPixmap</c> read returns the new pixels — the caller pairs this with
        /// <see cref="TrayController.EmitNewIcon"/> to tell hosts about it.</summary>
        internal void UpdateIcon((int Width, int Height, byte[] Argb) icon)
            => Volatile.Write(ref _icon, new IconPixmap(icon.Width, icon.Height, icon.Argb));

        public string Path => (string)SniItemPath;

        public bool RunMethodHandlerSynchronously(Message message) => true;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            // Every method must get a reply no matter what: a throw is logged and
            // answered with a generic D-Bus error.
            try
            {
                // Only synchronous throws are caught here. HandleMethodCore always returns a
                // completed task, so nothing escapes asynchronously.
                return HandleMethodCore(context);
            }
            catch (Exception ex)
            {
                Logging.AppLog.Warn("tray", $"SNI item handler failed ({context.Request.MemberAsString}): {ex.GetType().Name}: {ex.Message}", ex);
                try { context.ReplyError("org.freedesktop.DBus.Error.Failed", "internal error"); } catch { }
                return ValueTask.CompletedTask;
            }
        }

        private ValueTask HandleMethodCore(MethodContext context)
        {
            var request = context.Request;
            var iface = request.InterfaceAsString;
            var member = request.MemberAsString;

            // The interface argument of Properties.Get is read and ignored, so any interface name
            // returns this item's properties.
            if (iface == PropsIface && member == "Get")
            {
                var r = request.GetBodyReader();
                r.ReadString(); // interface
                var prop = r.ReadString();
                ReplyProperty(context, prop);
                return ValueTask.CompletedTask;
            }

            if (iface == PropsIface && member == "GetAll")
            {
                ReplyAllProperties(context);
                return ValueTask.CompletedTask;
            }

            if (iface == SniItemIface)
            {
                // Activate (left-click) and SecondaryActivate (middle-click) open the window;
                // both map to the same gesture — summon.
                if (member is "Activate" or "SecondaryActivate")
                {
                    _owner.RaiseOpen();
                    Reply(context, string.Empty);
                    return ValueTask.CompletedTask;
                }
            }

            if (iface == SniItemIface && member == "Scroll")
            {
                // Scroll isn't meaningful for a status item — accept and ignore.
                Reply(context, string.Empty);
                return ValueTask.CompletedTask;
            }

            if (member == "Introspect")
            {
                context.ReplyIntrospectXml([SniIntrospectXmlBytes]);
                return ValueTask.CompletedTask;
            }

            context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", $"{iface}.{member}");
            return ValueTask.CompletedTask;
        }

        // ── Properties ────────────────────────────────────────────────────

        private void ReplyProperty(MethodContext context, string prop)
        {
            var writer = context.CreateReplyWriter("v");
            try
            {
                WritePropertyVariant(ref writer, prop);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        private void ReplyAllProperties(MethodContext context)
        {
            var writer = context.CreateReplyWriter("a{sv}");
            try
            {
                var start = writer.WriteDictionaryStart();
                foreach (var prop in (string[]) ["Category", "Id", "Title", "Status", "IconName", "IconPixmap", "Menu",
                                                "ItemIsMenu"])
                {
                    writer.WriteDictionaryEntryStart();
                    writer.WriteString(prop);
                    WritePropertyVariant(ref writer, prop);
                }

                writer.WriteDictionaryEnd(start);
                context.Reply(writer.CreateMessage());
            }
            finally
            {
                writer.Dispose();
            }
        }

        /// <summary>Every property this item serves, written as a *variant* — the shared
        /// encoding for both <c>Properties.Get</c> (the reply body) and
        /// <c>Properties.GetAll</c> (each <c>a{sv}</c> value). Panels cache GetAll, so
        /// <c>IconPixmap</c> must be present there too.</summary>
        private void WritePropertyVariant(ref MessageWriter w, string prop)
        {
            switch (prop)
            {
                case "Category":
                    w.WriteVariantString("ApplicationStatus");
                    break;
                case "Id":
                    w.WriteVariantString("dev.bravely.privabex");
                    break;
                case "Title":
                    w.WriteVariantString("Todoing.ly");
                    break;
                case "Status":
                    w.WriteVariantString("Active");
                    break;
                case "IconName":
                    // IconName is left empty so hosts use IconPixmap instead of a theme lookup.
                    w.WriteVariantString(string.Empty);
                    break;
                case "Menu":
                    w.WriteVariantObjectPath(MenuPath);
                    break;
                case "ItemIsMenu":
                    // false: a plain left-click fires Activate (our summon handler);
                    // consumers show Menu on right-click.
                    w.WriteVariantBool(false);
                    break;
                case "IconPixmap":
                    WriteIconPixmapVariant(ref w);
                    break;
                default:
                    // Unknown property names get an empty string variant, not an error.
                    w.WriteVariantString(string.Empty); // anything else
                    break;
            }
        }

        /// <summary>The icon as a variant wrapping <c>a(iiay)</c> — one
        /// (width, height, ARGB32-big-endian bytes) tuple. Reads the CURRENT icon
        /// (snapshot).</summary>
        private void WriteIconPixmapVariant(ref MessageWriter w)
        {
            // A single volatile read gives a consistent width, height and byte array, even if
            // UpdateIcon swaps the icon while the reply is being written.
            var icon = Volatile.Read(ref _icon);
            w.WriteSignature("a(iiay)");
            var array = w.WriteArrayStart(DBusType.Struct);
            w.WriteStructureStart();
            w.WriteInt32(icon.Width);
            w.WriteInt32(icon.Height);
            // The byte count must be Width*Height*4 for hosts to decode the image.
            w.WriteArray(icon.Argb);
            w.WriteArrayEnd(array);
        }

        /// <summary>
        /// Immutable after construction, so swapping the whole object publishes size and pixels
        /// together.
        /// </summary>
        private sealed class IconPixmap
        {
            public readonly int Width;
            public readonly int Height;
            public readonly byte[] Argb;
            public IconPixmap(int width, int height, byte[] argb)
            {
                Width = width;
                Height = height;
                Argb = argb;
            }
        }

        private static void Reply(MethodContext context, string signature)
        {
            if (context.NoReplyExpected)
                return;
            using var writer = context.CreateReplyWriter(signature);
            context.Reply(writer.CreateMessage());
        }

        private static readonly System.ReadOnlyMemory<byte> SniIntrospectXmlBytes = System.Text.Encoding.UTF8.GetBytes(
                """
                <interface name="org.kde.StatusNotifierItem"><method name="Activate"><arg type="i" direction="in"/><arg type="i" direction="in"/></method><method name="SecondaryActivate"><arg type="i" direction="in"/><arg type="i" direction="in"/></method><property name="Category" type="s" access="read"/><property name="Id" type="s" access="read"/><property name="Title" type="s" access="read"/><property name="Status" type="s" access="read"/><property name="IconPixmap" type="a(iiay)" access="read"/><property name="Menu" type="o" access="read"/><signal name="NewIcon"/></interface>
                """);
    }
}
