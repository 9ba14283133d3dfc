/*
 * Enums for the search matching mode and for whether content, filenames or both are searched.
 */
namespace Sollato.Core.Search;

public enum SearchMode
{
    Keyword,
    Semantic,
    Hybrid,
}

public enum SearchScope
{
    ContentAndFilename,
    ContentOnly,
    FilenameOnly,
}
