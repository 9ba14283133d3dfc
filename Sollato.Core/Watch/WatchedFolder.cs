/*
 * Defines the watched-folder record and a repository that stores watched folders in a SQLite
 * table. The constructor ensures the schema before any method runs. Each method opens its own
 * connection, does its work synchronously and returns an already completed task. Exclude patterns
 * are stored as JSON, and a null value falls back to the default patterns both on write and on
 * read.
 */
using System.Text.Json;
using Sollato.Core.Storage;

namespace Sollato.Core.Watch;

public sealed record WatchedFolder(
    long FolderId,
    string Path,
    bool IncludeSubfolders,
    IReadOnlyList<string> ExcludePatterns,
    DateTimeOffset? LastFullScanAtUtc)
{
    /// <summary>
    /// Evaluated on every access, so each read checks the file system again.
    /// </summary>
    public bool IsMissing => !Directory.Exists(Path);
}

public sealed class WatchedFolderRepository : IWatchedFolderRepository
{
    // Default exclusions applied when a watched folder has no stored patterns.
    private static readonly IReadOnlyList<string> DefaultExcludePatterns =
        new[] { "*.tmp", "~$*", "node_modules\\**" };

    /// <summary>
    /// Shared by every method, each of which opens and disposes its own connection.
    /// </summary>
    private readonly ISqliteConnectionFactory _connectionFactory;

    public WatchedFolderRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
        using var connection = _connectionFactory.OpenConnection();
        // Run once here so that every later query can assume the watched_folders table exists.
        SqliteSchema.EnsureCreated(connection);
    }

    public Task<long> AddAsync(string path, bool includeSubfolders = true, IReadOnlyList<string>? excludePatterns = null, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // An upsert keyed on path: adding an existing path replaces its options and keeps its
        // folder_id, and RETURNING yields that id in both the insert and the update case.
        command.CommandText = """
            INSERT INTO watched_folders (path, include_subfolders, exclude_patterns_json)
            VALUES ($path, $includeSub, $patterns)
            ON CONFLICT(path) DO UPDATE SET
                include_subfolders = excluded.include_subfolders,
                exclude_patterns_json = excluded.exclude_patterns_json
            RETURNING folder_id;
            """;
        command.Parameters.AddWithValue("$path", path);
        command.Parameters.AddWithValue("$includeSub", includeSubfolders ? 1 : 0);
        // Only null falls back to the defaults; an explicit empty list is stored as "[]" and later
        // reads back as no patterns at all.
        command.Parameters.AddWithValue("$patterns", JsonSerializer.Serialize(excludePatterns ?? DefaultExcludePatterns));
        // SQLite returns integer columns as long, which makes the direct cast valid.
        var folderId = (long)command.ExecuteScalar()!;
        return Task.FromResult(folderId);
    }

    public Task RemoveAsync(long folderId, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // An unknown id matches no rows and leaves the table unchanged without error.
        command.CommandText = "DELETE FROM watched_folders WHERE folder_id = $id;";
        command.Parameters.AddWithValue("$id", folderId);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<WatchedFolder>> ListAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT folder_id, path, include_subfolders, exclude_patterns_json, last_full_scan_at_utc FROM watched_folders;";
        var results = new List<WatchedFolder>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var excludeJson = reader.IsDBNull(3) ? null : reader.GetString(3);
            // A NULL column gives the defaults, while stored JSON null deserializes to null and
            // becomes an empty list instead.
            var patterns = excludeJson is null
                ? DefaultExcludePatterns
                : JsonSerializer.Deserialize<List<string>>(excludeJson) ?? new List<string>();
            results.Add(new WatchedFolder(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetInt32(2) != 0,
                patterns,
                reader.IsDBNull(4) ? null : DateTimeOffset.Parse(reader.GetString(4))));
        }
        return Task.FromResult<IReadOnlyList<WatchedFolder>>(results);
    }

    public Task MarkFullScanCompletedAsync(long folderId, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // strftime with %f writes the current UTC time with seconds to three decimal places and a
        // literal Z; an unknown id updates nothing.
        command.CommandText = """
            UPDATE watched_folders
            SET last_full_scan_at_utc = strftime('%Y-%m-%dT%H:%M:%fZ', 'now')
            WHERE folder_id = $id;
            """;
        command.Parameters.AddWithValue("$id", folderId);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }
}
