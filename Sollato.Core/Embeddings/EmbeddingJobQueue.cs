/*
 * Keeps the embedding work queue as rows of the embedding_jobs table, where job_status 0 is
 * pending, 1 running, 2 succeeded and 3 failed. Jobs enter through EnqueueForSegmentsAsync or
 * EnqueueMissingAsync and are claimed oldest first by DequeueAsync. They end through CompleteAsync
 * or FailAsync, and a retryable failure sends the row back to pending. A segment can collect
 * several rows over time, but neither enqueue path adds a second pending or running row for it.
 * Every method opens its own connection and does its work synchronously, returning a finished
 * task.
 */
using Sollato.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Embeddings;

public sealed class EmbeddingJobQueue : IEmbeddingJobQueue, IEmbeddingJobEnqueuer
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    /// <summary>
    /// Constructing the queue ensures the schema exists, so it needs a working database and opens
    /// the first connection here.
    /// </summary>
    public EmbeddingJobQueue(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
        using var connection = _connectionFactory.OpenConnection();
        SqliteSchema.EnsureCreated(connection);
    }

    public Task EnqueueForSegmentsAsync(IReadOnlyList<long> segmentIds, CancellationToken cancellationToken = default)
    {
        if (segmentIds.Count == 0)
        {
            return Task.CompletedTask;
        }

        using var connection = _connectionFactory.OpenConnection();
        // All inserts share one transaction, so a failure before Commit leaves none of the list
        // enqueued; the single parameter object is re-bound for each id.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The conflict target matches only rows that are still pending or running, so an id
        // already waiting or in progress is skipped silently. A segment whose earlier jobs
        // succeeded or failed gets a fresh pending row.
        command.CommandText =
            """
            INSERT INTO embedding_jobs (segment_id, job_status)
            VALUES ($segmentId, 0)
            ON CONFLICT(segment_id) WHERE job_status IN (0, 1) DO NOTHING;
            """;

        var segmentIdParameter = command.CreateParameter();
        segmentIdParameter.ParameterName = "$segmentId";
        command.Parameters.Add(segmentIdParameter);

        foreach (var segmentId in segmentIds)
        {
            segmentIdParameter.Value = segmentId;
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return Task.CompletedTask;
    }

    public Task<EmbeddingJob?> DequeueAsync(CancellationToken cancellationToken = default)
    {
        // pending → running をアトミックに実行
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();

        // The inner SELECT picks the smallest pending job_id, giving first-in first-out order.
        // RETURNING hands back the claimed row, so an empty result means nothing was pending.
        command.CommandText =
            """
            UPDATE embedding_jobs
            SET job_status = 1, started_at_utc = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            WHERE job_id = (
                SELECT job_id FROM embedding_jobs WHERE job_status = 0 ORDER BY job_id ASC LIMIT 1
            )
            RETURNING job_id, segment_id, attempt_count;
            """;

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return Task.FromResult<EmbeddingJob?>(null);
        }

        return Task.FromResult<EmbeddingJob?>(new EmbeddingJob(
            JobId: reader.GetInt64(0),
            SegmentId: reader.GetInt64(1),
            AttemptCount: reader.GetInt32(2)));
    }

    public Task CompleteAsync(long jobId, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // The current status is not checked: any row with this id becomes succeeded, and an
        // unknown id changes nothing and raises no error.
        command.CommandText =
            """
            UPDATE embedding_jobs
            SET job_status = 2, finished_at_utc = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            WHERE job_id = $jobId;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task FailAsync(long jobId, string errorMessage, bool willRetry, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // attempt_count rises on every failure; finished_at_utc is stamped only for the final
        // status 3, and a retried row keeps its old value.
        command.CommandText =
            """
            UPDATE embedding_jobs
            SET job_status = $status,
                last_error = $error,
                attempt_count = attempt_count + 1,
                finished_at_utc = CASE WHEN $status = 3 THEN strftime('%Y-%m-%dT%H:%M:%fZ', 'now') ELSE finished_at_utc END
            WHERE job_id = $jobId;
            """;
        // Example: a job claimed with attempt_count 1 and willRetry true goes back to pending with
        // attempt_count 2.
        command.Parameters.AddWithValue("$status", willRetry ? 0 : 3);
        command.Parameters.AddWithValue("$error", errorMessage);
        command.Parameters.AddWithValue("$jobId", jobId);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<int> RequeueOrphanedRunningJobsAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // Every running row returns to pending with attempt_count unchanged, including rows a live
        // worker is still processing, so this suits a moment when no worker runs; the result is
        // the number of rows reset.
        command.CommandText = "UPDATE embedding_jobs SET job_status = 0 WHERE job_status = 1;";
        return Task.FromResult(command.ExecuteNonQuery());
    }

    public Task<int> EnqueueMissingAsync(string modelName, string? folderPathPrefix = null, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();

        // Only this fixed fragment is spliced into the SQL; the prefix itself always travels as a
        // parameter.
        var folderFilter = folderPathPrefix is not null ? "AND d.source_path LIKE $pathPrefix ESCAPE '\\'" : "";
        // Selects segments of documents with status 1 that have no embedding under modelName and
        // no pending or running job; the number of inserted rows is returned.
        command.CommandText =
            $"""
            INSERT INTO embedding_jobs (segment_id, job_status)
            SELECT s.segment_id, 0
            FROM segments s
            JOIN documents d ON d.doc_id = s.doc_id
            LEFT JOIN segment_embeddings se ON se.segment_id = s.segment_id AND se.model_name = $modelName
            WHERE se.segment_id IS NULL
              AND d.status = 1
              {folderFilter}
              AND NOT EXISTS (
                  SELECT 1 FROM embedding_jobs ej WHERE ej.segment_id = s.segment_id AND ej.job_status IN (0, 1)
              );
            """;

        command.Parameters.AddWithValue("$modelName", modelName);
        if (folderPathPrefix is not null)
        {
            // Backslash is escaped first so the escapes added for % and _ are not doubled; for
            // example C:\a_b becomes C:\\a\_b% and matches only paths starting with that literal
            // text.
            var escaped = folderPathPrefix.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            command.Parameters.AddWithValue("$pathPrefix", escaped + "%");
        }

        return Task.FromResult(command.ExecuteNonQuery());
    }

    public Task<(int Pending, int Running, int Succeeded, int Failed)> GetCountsAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // 同じsegmentに複数のジョブ行が存在し得るので、未フィルタだと一つのsegmentが重複して
        // カウントされてしまう。segment_id 毎に最新(job_id 最大)1件のステータスだけを採用する。
        command.CommandText =
            """
            SELECT job_status, COUNT(*) FROM (
                SELECT job_status, ROW_NUMBER() OVER (PARTITION BY segment_id ORDER BY job_id DESC) AS rn
                FROM embedding_jobs
            )
            WHERE rn = 1
            GROUP BY job_status;
            """;

        // Example: a segment with job 5 failed and job 9 pending counts once, as pending. Statuses
        // with no rows never appear in the reader and default to zero below.
        var counts = new Dictionary<int, int>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            counts[reader.GetInt32(0)] = reader.GetInt32(1);
        }

        return Task.FromResult((
            Pending: counts.GetValueOrDefault(0),
            Running: counts.GetValueOrDefault(1),
            Succeeded: counts.GetValueOrDefault(2),
            Failed: counts.GetValueOrDefault(3)));
    }
}
