/*
 * Starts and stops indexing workers at a chosen concurrency and raises progress events. Unlike the
 * other worker pools, it has no IsRunning.
 */
namespace Sollato.Core.Jobs;

public interface IJobWorkerPool
{
    Task StartAsync(int concurrency, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    event Action<JobProgressEventArgs>? ProgressChanged;
}
