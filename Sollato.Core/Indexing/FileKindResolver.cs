/*
 * Maps a file's extension to the DocumentKind that later decides which extractor reads it, through
 * one case-insensitive table; a path whose extension is not listed, or that has none, is not
 * resolved.
 */
namespace Sollato.Core.Indexing;

/// <summary>
/// Picks the DocumentKind of a file from its extension, case-insensitively. Files with any other
/// extension are not indexed.
/// </summary>
public static class FileKindResolver
{
    /// <summary>
    /// Keys carry the leading dot because Path.GetExtension returns it; OrdinalIgnoreCase lets
    /// .JPEG or .Xlsx match.
    /// </summary>
    private static readonly Dictionary<string, DocumentKind> KindsByExtension =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".txt"] = DocumentKind.PlainText,
            [".md"] = DocumentKind.PlainText,
            [".csv"] = DocumentKind.PlainText,
            [".tsv"] = DocumentKind.PlainText,
            [".log"] = DocumentKind.PlainText,
            [".docx"] = DocumentKind.OfficeDoc,
            [".xlsx"] = DocumentKind.OfficeDoc,
            [".pptx"] = DocumentKind.OfficeDoc,
            [".png"] = DocumentKind.OcrImage,
            [".jpg"] = DocumentKind.OcrImage,
            [".jpeg"] = DocumentKind.OcrImage,
            [".bmp"] = DocumentKind.OcrImage,
            [".tif"] = DocumentKind.OcrImage,
            [".tiff"] = DocumentKind.OcrImage,
            [".pdf"] = DocumentKind.OcrPdfPage,
            [".mp3"] = DocumentKind.AudioVideo,
            [".wav"] = DocumentKind.AudioVideo,
            [".m4a"] = DocumentKind.AudioVideo,
            [".wma"] = DocumentKind.AudioVideo,
            [".aac"] = DocumentKind.AudioVideo,
            [".mp4"] = DocumentKind.AudioVideo,
            [".mov"] = DocumentKind.AudioVideo,
            [".wmv"] = DocumentKind.AudioVideo,
            [".avi"] = DocumentKind.AudioVideo,
        };

    /// <summary>
    /// Only the last extension counts, so report.tar.txt is plain text. A name without a dot gives
    /// an empty extension, which is not a key, and kind is left at its default.
    /// </summary>
    public static bool TryResolve(string path, out DocumentKind kind) =>
        KindsByExtension.TryGetValue(Path.GetExtension(path), out kind);

    public static bool IsSupportedExtension(string path) => TryResolve(path, out _);
}
