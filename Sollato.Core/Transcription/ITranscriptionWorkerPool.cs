/*
 * Starts and stops transcription workers at a given concurrency, with IsRunning and progress
 * events like the embedding pool.
 */
namespace Sollato.Core.Transcription;

public interface ITranscriptionWorkerPool
{
    event Action<TranscriptionJobProgressEventArgs>? ProgressChanged;

    bool IsRunning { get; }

    Task StartAsync(int concurrency, CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);
}
