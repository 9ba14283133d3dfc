/*
 * Immutable records holding OCR text, each line's position and size, and the engine used.
 */
namespace Sollato.Core.Models;

public sealed record OcrLine(
    string Text,
    double X,
    double Y,
    double Width,
    double Height);

public sealed record OcrResult(
    string FullText,
    IReadOnlyList<OcrLine> Lines,
    OcrEngineKind EngineUsed);
