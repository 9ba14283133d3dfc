/*
 * Runs a fixed set of background workers that take embedding jobs from the queue, embed each
 * segment's text and save the vector. Each worker owns one embedding service from the factory and
 * loops through the same steps: wait while index_jobs has pending or running rows, claim a job,
 * report progress, process it, and repeat. StartAsync and StopAsync share the cancellation source,
 * worker tasks and services held in fields. IsRunning is true from StartAsync until StopAsync
 * clears them.
 */
using Sollato.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Embeddings;

public sealed class EmbeddingWorkerPool : IEmbeddingWorkerPool
{
    private static readonly TimeSpan PollDelay = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan OcrQueueBusyBackoff = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Total tries per job, counting the first; ProcessJobAsync compares attempt_count against it.
    /// </summary>
    private const int MaxAttempts = 3;

    private readonly IEmbeddingJobQueue _jobQueue;
    private readonly Func<IEmbeddingService> _embeddingServiceFactory;
    private readonly IEmbeddingRepository _repository;
    private readonly ISqliteConnectionFactory _connectionFactory;
    private CancellationTokenSource? _cts;
    private Task[]? _workers;
    private IEmbeddingService[]? _services;

    public EmbeddingWorkerPool(
        IEmbeddingJobQueue jobQueue,
        Func<IEmbeddingService> embeddingServiceFactory,
        IEmbeddingRepository repository,
        ISqliteConnectionFactory connectionFactory)
    {
        _jobQueue = jobQueue;
        _embeddingServiceFactory = embeddingServiceFactory;
        _repository = repository;
        _connectionFactory = connectionFactory;
    }

    public event Action<EmbeddingJobProgressEventArgs>? ProgressChanged;

    public bool IsRunning => _workers is not null;

    public Task StartAsync(int concurrency, CancellationToken cancellationToken = default)
    {
        // Linked to the caller's token, so cancelling that token or calling StopAsync ends every
        // worker.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _cts.Token;
        // A concurrency of zero or less still yields one worker, and each worker gets its own
        // service instance.
        _services = Enumerable.Range(0, Math.Max(1, concurrency))
            .Select(_ => _embeddingServiceFactory())
            .ToArray();
        _workers = _services
            .Select(service => Task.Run(() => WorkerLoopAsync(service, token), token))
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
            // A worker cancelled in the middle of a job ends as cancelled; WhenAll then throws
            // OperationCanceledException, which is swallowed so cleanup still runs.
            await Task.WhenAll(_workers);
        }
        catch (OperationCanceledException)
        {
            // 停止要求
        }
        finally
        {
            // Services are disposed only after every worker has ended, so none is disposed while
            // in use.
            foreach (var service in _services ?? Array.Empty<IEmbeddingService>())
            {
                (service as IDisposable)?.Dispose();
            }

            _services = null;
            _workers = null;
            _cts.Dispose();
        }
    }

    private async Task WorkerLoopAsync(IEmbeddingService embeddingService, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // OCRキューにジョブが残っている間は埋め込みを一時停止し、空になってから再開する
            if (IsOcrQueueBusy())
            {
                try
                {
                    await Task.Delay(OcrQueueBusyBackoff, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                continue;
            }

            EmbeddingJob? job;
            try
            {
                job = await _jobQueue.DequeueAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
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

            // Raised before processing with succeeded false, so listeners see the job counted as
            // running.
            await RaiseProgressAsync(job, succeeded: false);
            // Cancellation inside a job propagates out of this loop and leaves the row running in
            // the table, where RequeueOrphanedRunningJobsAsync can put it back to pending.
            await ProcessJobAsync(embeddingService, job, cancellationToken);
        }
    }

    private bool IsOcrQueueBusy()
    {
        try
        {
            using var connection = _connectionFactory.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM index_jobs WHERE job_status IN (0, 1);";
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }
        catch (SqliteException)
        {
            // A database that cannot be read just now, busy or locked, counts as busy: the worker
            // backs off and asks again instead of ending.
            return true;
        }
    }

    private async Task ProcessJobAsync(IEmbeddingService embeddingService, EmbeddingJob job, CancellationToken cancellationToken)
    {
        try
        {
            var segmentText = GetSegmentText(job.SegmentId);
            // A missing segment row and a NULL text both give null here, and the job is completed
            // without saving any vector.
            if (segmentText is null)
            {
                await _jobQueue.CompleteAsync(job.JobId, cancellationToken);
                await RaiseProgressAsync(job, succeeded: true);
                return;
            }

            var vector = await embeddingService.GetEmbeddingAsync(segmentText, cancellationToken);
            await _repository.SaveAsync(job.SegmentId, embeddingService.ModelName, vector, cancellationToken);
            await _jobQueue.CompleteAsync(job.JobId, cancellationToken);
            await RaiseProgressAsync(job, succeeded: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // AttemptCount is the count before this try: 0 or 1 leads to a retry, while 2 gives 3
            // < 3, which is false, so the job is marked failed for good.
            var willRetry = job.AttemptCount + 1 < MaxAttempts;
            await _jobQueue.FailAsync(job.JobId, ex.Message, willRetry, cancellationToken);
            await RaiseProgressAsync(job, succeeded: false);
        }
    }

    private string? GetSegmentText(long segmentId)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT text FROM segments WHERE segment_id = $id;";
        command.Parameters.AddWithValue("$id", segmentId);
        return command.ExecuteScalar() as string;
    }

    private async Task RaiseProgressAsync(EmbeddingJob job, bool succeeded)
    {
        // Read once, so a listener leaving between the check and the call cannot make it null.
        var progressChanged = ProgressChanged;
        if (progressChanged is null)
        {
            return;
        }

        // Counts are read fresh for each event, and listeners are called on the worker's
        // thread-pool thread, possibly from several workers at once.
        var (pending, running, succeededCount, failed) = await _jobQueue.GetCountsAsync();
        progressChanged(new EmbeddingJobProgressEventArgs(
            JobId: job.JobId,
            SegmentId: job.SegmentId,
            Succeeded: succeeded,
            PendingCount: pending,
            RunningCount: running,
            SucceededCount: succeededCount,
            FailedCount: failed));
    }
}
