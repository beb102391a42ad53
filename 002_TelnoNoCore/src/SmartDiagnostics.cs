/*
 * Keeps a bounded queue of connection diagnostic events, each stamped with a sample of the
 * physical network in use, and hands them out in reports. Sample finds the adapter the OS routes
 * through, builds a signature from it, and issues a new random key whenever that signature
 * changes, so events group by network without carrying adapter ids. Callers record events, start
 * an attempt and pass the returned Attempt back to Connected or FinishAttempt. Pending builds a
 * report and Receive drops acknowledged events and sets the enabled flag. One lock guards all
 * state, and Clear bumps a generation so attempts started before it record nothing.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TelnoNo.Core;

internal sealed class SmartDiagnostics
{
    private readonly object gate = new();
    private readonly Queue<DiagnosticEvent> events = new();
    private string? signature;
    /// <summary>
    /// Random id for the current signature, not derived from the adapter data itself.
    /// </summary>
    private Guid key;
    /// <summary>
    /// Key and Direct flag of the last accepted report; with sentAt it suppresses repeat empty
    /// reports.
    /// </summary>
    private (Guid Key, bool Direct)? sent;
    private long sentAt;
    private long? lastOpen;
    private Ended? lastEnded;
    /// <summary>
    /// Incremented by Clear; Attempt captures it so results from earlier attempts are ignored.
    /// </summary>
    private int accountGeneration;
    private bool enabled;

    private NetworkInterface? PhysicalAdapter { get; set; }

    private Network Sample()
    {
        string transport = "unknown";
        string? profile = null;
        string? identifier = null;
        string? address = null;
        var direct = false;
        try
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces().Where(IsPhysical).ToArray();
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends nothing but makes the OS pick a route and local
            // address; the target is in a documentation-only range.
            socket.Connect(new IPEndPoint(IPAddress.Parse("192.0.2.1"), 9));
            var source = (socket.LocalEndPoint as IPEndPoint)?.Address;
            var routeAdapter = adapters.FirstOrDefault(adapter => adapter.GetIPProperties().UnicastAddresses
                .Any(unicast => unicast.Address.Equals(source)));
            // Fallback order: the adapter owning the routed source address, then the previously
            // chosen adapter, then any with a gateway; Direct is true only for the first.
            var adapter = routeAdapter ?? adapters.FirstOrDefault(adapter => adapter.Id == PhysicalAdapter?.Id)
                ?? adapters.FirstOrDefault(adapter => adapter.GetIPProperties().GatewayAddresses.Count > 0);
            if (adapter is not null)
            {
                PhysicalAdapter = adapter;
                identifier = adapter.Id;
                address = adapter.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    ?.Address.ToString();
                direct = routeAdapter is not null;
                // Any adapter that passed IsPhysical but is neither Wi-Fi nor WWAN is reported as
                // ethernet.
                transport = adapter.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Wireless80211 => "wifi",
                    NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "cellular",
                    _ => "ethernet"
                };
                profile = WindowsProfile(adapter.Id);
            }
        }
        catch (Exception)
        {
        }
        // If sampling throws, defaults give the signature "|unknown||", which still gets its own
        // key.
        var value = $"{identifier}|{transport}|{profile}|{address}";
        // Any change of adapter, transport, profile or IPv4 address yields a new key; Direct is
        // not part of the signature.
        if (value != signature)
        {
            key = Guid.NewGuid();
            signature = value;
        }
        // Carrier is filled only for cellular, reusing the profile name.
        return new Network(
            key,
            transport,
            transport == "cellular" ? profile : null,
            profile,
            direct);
    }

    private static bool IsPhysical(NetworkInterface adapter)
    {
        var hardware = adapter.OperationalStatus == OperationalStatus.Up
            && adapter.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.Wireless80211
                or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2;
        var descriptor = adapter.Name + " " + adapter.Description;
        // Adapters whose name or description contains any of these words are excluded,
        // case-insensitively.
        return hardware && !new[] { "rabbit", "wintun", "wireguard", "tunnel", "virtual", "hyper-v", "tap-windows" }
            .Any(word => descriptor.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    private static string? WindowsProfile(string adapterId)
    {
        if (!OperatingSystem.IsWindows() || !Guid.TryParse(adapterId, out var target)) return null;
        object? manager = null;
        var connected = Guid.Empty;
        try
        {
            var type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            if (type is null || (manager = Activator.CreateInstance(type)) is null) return null;
            // Late-bound COM calls; a missing member surfaces as RuntimeBinderException, caught
            // below.
            foreach (dynamic connection in (System.Collections.IEnumerable)((dynamic)manager).GetNetworkConnections())
            {
                if (!Guid.TryParse(Convert.ToString(connection.GetAdapterId()), out connected)
                    || connected != target) continue;
                string? name = Convert.ToString(connection.GetNetwork().GetName());
                // Names are cut to at most 80 characters; blank names become null.
                return string.IsNullOrWhiteSpace(name) ? null : name[..Math.Min(name.Length, 80)];
            }
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or
            Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Some adapters do not expose a profile through the COM manager.
        }
        finally
        {
            // Releases the COM object on every exit path once it was created.
            if (manager is not null && Marshal.IsComObject(manager)) Marshal.ReleaseComObject(manager);
        }
        return null;
    }

    internal void Record(string kind, string? node = null, long? seconds = null)
    {
        lock (gate)
        {
            if (kind == "opened")
            {
                var now = Environment.TickCount64;
                // Repeated "opened" events within 60 seconds are dropped before any network
                // sampling.
                if (lastOpen is { } previous && now - previous < 60_000) return;
                lastOpen = now;
            }
            Enqueue(kind, node, seconds, Sample());
        }
    }

    private void Enqueue(string kind, string? node, long? seconds, Network network, bool verified = false)
    {
        // Capacity is 24; the oldest event is discarded to make room.
        if (events.Count == 24) events.Dequeue();
        // Seconds are clamped to 0..604800, so -5 becomes 0.
        events.Enqueue(new DiagnosticEvent(
            Guid.NewGuid(),
            kind,
            node,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            seconds.HasValue ? Math.Clamp(seconds.Value, 0, 604_800) : null,
            network.Key, network.Transport, network.Carrier, network.Name, verified));
    }

    internal Attempt StartAttempt(string node)
    {
        lock (gate)
        {
            var network = Sample();
            // Emits a "switched" event when the previous attempt ended on a different node, on the
            // same network key, within 120 seconds; it is marked verified only if that earlier
            // finish was verified.
            if (lastEnded is { } previous && previous.Node != node && network.Transport != "unknown"
                && previous.Network.Key == network.Key && Environment.TickCount64 - previous.At <= 120_000)
                Enqueue("switched", previous.Node, previous.Seconds, previous.Network, previous.Seconds is not null);
            // The ended attempt is consumed so it can produce at most one "switched" event.
            lastEnded = null;
            Enqueue("attempt", node, null, network);
            return new Attempt(network, accountGeneration);
        }
    }

    internal void Connected(string node, long seconds, Attempt attempt)
    {
        // Attempts started before the last Clear are ignored.
        lock (gate)
            if (attempt.Generation == accountGeneration)
                Enqueue("connected", node, seconds, attempt.Network);
    }

    internal void FinishAttempt(string kind, string node, long seconds, bool verified, Attempt attempt)
    {
        lock (gate)
        {
            if (attempt.Generation != accountGeneration) return;
            var network = attempt.Network;
            // Verification only stands if the network sampled now still has the attempt's key.
            var current = network.Transport != "unknown" && Sample().Key == network.Key;
            // A caller-supplied "switched" is recorded as "disconnected"; only StartAttempt emits
            // "switched".
            Enqueue(kind == "switched" ? "disconnected" : kind, node, seconds, network, verified && current);
            lastEnded = new Ended(node, Environment.TickCount64, verified && current ? seconds : null, network);
        }
    }

    internal Report? Pending(bool vpnActive)
    {
        lock (gate)
        {
            if (!enabled) return null;
            var network = Sample();
            if (vpnActive) network = network with { Direct = false };
            // Nothing to send if the queue is empty and the same key and Direct flag were accepted
            // under 5 minutes ago.
            if (events.Count == 0 && sent is { } previous && previous.Key == network.Key
                && previous.Direct == network.Direct && Environment.TickCount64 - sentAt < 300_000) return null;
            // At most the 12 oldest events go per report; the rest stay queued.
            return new Report(network, events.Take(12).ToArray());
        }
    }

    internal void Receive(DiagnosticsStatus? status, Report? report)
    {
        lock (gate)
        {
            // A null status disables reporting.
            enabled = status?.Enabled ?? false;
            if (report is null || status?.Accepted != true) return;
            var accepted = report.Events.Select(item => item.Id).ToHashSet();
            while (events.TryPeek(out var item) && accepted.Contains(item.Id)) events.Dequeue();
            sent = (report.Network.Key, report.Network.Direct);
            sentAt = Environment.TickCount64;
        }
    }

    internal void Clear()
    {
        lock (gate)
        {
            events.Clear();
            lastOpen = null;
            lastEnded = null;
            sent = null;
            // Invalidates outstanding Attempt objects.
            accountGeneration++;
        }
    }

    internal sealed record Network(Guid Key, string Transport, string? Carrier, string? Name, bool Direct);
    internal sealed record DiagnosticEvent(Guid Id, string Kind, string? Node, long T, long? Seconds,
        Guid Key, string Transport, string? Carrier, string? Name, bool Verified);
    internal sealed record Report(Network Network, DiagnosticEvent[] Events);
    internal sealed record Attempt(Network Network, int Generation);
    private sealed record Ended(string Node, long At, long? Seconds, Network Network);
}
