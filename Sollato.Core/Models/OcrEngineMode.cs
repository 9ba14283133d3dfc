/*
 * User-facing engine choice, with Auto next to the two named engines.
 */
namespace Sollato.Core.Models;

public enum OcrEngineMode
{
    Auto,
    WindowsOcr,
    Tesseract,
}
