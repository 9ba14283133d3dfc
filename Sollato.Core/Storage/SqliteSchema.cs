/*
 * Creates and upgrades the SQLite schema by running five DDL scripts, in order, on a connection
 * the caller supplies open. Version 1 holds documents, segments, their external-content FTS5
 * table, the index job table and the watched folder table. Later versions add embedding and
 * transcription job queues and FTS5 tables for file names and sheet labels. Triggers and backfill
 * inserts call bigram_encode, extract_filename and extract_metadata_value, so these functions must
 * be registered on the connection first. The segments_fts delete triggers re-encode the old text,
 * so bigram_encode must give the same output for the same input.
 */
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Storage;

/// <summary>
/// SQLite DBの物理構造(DDL)を管理する。
///
/// 日本語の2文字語(「見積」「会議」等)を検索できるよう、FTS5には既定(unicode61)トークナイザーを使い、
/// アプリ層で事前生成したバイグラム文字列(bigram_encode、SqliteConnectionFactoryが登録するSQL関数)を
/// 投入する。クエリ側の変換はBigramTextEncoderが担う。
///
/// マイグレーション方式: 各バージョンのDDLはCREATE ... IF NOT EXISTSで冪等に再実行し、
/// 適用したバージョン番号をschema_migrationsテーブルに記録する。
/// スキーマ内容を変更する際は、
///   (1) CurrentVersion を1つ増やす
///   (2) 新しい DDL をそのバージョンの追加分として記述する
/// 過去の内容の上書きは禁止する。
/// </summary>
public static class SqliteSchema
{
    /// <summary>
    /// v1時点の文書DB(documents/segments/segments_fts/index_jobs/watched_folders)。
    /// </summary>
    private const string DdlV1 = """
        CREATE TABLE IF NOT EXISTS schema_migrations (
            version     INTEGER PRIMARY KEY,
            applied_at  TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
        );

        CREATE TABLE IF NOT EXISTS documents (
            doc_id          INTEGER PRIMARY KEY AUTOINCREMENT,
            source_path     TEXT NOT NULL,
            kind            INTEGER NOT NULL,
            content_hash    TEXT NULL,
            file_size_bytes INTEGER NOT NULL DEFAULT 0,
            mtime_utc       TEXT NOT NULL,
            ctime_utc       TEXT NULL,
            indexed_at_utc  TEXT NULL,
            status          INTEGER NOT NULL DEFAULT 0,
            error_message   TEXT NULL,
            retry_count     INTEGER NOT NULL DEFAULT 0,
            extractor_version INTEGER NOT NULL DEFAULT 1,
            metadata_json   TEXT NULL,
            created_at_utc  TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
            updated_at_utc  TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
        );
        CREATE UNIQUE INDEX IF NOT EXISTS ix_documents_source_path ON documents(source_path);
        CREATE INDEX IF NOT EXISTS ix_documents_status ON documents(status);
        CREATE INDEX IF NOT EXISTS ix_documents_mtime ON documents(mtime_utc);
        CREATE INDEX IF NOT EXISTS ix_documents_kind ON documents(kind);

        CREATE TABLE IF NOT EXISTS segments (
            segment_id      INTEGER PRIMARY KEY AUTOINCREMENT,
            doc_id          INTEGER NOT NULL REFERENCES documents(doc_id) ON DELETE CASCADE,
            seg_index       INTEGER NOT NULL,
            start_offset    INTEGER NOT NULL DEFAULT 0,
            end_offset      INTEGER NOT NULL DEFAULT 0,
            text            TEXT NOT NULL,
            engine_kind     INTEGER NULL,
            metadata_json   TEXT NULL,
            created_at_utc  TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
        );
        CREATE INDEX IF NOT EXISTS ix_segments_doc_id ON segments(doc_id, seg_index);

        -- 日本語の2文字語(「見積」「会議」等)がFTS5組み込みtrigramでは検索できないことが
        -- 実測で判明したため、既定(unicode61)トークナイザーに対し、アプリ層で事前生成した
        -- バイグラム文字列("bigram_encode"、SqliteConnectionFactoryが登録するSQL関数)を
        -- 投入する方式を採用する。クエリ側もBigramTextEncoderで同じ変換+フレーズ化を行う
        -- ことで、誤検出のない部分文字列相当の検索を実現する(計画書「トークナイザー方針」参照)。
        CREATE VIRTUAL TABLE IF NOT EXISTS segments_fts USING fts5(
            text, content='segments', content_rowid='segment_id'
        );

        CREATE TRIGGER IF NOT EXISTS segments_ai AFTER INSERT ON segments BEGIN
            INSERT INTO segments_fts(rowid, text) VALUES (new.segment_id, bigram_encode(new.text));
        END;
        CREATE TRIGGER IF NOT EXISTS segments_ad AFTER DELETE ON segments BEGIN
            INSERT INTO segments_fts(segments_fts, rowid, text) VALUES ('delete', old.segment_id, bigram_encode(old.text));
        END;
        CREATE TRIGGER IF NOT EXISTS segments_au AFTER UPDATE ON segments BEGIN
            INSERT INTO segments_fts(segments_fts, rowid, text) VALUES ('delete', old.segment_id, bigram_encode(old.text));
            INSERT INTO segments_fts(rowid, text) VALUES (new.segment_id, bigram_encode(new.text));
        END;

        CREATE TABLE IF NOT EXISTS index_jobs (
            job_id          INTEGER PRIMARY KEY AUTOINCREMENT,
            source_path     TEXT NOT NULL,
            kind            INTEGER NOT NULL,
            job_status      INTEGER NOT NULL DEFAULT 0,
            priority        INTEGER NOT NULL DEFAULT 0,
            attempt_count   INTEGER NOT NULL DEFAULT 0,
            last_error      TEXT NULL,
            enqueued_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
            started_at_utc  TEXT NULL,
            finished_at_utc TEXT NULL,
            lease_expires_at_utc TEXT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_index_jobs_status ON index_jobs(job_status, priority DESC, job_id);
        CREATE UNIQUE INDEX IF NOT EXISTS ix_index_jobs_pending_path
            ON index_jobs(source_path, kind) WHERE job_status IN (0, 1);

        CREATE TABLE IF NOT EXISTS watched_folders (
            folder_id       INTEGER PRIMARY KEY AUTOINCREMENT,
            path            TEXT NOT NULL UNIQUE,
            include_subfolders INTEGER NOT NULL DEFAULT 1,
            exclude_patterns_json TEXT NULL,
            last_full_scan_at_utc TEXT NULL,
            created_at_utc  TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
        );
        """;

    /// <summary>
    /// v2時点の追加分: セグメント単位のベクトル埋め込みと、埋め込みジョブキュー。
    /// </summary>
    private const string DdlV2 = """
        CREATE TABLE IF NOT EXISTS segment_embeddings (
            segment_id      INTEGER PRIMARY KEY REFERENCES segments(segment_id) ON DELETE CASCADE,
            model_name      TEXT NOT NULL,
            dim             INTEGER NOT NULL,
            vector          BLOB NOT NULL,
            created_at_utc  TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now'))
        );

        CREATE TABLE IF NOT EXISTS embedding_jobs (
            job_id          INTEGER PRIMARY KEY AUTOINCREMENT,
            segment_id      INTEGER NOT NULL REFERENCES segments(segment_id) ON DELETE CASCADE,
            job_status      INTEGER NOT NULL DEFAULT 0,
            attempt_count   INTEGER NOT NULL DEFAULT 0,
            last_error      TEXT NULL,
            enqueued_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
            started_at_utc  TEXT NULL,
            finished_at_utc TEXT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_embedding_jobs_status ON embedding_jobs(job_status, job_id);
        CREATE UNIQUE INDEX IF NOT EXISTS ix_embedding_jobs_pending_segment
            ON embedding_jobs(segment_id) WHERE job_status IN (0, 1);
        """;

    /// <summary>
    /// v3時点の追加分: 音声ファイルの文字起こしジョブキュー。
    /// 認識結果はsegmentsテーブルに投入するため、キュー側に結果列は持たない
    /// (DdlV2のembedding_jobsと同じキューパターン)。
    /// </summary>
    private const string DdlV3 = """
        CREATE TABLE IF NOT EXISTS transcription_jobs (
            job_id          INTEGER PRIMARY KEY AUTOINCREMENT,
            source_path     TEXT NOT NULL,
            job_status      INTEGER NOT NULL DEFAULT 0,
            attempt_count   INTEGER NOT NULL DEFAULT 0,
            last_error      TEXT NULL,
            enqueued_at_utc TEXT NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ', 'now')),
            started_at_utc  TEXT NULL,
            finished_at_utc TEXT NULL
        );
        CREATE INDEX IF NOT EXISTS ix_transcription_jobs_status ON transcription_jobs(job_status, job_id);
        CREATE UNIQUE INDEX IF NOT EXISTS ix_transcription_jobs_pending_path
            ON transcription_jobs(source_path) WHERE job_status IN (0, 1);
        """;

    /// <summary>
    /// v4時点の追加分: ファイル名(パス末尾のファイル名)だけを対象にした独立検索テーブル
    /// (documents_fts)。extract_filenameはSqliteConnectionFactoryが登録するSQL関数。
    /// 末尾のINSERTで、既存の文書のうち未登録のものを索引に補う。
    /// </summary>
    private const string DdlV4 = """
        CREATE VIRTUAL TABLE IF NOT EXISTS documents_fts USING fts5(filename);

        CREATE TRIGGER IF NOT EXISTS documents_ai AFTER INSERT ON documents BEGIN
            INSERT INTO documents_fts(rowid, filename) VALUES (new.doc_id, bigram_encode(extract_filename(new.source_path)));
        END;
        CREATE TRIGGER IF NOT EXISTS documents_ad AFTER DELETE ON documents BEGIN
            DELETE FROM documents_fts WHERE rowid = old.doc_id;
        END;
        CREATE TRIGGER IF NOT EXISTS documents_au AFTER UPDATE ON documents BEGIN
            DELETE FROM documents_fts WHERE rowid = old.doc_id;
            INSERT INTO documents_fts(rowid, filename) VALUES (new.doc_id, bigram_encode(extract_filename(new.source_path)));
        END;

        INSERT INTO documents_fts(rowid, filename)
        SELECT doc_id, bigram_encode(extract_filename(source_path)) FROM documents
        WHERE doc_id NOT IN (SELECT rowid FROM documents_fts);
        """;

    /// <summary>
    /// v5時点の追加分: セグメントのmetadata_jsonに含まれるシート名(キー'sheetName')を、
    /// 本文FTSとは別のFTS索引(segment_labels_fts)に登録する。
    /// extract_metadata_valueはSqliteConnectionFactoryが登録するSQL関数。
    /// 末尾のINSERTで、既存のセグメントのうち未登録のものを索引に補う。
    /// </summary>
    private const string DdlV5 = """
        CREATE VIRTUAL TABLE IF NOT EXISTS segment_labels_fts USING fts5(label);

        CREATE TRIGGER IF NOT EXISTS segment_labels_ai AFTER INSERT ON segments
        WHEN extract_metadata_value(new.metadata_json, 'sheetName') IS NOT NULL
        BEGIN
            INSERT INTO segment_labels_fts(rowid, label)
                VALUES (new.segment_id, bigram_encode(extract_metadata_value(new.metadata_json, 'sheetName')));
        END;
        CREATE TRIGGER IF NOT EXISTS segment_labels_ad AFTER DELETE ON segments BEGIN
            DELETE FROM segment_labels_fts WHERE rowid = old.segment_id;
        END;
        CREATE TRIGGER IF NOT EXISTS segment_labels_au AFTER UPDATE ON segments BEGIN
            DELETE FROM segment_labels_fts WHERE rowid = old.segment_id;
            INSERT INTO segment_labels_fts(rowid, label)
                SELECT new.segment_id, bigram_encode(extract_metadata_value(new.metadata_json, 'sheetName'))
                WHERE extract_metadata_value(new.metadata_json, 'sheetName') IS NOT NULL;
        END;

        INSERT INTO segment_labels_fts(rowid, label)
        SELECT segment_id, bigram_encode(extract_metadata_value(metadata_json, 'sheetName'))
        FROM segments
        WHERE extract_metadata_value(metadata_json, 'sheetName') IS NOT NULL
          AND segment_id NOT IN (SELECT rowid FROM segment_labels_fts);
        """;

    /// <summary>現行の最新DDLバージョン。DDLを変更する際は必ずCurrentVersionを1つ増やす。</summary>
    public const int CurrentVersion = 5;

    /// <summary>
    /// v1..CurrentVersionの各DDLを順に適用し、schema_migrationsテーブルにバージョンを記録する。
    /// </summary>
    public static void EnsureCreated(SqliteConnection connection)
    {
        // Every call runs all five scripts again, whatever schema_migrations already holds. This
        // causes no harm because each CREATE uses IF NOT EXISTS, and the backfill inserts in
        // versions 4 and 5 skip rows already in their FTS tables. The order matters: version 1
        // creates schema_migrations, which the first record insert needs, and it also creates the
        // tables that later triggers and foreign keys reference.
        ApplyMigration(connection, 1, DdlV1);
        // Version 2 adds segment_embeddings, keyed by segment_id, and embedding_jobs. Rows in both
        // are deleted along with their segment when foreign keys are enforced on the connection.
        // The partial unique index allows at most one job per segment with status 0 or 1.
        ApplyMigration(connection, 2, DdlV2);
        // Version 3's transcription_jobs has the same queue shape, keyed by source_path, with the
        // same one-job-per-path rule for status 0 or 1. A second plain insert for such a path
        // fails on that unique index.
        ApplyMigration(connection, 3, DdlV3);
        // Version 4 indexes the file name of each document's source_path. Its update trigger
        // deletes and then reinserts by doc_id, so a changed path still leaves exactly one row per
        // document.
        ApplyMigration(connection, 4, DdlV4);
        // Version 5 fills a label index from the sheetName key of segment metadata. Segments
        // without that key get no row. On update, the old row is always removed, and a new one is
        // added only when the key is present.
        ApplyMigration(connection, 5, DdlV5);
    }

    /// <summary>
    /// Runs one script, then records its version. If any statement throws, the exception propagates
    /// and no version row is written. Statements that already ran in that script stay applied,
    /// because nothing here opens a transaction. The next call reruns the whole script, which IF
    /// NOT EXISTS tolerates.
    /// </summary>
    private static void ApplyMigration(SqliteConnection connection, int version, string ddl)
    {
        // Each command is disposed before the next one is created, so the whole script has
        // finished before the version row is written.
        using (var createCommand = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite executes every statement of a multi-statement command text in
            // sequence, so a whole script goes into one command.
            createCommand.CommandText = ddl;
            // For versions 4 and 5 this also runs the backfill INSERT ... SELECT on every call. It
            // evaluates the registered functions over existing documents or segments, so its cost
            // grows with table size.
            createCommand.ExecuteNonQuery();
        }

        using (var recordCommand = connection.CreateCommand())
        {
            // INSERT OR IGNORE against the version primary key makes repeated calls no-ops.
            // applied_at keeps the time of the first successful run.
            recordCommand.CommandText =
                "INSERT OR IGNORE INTO schema_migrations(version) VALUES ($version);";
            // The version is bound as a parameter rather than placed in the SQL text.
            recordCommand.Parameters.AddWithValue("$version", version);
            recordCommand.ExecuteNonQuery();
        }
    }
}
