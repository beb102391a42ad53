using TelnoNo.Core;

namespace TelnoNo.Tests;

public class VpnControllerTests
{
    private sealed class Failure(string code) : Exception(code), IVpnFailure
    {
        public string Code { get; } = code;
    }

    /// <summary>A tunnel that verifies at once, or fails to start with the exception it is given.</summary>
    private sealed class TestEngine(Exception? failure = null) : ITunnelEngine
    {
        public Lease? Started;
        public bool Disposed;
        public Task StartAsync(Lease lease, Uri controlApi, CancellationToken ct)
        {
            Started = lease;
            return failure is null ? Task.CompletedTask : Task.FromException(failure);
        }
        public Task<TunnelStats> ReadStatsAsync(CancellationToken ct) => Task.FromResult(new TunnelStats(true, 10, 5));
        public Task StopAsync() => Task.CompletedTask;
        public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
    }

    private static async Task Until(Func<bool> condition)
    {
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
        controller.Changed += () => { lock (phases) phases.Add(controller.Status.Phase); };

        await controller.ConnectAsync("n1");
        await Until(() => controller.Status.Phase == VpnPhase.Connected);

        Assert.Equal("Lease n1", controller.Status.ServerName);
        Assert.Equal("vless-reality", protocol);
        Assert.Equal("l1", engine.Started!.Id);
        Assert.Equal(VpnPhase.Connecting, phases[0]);

        await controller.DisconnectAsync();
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

        var missing = new VpnController(repository, _ => new TestEngine(new FileNotFoundException()));
        await missing.ConnectAsync("n1");
        await Until(() => missing.Status.Error is not null);
        Assert.Equal("core-missing", missing.Status.Error);
    }

    [Fact]
    public async Task ANodeThatIsNoLongerListedFailsAtOnce()
    {
        var (repository, _, _) = await Samples.SignedIn();
        var controller = new VpnController(repository, _ => new TestEngine());

        await controller.ConnectAsync("gone");
        await Until(() => controller.Status.Error is not null);
        Assert.Equal("connection-failed", controller.Status.Error);
    }
}
