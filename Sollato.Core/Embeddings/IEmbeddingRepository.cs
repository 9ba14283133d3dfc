/*
 * Stores and reads embedding vectors, keyed by segment id and model name.
 */
namespace Sollato.Core.Embeddings;

public interface IEmbeddingRepository
{
    Task SaveAsync(
        long segmentId,
        string modelName,
        float[] vector,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns SegmentEmbedding records for the given model name.
    /// </summary>
    Task<IReadOnlyList<SegmentEmbedding>> LoadAllAsync(
        string modelName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike SaveAsync, LoadAllAsync and CountAsync, ExistsAsync takes only a segment id and no
    /// model name.
    /// </summary>
    Task<bool> ExistsAsync(
        long segmentId,
        CancellationToken cancellationToken = default);

    Task<int> CountAsync(
        string modelName,
        CancellationToken cancellationToken = default);
}
