/*
 * Renders each page of a PDF to a PNG file on a background task and returns the file paths in page
 * order. Each call writes into a new, uniquely named folder under the system temp directory, with
 * files named page_0000.png, page_0001.png and so on, and logs the page count when it finishes.
 */
using Microsoft.Extensions.Logging;
using PDFtoImage;
using SkiaSharp;

namespace Sollato.Core.Services.Pdf;

public sealed class PdfiumPdfRasterizer : IPdfRasterizer
{
    private readonly ILogger<PdfiumPdfRasterizer> _logger;

    public PdfiumPdfRasterizer(ILogger<PdfiumPdfRasterizer> logger)
    {
        _logger = logger;
    }

    public Task<IReadOnlyList<string>> RasterizeAsync(string pdfPath, int dpi = 300, CancellationToken cancellationToken = default)
    {
        // The cancellation token only reaches Task.Run, so it can stop the work before it starts
        // but not during rendering.
        return Task.Run<IReadOnlyList<string>>(() =>
        {
            string outputFolder = Path.Combine(Path.GetTempPath(), $"docdigitizer_pdf_{Guid.NewGuid():N}");
            Directory.CreateDirectory(outputFolder);

            byte[] pdfBytes = File.ReadAllBytes(pdfPath);
            var options = new RenderOptions(Dpi: dpi);
            var imagePaths = new List<string>();

            int pageIndex = 0;
            foreach (SKBitmap bitmap in Conversion.ToImages(pdfBytes, options: options))
            {
                // Each bitmap is disposed right after it is written to disk.
                using (bitmap)
                {
                    // The four-digit zero padding keeps the names in page order when sorted as
                    // text, up to page_9999.
                    string imagePath = Path.Combine(outputFolder, $"page_{pageIndex:D4}.png");
                    using FileStream stream = File.OpenWrite(imagePath);
                    bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
                    imagePaths.Add(imagePath);
                    pageIndex++;
                }
            }

            _logger.LogInformation(
                "PDFを{PageCount}ページの画像に変換しました: {PdfPath}",
                imagePaths.Count,
                pdfPath);

            return imagePaths;
        }, cancellationToken);
    }
}
