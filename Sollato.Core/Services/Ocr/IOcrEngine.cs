/*
 * One OCR engine. It reports its kind, whether it is available for a language, and recognizes text
 * from an image file.
 */
using Sollato.Core.Models;

namespace Sollato.Core.Services.Ocr;

public interface IOcrEngine
{
    OcrEngineKind Kind { get; }

    Task<bool> IsAvailableAsync(
        OcrLanguage language = OcrLanguage.Japanese,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an image file path rather than image data.
    /// </summary>
    Task<OcrResult> RecognizeAsync(
        string imagePath,
        OcrLanguage language = OcrLanguage.Japanese,
        CancellationToken cancellationToken = default);
}
