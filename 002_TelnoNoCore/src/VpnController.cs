/*
 * Runs one VPN connection at a time and publishes its progress as a VpnStatus through the Changed
 * event. ConnectAsync and DisconnectAsync pass through a single-slot semaphore and stop any
 * running connection first. A request counter makes a connect that has been overtaken by a newer
 * request return without effect. RunAsync runs in the background: it syncs until a lease exists,
 * starts an engine, polls until Verified, then resyncs every 20 seconds and refreshes counters. A
 * watchdog and checks around each stats read end the run when the lease disappears or its
 * credentials change, and every run ends Idle.
 */
namespace TelnoNo.Core;

public interface IVpnFailure { string Code { get; } }

public enum VpnPhase { Idle, Connecting, Connected, Disconnecting }

public sealed class VpnController : IAsyncDisposable
{
    private readonly ConnectionRepository repository;
    private readonly Func<string, ITunnelEngine> engineFactory;
    /// <summary>
    /// Admits one connect or disconnect transition at a time; released in finally even on early
    /// return.
    /// </summary>
    private readonly SemaphoreSlim transition = new(1, 1);
    /// <summary>
    /// Cancels the current run; null when no run exists, disposed and cleared only by
    /// StopCurrentAsync.
    /// </summary>
    private CancellationTokenSource? active;
    private Task? running;
    /// <summary>
    /// Raised by every connect and disconnect before waiting on the semaphore.
    /// </summary>
    private long requestVersion;
    /// <summary>
    /// Outcome recorded when the run ends through its own token; StopCurrentAsync sets it before
    /// cancelling.
    /// </summary>
    private string stopReason = "disconnected";

    public VpnController(ConnectionRepository repository, Func<string, ITunnelEngine> engineFactory)
    {
        this.repository = repository;
        this.engineFactory = engineFactory;
        Status = new VpnStatus(VpnPhase.Idle, null, 0L, 0L, null);
    }

    public VpnStatus Status { get; private set; }
    public event Action? Changed;
    /// <summary>
    /// Changed fires synchronously on the publishing thread, including the background run.
    /// </summary>
    private void Publish(VpnStatus status) { Status = status; Changed?.Invoke(); }

    public async Task ConnectAsync(string nodeId, CancellationToken ct = default)
    {
        var version = Interlocked.Increment(ref requestVersion);
        await transition.WaitAsync(ct);
        try
        {
            // E.g. connect A takes version 1 and connect B takes 2 while A waits; A then sees 2
            // and returns, so only B proceeds.
            if (version != Volatile.Read(ref requestVersion)) return;
            await StopCurrentAsync("switched");
            // Checked again because a new request may arrive while the previous run is being
            // stopped.
            if (version != Volatile.Read(ref requestVersion)) return;
            active = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stopReason = "disconnected";
            Publish(new VpnStatus(VpnPhase.Connecting,
                repository.State.Locations.FirstOrDefault(x => x.NodeId == nodeId)?.Name, 0L, 0L, null));
            // Not awaited: the run outlives the semaphore hold, and StopCurrentAsync awaits it
            // later.
            running = RunAsync(nodeId, active.Token);
        }
        finally { transition.Release(); }
    }

    private async Task RunAsync(string nodeId, CancellationToken ct)
    {
        ITunnelEngine? engine = null; CancellationTokenSource? accessGuard = null; Task? watchdog = null;
        string? failure = null; var started = Environment.TickCount64; long? connectedAt = null; var outcome = "disconnected";
        var diagnosticAttempt = repository.Diagnostics.StartAttempt(nodeId);
        try
        {
            Lease? lease = null;
            // Up to five syncs five seconds apart wait for a lease; a failed sync or a node no
            // longer listed aborts at once.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                if (!await repository.SyncAsync(false, true, ct)) throw new InvalidOperationException();
                lease = CurrentLease(nodeId);
                if (lease is not null) break;
                if (!repository.State.Locations.Any(x => x.NodeId == nodeId)) throw new InvalidOperationException();
                await Task.Delay(TimeSpan.FromSeconds(5), ct);
            }
            if (lease is null) throw new InvalidOperationException();
            // Linked to the run token, so a stop request or the watchdog cancels everything that
            // uses it.
            accessGuard = CancellationTokenSource.CreateLinkedTokenSource(ct);
            watchdog = WatchAccessAsync(lease, accessGuard);
            var liveToken = accessGuard.Token;
            engine = engineFactory(lease.Protocol);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(liveToken))
            {
                // 150 seconds covers engine start; the same source is then reset to 35 seconds for
                // reaching a Verified reading.
                timeout.CancelAfter(TimeSpan.FromSeconds(150));
                repository.TunnelRunning = true;
                await engine.StartAsync(lease, repository.ApiUri, timeout.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(35));
                for (;;)
                {
                    // Checked before and after each read because the lease can change while the
                    // read is awaited.
                    RequireAccess(lease);
                    var stats = await engine.ReadStatsAsync(timeout.Token);
                    RequireAccess(lease);
                    if (stats.Verified)
                    {
                        connectedAt = Environment.TickCount64;
                        repository.Diagnostics.Connected(nodeId, (connectedAt.Value - started) / 1000, diagnosticAttempt);
                        Publish(new VpnStatus(VpnPhase.Connected, lease.Name, stats.Received, stats.Sent, null));
                        break;
                    }
                    await Task.Delay(500, timeout.Token);
                }
            }
            // No deadline applies from here; only cancellation or an exception ends this loop.
            var nextSync = DateTimeOffset.UtcNow.AddSeconds(20);
            for (;;)
            {
                liveToken.ThrowIfCancellationRequested();
                if (DateTimeOffset.UtcNow >= nextSync)
                {
                    if (!await repository.SyncAsync(false, true, liveToken)) throw new InvalidOperationException();
                    // Engines that accept renewal get the latest lease; if none is current,
                    // renewal is skipped and RequireAccess then throws.
                    if (engine is ILeaseAwareEngine aware)
                    {
                        var current = CurrentLease(nodeId);
                        if (current is not null) await aware.RenewLeaseAsync(current, liveToken);
                    }
                    nextSync = DateTimeOffset.UtcNow.AddSeconds(20);
                }
                RequireAccess(lease);
                var stats = await engine.ReadStatsAsync(liveToken);
                RequireAccess(lease);
                // Keeps phase and name, replacing only the counters.
                Publish(Status with { Received = stats.Received, Sent = stats.Sent });
                await Task.Delay(1000, liveToken);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { outcome = stopReason; return; }
        catch (Exception ex)
        {
            // Checked in order: failure code, missing file, denied access, then a cancellation not
            // caused by the watchdog, which is how the 150 or 35 second limits surface.
            failure = ex is IVpnFailure known ? known.Code : ex is FileNotFoundException ? "core-missing"
                : ex is UnauthorizedAccessException ? "permission-required" : ex is OperationCanceledException && accessGuard?.IsCancellationRequested != true ? "connection-timeout" : "connection-failed";
            // e.g. a timeout gives "timeout", a failure after Verified gives "dropped", and one
            // before it gives "failed"; a cancellation by the watchdog is a lost access, not a timeout.
            outcome = failure == "connection-timeout" ? "timeout" : connectedAt.HasValue ? "dropped" : "failed";
        }
        finally
        {
            // Measured from connection if made, else from start; e.g. start 10000 ms, connected
            // 13000, end 73000 gives 60 seconds.
            repository.Diagnostics.FinishAttempt(outcome, nodeId, (Environment.TickCount64 - (connectedAt ?? started)) / 1000, connectedAt.HasValue, diagnosticAttempt);
            // The watchdog is stopped and awaited before its guard is disposed, since it waits on
            // the guard's token.
            if (accessGuard is not null) await accessGuard.CancelAsync();
            if (watchdog is not null) await watchdog;
            accessGuard?.Dispose();
            Publish(Status with { Phase = VpnPhase.Disconnecting });
            // A disposal failure overrides any earlier failure with a message shown in the Idle
            // status.
            try { if (engine is not null) await engine.DisposeAsync(); }
            catch { failure = "The VPN could not stop cleanly. Close RabbitTune before reconnecting."; }
            repository.TunnelRunning = false;
            // After a requested stop, failure stays null, so Idle carries no error.
            Publish(new VpnStatus(VpnPhase.Idle, null, 0L, 0L, failure));
        }
    }

    private async Task WatchAccessAsync(Lease lease, CancellationTokenSource guard)
    {
        try
        {
            Lease? current;
            do
            {
                await Task.Delay(200, guard.Token);
                // Polled every 200 ms with the original lease's selection key.
                current = CurrentLease(lease.SelectionKey);
            } while (current is not null && current.SameCredentials(lease));
            // Cancelling the guard makes the run fail as connection-failed rather than as a
            // timeout.
            await guard.CancelAsync();
        }
        catch (OperationCanceledException) when (guard.IsCancellationRequested) { }
    }

    private Lease? CurrentLease(string key)
    {
        // No lease counts unless the state is signed in, active and online.
        if (!repository.State.SignedIn || !repository.State.Active || !repository.State.Online) return null;
        return repository.State.Leases.FirstOrDefault(x => x.SelectionKey == key && x.IsCurrent(DateTimeOffset.UtcNow));
    }

    private void RequireAccess(Lease original)
    {
        var current = CurrentLease(original.SelectionKey);
        // Caught by RunAsync's generic handler and reported as connection-failed.
        if (current is null || !current.SameCredentials(original)) throw new InvalidOperationException("VPN access changed");
    }

    public async Task DisconnectAsync()
    {
        // Raising the version first makes any connect still waiting on the semaphore give up.
        Interlocked.Increment(ref requestVersion);
        await transition.WaitAsync();
        try { await StopCurrentAsync("disconnected"); } finally { transition.Release(); }
    }

    private async Task StopCurrentAsync(string reason)
    {
        // Does nothing when no run exists, so repeated disconnects are no-ops.
        if (active is null) return;
        stopReason = reason; Publish(Status with { Phase = VpnPhase.Disconnecting });
        // Awaiting the run lets its finally block, including engine disposal and the Idle publish,
        // finish before a new run starts.
        await active.CancelAsync(); if (running is not null) await running;
        active.Dispose(); active = null; running = null;
    }

    public async ValueTask DisposeAsync()
    {
        // The semaphore is disposed only after the final stop completes.
        await DisconnectAsync();
        transition.Dispose();
    }
}
