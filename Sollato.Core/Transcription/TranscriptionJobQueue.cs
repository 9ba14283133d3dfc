/*
 * Keeps a SQLite table of transcription jobs and moves each job through status codes: 0 pending, 1
 * running, 2 succeeded, 3 failed. Jobs are added by EnqueueAsync or EnqueueMissingAsync, claimed
 * oldest-first by DequeueAsync, and closed by CompleteAsync or FailAsync; FailAsync with a retry
 * sends the job back to pending. RequeueOrphanedRunningJobsAsync returns claimed jobs to pending,
 * and the count and failure queries report only the newest row per source path. Each call opens
 * and disposes its own connection, runs synchronously and returns an already completed task.
 */
using Sollato.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Transcription;

public sealed class TranscriptionJobQueue : ITranscriptionJobQueue
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    public TranscriptionJobQueue(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
        // The schema is created once here, so later methods can assume the table exists.
        using var connection = _connectionFactory.OpenConnection();
        SqliteSchema.EnsureCreated(connection);
    }

    public Task<long> EnqueueAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        // Only one active (pending or running) job per path. When the path already has one,
        // RETURNING gives ExecuteScalar null and we fall back to SELECT to get that job's id.
        using var connection = _connectionFactory.OpenConnection();
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "INSERT INTO transcription_jobs (source_path, job_status)\n" +
                "VALUES ($path, 0)\n" +
                "ON CONFLICT(source_path) WHERE job_status IN (0, 1) DO NOTHING\n" +
                "RETURNING job_id;";
            command.Parameters.AddWithValue("$path", sourcePath);
            var result = command.ExecuteScalar();
            // A non-null result means a new pending row was inserted, and the id it returns is the
            // new job_id.
            if (result is not null) return Task.FromResult((long)result);
        }

        using var selectCommand = connection.CreateCommand();
        selectCommand.CommandText =
            "SELECT job_id FROM transcription_jobs\n" +
            "WHERE source_path = $path AND job_status IN (0, 1)\n" +
            "LIMIT 1;";
        selectCommand.Parameters.AddWithValue("$path", sourcePath);
        // This runs only when the insert was skipped because an active row for this path exists,
        // so the lookup returns that row's id.
        var existingId = (long)selectCommand.ExecuteScalar()!;
        return Task.FromResult(existingId);
    }

    public Task<TranscriptionJob?> DequeueAsync(CancellationToken cancellationToken = default)
    {
        // Atomic: only one caller wins the UPDATE per row; RETURNING gives us the id and
        // source_path without a separate SELECT, which would be a TOCTOU race.
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // The inner SELECT picks the lowest pending job_id, so jobs are claimed in insertion
        // order. When no row is pending, the UPDATE changes nothing and the method returns null.
        command.CommandText =
            "UPDATE transcription_jobs\n" +
            "SET job_status = 1, started_at_utc = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')\n" +
            "WHERE job_id = (\n" +
            "    SELECT job_id FROM transcription_jobs WHERE job_status = 0 ORDER BY job_id ASC LIMIT 1\n" +
            ")\n" +
            "RETURNING job_id, source_path, attempt_count;";
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return Task.FromResult<TranscriptionJob?>(null);
        // attempt_count is the value before this run. FailAsync increments it, so a job that has
        // failed once and is retried comes back with 1.
        return Task.FromResult<TranscriptionJob?>(new TranscriptionJob(reader.GetInt64(0), reader.GetString(1), reader.GetInt32(2)));
    }

    public Task CompleteAsync(long jobId, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "UPDATE transcription_jobs\n" +
            "SET job_status = 2, finished_at_utc = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')\n" +
            "WHERE job_id = $jobId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task FailAsync(long jobId, string errorMessage, bool willRetry, CancellationToken cancellationToken = default)
    {
        // willRetry = true → back to pending so DequeueAsync picks it up again later.
        // willRetry = false → terminal failed status.
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "UPDATE transcription_jobs\n" +
            "SET job_status = $status,\n" +
            "    last_error = $error,\n" +
            "    attempt_count = attempt_count + 1,\n" +
            "    finished_at_utc = CASE WHEN $status = 3 THEN strftime('%Y-%m-%dT%H:%M:%fZ', 'now') ELSE finished_at_utc END\n" +
            "WHERE job_id = $jobId;";
        // Example: willRetry false binds 3, so the CASE stamps the finish time and the job stops
        // being picked up.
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
        // Every running row goes back to pending, including rows that another caller is still
        // processing, and attempt_count is not changed. The return value is the number of rows
        // reset.
        command.CommandText = "UPDATE transcription_jobs SET job_status = 0 WHERE job_status = 1;";
        return Task.FromResult(command.ExecuteNonQuery());
    }

    public Task<int> EnqueueMissingAsync(string? folderPathPrefix = null, CancellationToken cancellationToken = default)
    {
        // Re-enqueues each failed path once, skipping paths that already have a
        // pending or running job.
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        var pathFilter = folderPathPrefix is not null
            ? "AND failed.source_path LIKE $pathPrefix ESCAPE '\\'"
            : string.Empty;
        command.CommandText =
            "INSERT INTO transcription_jobs (source_path, job_status)\n" +
            "SELECT DISTINCT failed.source_path, 0\n" +
            "FROM transcription_jobs failed\n" +
            "WHERE failed.job_status = $failedStatus\n" +
            $"  {pathFilter}\n" +
            "  AND NOT EXISTS (\n" +
            "      SELECT 1 FROM transcription_jobs active\n" +
            "      WHERE active.source_path = failed.source_path AND active.job_status IN (0, 1)\n" +
            "  );";
        command.Parameters.AddWithValue("$failedStatus", 3);
        if (folderPathPrefix is not null)
        {
            // The backslash is escaped first so that the escapes added for % and _ are not
            // doubled. Example: D:\rec_1 becomes D:\\rec\_1%, so the underscore matches only
            // itself and the trailing % matches everything under the prefix.
            var escaped = folderPathPrefix.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            command.Parameters.AddWithValue("$pathPrefix", escaped + "%");
        }
        return Task.FromResult(command.ExecuteNonQuery());
    }

    public Task<(int Pending, int Running, int Succeeded, int Failed)> GetCountsAsync(CancellationToken cancellationToken = default)
    {
        // Uses the latest row per source_path, consistent with GetFailedJobsAsync.
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // ROW_NUMBER ranks each path's rows by descending job_id, and rn = 1 keeps only the newest
        // one. Example: a path with failed job 3 and pending job 7 counts once, as pending.
        command.CommandText =
            "SELECT job_status, COUNT(*) FROM (\n" +
            "    SELECT job_status, ROW_NUMBER() OVER (PARTITION BY source_path ORDER BY job_id DESC) AS rn\n" +
            "    FROM transcription_jobs\n" +
            ")\n" +
            "WHERE rn = 1\n" +
            "GROUP BY job_status;";

        var counts = new Dictionary<int, int>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            counts[reader.GetInt32(0)] = reader.GetInt32(1);

        // A status with no rows is missing from the dictionary, so GetValueOrDefault reports 0 for
        // it.
        return Task.FromResult((
            Pending: counts.GetValueOrDefault(0),
            Running: counts.GetValueOrDefault(1),
            Succeeded: counts.GetValueOrDefault(2),
            Failed: counts.GetValueOrDefault(3)));
    }

    public Task<IReadOnlyList<FailedTranscriptionJob>> GetFailedJobsAsync(CancellationToken cancellationToken = default)
    {
        // Only the latest row per source_path is included, so a path with
        // several failed rows appears once.
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT source_path, last_error, finished_at_utc FROM (\n" +
            "    SELECT source_path, last_error, finished_at_utc, job_status,\n" +
            "           ROW_NUMBER() OVER (PARTITION BY source_path ORDER BY job_id DESC) AS rn\n" +
            "    FROM transcription_jobs\n" +
            ")\n" +
            "WHERE rn = 1 AND job_status = $failedStatus\n" +
            "ORDER BY finished_at_utc DESC;";
        command.Parameters.AddWithValue("$failedStatus", 3);
        var results = new List<FailedTranscriptionJob>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            results.Add(new FailedTranscriptionJob(
                SourcePath: reader.GetString(0),
                ErrorMessage: reader.IsDBNull(1) ? null : reader.GetString(1),
                FinishedAtUtc: reader.IsDBNull(2) ? null : DateTime.Parse(reader.GetString(2)).ToUniversalTime()));
        return Task.FromResult<IReadOnlyList<FailedTranscriptionJob>>(results);
    }
}
