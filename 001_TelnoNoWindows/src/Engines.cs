/*
 * Two tunnel engines share one interface: one feeds a JSON config to an external core process over
 * stdin, the other exchanges line-delimited JSON with a service over a pipe. Callers start an
 * engine with a lease, poll ReadStatsAsync for a verified flag and byte counters, then stop or
 * dispose it. The Xray engine counts as verified once two public IP lookups both return a parsable
 * address: one through the core's local authenticated SOCKS5 port, one through tunnelProbe. Its
 * traffic counters come from the core's loopback metrics endpoint. The AmneziaWG engine sends one
 * stats request at a time and reads one reply under a semaphore.
 */
using TelnoNo.Core;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Text.Json;

namespace TelnoNo.Windows;

/// <summary>
/// The code string doubles as the exception message.
/// </summary>
public sealed class TunnelFailure(string code) : IOException(code), IVpnFailure
{
    public string Code { get; } = code;
}
public sealed class XrayEngine : ITunnelEngine
{
    private CoreProcess? core;
    private HttpClient? probe;
    private readonly HttpClient tunnelProbe;
    private readonly HttpClient metrics;
    private int metricsPort;
    private bool verified;
    private long received, sent;
    public XrayEngine()
    {
        // tunnelProbe uses WindowsHttpTransport instead of the local SOCKS port; metrics skips any
        // proxy because it only calls loopback.
        tunnelProbe=new HttpClient(WindowsHttpTransport.Create()){Timeout=TimeSpan.FromSeconds(8)};
        metrics=new HttpClient(new HttpClientHandler{UseProxy=false}){Timeout=TimeSpan.FromSeconds(2)};
    }
    /// <summary>
    /// Port 0 lets the OS choose a free loopback port, which is released at once so the core can
    /// bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback,0); listener.Start(); int port=((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
    }
    public async Task StartAsync(Lease lease, Uri controlApi, CancellationToken ct)
    {
        var profile=ProxyProfile.Parse(lease.Protocol,lease.Configuration);
        // The listener is released between calls, so two calls could return the same port; the
        // loop keeps the two ports distinct.
        var probePort=FreePort(); do metricsPort=FreePort(); while(metricsPort==probePort);
        // Per-start credentials, 32 hex characters each, which the SOCKS inbound is configured
        // with and the probe client presents.
        var user=Guid.NewGuid().ToString("N"); var password=Guid.NewGuid().ToString("N");
        var addresses=await Dns.GetHostAddressesAsync(profile.Host,ct);
        // Prefers IPv4, falls back to the first address of any family, and throws
        // endpoint-unreachable when DNS returns nothing.
        var endpoint=addresses.FirstOrDefault(x=>x.AddressFamily==AddressFamily.InterNetwork)
            ??addresses.FirstOrDefault()
            ??throw new TunnelFailure("endpoint-unreachable");
        core=new CoreProcess(Path.Combine("xray","xray.exe"),"run","-config","stdin:");
        // Not awaited; stdout is drained in the background.
        CoreProcess.DrainAsync(core.Process.StandardOutput);
        var json=profile.NativeJson(probePort,user,password,metricsPort,endpoint.ToString(),OutboundInterface.For(endpoint));
        // The config goes in on stdin, matching the "stdin:" argument, and closing stdin ends that
        // input.
        await core.Process.StandardInput.WriteAsync(json.AsMemory(),ct); core.Process.StandardInput.Close();
        probe=new HttpClient(new HttpClientHandler
        {
            Proxy=new WebProxy($"socks5://127.0.0.1:{probePort}"){Credentials=new NetworkCredential(user,password)},
            UseProxy=true,AllowAutoRedirect=false
        }){Timeout=TimeSpan.FromSeconds(5)};
    }
    public async Task<TunnelStats> ReadStatsAsync(CancellationToken ct)
    {
        if(core==null||core.Process.HasExited)throw new IOException("Xray stopped");
        // Verification is retried on each call until it first succeeds; after that, calls go
        // straight to the metrics.
        if(!verified)
        {
            try
            {
                using var response=await probe!.GetAsync("https://api.ipify.org/",HttpCompletionOption.ResponseHeadersRead,ct);
                if(response.StatusCode==HttpStatusCode.OK)
                {
                    // Caps the buffered body at 128 bytes; a larger body throws
                    // HttpRequestException, which is reported below as unverified with zero
                    // counters.
                    await response.Content.LoadIntoBufferAsync(128,ct);
                    if(IPAddress.TryParse((await response.Content.ReadAsStringAsync(ct)).Trim(),out _))
                    {
                        using var tunnelResponse=await tunnelProbe.GetAsync(
                            "https://api.ipify.org/",HttpCompletionOption.ResponseHeadersRead,ct);
                        if(tunnelResponse.StatusCode==HttpStatusCode.OK)
                        {
                            await tunnelResponse.Content.LoadIntoBufferAsync(128,ct);
                            verified=IPAddress.TryParse((await tunnelResponse.Content.ReadAsStringAsync(ct)).Trim(),out _);
                        }
                    }
                }
            }
            catch(OperationCanceledException) when(ct.IsCancellationRequested)
                { throw; }
            catch(HttpRequestException)
                { return new TunnelStats(false,0,0); }
            catch(TaskCanceledException)
                { return new TunnelStats(false,0,0); }
        }
        try
        {
            // Any metrics failure is swallowed and the last counters are returned; only caller
            // cancellation escapes.
            using var document=JsonDocument.Parse(await metrics.GetStringAsync($"http://127.0.0.1:{metricsPort}/debug/vars",ct));
            ReadCounters(document.RootElement,"");
        }
        catch(OperationCanceledException) when(ct.IsCancellationRequested)
            { throw; }
        catch
            {}
        return new TunnelStats(verified,received,sent);
    }
    /// <summary>
    /// Walks the JSON depth first, joining names with "&gt;&gt;&gt;"; for example,
    /// {"a":{"rr-tun":{"downlink":500}}} yields path
    /// "&gt;&gt;&gt;a&gt;&gt;&gt;rr-tun&gt;&gt;&gt;downlink" and sets received to 500.
    /// </summary>
    private void ReadCounters(JsonElement node,string path)
    {
        if(node.ValueKind==JsonValueKind.Object)foreach(var item in node.EnumerateObject())
            ReadCounters(item.Value,path+">>>"+item.Name);
        else if(node.ValueKind==JsonValueKind.Number && node.TryGetInt64(out var value) && path.Contains("rr-tun",StringComparison.Ordinal))
        {
            // If several leaves match, the last one visited wins.
            if(path.EndsWith("downlink",StringComparison.Ordinal))received=value;
            if(path.EndsWith("uplink",StringComparison.Ordinal))sent=value;
        }
    }
    public async Task StopAsync()
    {
        probe?.Dispose();probe=null;
        if(core!=null){await core.DisposeAsync();core=null;}
    }
    /// <summary>
    /// The long-lived clients are disposed only here, so StopAsync leaves them usable for a later
    /// start.
    /// </summary>
    public async ValueTask DisposeAsync(){await StopAsync();metrics.Dispose();tunnelProbe.Dispose();}
}

public sealed class AwgEngine : ITunnelEngine
{
    /// <summary>
    /// Shape of each JSON line from the service; a non-empty Error marks a failure.
    /// </summary>
    private sealed record Reply(bool Ready,bool Verified,long Received,long Sent,string Error);
    private AwgService? service;
    private StreamReader? input;
    private StreamWriter? output;
    public async Task StartAsync(Lease lease, Uri controlApi, CancellationToken ct)
    {
        var profile=AwgProfile.Parse(lease.Configuration);
        service=new AwgService();
        await service.StartAsync(ct);
        // leaveOpen keeps the pipe alive when the reader and writer are disposed; AutoFlush sends
        // each line immediately.
        input=new StreamReader(service.Pipe,new UTF8Encoding(false),false,4096,leaveOpen:true);
        output=new StreamWriter(service.Pipe,new UTF8Encoding(false),4096,leaveOpen:true){AutoFlush=true};
        await output.WriteLineAsync(JsonSerializer.Serialize(new
        {
            profile.Uapi,profile.Addresses,profile.DnsServers,profile.Endpoint
        },Product.Json).AsMemory(),ct);
        var reply=await ReadAsync(ct);
        if(!reply.Ready)throw new IOException("AmneziaWG failed to start");
    }
    private async Task<Reply> ReadAsync(CancellationToken ct)
    {
        // End of stream and a line deserializing to null both count as the service having stopped.
        var line=await input!.ReadLineAsync(ct)??throw new IOException("AmneziaWG stopped");
        var reply=JsonSerializer.Deserialize<Reply>(line,Product.Json)??throw new IOException("AmneziaWG stopped");
        // Error codes starting with "awg-" pass through unchanged; any other error text becomes
        // awg-start-failed.
        if(!string.IsNullOrEmpty(reply.Error))
            throw new TunnelFailure(reply.Error.StartsWith("awg-",StringComparison.Ordinal)?reply.Error:"awg-start-failed");
        return reply;
    }
    /// <summary>
    /// Allows one write/read exchange at a time, so each reply pairs with its own stats request.
    /// </summary>
    private readonly SemaphoreSlim io=new(1,1);
    public async Task<TunnelStats> ReadStatsAsync(CancellationToken ct)
    {
        await io.WaitAsync(ct);
        try
        {
            await output!.WriteLineAsync("stats".AsMemory(),ct);
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source adds a 3-second limit on the reply while still honoring the
            // caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            var reply=await ReadAsync(timeout.Token);
            return new TunnelStats(reply.Verified,reply.Received,reply.Sent);
        }
        finally{io.Release();}
    }
    public async Task StopAsync()
    {
        // Disposing the writer flushes to the pipe and can throw IOException if the pipe is
        // already gone; this is ignored so shutdown continues.
        try{output?.Dispose();}catch(IOException){}finally{output=null;}
        input?.Dispose();input=null;
        // service is cleared even if its disposal throws.
        if(service!=null){try{await service.DisposeAsync();}finally{service=null;}}
    }
    public async ValueTask DisposeAsync(){await StopAsync();io.Dispose();}
}
