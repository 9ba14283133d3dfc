/*
 * Carries the search text with optional kind and date filters, paging defaulting to index 0 with
 * 50 items, and mode and scope defaults.
 */
using Sollato.Core.Indexing;

namespace Sollato.Core.Search;

public sealed record SearchQuery(
    string Text,
    DocumentKind? KindFilter = null,
    DateTimeOffset? ModifiedAfterUtc = null,
    int PageIndex = 0,
    int PageSize = 50,
    SearchMode Mode = SearchMode.Keyword,
    SearchScope Scope = SearchScope.ContentAndFilename);
