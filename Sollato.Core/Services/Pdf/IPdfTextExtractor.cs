/*
 * Tries to read text from one PDF page, given its index and a target DPI, and returns a nullable
 * OcrResult.
 */
using Sollato.Core.Models;

namespace Sollato.Core.Services.Pdf;

public interface IPdfTextExtractor
{
    Task<OcrResult?> TryExtractPageTextAsync(
        string pdfPath,
        int pageIndex,
        int targetDpi,
        CancellationToken cancellationToken = default);
}
