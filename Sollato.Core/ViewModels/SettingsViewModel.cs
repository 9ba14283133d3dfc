/*
 * Drives a settings screen for folder watching, OCR, semantic search and audio transcription. It
 * loads stored settings into bindable properties, writes them back on save, and manages two
 * parallel background pipelines (embedding and transcription), each made of a model locator, a job
 * queue and a worker pool. LoadAsync rebuilds the folder list and both backfill folder pickers,
 * then refreshes the counters. Maintenance commands rescan, rebuild or vacuum the SQLite index,
 * then call RefreshIndexStats to update the file size and per-status document counts. Long-running
 * commands set IsBusy and clear it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sollato.Core.Embeddings;
using Sollato.Core.Indexing;
using Sollato.Core.Models;
using Sollato.Core.Services;
using Sollato.Core.Settings;
using Sollato.Core.Storage;
using Sollato.Core.Transcription;
using Sollato.Core.Watch;
using Microsoft.Data.Sqlite;

namespace Sollato.Core.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Opened in the shell's default handler by OpenDownloadPage; it is a direct model file link
    /// rather than a page.
    /// </summary>
    private const string ModelDownloadPageUrl =
        "https://models.example/sollato-models/v1.0/embeddinggemma-300M-Q8_0.gguf";

    private const string TranscriptionModelDownloadPageUrl =
        "https://models.example/sollato-models/v1.0/ggml-small.bin";

    /// <summary>
    /// Injected collaborators, kept for the view model's lifetime; the constructor stores them
    /// without null checks.
    /// </summary>
    private readonly IWatchedFolderRepository _watchedFolders;
    private readonly ISettingsService _settingsService;
    private readonly IFolderPickerService _folderPicker;
    private readonly IAppPaths _appPaths;
    private readonly ISqliteConnectionFactory _connectionFactory;
    private readonly FolderScanner _folderScanner;
    private readonly IEmbeddingModelLocator _embeddingModelLocator;
    private readonly IEmbeddingJobQueue _embeddingJobQueue;
    private readonly IEmbeddingWorkerPool _embeddingWorkerPool;
    private readonly ITranscriptionModelLocator _transcriptionModelLocator;
    private readonly ITranscriptionJobQueue _transcriptionJobQueue;
    private readonly ITranscriptionWorkerPool _transcriptionWorkerPool;

    // 残り時間(目安)の算出用。前回の集計値を覚えておき、前回からの「成功件数の増分」と
    // 「その間に経過した時間」から 1 件あたりの処理時間を出して、残り件数に掛けて見積もります。
    private DateTime? _lastTranscriptionStatsAtUtc;
    /// <summary>
    /// Both snapshot fields are null until the first transcription stats refresh, so the first
    /// refresh can only show the "estimating" text.
    /// </summary>
    private int? _lastTranscriptionSucceededCount;

    [ObservableProperty]
    private ObservableCollection<WatchedFolder> _folders = [];

    [ObservableProperty]
    private WatchedFolder? _selectedFolder;

    [ObservableProperty]
    private OcrEngineMode _ocrEngineMode;

    [ObservableProperty]
    private SemanticRelevanceLevel _semanticRelevanceLevel;

    [ObservableProperty]
    private OcrLanguage _ocrLanguage;

    /// <summary>
    /// Built once from every OcrLanguage enum value, in declaration order, to feed a picker.
    /// </summary>
    public IReadOnlyList<OcrLanguage> OcrLanguageOptions { get; } = Enum.GetValues<OcrLanguage>();

    [ObservableProperty]
    private int _windowsOcrConcurrency;

    /// <summary>
    /// Held in MiB for the UI; the constructor converts from bytes, and SaveAsync converts back.
    /// </summary>
    [ObservableProperty]
    private int _maxIndexableFileSizeMb;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string _indexDbPath;

    /// <summary>
    /// Stays "-" when the index database file does not exist, because RefreshIndexStats only sets
    /// it when the file is found.
    /// </summary>
    [ObservableProperty]
    private string _indexDbSizeDisplay = "-";

    [ObservableProperty]
    private int _indexedCount;

    [ObservableProperty]
    private int _errorCount;

    [ObservableProperty]
    private int _cloudOnlyCount;

    [ObservableProperty]
    private int _sizeExceededCount;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _embeddingSearchEnabled;

    /// <summary>
    /// True means the two-workers-by-four-threads profile, and false means one worker with eight
    /// threads; see SaveAsync and StartBackfillAsync.
    /// </summary>
    [ObservableProperty]
    private bool _useFastEmbeddingProfile;

    [ObservableProperty]
    private string _modelExpectedPath;

    [ObservableProperty]
    private bool _isModelAvailable;

    [ObservableProperty]
    private ObservableCollection<BackfillFolderOption> _backfillFolderOptions;

    /// <summary>
    /// An option whose PathPrefix is null stands for every watched folder; any other option limits
    /// work to that path.
    /// </summary>
    [ObservableProperty]
    private BackfillFolderOption _selectedBackfillFolder;

    [ObservableProperty]
    private bool _isBackfillRunning;

    [ObservableProperty]
    private int _backfillPendingCount;

    [ObservableProperty]
    private int _backfillRunningCount;

    [ObservableProperty]
    private int _backfillSucceededCount;

    [ObservableProperty]
    private int _backfillFailedCount;

    [ObservableProperty]
    private bool _transcriptionEnabled;

    [ObservableProperty]
    private bool _useFastTranscriptionProfile;

    [ObservableProperty]
    private string _transcriptionModelExpectedPath;

    [ObservableProperty]
    private bool _isTranscriptionModelAvailable;

    [ObservableProperty]
    private ObservableCollection<BackfillFolderOption> _transcriptionBackfillFolderOptions;

    [ObservableProperty]
    private BackfillFolderOption _selectedTranscriptionBackfillFolder;

    [ObservableProperty]
    private bool _isTranscriptionBackfillRunning;

    [ObservableProperty]
    private int _transcriptionBackfillPendingCount;

    [ObservableProperty]
    private int _transcriptionBackfillRunningCount;

    [ObservableProperty]
    private int _transcriptionBackfillSucceededCount;

    [ObservableProperty]
    private int _transcriptionBackfillFailedCount;

    /// <summary>
    /// Null when nothing is pending; otherwise holds a formatted estimate or the placeholder text.
    /// </summary>
    [ObservableProperty]
    private string? _transcriptionEstimatedRemainingDisplay;

    public SettingsViewModel(
        IWatchedFolderRepository watchedFolders,
        ISettingsService settingsService,
        IFolderPickerService folderPicker,
        IAppPaths appPaths,
        ISqliteConnectionFactory connectionFactory,
        FolderScanner folderScanner,
        IEmbeddingModelLocator embeddingModelLocator,
        IEmbeddingJobQueue embeddingJobQueue,
        IEmbeddingWorkerPool embeddingWorkerPool,
        ITranscriptionModelLocator transcriptionModelLocator,
        ITranscriptionJobQueue transcriptionJobQueue,
        ITranscriptionWorkerPool transcriptionWorkerPool)
    {
        _watchedFolders = watchedFolders;
        _settingsService = settingsService;
        _folderPicker = folderPicker;
        _appPaths = appPaths;
        _connectionFactory = connectionFactory;
        _folderScanner = folderScanner;
        _embeddingModelLocator = embeddingModelLocator;
        _embeddingJobQueue = embeddingJobQueue;
        _embeddingWorkerPool = embeddingWorkerPool;
        _transcriptionModelLocator = transcriptionModelLocator;
        _transcriptionJobQueue = transcriptionJobQueue;
        _transcriptionWorkerPool = transcriptionWorkerPool;

        // Seeds every bindable field from the current settings object, writing the backing fields
        // directly so no change notifications fire during construction.
        _ocrEngineMode = settingsService.Current.OcrEngineMode;
        _semanticRelevanceLevel = settingsService.Current.SemanticRelevanceLevel;
        _ocrLanguage = settingsService.Current.OcrLanguage;
        _windowsOcrConcurrency = settingsService.Current.WindowsOcrConcurrency;
        // Integer division truncates to whole MiB, e.g. 52,428,800 bytes gives 50, and 1.5 MiB
        // gives 1.
        _maxIndexableFileSizeMb = (int)(settingsService.Current.MaxIndexableFileSizeBytes / (1024L * 1024L));
        _indexDbPath = appPaths.IndexDbFilePath;

        _embeddingSearchEnabled = settingsService.Current.EmbeddingSearchEnabled;
        // The fast profile is inferred from any worker concurrency above one, since SaveAsync only
        // ever writes 1 or 2.
        _useFastEmbeddingProfile = settingsService.Current.EmbeddingWorkerConcurrency > 1;
        _modelExpectedPath = embeddingModelLocator.ExpectedModelPath;
        _isModelAvailable = embeddingModelLocator.IsModelAvailable;
        // Only the "all" option exists until LoadAsync adds one option per watched folder.
        _backfillFolderOptions = new ObservableCollection<BackfillFolderOption> { new("すべて", null) };
        _selectedBackfillFolder = _backfillFolderOptions[0];

        _transcriptionEnabled = settingsService.Current.TranscriptionEnabled;
        _useFastTranscriptionProfile = settingsService.Current.TranscriptionWorkerConcurrency > 1;
        _transcriptionModelExpectedPath = transcriptionModelLocator.ExpectedModelPath;
        _isTranscriptionModelAvailable = transcriptionModelLocator.IsModelAvailable;
        _transcriptionBackfillFolderOptions = new ObservableCollection<BackfillFolderOption> { new("すべて", null) };
        _selectedTranscriptionBackfillFolder = _transcriptionBackfillFolderOptions[0];
    }

    /// <summary>
    /// Must run after construction to fill Folders and the pickers. It is also rerun after folders
    /// are added or removed, so it rebuilds every collection instead of patching it.
    /// </summary>
    public async Task LoadAsync()
    {
        var folders = await _watchedFolders.ListAsync();
        Folders = new ObservableCollection<WatchedFolder>(folders);
        RefreshIndexStats();

        // Remembers the selection by path so a reload keeps it; if that folder was removed, the
        // lookup fails and the "all" option is selected.
        var previouslySelectedPath = SelectedBackfillFolder?.PathPrefix;
        var options = new ObservableCollection<BackfillFolderOption> { new("すべて", null) };
        foreach (var folder in Folders)
        {
            options.Add(new BackfillFolderOption(folder.Path, folder.Path));
        }
        BackfillFolderOptions = options;
        // Matching on PathPrefix also re-selects "all", because a previous null prefix equals the
        // new "all" option's null prefix.
        SelectedBackfillFolder = options.FirstOrDefault(o => o.PathPrefix == previouslySelectedPath) ?? options[0];

        IsModelAvailable = _embeddingModelLocator.IsModelAvailable;
        IsBackfillRunning = _embeddingWorkerPool.IsRunning;
        await RefreshBackfillStatsAsync();

        // Same rebuild as above but for the transcription picker, which keeps its own independent
        // selection.
        var previouslySelectedTranscriptionPath = SelectedTranscriptionBackfillFolder?.PathPrefix;
        var transcriptionOptions = new ObservableCollection<BackfillFolderOption> { new("すべて", null) };
        foreach (var folder in Folders)
        {
            transcriptionOptions.Add(new BackfillFolderOption(folder.Path, folder.Path));
        }
        TranscriptionBackfillFolderOptions = transcriptionOptions;
        SelectedTranscriptionBackfillFolder = transcriptionOptions.FirstOrDefault(o => o.PathPrefix == previouslySelectedTranscriptionPath) ?? transcriptionOptions[0];

        IsTranscriptionModelAvailable = _transcriptionModelLocator.IsModelAvailable;
        IsTranscriptionBackfillRunning = _transcriptionWorkerPool.IsRunning;
        await RefreshTranscriptionBackfillStatsAsync();
    }

    [RelayCommand]
    private void RecheckModel()
    {
        // Asks the locator again so a model copied in while the screen was open is detected
        // without a restart.
        IsModelAvailable = _embeddingModelLocator.IsModelAvailable;
        StatusMessage = IsModelAvailable
            ? "モデルを検出しました。"
            : $"モデルが見つかりません。以下のパスに配置してください: {ModelExpectedPath}";
    }

    [RelayCommand]
    private void OpenDownloadPage()
    {
        // UseShellExecute is needed for Process.Start to hand a URL to the default browser instead
        // of trying to run it as an executable.
        Process.Start(new ProcessStartInfo(ModelDownloadPageUrl) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenModelFolder()
    {
        // GetDirectoryName gives null or empty for a root or bare file name, so there is no folder
        // to open and the command does nothing.
        var directory = Path.GetDirectoryName(ModelExpectedPath);
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        // Created first so the shell opens an existing folder the user can drop the model into;
        // this does nothing if it already exists.
        Directory.CreateDirectory(directory);
        Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
    }

    [RelayCommand]
    private void RecheckTranscriptionModel()
    {
        IsTranscriptionModelAvailable = _transcriptionModelLocator.IsModelAvailable;
        StatusMessage = IsTranscriptionModelAvailable
            ? "文字起こしモデルを検出しました。"
            : $"文字起こしモデルが見つかりません。以下のパスに配置してください: {TranscriptionModelExpectedPath}";
    }

    [RelayCommand]
    private void OpenTranscriptionDownloadPage()
    {
        Process.Start(new ProcessStartInfo(TranscriptionModelDownloadPageUrl) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenTranscriptionModelFolder()
    {
        var directory = Path.GetDirectoryName(TranscriptionModelExpectedPath);
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        Directory.CreateDirectory(directory);
        Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task StartBackfillAsync()
    {
        // Uses the cached flag, so a model placed after the last check needs RecheckModel or
        // LoadAsync first.
        if (!IsModelAvailable)
        {
            StatusMessage = "モデルが未配置のためバックフィルを開始できません。先にモデルを配置してください。";
            return;
        }

        // Settings are saved and the pool started only when it is idle; if it is already running,
        // a profile change is not applied here, and the command just enqueues more jobs.
        if (!_embeddingWorkerPool.IsRunning)
        {
            _settingsService.Current.EmbeddingWorkerConcurrency = UseFastEmbeddingProfile ? 2 : 1;
            _settingsService.Current.EmbeddingThreadsPerWorker = UseFastEmbeddingProfile ? 4 : 8;
            await _settingsService.SaveAsync();

            await _embeddingWorkerPool.StartAsync(_settingsService.Current.EmbeddingWorkerConcurrency);
            IsBackfillRunning = true;
        }

        // The model file name acts as the key, so jobs are enqueued for documents lacking
        // embeddings for this particular model.
        var modelKey = LlamaSharpEmbeddingService.ModelFileName;
        var enqueued = await _embeddingJobQueue.EnqueueMissingAsync(modelKey, SelectedBackfillFolder.PathPrefix);
        StatusMessage = $"バックフィルを開始しました({enqueued}件を投入)。";
        await RefreshBackfillStatsAsync();
    }

    [RelayCommand]
    private async Task PauseBackfillAsync()
    {
        // Stopping the pool leaves queued jobs in place, so a later start resumes them.
        await _embeddingWorkerPool.StopAsync();
        IsBackfillRunning = false;
        StatusMessage = "バックフィルを一時停止しました。";
    }

    [RelayCommand]
    private Task RefreshBackfillAsync()
    {
        return RefreshBackfillStatsAsync();
    }

    private async Task RefreshBackfillStatsAsync()
    {
        // Counts come from the queue, not from the pool, so they reflect persisted job states.
        var (pending, running, succeeded, failed) = await _embeddingJobQueue.GetCountsAsync();
        BackfillPendingCount = pending;
        BackfillRunningCount = running;
        BackfillSucceededCount = succeeded;
        BackfillFailedCount = failed;
    }

    [RelayCommand]
    private async Task StartTranscriptionBackfillAsync()
    {
        if (!IsTranscriptionModelAvailable)
        {
            StatusMessage = "文字起こしモデルが未配置のためバックフィルを開始できません。先にモデルを配置してください。";
            return;
        }

        if (!_transcriptionWorkerPool.IsRunning)
        {
            _settingsService.Current.TranscriptionWorkerConcurrency = UseFastTranscriptionProfile ? 2 : 1;
            _settingsService.Current.TranscriptionThreadsPerWorker = UseFastTranscriptionProfile ? 4 : 8;
            await _settingsService.SaveAsync();

            await _transcriptionWorkerPool.StartAsync(_settingsService.Current.TranscriptionWorkerConcurrency);
            IsTranscriptionBackfillRunning = true;
        }

        // The selected folders are scanned before enqueueing so that newly added audio files exist
        // as documents; a specific folder is matched by exact path equality.
        var targetFolders = SelectedTranscriptionBackfillFolder.PathPrefix is null
            ? Folders
            : Folders.Where(f => f.Path == SelectedTranscriptionBackfillFolder.PathPrefix);
        foreach (var folder in targetFolders)
        {
            await _folderScanner.ScanAsync(folder);
        }

        // Per the status text, the returned count includes jobs that were reset for retry.
        var reset = await _transcriptionJobQueue.EnqueueMissingAsync(SelectedTranscriptionBackfillFolder.PathPrefix);
        StatusMessage = $"文字起こしバックフィルを開始しました(再試行{reset}件を含む)。";
        await RefreshTranscriptionBackfillStatsAsync();
    }

    [RelayCommand]
    private async Task PauseTranscriptionBackfillAsync()
    {
        await _transcriptionWorkerPool.StopAsync();
        IsTranscriptionBackfillRunning = false;
        StatusMessage = "文字起こしバックフィルを一時停止しました。";
    }

    [RelayCommand]
    private Task RefreshTranscriptionBackfillAsync()
    {
        return RefreshTranscriptionBackfillStatsAsync();
    }

    private async Task RefreshTranscriptionBackfillStatsAsync()
    {
        var (pending, running, succeeded, failed) = await _transcriptionJobQueue.GetCountsAsync();

        var now = DateTime.UtcNow;
        // With nothing pending the estimate is cleared, even though the snapshot below is still
        // updated.
        if (pending == 0)
        {
            TranscriptionEstimatedRemainingDisplay = null;
        }
        else if (_lastTranscriptionStatsAtUtc is { } lastAt
                 && _lastTranscriptionSucceededCount is { } lastCount
                 && succeeded > lastCount)
        {
            var processedSinceLast = succeeded - lastCount;
            var elapsedSeconds = (now - lastAt).TotalSeconds;
            var secondsPerFile = elapsedSeconds / processedSinceLast;
            var remainingSeconds = secondsPerFile * pending;
            TranscriptionEstimatedRemainingDisplay = FormatEstimatedRemaining(TimeSpan.FromSeconds(remainingSeconds));
        }
        else
        {
            // Shown on the first refresh and whenever no new successes arrived since the previous
            // refresh.
            TranscriptionEstimatedRemainingDisplay = "見積り中(処理が進むと表示されます)";
        }

        // The snapshot moves on every call, even without progress, so each estimate measures only
        // the interval since the immediately preceding refresh.
        _lastTranscriptionStatsAtUtc = now;
        _lastTranscriptionSucceededCount = succeeded;

        TranscriptionBackfillPendingCount = pending;
        TranscriptionBackfillRunningCount = running;
        TranscriptionBackfillSucceededCount = succeeded;
        TranscriptionBackfillFailedCount = failed;
    }

    /// <summary>
    /// Under one minute gives a fixed text, under one hour gives truncated whole minutes, and
    /// otherwise gives whole hours plus the minute component. For example, 5,400 s gives TotalHours
    /// 1.5, shown as 1時間30分.
    /// </summary>
    private static string FormatEstimatedRemaining(TimeSpan estimate)
    {
        if (estimate.TotalMinutes < 1)
        {
            return "残り1分未満";
        }

        if (estimate.TotalHours < 1)
        {
            return $"残り約{(int)estimate.TotalMinutes}分";
        }

        return $"残り約{(int)estimate.TotalHours}時間{estimate.Minutes}分";
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        // A null or empty path means the picker was cancelled, so nothing is added.
        var path = _folderPicker.PickFolder();
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // New folders always include subfolders and start with no exclude patterns.
        await _watchedFolders.AddAsync(path, includeSubfolders: true, excludePatterns: null);
        // A full reload refreshes the folder list, the pickers and every counter to show the new
        // folder.
        await LoadAsync();
        StatusMessage = $"フォルダを追加しました: {path}(次回のスキャン/監視開始時に反映されます)";
    }

    [RelayCommand]
    private async Task RemoveFolderAsync()
    {
        // Requires a selection in the folder list; without one the command does nothing.
        if (SelectedFolder is null)
        {
            return;
        }

        await _watchedFolders.RemoveAsync(SelectedFolder.FolderId);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Writes every bindable value back into the shared settings object, then persists it once.
        _settingsService.Current.OcrEngineMode = OcrEngineMode;
        _settingsService.Current.SemanticRelevanceLevel = SemanticRelevanceLevel;
        _settingsService.Current.OcrLanguage = OcrLanguage;
        // Clamped to at least one, so a zero or negative entry is stored as 1.
        _settingsService.Current.WindowsOcrConcurrency = Math.Max(1, WindowsOcrConcurrency);
        // Zero or negative MiB becomes 1 MiB (1,048,576 bytes); the long multiplication avoids int
        // overflow for large values.
        _settingsService.Current.MaxIndexableFileSizeBytes = Math.Max(1, MaxIndexableFileSizeMb) * 1024L * 1024L;
        _settingsService.Current.EmbeddingSearchEnabled = EmbeddingSearchEnabled;
        _settingsService.Current.EmbeddingWorkerConcurrency = UseFastEmbeddingProfile ? 2 : 1;
        _settingsService.Current.EmbeddingThreadsPerWorker = UseFastEmbeddingProfile ? 4 : 8;
        _settingsService.Current.TranscriptionEnabled = TranscriptionEnabled;
        _settingsService.Current.TranscriptionWorkerConcurrency = UseFastTranscriptionProfile ? 2 : 1;
        _settingsService.Current.TranscriptionThreadsPerWorker = UseFastTranscriptionProfile ? 4 : 8;

        await _settingsService.SaveAsync();
        StatusMessage = "設定を保存しました。OCRエンジン設定・意味検索/音声文字起こしの有効/無効はアプリ再起動後に反映されます。";
    }

    /// <summary>
    /// Raised so the hosting view can open the error list; if nothing subscribes, ShowErrorList
    /// does nothing.
    /// </summary>
    public event Action? OpenErrorListRequested;

    [RelayCommand]
    private void ShowErrorList()
    {
        OpenErrorListRequested?.Invoke();
    }

    [RelayCommand]
    private async Task RescanNowAsync()
    {
        // IsBusy brackets the whole scan; the finally block clears it even when listing folders
        // throws.
        IsBusy = true;
        try
        {
            var folders = await _watchedFolders.ListAsync();
            var totalNew = 0;
            var totalChanged = 0;
            var totalCloudOnly = 0;
            var totalSizeExceeded = 0;
            var failedFolders = 0;
            foreach (var folder in folders)
            {
                // A failing folder is skipped so the remaining folders still get scanned; its
                // counts are left out of the totals and the message says how many failed.
                try
                {
                    var result = await _folderScanner.ScanAsync(folder);
                    totalNew += result.New;
                    totalChanged += result.Changed;
                    totalCloudOnly += result.CloudOnly;
                    totalSizeExceeded += result.SizeExceeded;
                }
                catch (Exception)
                {
                    failedFolders++;
                }
            }

            // Folders is replaced with the list fetched before scanning, not re-queried
            // afterwards.
            Folders = new ObservableCollection<WatchedFolder>(folders);

            var skippedParts = new List<string>();
            if (totalCloudOnly > 0)
            {
                skippedParts.Add($"クラウドのみ(未ダウンロード)のため{totalCloudOnly}件をスキップ");
            }
            if (totalSizeExceeded > 0)
            {
                skippedParts.Add($"サイズ超過のため{totalSizeExceeded}件をスキップ");
            }
            if (failedFolders > 0)
            {
                skippedParts.Add($"{failedFolders}件のフォルダはスキャンに失敗");
            }

            // Skip and failure notes are appended only when non-zero, joined with the Japanese
            // enumeration comma.
            StatusMessage = skippedParts.Count == 0
                ? $"再スキャン完了: 新規{totalNew}件・変更{totalChanged}件をジョブキューへ投入しました。"
                : $"再スキャン完了: 新規{totalNew}件・変更{totalChanged}件をジョブキューへ投入しました({string.Join("、", skippedParts)})。";
            RefreshIndexStats();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RebuildIndexAsync()
    {
        IsBusy = true;
        try
        {
            using (var connection = _connectionFactory.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Clears every document row and queued index job, and nulls each folder's last
                // full scan time, so the rescan below repopulates from scratch.
                command.CommandText = """
                    DELETE FROM documents;
                    DELETE FROM index_jobs;
                    UPDATE watched_folders SET last_full_scan_at_utc = NULL;
                    """;
                command.ExecuteNonQuery();
            }

            var folders = await _watchedFolders.ListAsync();
            foreach (var folder in folders)
            {
                // Unlike RescanNowAsync, any scan failure here propagates and stops the loop; the
                // finally block still clears IsBusy.
                await _folderScanner.ScanAsync(folder);
            }

            StatusMessage = "インデックスを再構築しました。バックグラウンドで再索引化が進行します。";
            RefreshIndexStats();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task VacuumDatabaseAsync()
    {
        IsBusy = true;
        try
        {
            // The size before VACUUM is read first; a missing file counts as zero bytes.
            var before = File.Exists(_appPaths.IndexDbFilePath) ? new FileInfo(_appPaths.IndexDbFilePath).Length : 0L;

            // VACUUM is blocking and can be slow on a large file, so it runs on a thread-pool
            // thread.
            await Task.Run(() =>
            {
                using var connection = _connectionFactory.OpenConnection();
                using var command = connection.CreateCommand();
                command.CommandText = "VACUUM;";
                command.ExecuteNonQuery();
            });

            var after = File.Exists(_appPaths.IndexDbFilePath) ? new FileInfo(_appPaths.IndexDbFilePath).Length : 0L;
            // A file that grew is reported as 0 KB reclaimed instead of a negative figure.
            var reclaimedKb = Math.Max(0L, before - after) / 1024.0;
            StatusMessage = $"データベースを最適化しました({reclaimedKb:F0} KB削減)。";
            RefreshIndexStats();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RefreshIndexStats()
    {
        if (File.Exists(_appPaths.IndexDbFilePath))
        {
            var fileSize = new FileInfo(_appPaths.IndexDbFilePath).Length;
            // Under 1 MiB the size is shown in KB, otherwise in MB, with one decimal; for example,
            // 512,000 bytes gives "500.0 KB" and 3,145,728 bytes gives "3.0 MB".
            IndexDbSizeDisplay = fileSize < 1024L * 1024L
                ? $"{fileSize / 1024.0:F1} KB"
                : $"{fileSize / 1024.0 / 1024.0:F1} MB";
        }

        using var connection = _connectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        // The status column holds the integer value of DocumentStatus, giving one row per status
        // present.
        command.CommandText = "SELECT status, COUNT(*) FROM documents GROUP BY status;";

        using var reader = command.ExecuteReader();
        var indexed = 0;
        var error = 0;
        var cloudOnly = 0;
        var sizeExceeded = 0;
        while (reader.Read())
        {
            var statusValue = reader.GetInt32(0);
            var count = reader.GetInt32(1);
            // Excluded rows are shown as cloud-only. Statuses not listed are ignored, and statuses
            // with no rows stay at zero.
            switch ((DocumentStatus)statusValue)
            {
                case DocumentStatus.Indexed:
                    indexed = count;
                    break;
                case DocumentStatus.Failed:
                    error = count;
                    break;
                case DocumentStatus.Excluded:
                    cloudOnly = count;
                    break;
                case DocumentStatus.SizeExceeded:
                    sizeExceeded = count;
                    break;
            }
        }

        // Assigned once after reading so the UI sees one update per counter.
        IndexedCount = indexed;
        ErrorCount = error;
        CloudOnlyCount = cloudOnly;
        SizeExceededCount = sizeExceeded;
    }
}
