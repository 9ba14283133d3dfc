/*
 * Takes a query vector and a topK count and returns a list of VectorSearchHit.
 */
namespace Sollato.Core.Search;

public interface IVectorSearchService
{
    Task<IReadOnlyList<VectorSearchHit>> SearchAsync(
        float[] queryVector,
        int topK,
        CancellationToken cancellationToken = default);
}
