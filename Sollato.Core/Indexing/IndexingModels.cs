using Sollato.Core.Models;
using Sollato.Core.Storage;

namespace Sollato.Core.Indexing;

/// <summary>
/// A claimed indexing job. AttemptCount counts earlier failed runs, so the first claim sees 0.
/// </summary>
public sealed record IndexJob(
    long JobId,
    string SourcePath,
    DocumentKind Kind,
    int AttemptCount);

/// <summary>
/// One searchable piece of a document. Offsets are character positions in the extracted text;
/// EngineKind is set only for OCR or PDF text, and MetadataJson carries the location (page, sheet,
/// slide, time).
/// </summary>
public sealed record Segment(
    int Index,
    int StartOffset,
    int EndOffset,
    string Text,
    OcrEngineKind? EngineKind = null,
    string? MetadataJson = null);

/// <summary>
/// What an extractor hands to the index writer for one file.
/// </summary>
public sealed record IndexableDocument(
    string SourcePath,
    DocumentKind Kind,
    string ContentHash,
    long FileSizeBytes,
    DateTimeOffset MTime,
    IReadOnlyList<Segment> Segments)
{
    /// <summary>
    /// Builds the document for a job's file: the hash comes from the segments, size and UTC last
    /// write time from the file itself.
    /// </summary>
    public static IndexableDocument FromFile(IndexJob job, IReadOnlyList<Segment> segments)
    {
        var info = new FileInfo(job.SourcePath);
        return new IndexableDocument(
            job.SourcePath,
            job.Kind,
            ContentHasher.ComputeHash(segments),
            info.Length,
            new DateTimeOffset(info.LastWriteTimeUtc),
            segments);
    }
}
