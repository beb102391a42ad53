/*
 * Drives VpnController with a repository signed in over the fake backend and an engine whose
 * behaviour each test scripts, then polls the controller's status. The controller gets a factory
 * that receives the lease's protocol name and returns an engine. Because connecting continues in
 * the background, each test waits with Until for a phase or an error. The cases are a normal
 * connect and disconnect, engine failures reported as codes, credentials that change while
 * connected, and a node that is not in the catalogue.
 */
using System.Net;
using TelnoNo.Core;

namespace TelnoNo.Tests;

public class VpnControllerTests
{
    /// <summary>
    /// Carries a code through IVpnFailure, and the controller reports that code as its status
    /// error.
    /// </summary>
    private sealed class Failure(string code) : Exception(code), IVpnFailure
    {
        public string Code { get; } = code;
    }

    /// <summary>A tunnel that verifies at once, or fails to start with the exception it is given; each read first runs reading.</summary>
    private sealed class TestEngine(Exception? failure = null, Func<CancellationToken, Task>? reading = null) : ITunnelEngine
    {
        /// <summary>
        /// Set by the engine, so tests can see which lease was started and whether the controller
        /// disposed the engine.
        /// </summary>
        public Lease? Started;
        public bool Disposed;
        public Task StartAsync(Lease lease, Uri controlApi, CancellationToken ct)
        {
            Started = lease;
            return failure is null ? Task.CompletedTask : Task.FromException(failure);
        }
        public async Task<TunnelStats> ReadStatsAsync(CancellationToken ct)
        {
            // Each stats read first awaits the hook, so a test can run a sync or block until
            // cancellation exactly when the controller polls.
            if (reading is not null) await reading(ct);
            return new TunnelStats(true, 10, 5);
        }
        public Task StopAsync() => Task.CompletedTask;
        public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, then asserts, so a timeout fails with
        // the condition unmet.
        for (var wait = 0; wait < 200 && !condition(); wait++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task ConnectRunsTheLeaseThroughTheEngineAndDisconnectReturnsToIdle()
    {
        var (repository, _, _) = await Samples.SignedIn();
        await repository.SyncAsync();
        var engine = new TestEngine();
        string? protocol = null;
        var controller = new VpnController(repository, name => { protocol = name; return engine; });
        var phases = new List<VpnPhase>();
        // Changed can fire from background work, so the list is locked while each phase is
        // recorded.
        controller.Changed += () => { lock (phases) phases.Add(controller.Status.Phase); };

        await controller.ConnectAsync("n1");
        await Until(() => controller.Status.Phase == VpnPhase.Connected);

        Assert.Equal("Lease n1", controller.Status.ServerName);
        Assert.Equal("vless-reality", protocol);
        Assert.Equal("l1", engine.Started!.Id);
        // The first reported change is Connecting, which comes before Connected.
        Assert.Equal(VpnPhase.Connecting, phases[0]);

        await controller.DisconnectAsync();
        // After disconnecting, the status equals a default VpnStatus, with no server name or error
        // left over.
        Assert.Equal(new VpnStatus(), controller.Status);
        Assert.True(engine.Disposed);
    }

    [Fact]
    public async Task AFailingEngineReportsItsCode()
    {
        var (repository, _, _) = await Samples.SignedIn();
        await repository.SyncAsync();
        var controller = new VpnController(repository, _ => new TestEngine(new Failure("endpoint-unreachable")));

        await controller.ConnectAsync("n1");
        await Until(() => controller.Status is { Phase: VpnPhase.Idle, Error: not null });
        Assert.Equal("endpoint-unreachable", controller.Status.Error);

        // A FileNotFoundException from the engine is reported as core-missing.
        var missing = new VpnController(repository, _ => new TestEngine(new FileNotFoundException()));
        await missing.ConnectAsync("n1");
        await Until(() => missing.Status.Error is not null);
        Assert.Equal("core-missing", missing.Status.Error);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ALeaseWhoseCredentialsChangeWhileConnectedEndsTheTunnel(bool duringWait)
    {
        var (repository, backend, _) = await Samples.SignedIn();
        VpnController? controller = null;
        // Once connected, the read brings a sync whose lease for the node has other credentials;
        // or it waits until cancelled, and the sync comes from here, so the watchdog must end it.
        var engine = new TestEngine(reading: token => controller!.Status.Phase != VpnPhase.Connected ? Task.CompletedTask
            : duringWait ? Task.Delay(Timeout.Infinite, token) : repository.SyncAsync(false, true));
        controller = new VpnController(repository, _ => engine);
        // No stats are published as connected once the lease has changed.
        var stale = false;
        // stale becomes true if Connected is still published after the repository already holds
        // lease l2.
        controller.Changed += () => stale |= controller.Status.Phase == VpnPhase.Connected && repository.State.Leases.Any(x => x.Id == "l2");

        await controller.ConnectAsync("n1");
        await Until(() => controller.Status.Phase == VpnPhase.Connected);
        // l2 replaces l1 on the same node with a different shortId, so the node's credentials
        // change.
        backend.Answer = (_, _) => (HttpStatusCode.OK, Samples.Sync([Samples.Lease("l2", "n1", configuration: Samples.Reality.Replace("0a1b", "0c1d"))]));
        // In the waiting case the read never returns, so the sync runs here and the controller
        // must end the tunnel on its own.
        if (duringWait) await repository.SyncAsync(false, true);

        await Until(() => controller.Status is { Phase: VpnPhase.Idle, Error: not null });
        // A lease change ends the tunnel in Idle with connection-failed.
        Assert.Equal("connection-failed", controller.Status.Error);
        Assert.False(stale);
    }

    [Fact]
    public async Task ANodeThatIsNoLongerListedFailsAtOnce()
    {
        var (repository, _, _) = await Samples.SignedIn();
        var controller = new VpnController(repository, _ => new TestEngine());

        // The sign-in sync lists only n1, so "gone" has no lease and the connect ends in
        // connection-failed.
        await controller.ConnectAsync("gone");
        await Until(() => controller.Status.Error is not null);
        Assert.Equal("connection-failed", controller.Status.Error);
    }
}
