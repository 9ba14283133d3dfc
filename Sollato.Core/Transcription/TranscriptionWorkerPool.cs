/*
 * Runs a configurable number of background loops that each take transcription jobs from a queue,
 * turn the audio or video file into an indexable document through one shared extractor, commit it
 * with the index writer and record success or failure on the queue. Before every dequeue a loop
 * checks the index and embedding job tables and backs off while either has work. StartAsync must
 * run before any job is processed; StopAsync cancels the linked token and waits for every loop to
 * end. ProgressChanged is raised when a job starts and when it ends.
 */
using Sollato.Core.Indexing;
using Sollato.Core.Indexing.Extractors;
using Sollato.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Transcription;

public sealed class TranscriptionWorkerPool : ITranscriptionWorkerPool
{
    /// <summary>
    /// Example: a job failing with AttemptCount 1 is retried because 2 &lt; 3, while one failing
    /// with AttemptCount 2 is failed for good.
    /// </summary>
    private const int MaxAttempts = 3;
    private static readonly TimeSpan PollDelay = TimeSpan.FromMilliseconds(500);

    // index_jobs / embedding_jobs に待ち・実行中のジョブがある間は文字起こしを始めず、
    // この間隔を空けてから再確認する。
    private static readonly TimeSpan HigherPriorityQueueBusyBackoff = TimeSpan.FromSeconds(3);

    private readonly ITranscriptionJobQueue _jobQueue;
    private readonly Func<ITranscriptionService> _transcriptionServiceFactory;
    private readonly IIndexWriter _indexWriter;
    private readonly ISqliteConnectionFactory _connectionFactory;
    /// <summary>
    /// Linked to the caller's token in StartAsync; cancelling it is what ends every worker loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task[]? _workers;
    private AudioVideoContentExtractor? _extractor;

    public TranscriptionWorkerPool(
        ITranscriptionJobQueue jobQueue,
        Func<ITranscriptionService> transcriptionServiceFactory,
        IIndexWriter indexWriter,
        ISqliteConnectionFactory connectionFactory)
    {
        _jobQueue = jobQueue;
        _transcriptionServiceFactory = transcriptionServiceFactory;
        _indexWriter = indexWriter;
        _connectionFactory = connectionFactory;
    }

    public event Action<TranscriptionJobProgressEventArgs>? ProgressChanged;

    public bool IsRunning => _workers is not null;

    public Task StartAsync(int concurrency, CancellationToken cancellationToken = default)
    {
        // One service and one extractor are created per start and shared by every worker.
        _extractor = new AudioVideoContentExtractor(_transcriptionServiceFactory.Invoke());
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _cts.Token;

        // A concurrency of 0 or less still starts one worker; the method returns at once while the
        // loops keep running until StopAsync.
        _workers = Enumerable.Range(0, Math.Max(1, concurrency))
            .Select(_ => Task.Run(() => WorkerLoopAsync(token), token))
            .ToArray();

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Returns at once if the pool was never started or is already stopped, because _workers is
        // cleared below.
        if (_cts is null || _workers is null) return;

        _cts.Cancel();
        try
        {
            // Cancellation surfacing from the loops is swallowed; any other exception from a
            // worker propagates to the caller after cleanup.
            await Task.WhenAll(_workers).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _workers = null;
            _cts.Dispose();
        }
    }

    private async Task WorkerLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A job is dequeued only after this check has found both tables idle.
            if (IsHigherPriorityQueueBusy())
            {
                try
                {
                    await Task.Delay(HigherPriorityQueueBusyBackoff, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                continue;
            }

            TranscriptionJob? job;
            try
            {
                job = await _jobQueue.DequeueAsync(cancellationToken).ConfigureAwait(false);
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
                    await Task.Delay(PollDelay, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                continue;
            }

            // 処理開始を即座に通知(いま何を文字起こし中か、を表示できるようにする)
            await RaiseProgressAsync(job, succeeded: false).ConfigureAwait(false);

            // An OperationCanceledException from processing is not caught here and ends this loop.
            await ProcessJobAsync(job, cancellationToken).ConfigureAwait(false);
        }
    }

    private bool IsHigherPriorityQueueBusy()
    {
        try
        {
            // Opens its own short-lived connection for each check instead of sharing the writer's
            // connection.
            using var connection = _connectionFactory.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT
                    (SELECT COUNT(*) FROM index_jobs WHERE job_status IN (0, 1))
                    + (SELECT COUNT(*) FROM embedding_jobs WHERE job_status IN (0, 1));
                """;
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }
        catch (SqliteException)
        {
            // A database that cannot be read just now, busy or locked, counts as busy: the worker
            // backs off and asks again instead of ending.
            return true;
        }
    }

    private async Task ProcessJobAsync(TranscriptionJob job, CancellationToken cancellationToken)
    {
        // Cloud-only files are failed without retry and are not handed to the extractor.
        if (CloudFileStatus.IsCloudOnly(job.SourcePath))
        {
            await _jobQueue.FailAsync(job.JobId, "クラウドのみ(未ダウンロード)のファイルのためスキップしました", willRetry: false, cancellationToken).ConfigureAwait(false);
            await RaiseProgressAsync(job, succeeded: false).ConfigureAwait(false);
            return;
        }

        try
        {
            // The IndexJob carries job ID 0 and the commit passes no jobId, so index_jobs is not
            // touched; the outcome is recorded only on the transcription queue.
            var indexJob = new IndexJob(0, job.SourcePath, DocumentKind.AudioVideo, job.AttemptCount);
            var document = await _extractor!.ExtractAsync(indexJob, cancellationToken).ConfigureAwait(false);
            await _indexWriter.CommitDocumentAsync(document, jobId: null, cancellationToken).ConfigureAwait(false);
            await _jobQueue.CompleteAsync(job.JobId, cancellationToken).ConfigureAwait(false);
            await RaiseProgressAsync(job, succeeded: true).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure, including one from CompleteAsync after the document is already
            // committed, goes to FailAsync, while cancellation is excluded and propagates.
            var willRetry = job.AttemptCount + 1 < MaxAttempts;
            await _jobQueue.FailAsync(job.JobId, ex.Message, willRetry, cancellationToken).ConfigureAwait(false);
            await RaiseProgressAsync(job, succeeded: false).ConfigureAwait(false);
        }
    }

    private async Task RaiseProgressAsync(TranscriptionJob job, bool succeeded)
    {
        // When nobody subscribes, the counts query is skipped entirely.
        // Read once, so a listener leaving between the check and the call cannot make it null.
        var progressChanged = ProgressChanged;
        if (progressChanged is null) return;

        // Counts are read after the job's state change, so they include it; handlers run on the
        // worker's thread, not on a captured context.
        var (pending, running, success, failed) = await _jobQueue.GetCountsAsync().ConfigureAwait(false);
        progressChanged.Invoke(new TranscriptionJobProgressEventArgs(
            job.JobId, job.SourcePath, succeeded, pending, running, success, failed));
    }
}
