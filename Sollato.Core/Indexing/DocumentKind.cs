/*
 * Kinds a source document is handled as. IContentExtractor reports the kind it supports.
 */
namespace Sollato.Core.Indexing;

public enum DocumentKind
{
    PlainText,
    OfficeDoc,
    OcrImage,
    OcrPdfPage,
    AudioVideo,
}
