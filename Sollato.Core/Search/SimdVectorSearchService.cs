/*
 * Ranks every stored embedding for one model against a query vector by raw dot product, then
 * returns the highest-scoring hits. Each score is computed in parallel, using hardware-width
 * Vector<float> chunks and then a scalar loop for the remaining elements. The embeddings are
 * loaded again on each search.
 */
using System.Numerics;
using Sollato.Core.Embeddings;

namespace Sollato.Core.Search;

public sealed class SimdVectorSearchService : IVectorSearchService
{
    private readonly IEmbeddingRepository _repository;
    private readonly string _modelName;

    public SimdVectorSearchService(IEmbeddingRepository repository, string modelName)
    {
        _repository = repository;
        _modelName = modelName;
    }

    public async Task<IReadOnlyList<VectorSearchHit>> SearchAsync(float[] queryVector, int topK, CancellationToken cancellationToken = default)
    {
        var all = await _repository.LoadAllAsync(_modelName, cancellationToken);
        if (all.Count == 0)
        {
            return Array.Empty<VectorSearchHit>();
        }

        var vectorWidth = Vector<float>.Count;
        var scores = new float[all.Count];

        // Each iteration writes only its own scores slot, so no locking is needed. The query must
        // be at least as long as every stored vector, or the chunk and index reads throw.
        Parallel.For(0, all.Count, i =>
        {
            var vector = all[i].Vector;
            var simdAccumulator = Vector<float>.Zero;
            var vectorIndex = 0;

            for (; vectorIndex <= vector.Length - vectorWidth; vectorIndex += vectorWidth)
            {
                var vecPart = new Vector<float>(vector, vectorIndex);
                var queryPart = new Vector<float>(queryVector, vectorIndex);
                simdAccumulator += Vector.Multiply(vecPart, queryPart);
            }

            var score = Vector.Sum(simdAccumulator);

            // Handle remaining elements without SIMD
            for (; vectorIndex < vector.Length; vectorIndex++)
            {
                // With 8 lanes and a 20-element vector, the chunks cover indices 0 to 15 and this
                // loop adds indices 16 to 19.
                score += vector[vectorIndex] * queryVector[vectorIndex];
            }

            scores[i] = score;
        });

        // Merge results
        return Enumerable.Range(0, all.Count)
            .Select(i => new VectorSearchHit(all[i].SegmentId, scores[i]))
            .OrderByDescending(h => h.Score)
            .Take(topK)
            .ToList();
    }
}
