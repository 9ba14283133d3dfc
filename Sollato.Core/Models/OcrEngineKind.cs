/*
 * Identifies a text source. ExistingPdfText has no counterpart in OcrEngineMode.
 */
namespace Sollato.Core.Models;

public enum OcrEngineKind
{
    WindowsOcr,
    Tesseract,
    ExistingPdfText,
}
