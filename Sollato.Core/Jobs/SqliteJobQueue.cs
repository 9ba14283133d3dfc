using Sollato.Core.Indexing;
using Sollato.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Jobs;

/// <summary>
/// SQLite-backed indexing job queue (index_jobs); statuses follow JobStatus: 0 pending,
/// 1 running, 2 succeeded, 3 failed. Success and failure are written by IndexWriter.
/// </summary>
public sealed class SqliteJobQueue : IJobQueue
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    public SqliteJobQueue(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
        using var connection = _connectionFactory.OpenConnection();
        SqliteSchema.EnsureCreated(connection);
    }

    public Task<long> EnqueueAsync(string sourcePath, DocumentKind kind, int priority = 0, CancellationToken cancellationToken = default)
    {
        // One active (pending or running) job per file and kind, as the partial unique index
        // says; when one exists, the insert does nothing and that job's id is returned.
        using var connection = _connectionFactory.OpenConnection();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                INSERT INTO index_jobs (source_path, kind, job_status, priority)
                VALUES ($path, $kind, 0, $priority)
                ON CONFLICT(source_path, kind) WHERE job_status IN (0, 1) DO NOTHING
                RETURNING job_id;
                """;
            command.Parameters.AddWithValue("$path", sourcePath);
            command.Parameters.AddWithValue("$kind", (int)kind);
            command.Parameters.AddWithValue("$priority", priority);
            if (command.ExecuteScalar() is long jobId)
            {
                return Task.FromResult(jobId);
            }
        }

        using var selectCommand = connection.CreateCommand();
        selectCommand.CommandText = """
            SELECT job_id FROM index_jobs
            WHERE source_path = $path AND kind = $kind AND job_status IN (0, 1)
            LIMIT 1;
            """;
        selectCommand.Parameters.AddWithValue("$path", sourcePath);
        selectCommand.Parameters.AddWithValue("$kind", (int)kind);
        return Task.FromResult((long)selectCommand.ExecuteScalar()!);
    }

    public Task<IndexJob?> DequeueAsync(CancellationToken cancellationToken = default)
    {
        // Selection and claim are one statement, so two workers never take the same job. The
        // highest priority goes first, then the oldest job.
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE index_jobs
            SET job_status = 1, started_at_utc = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            WHERE job_id = (
                SELECT job_id FROM index_jobs WHERE job_status = 0 ORDER BY priority DESC, job_id ASC LIMIT 1
            )
            RETURNING job_id, source_path, kind, attempt_count;
            """;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return Task.FromResult<IndexJob?>(null);
        }

        return Task.FromResult<IndexJob?>(new IndexJob(
            JobId: reader.GetInt64(0),
            SourcePath: reader.GetString(1),
            Kind: (DocumentKind)reader.GetInt32(2),
            AttemptCount: reader.GetInt32(3)));
    }

    public Task<int> RequeueOrphanedRunningJobsAsync(CancellationToken cancellationToken = default)
    {
        // Meant for startup, before any worker runs.
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE index_jobs SET job_status = 0 WHERE job_status = 1;";
        return Task.FromResult(command.ExecuteNonQuery());
    }

    public Task<IReadOnlyList<FailedIndexJob>> GetFailedJobsAsync(CancellationToken cancellationToken = default)
    {
        // Only the latest job per file counts, so a file that failed and was indexed later is not
        // listed.
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT source_path, kind, last_error, finished_at_utc FROM (
                SELECT source_path, kind, last_error, finished_at_utc, job_status,
                       ROW_NUMBER() OVER (PARTITION BY source_path ORDER BY job_id DESC) AS rn
                FROM index_jobs
            )
            WHERE rn = 1 AND job_status = $failedStatus
            ORDER BY finished_at_utc DESC;
            """;
        command.Parameters.AddWithValue("$failedStatus", (int)JobStatus.Failed);
        var results = new List<FailedIndexJob>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new FailedIndexJob(
                SourcePath: reader.GetString(0),
                Kind: (DocumentKind)reader.GetInt32(1),
                ErrorMessage: reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                FinishedAtUtc: reader.IsDBNull(3) ? null : DateTime.Parse(reader.GetString(3)).ToUniversalTime()));
        }

        return Task.FromResult<IReadOnlyList<FailedIndexJob>>(results);
    }
}
