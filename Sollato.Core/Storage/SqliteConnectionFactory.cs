using Sollato.Core.Search;
using Sollato.Core.Services;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace Sollato.Core.Storage;

public sealed class SqliteConnectionFactory : ISqliteConnectionFactory
{
    private readonly string _connectionString;

    public string ConnectionString => _connectionString;

    public SqliteConnectionFactory(IAppPaths appPaths)
    {
        // ReadWriteCreate creates the database file if it does not exist yet.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = appPaths.IndexDbFilePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();
    }

    public SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        ApplyPragmas(connection);
        RegisterCustomFunctions(connection);
        return connection;
    }

    /// <summary>SQLから使うカスタム関数をここで一元登録する。</summary>
    public static void RegisterCustomFunctions(SqliteConnection connection)
    {
        // Null arguments are treated as empty strings, so extract_filename(NULL) gives an empty
        // string and extract_filename('a/b.txt') gives 'b.txt'.
        connection.CreateFunction("bigram_encode", (string? text) => BigramTextEncoder.EncodeForIndex(text ?? string.Empty));
        connection.CreateFunction("extract_filename", (string? path) => Path.GetFileName(path ?? string.Empty));
        connection.CreateFunction("extract_metadata_value", (Func<string?, string, string?>)ExtractMetadataValue);
    }

    private static string? ExtractMetadataValue(string? metadataJson, string key)
    {
        // Returns null for empty input, malformed JSON, a missing key or a non-string value; for
        // example, key n in {"n":1} gives null.
        if (string.IsNullOrEmpty(metadataJson) || string.IsNullOrEmpty(key))
            return null;

        try
        {
            using var document = JsonDocument.Parse(metadataJson);
            return document.RootElement.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void ApplyPragmas(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;
            PRAGMA foreign_keys = ON;
            PRAGMA busy_timeout = 5000;
            """;
        // Run on every open because synchronous, foreign_keys and busy_timeout apply per
        // connection; busy_timeout makes a locked database wait up to 5000 ms before failing, and
        // WAL lets readers proceed while another connection writes.
        command.ExecuteNonQuery();
    }
}
