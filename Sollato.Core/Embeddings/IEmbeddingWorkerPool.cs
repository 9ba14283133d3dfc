/*
 * Controls a pool of embedding workers: start at a given concurrency, stop, check whether it is
 * running, and subscribe to progress events.
 */
namespace Sollato.Core.Embeddings;

public interface IEmbeddingWorkerPool
{
    Task StartAsync(int concurrency, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    bool IsRunning { get; }

    event Action<EmbeddingJobProgressEventArgs>? ProgressChanged;
}
