using System.Text;

namespace Sollato.Core.Indexing.Extractors;

/// <summary>
/// Reads text files as UTF-8 unless a byte-order mark says otherwise.
/// </summary>
public sealed class PlainTextContentExtractor : IContentExtractor
{
    public DocumentKind SupportedKind => DocumentKind.PlainText;

    public async Task<IndexableDocument> ExtractAsync(IndexJob job, CancellationToken cancellationToken = default)
    {
        var text = await File.ReadAllTextAsync(job.SourcePath, Encoding.UTF8, cancellationToken);
        var segments = new List<Segment>();
        TextSegmenter.Append(segments, text);
        return IndexableDocument.FromFile(job, segments);
    }
}
