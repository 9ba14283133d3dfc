/*
 * Extends the enqueuer with the consumer side of the embedding job queue. A worker takes a job
 * with DequeueAsync, then reports it through CompleteAsync or FailAsync. Startup recovery and
 * model-change backfill add pending jobs, and GetCountsAsync reports totals for four states.
 */
namespace Sollato.Core.Embeddings;

public interface IEmbeddingJobQueue : IEmbeddingJobEnqueuer
{
    /// <summary>
    /// The result is nullable, so callers must handle a null job.
    /// </summary>
    Task<EmbeddingJob?> DequeueAsync(CancellationToken cancellationToken = default);

    Task CompleteAsync(long jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller passes willRetry to say whether this failure is meant to be retried.
    /// </summary>
    Task FailAsync(
        long jobId,
        string errorMessage,
        bool willRetry,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 起動時、前回アプリが異常終了した時に 'running' のまま取り残されたembedding ジョブを pending へ戻す。
    /// </summary>
    Task<int> RequeueOrphanedRunningJobsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 検索可能ではあるセグメント数に対し、現在のモデルでのembeddingが未登録のセグメントにpendingジョブを積む。
    /// モデル変更時のバックフィル用。既にpending/runningのジョブがあるセグメントは重複追加しない。
    /// </summary>
    Task<int> EnqueueMissingAsync(
        string modelName,
        string? folderPathPrefix = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts come back as a named tuple of four values with no cancelled count.
    /// </summary>
    Task<(int Pending, int Running, int Succeeded, int Failed)> GetCountsAsync(
        CancellationToken cancellationToken = default);
}
