/*
 * Queue of indexing jobs. Callers enqueue a source path with its document kind and an optional
 * priority, and workers dequeue IndexJob items. Startup recovery returns stale running jobs to
 * pending, and failed jobs can be listed.
 */
using Sollato.Core.Indexing;

namespace Sollato.Core.Jobs;

public interface IJobQueue
{
    /// <summary>
    /// Returns the new job's id, and priority defaults to 0.
    /// </summary>
    Task<long> EnqueueAsync(
        string sourcePath,
        DocumentKind kind,
        int priority = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so workers must handle a null job.
    /// </summary>
    Task<IndexJob?> DequeueAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 起動時、前回アプリが異常終了した時に 'running' のまま取り残されたジョブを pending へ戻す。
    /// </summary>
    Task<int> RequeueOrphanedRunningJobsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FailedIndexJob>> GetFailedJobsAsync(CancellationToken cancellationToken = default);
}
