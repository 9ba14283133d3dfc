/*
 * Immutable snapshot of one embedding job's outcome together with queue-wide counts for each
 * status.
 */
namespace Sollato.Core.Embeddings;

public sealed record EmbeddingJobProgressEventArgs(
    long JobId,
    long SegmentId,
    bool Succeeded,
    int PendingCount,
    int RunningCount,
    int SucceededCount,
    int FailedCount);
