using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using TelnoNo.Core;

namespace TelnoNo.Windows;

/// <summary>
/// The tunnel needs administrator rights, so the engines run in an elevated helper: this same
/// executable started with --broker &lt;pipe&gt;. Each call is one JSON BrokerRequest line, answered
/// by one BrokerReply line in request order. One helper serves the broker's lifetime.
/// </summary>
internal sealed class VpnBroker : IAsyncDisposable
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private NamedPipeServerStream? pipe;
    private StreamWriter? writer;
    private ChannelReader<string>? replies;
    private Process? helper;
    /// <summary>
    /// Replies still owed for requests whose caller gave up; they are skipped before the next one.
    /// </summary>
    private int owed;

    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public ITunnelEngine CreateEngine(string protocol) => new Engine(this);

    private async Task<BrokerReply> SendAsync(BrokerRequest request, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var channel = replies ?? await StartHelperAsync(ct);
            // Written whole even when the caller cancels, so the helper never reads half a line.
            await writer!.WriteLineAsync(JsonSerializer.Serialize(request, Product.Json));
            owed++;
            for (; owed > 1; owed--) await channel.ReadAsync(ct);
            var reply = JsonSerializer.Deserialize<BrokerReply>(await channel.ReadAsync(ct), Product.Json)!;
            owed--;
            return reply.Success ? reply : throw new TunnelFailure(reply.Error ?? "connection-failed");
        }
        catch (Exception ex) when (ex is ChannelClosedException or IOException and not TunnelFailure)
        {
            // The helper has gone; the next call starts another.
            Close();
            throw new TunnelFailure("helper-unavailable");
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<ChannelReader<string>> StartHelperAsync(CancellationToken ct)
    {
        var name = "telnono-broker-" + Guid.NewGuid().ToString("N");
        pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--broker {name}")
            {
                UseShellExecute = true, Verb = IsElevated ? "" : "runas", WindowStyle = ProcessWindowStyle.Hidden
            });
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(TimeSpan.FromSeconds(30));
            await pipe.WaitForConnectionAsync(wait.Token);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the user refused the elevation prompt.
            Close();
            throw new TunnelFailure("permission-cancelled");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Close();
            throw new TunnelFailure("helper-unavailable");
        }
        catch
        {
            Close();
            throw;
        }
        writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
        var channel = Channel.CreateUnbounded<string>();
        _ = ReadRepliesAsync(new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true), channel.Writer);
        owed = 0;
        return replies = channel.Reader;
    }

    private static async Task ReadRepliesAsync(StreamReader reader, ChannelWriter<string> channel)
    {
        try
        {
            while (await reader.ReadLineAsync() is { } line) await channel.WriteAsync(line);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        finally
        {
            channel.TryComplete();
            reader.Dispose();
        }
    }

    private void Close()
    {
        // Closing the pipe makes the helper stop its tunnel and exit.
        pipe?.Dispose();
        pipe = null;
        writer = null;
        replies = null;
    }

    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync();
        try
        {
            Close();
            if (helper is not null)
            {
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try { await helper.WaitForExitAsync(wait.Token); } catch (OperationCanceledException) { }
                helper.Dispose();
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private sealed class Engine(VpnBroker broker) : ITunnelEngine, ILeaseAwareEngine
    {
        /// <summary>
        /// Set once a start was sent, so stopping an engine that never started asks for no helper.
        /// </summary>
        private bool started;

        public Task StartAsync(Lease lease, Uri controlApi, CancellationToken ct)
        {
            started = true;
            return broker.SendAsync(new BrokerRequest("start", lease, controlApi.ToString()), ct);
        }

        public async Task<TunnelStats> ReadStatsAsync(CancellationToken ct) =>
            (await broker.SendAsync(new BrokerRequest("stats"), ct)).Stats!;

        public Task RenewLeaseAsync(Lease lease, CancellationToken ct) => broker.SendAsync(new BrokerRequest("renew", lease), ct);

        public async Task StopAsync()
        {
            // Without a live helper there is no tunnel to stop, and asking would start one.
            if (!started || broker.replies is null) return;
            started = false;
            await broker.SendAsync(new BrokerRequest("stop"), CancellationToken.None);
        }

        public async ValueTask DisposeAsync() => await StopAsync();
    }

    /// <summary>
    /// The helper side: runs the engine for the app over the pipe until the pipe closes.
    /// </summary>
    public static async Task ServeAsync(string pipeName)
    {
        await using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(30_000);
        using var reader = new StreamReader(client, new UTF8Encoding(false), false, 4096, true);
        var writer = new StreamWriter(client, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
        var host = new Host(writer);
        while (await ReadRequestAsync(reader) is { } request) host.Receive(request);
        await host.Enqueue(host.StopAsync);
        // Disposing the writer flushes to the pipe, which throws once the app has closed it.
        try { await writer.DisposeAsync(); } catch (IOException) { }
    }

    private static async Task<BrokerRequest?> ReadRequestAsync(StreamReader reader)
    {
        try
        {
            return await reader.ReadLineAsync() is { } line ? JsonSerializer.Deserialize<BrokerRequest>(line, Product.Json) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private sealed class Host(StreamWriter writer)
    {
        private readonly object order = new();
        private Task tail = Task.CompletedTask;
        private ITunnelEngine? engine;
        private CancellationTokenSource? starting, expiry;

        /// <summary>
        /// Work runs one piece at a time in arrival order, so replies keep the order of requests.
        /// </summary>
        public Task Enqueue(Func<Task> work)
        {
            lock (order) return tail = After(tail, work);
            static async Task After(Task prior, Func<Task> work)
            {
                // A reply that could not be written does not stop the work queued after it.
                try { await prior; } catch (IOException) { } catch (ObjectDisposedException) { }
                await work();
            }
        }

        public void Receive(BrokerRequest request)
        {
            // A stop cancels a start still in progress, so it need not wait for it.
            if (request.Kind == "stop") starting?.Cancel();
            Enqueue(async () => await writer.WriteLineAsync(JsonSerializer.Serialize(await AnswerAsync(request), Product.Json)));
        }

        private async Task<BrokerReply> AnswerAsync(BrokerRequest request)
        {
            try
            {
                switch (request.Kind)
                {
                    case "start":
                        await StopAsync();
                        engine = request.Lease!.Protocol == "amneziawg" ? new AwgEngine() : new XrayEngine();
                        starting = new CancellationTokenSource();
                        await engine.StartAsync(request.Lease, new Uri(request.Api!), starting.Token);
                        starting = null;
                        Expire(request.Lease);
                        return new BrokerReply(true);
                    case "stats":
                        return new BrokerReply(true, await (engine ?? throw new TunnelFailure("lease-expired")).ReadStatsAsync(CancellationToken.None));
                    case "renew":
                        if (engine is null) throw new TunnelFailure("lease-expired");
                        Expire(request.Lease!);
                        return new BrokerReply(true);
                    case "stop":
                        await StopAsync();
                        return new BrokerReply(true);
                    default:
                        return new BrokerReply(false, Error: "connection-failed");
                }
            }
            catch (Exception ex)
            {
                return new BrokerReply(false, Error: ex is TunnelFailure failure ? failure.Code
                    : ex is FileNotFoundException ? "core-missing" : ex is OperationCanceledException ? "connection-timeout" : "connection-failed");
            }
        }

        /// <summary>
        /// The tunnel stops once the last lease it was given has expired.
        /// </summary>
        private void Expire(Lease lease)
        {
            expiry?.Cancel();
            var watch = expiry = new CancellationTokenSource();
            var left = (lease.ExpiresAt ?? DateTimeOffset.UtcNow) - DateTimeOffset.UtcNow;
            _ = Task.Delay(left > TimeSpan.Zero ? left : TimeSpan.Zero, watch.Token)
                .ContinueWith(wait => { if (!wait.IsCanceled) Enqueue(() => watch.IsCancellationRequested ? Task.CompletedTask : StopAsync()); }, TaskScheduler.Default);
        }

        public async Task StopAsync()
        {
            expiry?.Cancel();
            starting = null;
            var running = engine;
            engine = null;
            if (running is not null)
            {
                try { await running.DisposeAsync(); }
                catch (IOException) { }
            }
        }
    }
}
