/*
 * Runs one SearchQuery and returns a SearchPageResult.
 */
namespace Sollato.Core.Search;

public interface ISearchService
{
    Task<SearchPageResult> SearchAsync(
        SearchQuery query,
        CancellationToken cancellationToken = default);
}
