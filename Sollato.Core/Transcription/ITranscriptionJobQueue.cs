/*
 * Queue of transcription jobs keyed by source path. Enqueueing returns a job id, and workers
 * dequeue jobs and report completion or failure. Startup recovery and backfill add pending jobs.
 * Counts and failed jobs can be read.
 */
namespace Sollato.Core.Transcription;

public interface ITranscriptionJobQueue
{
    /// <summary>
    /// Unlike the embedding queue, jobs are added one source path at a time and the new job id is
    /// returned.
    /// </summary>
    Task<long> EnqueueAsync(string sourcePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so workers must handle a null job.
    /// </summary>
    Task<TranscriptionJob?> DequeueAsync(CancellationToken cancellationToken = default);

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
    /// 起動時、前回アプリが異常終了した時に 'running' のまま取り残された文字起こしジョブを pending へ戻す。
    /// </summary>
    Task<int> RequeueOrphanedRunningJobsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 取り込み済みの音声・動画ファイルのうち、現在の文字起こしバージョンで未処理の
    /// documentに対してpendingジョブを積む。設定を文字起こし付きに変更した直後の再開用。
    /// 既にpending/runningのジョブがあるdocumentは重複追加しない。
    /// </summary>
    Task<int> EnqueueMissingAsync(
        string? folderPathPrefix = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts come back as a named tuple of four values with no cancelled count.
    /// </summary>
    Task<(int Pending, int Running, int Succeeded, int Failed)> GetCountsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns FailedTranscriptionJob records, which the embedding queue has no equivalent for.
    /// </summary>
    Task<IReadOnlyList<FailedTranscriptionJob>> GetFailedJobsAsync(
        CancellationToken cancellationToken = default);
}
