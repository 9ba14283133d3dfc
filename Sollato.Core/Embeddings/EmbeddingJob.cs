/*
 * Immutable record naming one queued embedding job, its target segment and how many attempts it
 * has had.
 */
namespace Sollato.Core.Embeddings;

public sealed record EmbeddingJob(
    long JobId,
    long SegmentId,
    int AttemptCount);
