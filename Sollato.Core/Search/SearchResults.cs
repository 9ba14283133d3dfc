/*
 * Records for one page of hits with its total count, and for scored vector hits.
 */
namespace Sollato.Core.Search;

public sealed record SearchPageResult(
    IReadOnlyList<SearchResultItem> Items,
    int TotalCount);

public sealed record VectorSearchHit(
    long SegmentId,
    float Score);
