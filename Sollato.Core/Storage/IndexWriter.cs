/*
 * Serializes every write to the index database through one long-lived SQLite connection and a
 * one-slot semaphore, so callers on different threads never interleave statements on it.
 * Committing a document upserts its row, replaces all of its segments and can mark its index job
 * succeeded, all in one transaction. Only after that commit, and after the lock is released, are
 * the new segment IDs passed on for embedding. Other methods soft-delete documents, record skipped
 * files without overwriting indexed ones, and move jobs to pending or failed. The private helpers
 * take the caller's transaction and assume the lock is already held.
 */
using Sollato.Core.Embeddings;
using Sollato.Core.Indexing;
using Sollato.Core.Models;
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Storage;

/// <summary>
/// インデックスのSQLiteへの書き込みを直列化する。
/// </summary>
public sealed class IndexWriter : IIndexWriter, IDisposable
{
    /// <summary>
    /// Opened once in the constructor and shared by every method; the semaphore is what keeps its
    /// use single-threaded.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Optional; when null, committed segments are not queued for embeddings.
    /// </summary>
    private readonly IEmbeddingJobEnqueuer? _embeddingEnqueuer;
    /// <summary>
    /// Not reentrant: a method holding it must release it before calling another public method
    /// here, which is why folder deletion collects its paths first.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public IndexWriter(ISqliteConnectionFactory connectionFactory, IEmbeddingJobEnqueuer? embeddingEnqueuer = null)
    {
        _connection = connectionFactory.OpenConnection();
        _embeddingEnqueuer = embeddingEnqueuer;
        // Runs before any method can write, so the tables exist on the first call.
        SqliteSchema.EnsureCreated(_connection);
    }

    public async Task<long> CommitDocumentAsync(IndexableDocument document, long? jobId = null, CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting throws before the lock is taken, so the finally block never
        // releases a slot it does not hold.
        await _writeLock.WaitAsync(cancellationToken);
        long docId;
        List<long> newSegmentIds;
        try
        {
            // If any step below throws, the transaction is disposed without Commit and rolls back,
            // so the document row, its segments and the job status change together or not at all.
            using var transaction = _connection.BeginTransaction();

            docId = UpsertDocument(document, transaction);
            // Uses the doc_id returned by the upsert, which stays the same when a path is
            // re-indexed, so that document's old segments are the ones deleted.
            newSegmentIds = ReplaceSegments(docId, document.Segments, transaction);

            // Callers that record job progress elsewhere pass null and leave index_jobs untouched.
            if (jobId is not null)
                UpdateJobStatus(jobId.Value, JobStatus.Succeeded, null, transaction);

            transaction.Commit();
        }
        finally
        {
            _writeLock.Release();
        }

        // コミットとセマフォ解放の後に、新しいセグメントをEmbedding生成キューへ投入する。
        if (_embeddingEnqueuer is not null && newSegmentIds.Count > 0)
        {
            // An exception here reaches the caller even though the document is already committed.
            await _embeddingEnqueuer.EnqueueForSegmentsAsync(newSegmentIds, cancellationToken);
        }

        return docId;
    }

    /// <summary>
    /// A retryable failure puts the job back to Pending instead of Failed; in both cases the
    /// message is stored in last_error.
    /// </summary>
    public async Task MarkJobFailedAsync(long jobId, string errorMessage, bool willRetry, CancellationToken cancellationToken = default)
    {
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            using var transaction = _connection.BeginTransaction();
            UpdateJobStatus(jobId, willRetry ? JobStatus.Pending : JobStatus.Failed, errorMessage, transaction);
            transaction.Commit();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task MarkDocumentDeletedAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            using var transaction = _connection.BeginTransaction();

            // The status update and the segment delete share one transaction, so either both apply
            // or neither does; the document row stays as a Deleted marker, and a path with no row
            // makes both statements affect zero rows without error.
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    UPDATE documents
                    SET status = $status, updated_at_utc = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
                    WHERE source_path = $path;
                    """;
                command.Parameters.AddWithValue("$status", (int)DocumentStatus.Deleted);
                command.Parameters.AddWithValue("$path", sourcePath);
                command.ExecuteNonQuery();
            }

            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
                    DELETE FROM segments
                    WHERE doc_id = (SELECT doc_id FROM documents WHERE source_path = $path);
                    """;
                command.Parameters.AddWithValue("$path", sourcePath);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task MarkDocumentsUnderFolderDeletedAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        // Collected first so the lock can be released before the per-path deletes below, which
        // take the same lock again.
        var paths = new List<string>();
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            using var command = _connection.CreateCommand();
            // Every path under the folder sorts between "<folder><separator>" and the same with the
            // separator's next character, so a sibling such as C:\Docs2 stays out and the lookup
            // uses the source_path index.
            command.CommandText = """
                SELECT source_path FROM documents
                WHERE source_path >= $first AND source_path < $last AND status <> $status;
                """;
            // Example with separator '\': for C:\Docs the range runs from C:\Docs\ up to but not
            // including C:\Docs], so the folder's own path without a trailing separator is not
            // matched.
            command.Parameters.AddWithValue("$first", folderPath + Path.DirectorySeparatorChar);
            command.Parameters.AddWithValue("$last", folderPath + (char)(Path.DirectorySeparatorChar + 1));
            // Rows already Deleted are skipped so they are not marked a second time.
            command.Parameters.AddWithValue("$status", (int)DocumentStatus.Deleted);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                paths.Add(reader.GetString(0));
            }
        }
        finally
        {
            _writeLock.Release();
        }

        // Each path gets its own lock and transaction, so cancellation or an error midway leaves
        // earlier paths deleted and later ones untouched.
        foreach (var path in paths)
        {
            await MarkDocumentDeletedAsync(path, cancellationToken);
        }
    }

    /// <summary>
    /// Both wrappers share one upsert and differ only in the status written and the reason text
    /// kept in error_message.
    /// </summary>
    public Task MarkDocumentCloudOnlyAsync(string sourcePath, DocumentKind kind, DateTime mtimeUtc, long fileSizeBytes, CancellationToken cancellationToken = default)
        => MarkDocumentExcludedAsync(sourcePath, kind, mtimeUtc, fileSizeBytes, DocumentStatus.Excluded, "cloud_only", cancellationToken);

    public Task MarkDocumentSizeExceededAsync(string sourcePath, DocumentKind kind, DateTime mtimeUtc, long fileSizeBytes, CancellationToken cancellationToken = default)
        => MarkDocumentExcludedAsync(sourcePath, kind, mtimeUtc, fileSizeBytes, DocumentStatus.SizeExceeded, "size_exceeded", cancellationToken);

    private async Task MarkDocumentExcludedAsync(
        string sourcePath,
        DocumentKind kind,
        DateTime mtimeUtc,
        long fileSizeBytes,
        DocumentStatus status,
        string reason,
        CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            using var transaction = _connection.BeginTransaction();

            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // UpsertDocument と違い、既にインデックス済み(status=Indexed)の行は上書きしない。
            command.CommandText = """
                INSERT INTO documents (source_path, kind, content_hash, file_size_bytes, mtime_utc, indexed_at_utc, status, error_message, retry_count, updated_at_utc)
                VALUES ($path, $kind, NULL, $size, $mtime, NULL, $status, $reason, 0, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
                ON CONFLICT(source_path) DO UPDATE SET
                    kind = excluded.kind,
                    file_size_bytes = excluded.file_size_bytes,
                    mtime_utc = excluded.mtime_utc,
                    status = excluded.status,
                    error_message = excluded.error_message,
                    updated_at_utc = excluded.updated_at_utc
                WHERE documents.status != $indexedStatus;
                """;
            command.Parameters.AddWithValue("$path", sourcePath);
            command.Parameters.AddWithValue("$kind", (int)kind);
            command.Parameters.AddWithValue("$size", fileSizeBytes);
            command.Parameters.AddWithValue("$mtime", mtimeUtc.ToString("O"));
            command.Parameters.AddWithValue("$status", (int)status);
            command.Parameters.AddWithValue("$reason", reason);
            command.Parameters.AddWithValue("$indexedStatus", (int)DocumentStatus.Indexed);
            // A conflicting Indexed row is left unchanged without raising an error; for other
            // existing rows content_hash and retry_count keep their stored values, while a new row
            // starts with a NULL hash, zero retries and no indexed_at_utc.
            command.ExecuteNonQuery();

            transaction.Commit();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Returns the doc_id of either the newly inserted row or the existing row for the same
    /// source_path; re-indexing clears error_message and retry_count and stamps indexed_at_utc and
    /// updated_at_utc from SQLite's clock.
    /// </summary>
    private long UpsertDocument(IndexableDocument document, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO documents (source_path, kind, content_hash, file_size_bytes, mtime_utc, indexed_at_utc, status, error_message, retry_count, updated_at_utc)
            VALUES ($path, $kind, $hash, $size, $mtime, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'), $status, NULL, 0, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
            ON CONFLICT(source_path) DO UPDATE SET
                kind = excluded.kind,
                content_hash = excluded.content_hash,
                file_size_bytes = excluded.file_size_bytes,
                mtime_utc = excluded.mtime_utc,
                indexed_at_utc = excluded.indexed_at_utc,
                status = excluded.status,
                error_message = NULL,
                retry_count = 0,
                updated_at_utc = excluded.updated_at_utc
            RETURNING doc_id;
            """;
        command.Parameters.AddWithValue("$path", document.SourcePath);
        command.Parameters.AddWithValue("$kind", (int)document.Kind);
        command.Parameters.AddWithValue("$hash", document.ContentHash);
        command.Parameters.AddWithValue("$size", document.FileSizeBytes);
        // Stored as round-trip ISO 8601 text in UTC, so a time of 18:00 at offset +09:00 is
        // written as 09:00 with a Z suffix on the same date.
        command.Parameters.AddWithValue("$mtime", document.MTime.UtcDateTime.ToString("O"));
        command.Parameters.AddWithValue("$status", (int)DocumentStatus.Indexed);

        // SQLite returns integer columns as Int64, so the unboxing cast matches RETURNING doc_id.
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>旧セグメント削除後に新規INSERTしたセグメントのsegment_idを順序どおりに返す(Embedding生成キュー投入用)。</summary>
    private List<long> ReplaceSegments(long docId, IReadOnlyList<Segment> segments, SqliteTransaction transaction)
    {
        // Deleting every row for the document first means one that shrinks from 10 to 4 segments
        // keeps no stale segments 4 to 9.
        using (var deleteCommand = _connection.CreateCommand())
        {
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = "DELETE FROM segments WHERE doc_id = $docId;";
            deleteCommand.Parameters.AddWithValue("$docId", docId);
            deleteCommand.ExecuteNonQuery();
        }

        var newSegmentIds = new List<long>(segments.Count);
        // seg_index comes from each segment, not from the loop position; an empty list inserts
        // nothing and returns an empty list, which skips the embedding enqueue.
        foreach (var segment in segments)
        {
            using var insertCommand = _connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText = """
                INSERT INTO segments (doc_id, seg_index, start_offset, end_offset, text, engine_kind, metadata_json)
                VALUES ($docId, $index, $start, $end, $text, $engineKind, $metadata)
                RETURNING segment_id;
                """;
            insertCommand.Parameters.AddWithValue("$docId", docId);
            insertCommand.Parameters.AddWithValue("$index", segment.Index);
            insertCommand.Parameters.AddWithValue("$start", segment.StartOffset);
            insertCommand.Parameters.AddWithValue("$end", segment.EndOffset);
            insertCommand.Parameters.AddWithValue("$text", segment.Text);
            // Absent values are passed as DBNull so the column gets SQL NULL.
            insertCommand.Parameters.AddWithValue("$engineKind", segment.EngineKind.HasValue ? (int)segment.EngineKind.Value : DBNull.Value);
            insertCommand.Parameters.AddWithValue("$metadata", segment.MetadataJson ?? (object)DBNull.Value);
            newSegmentIds.Add((long)insertCommand.ExecuteScalar()!);
        }
        return newSegmentIds;
    }

    /// <summary>
    /// The CASE expressions compare the integer value of status: 0 or 3 adds one to attempt_count,
    /// 2 or 3 stamps finished_at_utc, and any other value keeps the old finished_at_utc. last_error
    /// is overwritten every time and becomes NULL when errorMessage is null.
    /// </summary>
    private void UpdateJobStatus(long jobId, JobStatus status, string? errorMessage, SqliteTransaction transaction)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE index_jobs
            SET job_status = $status,
                last_error = $error,
                attempt_count = attempt_count + CASE WHEN $status = 3 OR $status = 0 THEN 1 ELSE 0 END,
                finished_at_utc = CASE WHEN $status IN (2, 3) THEN strftime('%Y-%m-%dT%H:%M:%fZ', 'now') ELSE finished_at_utc END
            WHERE job_id = $jobId;
            """;
        command.Parameters.AddWithValue("$status", (int)status);
        command.Parameters.AddWithValue("$error", errorMessage ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$jobId", jobId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Disposes the semaphore and the shared connection, after which the writer cannot be used.
    /// </summary>
    public void Dispose()
    {
        _writeLock.Dispose();
        _connection.Dispose();
    }
}
