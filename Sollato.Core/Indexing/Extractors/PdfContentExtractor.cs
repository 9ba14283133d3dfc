using System.Text.Json;
using Sollato.Core.Services.Ocr;
using Sollato.Core.Services.Pdf;

namespace Sollato.Core.Indexing.Extractors;

/// <summary>
/// Reads a PDF page by page: the embedded text layer where it can be trusted, else OCR of the
/// rendered page. Each page becomes one segment with its page number in MetadataJson.
/// </summary>
public sealed class PdfContentExtractor : IContentExtractor
{
    private const int Dpi = 300;

    private readonly IPdfTextExtractor _textExtractor;
    private readonly IPdfRasterizer _rasterizer;
    private readonly OcrService _ocrService;

    public PdfContentExtractor(IPdfTextExtractor textExtractor, IPdfRasterizer rasterizer, OcrService ocrService)
    {
        _textExtractor = textExtractor;
        _rasterizer = rasterizer;
        _ocrService = ocrService;
    }

    public DocumentKind SupportedKind => DocumentKind.OcrPdfPage;

    public async Task<IndexableDocument> ExtractAsync(IndexJob job, CancellationToken cancellationToken = default)
    {
        var pageImages = await _rasterizer.RasterizeAsync(job.SourcePath, Dpi, cancellationToken);
        try
        {
            var segments = new List<Segment>(pageImages.Count);
            var offset = 0;
            for (var pageIndex = 0; pageIndex < pageImages.Count; pageIndex++)
            {
                var result = await _textExtractor.TryExtractPageTextAsync(job.SourcePath, pageIndex, Dpi, cancellationToken)
                    ?? await _ocrService.RecognizeAsync(pageImages[pageIndex], cancellationToken);
                var text = result.FullText;
                segments.Add(new Segment(pageIndex, offset, offset + text.Length, text, result.EngineUsed,
                    JsonSerializer.Serialize(new { page = pageIndex + 1 })));
                offset += text.Length + 1;
            }

            return IndexableDocument.FromFile(job, segments);
        }
        finally
        {
            // The rasterizer leaves its temporary folder of page images to the caller.
            if (pageImages.Count > 0)
            {
                Directory.Delete(Path.GetDirectoryName(pageImages[0])!, recursive: true);
            }
        }
    }
}
