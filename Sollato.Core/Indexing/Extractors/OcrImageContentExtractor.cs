/*
 * Turns an image file into an indexable document: OcrService reads the text at the job's path, and
 * the whole result becomes one segment tagged with the engine that produced it.
 */
using Sollato.Core.Services.Ocr;

namespace Sollato.Core.Indexing.Extractors;

/// <summary>
/// Reads the text of an image through OcrService, as one segment.
/// </summary>
public sealed class OcrImageContentExtractor : IContentExtractor
{
    private readonly OcrService _ocrService;

    public OcrImageContentExtractor(OcrService ocrService)
    {
        _ocrService = ocrService;
    }

    public DocumentKind SupportedKind => DocumentKind.OcrImage;

    public async Task<IndexableDocument> ExtractAsync(IndexJob job, CancellationToken cancellationToken = default)
    {
        var result = await _ocrService.RecognizeAsync(job.SourcePath, cancellationToken);
        // Offsets run from 0 to the text length; empty recognized text still gives one segment.
        Segment[] segments = [new Segment(0, 0, result.FullText.Length, result.FullText, result.EngineUsed)];
        return IndexableDocument.FromFile(job, segments);
    }
}
