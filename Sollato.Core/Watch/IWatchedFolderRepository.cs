/*
 * Persists watched folders. It adds a path with subfolder and exclude-pattern options, removes a
 * folder by id, lists folders, and records a completed full scan.
 */
namespace Sollato.Core.Watch;

public interface IWatchedFolderRepository
{
    /// <summary>
    /// includeSubfolders defaults to true, excludePatterns may be null, and the new folder id is
    /// returned.
    /// </summary>
    Task<long> AddAsync(
        string path,
        bool includeSubfolders = true,
        IReadOnlyList<string>? excludePatterns = null,
        CancellationToken cancellationToken = default);

    Task RemoveAsync(long folderId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WatchedFolder>> ListAsync(CancellationToken cancellationToken = default);

    Task MarkFullScanCompletedAsync(long folderId, CancellationToken cancellationToken = default);
}
