using Sollato.Core.Indexing;
using Sollato.Core.Jobs;
using Sollato.Core.Settings;
using Sollato.Core.Storage;
using Sollato.Core.Transcription;

namespace Sollato.Core.Watch;

/// <summary>
/// Wraps a FileSystemWatcher for one folder, routing each (debounced) event either to the
/// IIndexWriter (for removals) or to the IJobQueue (for adds/modifications), and gating the
/// latter behind a readiness check. One instance per watched folder.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    private const int MaxReadinessAttempts = 5;

    private readonly WatchedFolder _folder;
    private readonly IJobQueue _jobQueue;
    private readonly IIndexWriter _indexWriter;
    private readonly IFileReadinessChecker _readinessChecker;
    private readonly ISettingsService _settingsService;
    private readonly ITranscriptionJobQueue? _transcriptionJobQueue;
    private readonly IFileChangeDebouncer _debouncer;
    private readonly FileSystemWatcher _watcher;

    public FolderWatcher(
        WatchedFolder folder,
        IJobQueue jobQueue,
        IIndexWriter indexWriter,
        IFileReadinessChecker readinessChecker,
        ISettingsService settingsService,
        IFileChangeDebouncer? debouncer = null,
        ITranscriptionJobQueue? transcriptionJobQueue = null)
    {
        _folder = folder;
        _jobQueue = jobQueue;
        _indexWriter = indexWriter;
        _readinessChecker = readinessChecker;
        _settingsService = settingsService;
        _transcriptionJobQueue = transcriptionJobQueue;
        // The watcher disposes whichever debouncer it holds, including an injected one.
        _debouncer = debouncer ?? new FileChangeDebouncer();
        _debouncer.Flushed += OnFlushed;

        _watcher = new FileSystemWatcher(folder.Path)
        {
            IncludeSubdirectories = folder.IncludeSubfolders,
            // Subfolders that are created, renamed, moved or deleted are watched too when their
            // files are indexed.
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                | (folder.IncludeSubfolders ? NotifyFilters.DirectoryName : 0)
        };
        _watcher.Created += (_, e) => OnRawAdded(e.FullPath);
        _watcher.Changed += (_, e) => OnRawEvent(e.FullPath, FileChangeKind.AddedOrModified);
        _watcher.Deleted += (_, e) => OnRawEvent(e.FullPath, FileChangeKind.Removed);
        // A rename becomes a removal of the old path plus an add of the new one. The old entry
        // leaves the index and the new path goes through the usual checks.
        _watcher.Renamed += (_, e) =>
        {
            OnRawEvent(e.OldFullPath, FileChangeKind.Removed);
            OnRawAdded(e.FullPath);
        };
    }

    public void Start() => _watcher.EnableRaisingEvents = true;

    public void Stop() => _watcher.EnableRaisingEvents = false;

    /// <summary>
    /// A folder that arrives by creation, rename or move raises one event for itself and none for
    /// the files it holds, so each of those files is routed as added.
    /// </summary>
    private void OnRawAdded(string path)
    {
        if (!Directory.Exists(path))
        {
            OnRawEvent(path, FileChangeKind.AddedOrModified);
            return;
        }

        try
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                OnRawEvent(file, FileChangeKind.AddedOrModified);
            }
        }
        catch (Exception)
        {
            // The folder went away or could not be read; the next full scan picks up its files.
        }
    }

    /// <summary>
    /// Filtering happens before debouncing, so excluded paths and unsupported additions never reach
    /// the debouncer.
    /// </summary>
    private void OnRawEvent(string path, FileChangeKind kind)
    {
        var fileName = Path.GetFileName(path);
        var relative = Path.GetRelativePath(_folder.Path, path);
        if (GlobMatcher.IsExcluded(relative, fileName, _folder.ExcludePatterns))
        {
            return;
        }
        // Removals don't depend on the extension.
        if (kind == FileChangeKind.AddedOrModified && !FileKindResolver.IsSupportedExtension(path))
        {
            return;
        }
        _debouncer.Enqueue(path, kind);
    }

    /// <summary>
    /// Event handlers must return void, so every exception is caught here: one escaping would end
    /// the process.
    /// </summary>
    private async void OnFlushed(string path, FileChangeKind kind)
    {
        try
        {
            if (kind == FileChangeKind.Removed)
            {
                await _indexWriter.MarkDocumentDeletedAsync(path);
                // A removed folder raises one event for itself, so the documents under it go too.
                await _indexWriter.MarkDocumentsUnderFolderDeletedAsync(path);
                return;
            }

            if (!FileKindResolver.TryResolve(path, out var docKind))
            {
                return;
            }

            // FileInfo.Length throws FileNotFoundException, an IOException, if the file vanished
            // after the flush. That case is handled by the catch below.
            if (new FileInfo(path).Length > _settingsService.Current.MaxIndexableFileSizeBytes)
            {
                return;
            }

            // Unlike FolderScanner, oversized and cloud-only files are skipped here without
            // recording any status.
            if (CloudFileStatus.IsCloudOnly(path))
            {
                return;
            }

            // A recognised audio/video file without a TranscriptionJobQueue is skipped
            // entirely rather than enqueueing a job nothing would ever claim.
            if (docKind == DocumentKind.AudioVideo && _transcriptionJobQueue is null)
            {
                return;
            }

            // Readiness re-check with backoff (~1s, 2s, 4s, 8s, 16s ≈ 31s total) while the file settles.
            var delay = TimeSpan.FromSeconds(1);
            // If the file is still not ready after five attempts, nothing is enqueued for this
            // event.
            for (var attempt = 0; attempt < MaxReadinessAttempts; attempt++)
            {
                if (await _readinessChecker.IsReadyAsync(path))
                {
                    if (docKind == DocumentKind.AudioVideo)
                    {
                        await _transcriptionJobQueue!.EnqueueAsync(path);
                    }
                    else
                    {
                        await _jobQueue.EnqueueAsync(path, docKind);
                    }
                    return;
                }
                await Task.Delay(delay);
                delay *= 2;
            }
        }
        catch (Exception)
        {
            // File moved or deleted between flush and processing, access denied or a database
            // error: the change is dropped, and the next full scan picks it up.
        }
    }

    public void Dispose()
    {
        // The watcher is disposed first so no new events arrive. The handler is detached before
        // the debouncer is disposed.
        _watcher.Dispose();
        _debouncer.Flushed -= OnFlushed;
        _debouncer.Dispose();
    }
}
