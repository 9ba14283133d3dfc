/*
 * Checks two timing rules of SearchViewModel with services whose completion the test controls: a
 * search that never ends by itself, and highlights that end only when the test resolves them. One
 * test clears the query mid-search and expects the busy state to end; the other resolves
 * highlights out of order and expects the preview to follow the latest selection.
 */
using Sollato.Core.Indexing;
using Sollato.Core.Search;
using Sollato.Core.ViewModels;

namespace Sollato.Tests;

public class SearchViewModelTests
{
    /// <summary>A search that runs until it is cancelled, as a slow one would.</summary>
    private sealed class EndlessSearchService : ISearchService
    {
        public async Task<SearchPageResult> SearchAsync(SearchQuery query, CancellationToken cancellationToken = default)
        {
            // Ends only through cancellation, which makes the awaited delay throw.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return new SearchPageResult([], 0);
        }
    }

    /// <summary>Highlights that finish when the test says, whatever their token says.</summary>
    private sealed class HeldHighlightService : ISemanticHighlightService
    {
        public List<TaskCompletionSource<string>> Calls { get; } = [];

        public Task<string> HighlightAsync(string plainText, string query, CancellationToken cancellationToken = default)
        {
            // The token is ignored; Calls[n] belongs to the nth highlight request, so the test can
            // resolve them in any order.
            Calls.Add(new TaskCompletionSource<string>());
            return Calls[^1].Task;
        }
    }

    private static SearchResultItem Item(string preview) =>
        new(1, "/" + preview, DocumentKind.PlainText, DateTimeOffset.UtcNow, preview, preview, HasLiteralMatch: false);

    [Fact]
    public async Task Clearing_the_query_during_a_search_ends_the_busy_state()
    {
        var search = new SearchViewModel(new EndlessSearchService());
        search.QueryText = "予算";
        // Not awaited, so the test can change the query while the search is pending.
        var running = search.SearchCommand.ExecuteAsync(null);
        Assert.True(search.IsSearching);

        search.QueryText = string.Empty;
        search.SelectedKindFilter = search.KindFilterOptions[1];
        await running;
        Assert.False(search.IsSearching);
        Assert.Empty(search.Results);
    }

    [Fact]
    public async Task A_late_highlight_of_the_previous_selection_leaves_the_preview_alone()
    {
        var highlighter = new HeldHighlightService();
        var search = new SearchViewModel(new EndlessSearchService(), highlighter) { QueryText = "会議" };
        search.SelectedResult = Item("一つ目の本文");
        var first = search.WaitForPendingHighlightForTestsAsync();
        search.SelectedResult = Item("二つ目の本文");

        // Resolving in reverse order makes the older result arrive last; the preview must still
        // show the second selection's text.
        highlighter.Calls[1].SetResult("[二つ目]の本文");
        highlighter.Calls[0].SetResult("[一つ目]の本文");
        await first;
        Assert.Equal("[二つ目]の本文", search.PreviewText);
    }
}
