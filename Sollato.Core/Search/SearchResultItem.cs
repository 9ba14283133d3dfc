/*
 * One search hit: document identity, path, kind, modification time, snippet, plus optional preview
 * and location label.
 */
using Sollato.Core.Indexing;

namespace Sollato.Core.Search;

public sealed record SearchResultItem(
    long DocId,
    string SourcePath,
    DocumentKind Kind,
    DateTimeOffset MTime,
    string Snippet,
    string? PreviewText = null,
    string? LocationLabel = null,
    bool HasLiteralMatch = true);
