/*
 * Stored embedding of one segment, with its model name, dimension and vector values.
 */
namespace Sollato.Core.Embeddings;

public sealed record SegmentEmbedding(
    long SegmentId,
    string ModelName,
    int Dim,
    float[] Vector);
