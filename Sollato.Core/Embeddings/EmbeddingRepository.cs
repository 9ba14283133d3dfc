/*
 * Stores one embedding vector per segment in segment_embeddings, packed as 16-bit half floats at
 * two bytes per element. Construction ensures the schema and then converts any rows still holding
 * 32-bit floats, so reads can assume the half format. SaveAsync writes through FloatsToBlob, and
 * LoadAllAsync reads back through BlobToFloats using the stored dim. Every method opens its own
 * connection and completes synchronously.
 */
using Sollato.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Embeddings;

public sealed class EmbeddingRepository : IEmbeddingRepository
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    public EmbeddingRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
        using var connection = _connectionFactory.OpenConnection();
        SqliteSchema.EnsureCreated(connection);
        MigrateFloat32VectorsToFloat16(connection);
    }

    /// <summary>
    /// A legacy row is recognised by its length: a dim of 384 stored as float32 is 1536 bytes,
    /// which equals dim * 4. The half form is 768 bytes and, for a nonzero dim, never matches, so
    /// running this at every construction converts each row only once.
    /// </summary>
    private static void MigrateFloat32VectorsToFloat16(SqliteConnection connection)
    {
        var legacyRows = new List<(long SegmentId, int Dim, byte[] Blob)>();
        using (var select = connection.CreateCommand())
        {
            select.CommandText = "SELECT segment_id, dim, vector FROM segment_embeddings WHERE LENGTH(vector) = dim * 4;";
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                legacyRows.Add((reader.GetInt64(0), reader.GetInt32(1), (byte[])reader[2]));
            }
        }

        if (legacyRows.Count == 0)
        {
            return;
        }

        // All rows are read and the reader is closed before the transaction starts, and the
        // updates commit together, so a failure leaves every row in the old format.
        using var transaction = connection.BeginTransaction();
        foreach (var (segmentId, dim, blob) in legacyRows)
        {
            var floats = new float[dim];
            // BlockCopy reinterprets the raw bytes as floats in the machine's byte order, the same
            // order in which FloatsToBlob writes.
            Buffer.BlockCopy(blob, 0, floats, 0, blob.Length);
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE segment_embeddings SET vector = $vector WHERE segment_id = $segmentId;";
            update.Parameters.AddWithValue("$vector", FloatsToBlob(floats));
            update.Parameters.AddWithValue("$segmentId", segmentId);
            update.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public Task SaveAsync(long segmentId, string modelName, float[] vector, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // The conflict key is segment_id alone, so saving under a different model replaces the
        // segment's previous vector instead of adding a second one; created_at_utc is refreshed on
        // replace.
        command.CommandText =
            """
            INSERT INTO segment_embeddings (segment_id, model_name, dim, vector)
            VALUES ($segmentId, $modelName, $dim, $vector)
            ON CONFLICT(segment_id) DO UPDATE SET
                model_name = excluded.model_name,
                dim = excluded.dim,
                vector = excluded.vector,
                created_at_utc = strftime('%Y-%m-%dT%H:%M:%fZ', 'now');
            """;
        command.Parameters.AddWithValue("$segmentId", segmentId);
        command.Parameters.AddWithValue("$modelName", modelName);
        command.Parameters.AddWithValue("$dim", vector.Length);
        command.Parameters.AddWithValue("$vector", FloatsToBlob(vector));
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<SegmentEmbedding>> LoadAllAsync(string modelName, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // Rows are decoded with their stored dim, and the whole set is built in memory before
        // returning.
        command.CommandText = "SELECT segment_id, model_name, dim, vector FROM segment_embeddings WHERE model_name = $modelName;";
        command.Parameters.AddWithValue("$modelName", modelName);

        var results = new List<SegmentEmbedding>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var segmentId = reader.GetInt64(0);
            var storedModelName = reader.GetString(1);
            var dim = reader.GetInt32(2);
            var blob = (byte[])reader[3];
            results.Add(new SegmentEmbedding(segmentId, storedModelName, dim, BlobToFloats(blob, dim)));
        }

        return Task.FromResult<IReadOnlyList<SegmentEmbedding>>(results);
    }

    public Task<bool> ExistsAsync(long segmentId, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // Counts a row under any model name, unlike CountAsync.
        command.CommandText = "SELECT COUNT(*) FROM segment_embeddings WHERE segment_id = $segmentId;";
        command.Parameters.AddWithValue("$segmentId", segmentId);
        return Task.FromResult(Convert.ToInt32(command.ExecuteScalar()) > 0);
    }

    public Task<int> CountAsync(string modelName, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM segment_embeddings WHERE model_name = $modelName;";
        command.Parameters.AddWithValue("$modelName", modelName);
        return Task.FromResult(Convert.ToInt32(command.ExecuteScalar()));
    }

    /// <summary>
    /// Each float narrows to Half, keeping about three significant digits; magnitudes above the
    /// Half maximum of 65504 become infinity.
    /// </summary>
    private static byte[] FloatsToBlob(float[] v)
    {
        var bytes = new byte[v.Length * 2];
        for (var i = 0; i < v.Length; i++)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(i * 2, 2), (Half)v[i]);
        }

        return bytes;
    }

    /// <summary>
    /// The blob must hold at least dim * 2 bytes; a shorter blob makes BitConverter.ToHalf throw.
    /// </summary>
    private static float[] BlobToFloats(byte[] blob, int dim)
    {
        var v = new float[dim];
        for (var i = 0; i < dim; i++)
        {
            v[i] = (float)BitConverter.ToHalf(blob, i * 2);
        }

        return v;
    }
}
