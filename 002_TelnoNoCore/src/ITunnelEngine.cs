/*
 * Defines a tunnel engine that starts from a lease and a control API, reports traffic stats and
 * stops; an engine may also accept lease renewal while running.
 */
namespace TelnoNo.Core;

public interface ITunnelEngine : IAsyncDisposable
{
    Task StartAsync(Lease lease, Uri controlApi, CancellationToken cancellationToken);
    Task<TunnelStats> ReadStatsAsync(CancellationToken cancellationToken);
    Task StopAsync();
}

public interface ILeaseAwareEngine { Task RenewLeaseAsync(Lease lease, CancellationToken cancellationToken); }
