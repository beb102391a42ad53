/*
 * Runs a live end-to-end check of the VPN client. It reads the stored session and syncs connection
 * state. Then, for each supported protocol the account may use, it waits for a lease, starts a
 * real tunnel through the broker, probes traffic, DNS, routes and lease renewal, and stops the
 * tunnel again. Each step appends an anonymous record and rewrites the whole list as indented JSON
 * at the report path, so every record made before a crash is still on disk. An eight-minute token
 * bounds the whole run, and each protocol also gets its own linked timeout.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using TelnoNo.Core;

namespace TelnoNo.Windows;

/// <summary>Checks the session, performs every protocol's real tunnel and records bounded measured results.</summary>
internal static class LiveDiagnostics
{
    /// <summary>
    /// Whether the TelnoNo interface carries routes covering all IPv4 or all IPv6 addresses.
    /// </summary>
    private sealed record Routes(bool IPv4, bool IPv6);

    public static async Task RunAsync(
        string reportPath,
        bool inspect,
        string? onlyProtocol = null,
        bool testExpiry = false)
    {
        var records = new List<object>();
        using CancellationTokenSource overall = new(TimeSpan.FromMinutes(8));
        // Rewrites the complete report after every record rather than appending, so the file is
        // always one whole JSON array.
        void Record(object item)
        {
            records.Add(item);
            File.WriteAllText(reportPath, JsonSerializer.Serialize(records, new JsonSerializerOptions(Product.Json) { WriteIndented = true }));
        }
        // Returns the public IPv4 address reported by an external echo service. It returns null on
        // any exception or on a body that does not parse as an IP address, so null also serves as
        // "no internet".
        async Task<string?> PublicIPv4Async(HttpClient client)
        {
            try
            {
                var value = (await client.GetStringAsync("https://api.ipify.org/", overall.Token)).Trim();
                return IPAddress.TryParse(value, out _) ? value : null;
            }
            catch
            {
                return null;
            }
        }
        // Reads the interface's route prefixes through Windows PowerShell. The @() wrapper makes
        // ConvertTo-Json emit an array even for zero or one route, and the output is only searched
        // for substrings, never parsed.
        static async Task<Routes> RouteStateAsync()
        {
            var startInfo = new ProcessStartInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell/v1.0/powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var argument in new[]
            {
                "-NoProfile", "-NonInteractive", "-Command",
                "@(Get-NetRoute -InterfaceAlias TelnoNo -ErrorAction SilentlyContinue | Select-Object -ExpandProperty DestinationPrefix) | ConvertTo-Json -Compress",
            })
                startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo)!;
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            // A /1 pair or a /0 default on the TelnoNo interface counts as the tunnel owning
            // that address family.
            return new Routes(
                output.Contains("0.0.0.0/1", StringComparison.Ordinal) || output.Contains("0.0.0.0/0", StringComparison.Ordinal),
                output.Contains("::/1", StringComparison.Ordinal) || output.Contains("::/0", StringComparison.Ordinal));
        }

        // The environment variable, when set, overrides the built-in API address.
        var apiUrl = Environment.GetEnvironmentVariable("TELNONO_API_URL")
            ?? Product.ApiUrl;
        using var api = new ApiClient(apiUrl, WindowsHttpTransport.Create());
        var repository = new ConnectionRepository(api, new ProtectedStateStore());
        // Recorded before the sign-in check, so a report that ends here still shows why the run
        // stopped.
        Record(new { stage = "session", signedIn = repository.State.SignedIn, elevated = VpnBroker.IsElevated });
        if (!repository.State.SignedIn) return;
        var synced = await repository.SyncAsync(true, true, overall.Token);
        Record(new
        {
            stage = "sync",
            success = synced,
            repository.State.Active,
            count = repository.State.Locations.Length,
            protocols = repository.State.Leases.Select(x => x.Protocol).Distinct().ToArray()
        });
        // Inspect mode stops after the session and sync records, and tunnels are only tried after
        // a successful sync on an active account.
        if (inspect || !synced || !repository.State.Active) return;

        await using var broker = new VpnBroker();
        // Bypasses any proxy, and a zero pooled lifetime stops connections from being reused. Each
        // request therefore opens a new socket that follows the routes in place at that moment.
        using var web = new HttpClient(new SocketsHttpHandler { UseProxy = false, PooledConnectionLifetime = TimeSpan.Zero }) {
            Timeout = TimeSpan.FromSeconds(10)
        };
        // Address taken before any tunnel starts, compared later to decide whether the exit
        // address changed.
        var baseline = await PublicIPv4Async(web);
        Record(new { stage = "baseline", https = baseline is not null });
        // Authorization is judged from locations, while leases are looked up separately below.
        var protocols = repository.State.Locations.Select(x => x.Protocol).Distinct().ToArray();
        // Protocols are tried in this fixed order; an onlyProtocol value outside the list runs
        // none of them.
        foreach (var protocol in new[] { "amneziawg", "vless-reality", "vless-cdn", "hysteria2" }
                     .Where(x => onlyProtocol is null || x == onlyProtocol))
        {
            if (!protocols.Contains(protocol))
            {
                Record(new { protocol, stage = "not-authorized" });
                continue;
            }
            Lease? lease = null;
            // Polls up to five syncs for a lease of this protocol, waiting 5 s between them (four
            // waits, so about 20 s plus sync time). A failed sync ends the polling at once.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                if (!await repository.SyncAsync(false, true, overall.Token)) break;
                lease = repository.State.Leases.FirstOrDefault(x => x.Protocol == protocol);
                if (lease is not null) break;
                if (attempt < 4) await Task.Delay(5000, overall.Token);
            }
            if (lease is null)
            {
                Record(new { protocol, stage = "lease-not-ready" });
                continue;
            }

            var engine = broker.CreateEngine(protocol);
            try
            {
                // Allows 180 s for startup, linked to the overall token so either limit cancels
                // it.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(overall.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(180));
                Record(new { protocol, stage = "starting" });
                try
                {
                    var timer = Stopwatch.StartNew();
                    await engine.StartAsync(lease, repository.ApiUri, timeout.Token);
                    // CancelAfter restarts the timer, so every check after startup shares 40 s
                    // from this point.
                    timeout.CancelAfter(TimeSpan.FromSeconds(40));
                    Record(new { protocol, stage = "started", milliseconds = timer.ElapsedMilliseconds });
                    TunnelStats stats;
                    // Polls every 500 ms until the engine reports the tunnel verified; the 40 s
                    // timeout is the only way out if that never happens.
                    do
                    {
                        stats = await engine.ReadStatsAsync(timeout.Token);
                        if (!stats.Verified) await Task.Delay(500, timeout.Token);
                    } while (!stats.Verified);
                    Record(new { protocol, stage = "verified", milliseconds = timer.ElapsedMilliseconds });
                    var exit = await PublicIPv4Async(web);
                    var https = false;
                    try
                    {
                        using var response = await web.GetAsync("https://example.com/", timeout.Token);
                        https = response.IsSuccessStatusCode;
                    }
                    catch { }
                    var ipv4Https = false;
                    var ipv6Answers = 0;
                    // Runs only when plain HTTPS failed. It counts the IPv6 DNS answers and
                    // retries over IPv4 alone, which separates an IPv6 path problem from a general
                    // one.
                    if (!https)
                    {
                        try
                        {
                            var answers = await Dns.GetHostAddressesAsync("example.com", timeout.Token);
                            ipv6Answers = answers.Count(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                            using var ipv4Web = new HttpClient(new SocketsHttpHandler
                            {
                                UseProxy = false,
                                ConnectCallback = async (context, token) =>
                                {
                                    var ipv4Answers = await Dns.GetHostAddressesAsync(
                                        context.DnsEndPoint.Host,
                                        System.Net.Sockets.AddressFamily.InterNetwork,
                                        token);
                                    var socket = new System.Net.Sockets.Socket(
                                        System.Net.Sockets.AddressFamily.InterNetwork,
                                        System.Net.Sockets.SocketType.Stream,
                                        System.Net.Sockets.ProtocolType.Tcp);
                                    try
                                    {
                                        await socket.ConnectAsync(ipv4Answers[0], context.DnsEndPoint.Port, token);
                                        // The stream owns the socket and closes it when disposed;
                                        // the socket is disposed directly only when connecting
                                        // fails.
                                        return new System.Net.Sockets.NetworkStream(socket, true);
                                    }
                                    catch
                                    {
                                        socket.Dispose();
                                        throw;
                                    }
                                }
                            })
                            {
                                Timeout = TimeSpan.FromSeconds(8)
                            };
                            using var ipv4Response = await ipv4Web.GetAsync("https://example.com/", timeout.Token);
                            ipv4Https = ipv4Response.IsSuccessStatusCode;
                        }
                        catch { }
                    }
                    var adapter = NetworkInterface.GetAllNetworkInterfaces()
                        .FirstOrDefault(x => x.Name == "TelnoNo");
                    // With no adapter, the lifted comparison null > 0 is false, so dns becomes
                    // false.
                    var dns = adapter?.GetIPProperties().DnsAddresses.Count > 0;
                    var routes = await RouteStateAsync();
                    // A second sync exercises the control channel through the live tunnel. When it
                    // succeeds, the lease with the same selection key is handed to engines that
                    // accept renewals.
                    var renewed = await repository.SyncAsync(false, true, timeout.Token);
                    if (renewed)
                    {
                        var renewedLease = repository.State.Leases.FirstOrDefault(x => x.SelectionKey == lease.SelectionKey);
                        if (renewedLease is not null && engine is ILeaseAwareEngine renewsLease)
                            await renewsLease.RenewLeaseAsync(renewedLease, timeout.Token);
                    }
                    // Counters are read after the probes above, so they include that traffic.
                    var secondStats = await engine.ReadStatsAsync(timeout.Token);
                    Record(new
                    {
                        protocol, stage = "traffic", https,
                        exitVerified = exit is not null,
                        exitChanged = baseline is not null && exit is not null && exit != baseline,
                        adapter = adapter is not null, dns, routes, controlSync = renewed,
                        received = secondStats.Received, sent = secondStats.Sent,
                        ipv4Https, ipv6Answers,
                    });
                    // Runs once: for the single requested protocol, or for the protocol that comes
                    // last among the authorized ones. It pushes a copy of the lease that expires
                    // in 1 s, waits 1.8 s, and counts an IOException from reading stats as the
                    // engine having stopped.
                    if (testExpiry && (onlyProtocol is not null || protocol == protocols.LastOrDefault()) && engine is ILeaseAwareEngine expiring)
                    {
                        await expiring.RenewLeaseAsync(lease with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(1) }, timeout.Token);
                        await Task.Delay(1800, timeout.Token);
                        var stopped = false;
                        try { await engine.ReadStatsAsync(timeout.Token); }
                        catch (IOException) { stopped = true; }
                        Record(new { protocol, stage = "lease-expiry", stopped });
                    }
                }
                catch (Exception error)
                {
                    // The error is the TunnelFailure code, or "timeout" for any cancellation (the
                    // overall limit included), or else the exception type name.
                    Record(new
                    {
                        protocol, stage = "failed",
                        error = error is TunnelFailure failure ? failure.Code :
                            error is OperationCanceledException ? "timeout" : error.GetType().Name
                    });
                    // These two codes end the whole protocol loop, not just this protocol.
                    if (error is TunnelFailure { Code: "permission-cancelled" or "helper-unavailable" }) break;
                }
                finally
                {
                    // The engine is always stopped, then a 1.5 s pause comes before checking that
                    // routes are gone and the internet is reachable again.
                    await engine.StopAsync();
                    await Task.Delay(1500, overall.Token);
                    var afterStop = await RouteStateAsync();
                    Record(new
                    {
                        protocol, stage = "stopped",
                        routesRemaining = afterStop.IPv4 || afterStop.IPv6,
                        internetRestored = await PublicIPv4Async(web) is not null,
                    });
                }
            }
            finally
            {
                // Disposal follows the stop in the inner finally block, whether the tunnel
                // succeeded or failed.
                if (engine is not null) await engine.DisposeAsync();
            }
        }
        // Only reached when no exception escaped the loop, so a report without this record marks
        // an aborted run.
        Record(new { stage = "complete" });
    }
}
