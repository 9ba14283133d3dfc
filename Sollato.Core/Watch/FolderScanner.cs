/*
 * Reconciles one watched folder on disk with the documents table in a single pass. ScanAsync first
 * loads the stored rows under the folder through LoadKnownDocuments. It then walks the files, puts
 * each into one ScanResult count, and either skips it, records it through the index writer, or
 * enqueues it on the document or transcription queue. Paths met on disk are collected so that a
 * second pass can mark stored rows that are no longer on disk as deleted. After that, the folder's
 * full-scan time is stamped.
 */
using Sollato.Core.Indexing;
using Sollato.Core.Jobs;
using Sollato.Core.Settings;
using Sollato.Core.Storage;
using Sollato.Core.Transcription;
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Watch;

/// <summary>Summary of a single full scan of one watched folder.</summary>
public sealed record ScanResult(int New, int Changed, int Unchanged, int Deleted, int ExcludedOrUnsupported, int CloudOnly, int SizeExceeded = 0);

/// <summary>
/// Runs a one-shot full scan of one watched folder: walks the directory, skips files whose
/// (mtime, size) already match the documents table, enqueues anything new/changed, and marks
/// gone-from-disk previously indexed files as deleted.
/// </summary>
public sealed class FolderScanner
{
    private readonly IJobQueue _jobQueue;
    private readonly IIndexWriter _indexWriter;
    private readonly IWatchedFolderRepository _watchedFolders;
    private readonly ISqliteConnectionFactory _connectionFactory;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Optional; when it is null, audio/video files are counted as excluded instead of being
    /// enqueued.
    /// </summary>
    private readonly ITranscriptionJobQueue? _transcriptionJobQueue;

    public FolderScanner(
        IJobQueue jobQueue,
        IIndexWriter indexWriter,
        IWatchedFolderRepository watchedFolders,
        ISqliteConnectionFactory connectionFactory,
        ISettingsService settingsService,
        ITranscriptionJobQueue? transcriptionJobQueue = null)
    {
        _jobQueue = jobQueue;
        _indexWriter = indexWriter;
        _watchedFolders = watchedFolders;
        _connectionFactory = connectionFactory;
        _settingsService = settingsService;
        _transcriptionJobQueue = transcriptionJobQueue;
    }

    public async Task<ScanResult> ScanAsync(WatchedFolder folder, CancellationToken cancellationToken = default)
    {
        // A missing folder yields all zeros and returns early, so nothing is marked deleted and
        // the full-scan time is not stamped.
        if (!Directory.Exists(folder.Path))
        {
            return new ScanResult(0, 0, 0, 0, 0, 0, 0);
        }

        var known = LoadKnownDocuments(folder.Path);
        // Uses the same case-insensitive comparer as the known dictionary, so the deletion pass
        // compares paths the same way.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var option = folder.IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        int newCount = 0, changedCount = 0, unchangedCount = 0, excludedCount = 0, cloudOnlyCount = 0, sizeExceededCount = 0;
        foreach (var path in Directory.EnumerateFiles(folder.Path, "*", option))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var relative = Path.GetRelativePath(folder.Path, path);
            var fileName = Path.GetFileName(path);
            // Excluded or unresolvable files never reach seenPaths, so if such a file has a stored
            // row, the deletion pass marks it deleted.
            if (GlobMatcher.IsExcluded(relative, fileName, folder.ExcludePatterns) ||
                !FileKindResolver.TryResolve(path, out var kind))
            {
                excludedCount++;
                continue;
            }

            // Added before the FileInfo read, so a file that cannot be read is still treated as
            // present and is not marked deleted, though it lands in no count.
            seenPaths.Add(path);

            FileInfo info;
            try { info = new FileInfo(path); } catch (IOException) { continue; }
            var mtimeUtc = info.LastWriteTimeUtc;

            var isKnown = known.TryGetValue(path, out var existing);
            // A file counts as unchanged only if its row is Indexed and both mtime and size match
            // exactly; a row in any other status, such as Deleted, is processed again.
            if (isKnown && existing.Status == (int)DocumentStatus.Indexed &&
                existing.MtimeUtc == mtimeUtc && existing.SizeBytes == info.Length)
            {
                unchangedCount++;
                continue;
            }

            // The size check comes before the cloud check, so an oversized cloud-only file counts
            // as size-exceeded.
            if (info.Length > _settingsService.Current.MaxIndexableFileSizeBytes)
            {
                sizeExceededCount++;
                await _indexWriter.MarkDocumentSizeExceededAsync(path, kind, mtimeUtc, info.Length, cancellationToken);
                continue;
            }

            if (CloudFileStatus.IsCloudOnly(path))
            {
                cloudOnlyCount++;
                await _indexWriter.MarkDocumentCloudOnlyAsync(path, kind, mtimeUtc, info.Length, cancellationToken);
                continue;
            }

            // A recognised audio/video file without a TranscriptionJobQueue is counted as
            // excluded and leaves no row behind, like FolderWatcher skipping it at event time.
            if (kind == DocumentKind.AudioVideo && _transcriptionJobQueue is null)
            {
                excludedCount++;
                continue;
            }

            // Only a previously Indexed row counts as changed; a known row in any other status
            // counts as new.
            if (isKnown && existing.Status == (int)DocumentStatus.Indexed)
            {
                changedCount++;
            }
            else
            {
                newCount++;
            }
            if (kind == DocumentKind.AudioVideo)
            {
                await _transcriptionJobQueue!.EnqueueAsync(path, cancellationToken);
            }
            else
            {
                await _jobQueue.EnqueueAsync(path, kind, cancellationToken: cancellationToken);
            }
        }

        int deletedCount = 0;
        // For example, if a.txt and b.txt are stored but only a.txt was seen on disk, b.txt is
        // marked and deletedCount ends at 1; rows already Deleted are not marked again.
        foreach (var (path, row) in known)
        {
            if (!seenPaths.Contains(path) && row.Status != (int)DocumentStatus.Deleted)
            {
                await _indexWriter.MarkDocumentDeletedAsync(path, cancellationToken);
                deletedCount++;
            }
        }

        // Reached only after both passes finish; a cancellation throws earlier and leaves the
        // previous scan time in place.
        await _watchedFolders.MarkFullScanCompletedAsync(folder.FolderId, cancellationToken);
        return new ScanResult(newCount, changedCount, unchangedCount, deletedCount, excludedCount, cloudOnlyCount, sizeExceededCount);
    }

    /// <summary>Loads every known document whose path lives under the given folder.</summary>
    private Dictionary<string, (DateTime MtimeUtc, long SizeBytes, int Status)> LoadKnownDocuments(string folderPath)
    {
        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // The whole table is read, and rows outside the folder are filtered in memory below.
        command.CommandText = "SELECT source_path, mtime_utc, file_size_bytes, status FROM documents;";
        var dict = new Dictionary<string, (DateTime MtimeUtc, long SizeBytes, int Status)>(StringComparer.OrdinalIgnoreCase);
        // A trailing separator is appended so that a folder such as C:\Docs does not claim
        // C:\Docs2\x.txt.
        var folderPrefix = Path.EndsInDirectorySeparator(folderPath) ? folderPath : folderPath + Path.DirectorySeparatorChar;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var path = reader.GetString(0);
            // Only care about paths under this folder.
            if (!path.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The text mtime is converted to UTC so it can be compared directly with
            // FileInfo.LastWriteTimeUtc; rows whose paths differ only in case collapse into one
            // entry, and the last one read wins.
            dict[path] = (DateTime.Parse(reader.GetString(1)).ToUniversalTime(), reader.GetInt64(2), reader.GetInt32(3));
        }
        return dict;
    }
}
