using System.Threading;
using Tmds.DBus.Protocol;
using Privabex.App.Logging;

namespace Privabex.Linux;

/// <summary>
/// Mirrors one number, the open count, onto the launcher entry's badge by talking to the session bus directly.
/// </summary>
internal sealed class LauncherBadge : IDisposable
{
    const string Interface = "com.canonical.Unity.LauncherEntry";
    const string ObjectPath = "/dev/bravely/privabex/LauncherEntry";
    static readonly string AppUri = "application://dev.bravely.privabex.desktop";

    readonly SemaphoreSlim _gate = new(1, 1);
    Connection? _connection;
    /// <summary>
    /// -1 is never a valid count, so the first Show always sends, including Show(0).
    /// </summary>
    int _lastSent = -1;
    bool _connectFailed;
    bool _disposed;

    /// <summary>
    /// Tells the launcher that there are <paramref name="count"/> open tasks. Zero clears the badge.
    /// </summary>
    public void Show(int count)
    {
        if (count < 0)
        {
            count = 0;
        }

        // Equal to what is already drawn is not news.
        if (Volatile.Read(ref _lastSent) == count || _disposed)
        {
            return;
        }

        // Fire-and-forget: send errors are logged inside SendAsync and never reach the caller.
        _ = SendAsync(count);
    }

    /// <summary>Clears any badge this process set.</summary>
    public void Clear() => Show(0);

    async Task SendAsync(int count)
    {
        // One sender at a time so updates arrive in the order they were decided.
        await _gate.WaitAsync().ConfigureAwait(false);

        try
        {
            if (_disposed)
            {
                return;
            }

            var connection = await ConnectAsync().ConfigureAwait(false);

            if (connection == null)
            {
                return;
            }

            if (Emit(connection, count))
            {
                // Recorded only after a successful send, so a failed one is retried on the next
                // different... or same count.
                Volatile.Write(ref _lastSent, count);
            }
        }
        catch (Exception error)
        {
            AppLog.Info("badge", $"Dock count not sent ({error.GetType().Name}).");
        }
        finally
        {
            _gate.Release();
        }
    }

    async Task<Connection?> ConnectAsync()
    {
        if (_connection != null)
        {
            return _connection;
        }

        // Tried once. A session without a bus for this process stays without one.
        if (_connectFailed)
        {
            return null;
        }

        try
        {
            var address = Address.Session;

            if (string.IsNullOrEmpty(address))
            {
                // An empty session address is remembered as failure too, so each later update
                // returns at once.
                _connectFailed = true;
                return null;
            }

            var connection = new Connection(address);
            await connection.ConnectAsync().ConfigureAwait(false);
            _connection = connection;
            return connection;
        }
        catch (Exception error)
        {
            _connectFailed = true;
            AppLog.Info("badge", $"No session bus for the dock count ({error.GetType().Name}).");
            return null;
        }
    }

    static bool Emit(Connection connection, int count)
    {
        var uri = AppUri;
        using var writer = connection.GetMessageWriter();

        writer.WriteSignalHeader(
            destination: null,
            path: ObjectPath,
            @interface: Interface,
            member: "Update",
            signature: "sa{sv}");

        writer.WriteString(uri);

        var properties = writer.WriteDictionaryStart();

        writer.WriteDictionaryEntryStart();
        writer.WriteString("count");
        // The LauncherEntry protocol expects count as a 64-bit integer inside the variant.
        writer.WriteVariantInt64(count);

        writer.WriteDictionaryEntryStart();
        writer.WriteString("count-visible");
        // Zero hides the badge rather than drawing "0".
        writer.WriteVariantBool(count > 0);

        writer.WriteDictionaryEnd(properties);

        return connection.TrySendMessage(writer.CreateMessage());
    }

    /// <summary>
    /// Clears the badge on the way out if one was shown, then closes the connection.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            var connection = _connection;

            // Cleared only when a positive count was sent; nothing is emitted if no badge was
            // shown.
            if (connection != null && Volatile.Read(ref _lastSent) > 0)
            {
                Emit(connection, 0);
            }
        }
        catch
        {
            // On the way out; there is no one left to tell.
        }

        // Set after the clearing emit, so a pending SendAsync may still run until it sees the
        // flag.
        _disposed = true;

        try
        {
            _connection?.Dispose();
        }
        catch
        {
        }

        _connection = null;
    }
}
