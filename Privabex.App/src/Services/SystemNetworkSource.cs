/*
 * Relays OS network address and availability changes through a single Changed event, and
 * summarizes the current network state as one string. The OS events are hooked only while at least
 * one subscriber exists, and _lock guards both the handler delegate and that hook/unhook decision.
 * Describe lists only interfaces that are up, not loopback or tunnel, and have a gateway; entries
 * are sorted so an identical network state yields an identical string.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Privabex.Sync;

namespace Privabex.App.Services;

/// <summary>
/// Process-wide <see cref="ISystemNetwork"/>: relays the OS
/// <see cref="NetworkChange.NetworkAddressChanged"/> + <see cref="NetworkChange.NetworkAvailabilityChanged"/>
/// events and samples the OS interface addresses for the diagnostic snapshot.
/// </summary>
internal sealed class SystemNetworkSource : ISystemNetwork
{
    private readonly object _lock = new();
    private Action? _handlers;

    public event Action? Changed
    {
        add
        {
            lock (_lock)
            {
                // The first subscriber hooks the OS events.
                if (_handlers is null)
                {
                    NetworkChange.NetworkAddressChanged += OnAddressChanged;
                    NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
                }
                _handlers += value;
            }
        }
        remove
        {
            lock (_lock)
            {
                _handlers -= value;
                // After the last handler is removed the delegate becomes null, so the OS events
                // are unhooked.
                if (_handlers is null)
                {
                    NetworkChange.NetworkAddressChanged -= OnAddressChanged;
                    NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
                }
            }
        }
    }

    private void OnAddressChanged(object? sender, EventArgs e) => Raise();
    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => Raise();

    private void Raise()
    {
        Action? a;
        // The delegate is copied under the lock and invoked outside it, so handlers run without
        // holding _lock.
        lock (_lock) { a = _handlers; }
        try { a?.Invoke(); } catch { /* a subscriber fault must not propagate into the OS event thread */ }
    }

    public string Describe() =>
        Describe(NetworkInterface.GetIsNetworkAvailable(), NetworkInterface.GetAllNetworkInterfaces());

    /// <summary>Test-reachable: builds the diagnostic summary from a snapshot.</summary>
    internal static string Describe(bool available, IEnumerable<NetworkInterface> interfaces)
    {
        var parts = new List<string>();
        foreach (NetworkInterface iface in interfaces)
        {
            try
            {
                if (iface.OperationalStatus != OperationalStatus.Up
                    || iface.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }
                IPInterfaceProperties props = iface.GetIPProperties();
                string[] gateways;
                try
                {
                    gateways = props.GatewayAddresses.Select(g => g.Address).Where(a => !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.IPv6Any)).Select(a => a.ToString()).OrderBy(a => a, StringComparer.Ordinal).ToArray();
                }
                catch (PlatformNotSupportedException)
                {
                    // "?" marks an unknown gateway and keeps the interface listed.
                    gateways = new[] { "?" };
                }
                // An interface without a real gateway is left out of the summary.
                if (gateways.Length == 0) { continue; }
                string[] ips = props.UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(u => u.Address.ToString()).OrderBy(a => a, StringComparer.Ordinal).ToArray();
                parts.Add($"{iface.Id}[{string.Join(",", ips)}|{string.Join(",", gateways)}]");
            }
            catch
            {
                // Any other failure while reading the interface still lists it, as Id[?].
                parts.Add(iface.Id + "[?]");
            }
        }
        parts.Sort(StringComparer.Ordinal);
        return (available ? "up " : "down ") + string.Join(" ", parts);
    }
}
