/*
 * Writes indexing results. It commits an extracted document, optionally tied to its job, and
 * records job failures. It also marks documents deleted, cloud-only or size-exceeded by source
 * path or folder.
 */
using Sollato.Core.Indexing;

namespace Sollato.Core.Storage;

public interface IIndexWriter
{
    /// <summary>
    /// jobId is optional, so a document can be committed without a queued job. The call returns a
    /// long id.
    /// </summary>
    Task<long> CommitDocumentAsync(
        IndexableDocument document,
        long? jobId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same failure arguments as the embedding and transcription queues' FailAsync.
    /// </summary>
    Task MarkJobFailedAsync(
        long jobId,
        string errorMessage,
        bool willRetry,
        CancellationToken cancellationToken = default);

    Task MarkDocumentDeletedAsync(
        string sourcePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks every document under the folder deleted, each as MarkDocumentDeletedAsync does.
    /// </summary>
    Task MarkDocumentsUnderFolderDeletedAsync(
        string folderPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the kind, the UTC modification time and the byte size but no content, so the record is
    /// written from file metadata alone.
    /// </summary>
    Task MarkDocumentCloudOnlyAsync(
        string sourcePath,
        DocumentKind kind,
        DateTime mtimeUtc,
        long fileSizeBytes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same metadata as the cloud-only mark, without any content.
    /// </summary>
    Task MarkDocumentSizeExceededAsync(
        string sourcePath,
        DocumentKind kind,
        DateTime mtimeUtc,
        long fileSizeBytes,
        CancellationToken cancellationToken = default);
}
