/*
 * Rasterizes a PDF at a DPI that defaults to 300 and returns a list of strings.
 */
namespace Sollato.Core.Services.Pdf;

public interface IPdfRasterizer
{
    Task<IReadOnlyList<string>> RasterizeAsync(
        string pdfPath,
        int dpi = 300,
        CancellationToken cancellationToken = default);
}
