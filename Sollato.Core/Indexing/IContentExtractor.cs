/*
 * Turns one index job into an IndexableDocument for a single document kind.
 */
namespace Sollato.Core.Indexing;

public interface IContentExtractor
{
    DocumentKind SupportedKind { get; }

    Task<IndexableDocument> ExtractAsync(IndexJob job, CancellationToken cancellationToken = default);
}
