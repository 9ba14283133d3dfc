/*
 * Contract for adding embedding jobs for a batch of segment ids. IEmbeddingJobQueue builds on it.
 */
namespace Sollato.Core.Embeddings;

public interface IEmbeddingJobEnqueuer
{
    /// <summary>
    /// 指定セグメントにembedding計算ジョブを積む(既にpendingなら重複追加しない)。
    /// </summary>
    Task EnqueueForSegmentsAsync(
        IReadOnlyList<long> segmentIds,
        CancellationToken cancellationToken = default);
}
