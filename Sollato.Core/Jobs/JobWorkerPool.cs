/*
 * Runs a fixed number of background loops that share one cancellation source. Each loop claims the
 * next job from the queue, and waits 500 ms before asking again when none is ready or SQLite
 * throws. It then picks the extractor for the job's kind, extracts, and has the index writer
 * either commit the document with the job or record a failure with a retry flag. Progress events
 * carry counts of the latest job per file, read straight from index_jobs. StopAsync has nothing to
 * stop until StartAsync has run.
 */
using Microsoft.Data.Sqlite;
using Sollato.Core.Indexing;
using Sollato.Core.Storage;

namespace Sollato.Core.Jobs;

/// <summary>
/// Runs a fixed set of worker loops that take indexing jobs from the queue, extract the file with
/// the extractor for its kind and commit the document with the job.
/// </summary>
public sealed class JobWorkerPool : IJobWorkerPool
{
    private static readonly TimeSpan PollDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// With AttemptCount 0 or 1 a failure is retried; at AttemptCount 2, 2 + 1 is not below 3, so
    /// the third failed run is final.
    /// </summary>
    private const int MaxAttempts = 3;

    private readonly IJobQueue _jobQueue;
    /// <summary>
    /// The first extractor in enumeration order whose SupportedKind matches the job is used.
    /// </summary>
    private readonly IEnumerable<IContentExtractor> _extractors;
    private readonly IIndexWriter _indexWriter;
    private readonly ISqliteConnectionFactory _connectionFactory;
    private CancellationTokenSource? _cts;
    private Task[]? _workers;

    public JobWorkerPool(
        IJobQueue jobQueue,
        IEnumerable<IContentExtractor> extractors,
        IIndexWriter indexWriter,
        ISqliteConnectionFactory connectionFactory)
    {
        _jobQueue = jobQueue;
        _extractors = extractors;
        _indexWriter = indexWriter;
        _connectionFactory = connectionFactory;
    }

    public event Action<JobProgressEventArgs>? ProgressChanged;

    public Task StartAsync(int concurrency, CancellationToken cancellationToken = default)
    {
        // The source is linked, so either the caller's token or StopAsync ends every loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _cts.Token;
        // A concurrency of zero or less still starts one worker.
        _workers = Enumerable.Range(0, Math.Max(1, concurrency))
            .Select(_ => Task.Run(() => WorkerLoopAsync(token), token))
            .ToArray();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_cts is null || _workers is null)
        {
            return;
        }

        _cts.Cancel();
        try
        {
            await Task.WhenAll(_workers);
        }
        catch (OperationCanceledException)
        {
            // 停止要求
        }
        finally
        {
            // Clearing this makes a second StopAsync return at once.
            _workers = null;
            _cts.Dispose();
        }
    }

    private async Task WorkerLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            IndexJob? job;
            try
            {
                job = await _jobQueue.DequeueAsync(cancellationToken);
            }
            catch (SqliteException)
            {
                // A busy or locked database is treated like an empty queue: poll again later.
                job = null;
            }

            if (job is null)
            {
                try
                {
                    await Task.Delay(PollDelay, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                continue;
            }

            RaiseProgress(job, JobStatus.Running);
            // Cancellation inside a job escapes the loop without marking the job, so it stays
            // running in index_jobs until RequeueOrphanedRunningJobsAsync sets it back to pending.
            await ProcessJobAsync(job, cancellationToken);
        }
    }

    private async Task ProcessJobAsync(IndexJob job, CancellationToken cancellationToken)
    {
        try
        {
            // A kind with no extractor throws here and is handled like any extraction failure.
            var extractor = _extractors.FirstOrDefault(e => e.SupportedKind == job.Kind)
                ?? throw new InvalidOperationException($"{job.Kind} を処理できる抽出器がありません。");
            var document = await extractor.ExtractAsync(job, cancellationToken);
            await _indexWriter.CommitDocumentAsync(document, job.JobId, cancellationToken);
            RaiseProgress(job, JobStatus.Succeeded);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var willRetry = job.AttemptCount + 1 < MaxAttempts;
            await _indexWriter.MarkJobFailedAsync(job.JobId, ex.Message, willRetry, cancellationToken);
            // Pending is reported when another attempt remains, and Failed after the last one.
            RaiseProgress(job, willRetry ? JobStatus.Pending : JobStatus.Failed);
        }
    }

    private void RaiseProgress(IndexJob job, JobStatus status)
    {
        // Read once, so a listener leaving between the check and the call cannot make it null.
        var progressChanged = ProgressChanged;
        // With no listener, the count query is skipped entirely.
        if (progressChanged is null)
        {
            return;
        }

        // Only the latest job per file counts, as the other queues count.
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // For example, a file whose job 4 failed and whose job 9 succeeded counts once, as
        // succeeded.
        command.CommandText = """
            SELECT job_status, COUNT(*) FROM (
                SELECT job_status, ROW_NUMBER() OVER (PARTITION BY source_path ORDER BY job_id DESC) AS rn
                FROM index_jobs
            )
            WHERE rn = 1
            GROUP BY job_status;
            """;
        // A status with no rows is absent from this map and reported as zero.
        var counts = new Dictionary<int, int>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                counts[reader.GetInt32(0)] = reader.GetInt32(1);
            }
        }

        // The handler runs synchronously on the worker's thread, so a slow listener delays that
        // worker's next job.
        progressChanged(new JobProgressEventArgs(
            job.JobId,
            job.SourcePath,
            status,
            PendingCount: counts.GetValueOrDefault((int)JobStatus.Pending),
            RunningCount: counts.GetValueOrDefault((int)JobStatus.Running),
            FailedCount: counts.GetValueOrDefault((int)JobStatus.Failed),
            SucceededCount: counts.GetValueOrDefault((int)JobStatus.Succeeded)));
    }
}
