/*
 * Boots the WPF app on a generic host. It builds the DI container, loads settings and gates
 * startup on a one-time license check. It then requeues jobs left running, scans and watches the
 * registered folders, and starts the worker pools before showing the main window. Worker progress
 * events are marshalled onto the UI thread into MainViewModel, and the embedding and transcription
 * workers start only when they are enabled in settings and their model is present. On exit, the
 * watchers are disposed and the pools and host are stopped while the dispatcher keeps pumping, and
 * any startup exception shows a message box and ends the app with exit code -1.
 */
using Sollato.App.Services;
using Sollato.Core.Embeddings;
using Sollato.Core.Indexing;
using Sollato.Core.Indexing.Extractors;
using Sollato.Core.Jobs;
using Sollato.Core.Search;
using Sollato.Core.Services;
using Sollato.Core.Services.Ocr;
using Sollato.Core.Services.Pdf;
using Sollato.Core.Services.Preprocessing;
using Sollato.Core.Settings;
using Sollato.Core.Storage;
using Sollato.Core.Transcription;
using Sollato.Core.ViewModels;
using Sollato.Core.Watch;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Sollato.App;

public partial class App : Application
{
    /// <summary>
    /// Set only after the host is built; it stays null if building throws, which OnExit checks
    /// before stopping anything.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Holds the watchers started in OnStartup so that OnExit can dispose each of them.
    /// </summary>
    private readonly List<FolderWatcher> _folderWatchers = new();

    /// <summary>
    /// Because this is async void, an escaping exception would go unobserved, so the whole body
    /// sits in one try; awaits resume on the UI thread, so windows can still be created after them.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            _host = Host.CreateDefaultBuilder()
                .ConfigureServices(ConfigureServices)
                .Build();

            // The worker pools are not registered as hosted services here; they are started
            // explicitly further down.
            await _host.StartAsync();

            // 設定を読み込む(メインウィンドウを開く前に言語・テーマを確定させるため)
            var settingsService = _host.Services.GetRequiredService<ISettingsService>();
            await settingsService.LoadAsync();

            // ライセンス認証(初回のみ。確認済みならスキップ)
            // 認証せずに閉じた場合はアプリそのものが起動しないよう、シャットダウンを抑止した状態で
            // 認証ウィンドウを表示してから通常の起動フローへ移る。
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (!settingsService.Current.LicenseKeyVerified)
            {
                var licenseWindow = new LicenseKeyWindow();
                var confirmed = licenseWindow.ShowDialog();
                // ShowDialog returns false or null when the window is closed without confirming;
                // that case, and a confirmed window whose IsVerified is still false, ends the app
                // with an explicit Shutdown, which is required while the mode is
                // OnExplicitShutdown.
                if (confirmed != true || !licenseWindow.IsVerified)
                {
                    Shutdown();
                    return;
                }

                // The flag is saved immediately so that later launches skip the dialog.
                settingsService.Current.LicenseKeyVerified = true;
                await settingsService.SaveAsync();
            }

            // インデックス処理ジョブの初期化 (アプリ起動時に RUNNING のまま残ったジョブを PENDING に戻す)
            var jobQueue = _host.Services.GetRequiredService<IJobQueue>();
            await jobQueue.RequeueOrphanedRunningJobsAsync();
            // The embedding and transcription queues are reset the same way, even when their
            // workers are not started below.
            await _host.Services.GetRequiredService<IEmbeddingJobQueue>().RequeueOrphanedRunningJobsAsync();
            var transcriptionJobQueue = _host.Services.GetRequiredService<ITranscriptionJobQueue>();
            await transcriptionJobQueue.RequeueOrphanedRunningJobsAsync();

            // 登録済みの監視フォルダをスキャン (起動している間に追加されたファイルもここで取り込む)
            var watchedFolderRepository = _host.Services.GetRequiredService<IWatchedFolderRepository>();
            var folderScanner = _host.Services.GetRequiredService<FolderScanner>();
            var logger = _host.Services.GetRequiredService<ILogger<App>>();

            // The list is fetched once and used both for the scan and for the watcher setup below.
            var folders = await watchedFolderRepository.ListAsync();
            foreach (var folder in folders)
            {
                // A failed scan is logged and skipped, so one bad folder does not reach the outer
                // catch and abort startup.
                try
                {
                    await folderScanner.ScanAsync(folder);
                }
                catch (Exception scanEx)
                {
                    logger.LogWarning(scanEx, "監視フォルダのスキャンに失敗しました: {Path}", folder.Path);
                }
            }

            // 各監視フォルダに対し、アプリ起動中の変更イベント監視を開始
            var indexWriter = _host.Services.GetRequiredService<IIndexWriter>();
            // A single readiness checker is shared by every watcher.
            var readinessChecker = new FileReadinessChecker();
            foreach (var folder in folders)
            {
                // Folders flagged as missing were still passed to the scanner above, but they get
                // no watcher.
                if (folder.IsMissing)
                {
                    continue;
                }

                // Each watcher receives the job queue, index writer and transcription queue
                // directly; the sixth argument is passed as null.
                var watcher = new FolderWatcher(folder, jobQueue, indexWriter, readinessChecker, settingsService, null, transcriptionJobQueue);
                watcher.Start();
                _folderWatchers.Add(watcher);
            }

            var mainViewModel = _host.Services.GetRequiredService<MainViewModel>();

            // ジョブ進捗を UI スレッドで通知する
            var workerPool = _host.Services.GetRequiredService<IJobWorkerPool>();
            // Dispatcher.Invoke blocks the raising thread until the UI update has run, which is
            // why OnExit keeps the dispatcher pumping while the pools stop; subscribing before
            // StartAsync means no early report is missed.
            workerPool.ProgressChanged += args =>
                Dispatcher.Invoke(() => mainViewModel.UpdateJobProgress(args));

            // ワーカープール(Parser/Data並列)の起動
            var workerConcurrency = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
            await workerPool.StartAsync(workerConcurrency);

            var settings = settingsService.Current;

            // セマンティック検索(EmbeddingGemma)が有効かつモデルが配置されている場合のみ、
            // Embedding Worker を起動する
            var locator = _host.Services.GetRequiredService<IEmbeddingModelLocator>();
            // Unlike the job pool above, this pool takes its concurrency from settings rather than
            // from the processor count.
            if (settings.EmbeddingSearchEnabled && locator.IsModelAvailable)
            {
                var embeddingWorkerPool = _host.Services.GetRequiredService<IEmbeddingWorkerPool>();
                embeddingWorkerPool.ProgressChanged += args =>
                    Dispatcher.Invoke(() => mainViewModel.UpdateEmbeddingProgress(args));
                await embeddingWorkerPool.StartAsync(settings.EmbeddingWorkerConcurrency);
            }

            // 動画・音声の文字起こしが有効かつモデルが配置されている場合のみ、
            // Transcription Worker を起動する
            var transcriptionLocator = _host.Services.GetRequiredService<ITranscriptionModelLocator>();
            if (settings.TranscriptionEnabled && transcriptionLocator.IsModelAvailable)
            {
                var transcriptionWorkerPool = _host.Services.GetRequiredService<ITranscriptionWorkerPool>();
                transcriptionWorkerPool.ProgressChanged += args =>
                    Dispatcher.Invoke(() => mainViewModel.UpdateTranscriptionProgress(args));
                // The concurrency comes from settings, the same as for the embedding pool.
                await transcriptionWorkerPool.StartAsync(settings.TranscriptionWorkerConcurrency);
            }

            // MainWindow is a singleton and is resolved last, after every enabled pool is running.
            var mainWindow = _host.Services.GetRequiredService<MainWindow>();
            mainWindow.Show();
            // Only from this point does closing the main window end the app; before it, every exit
            // path calls Shutdown explicitly.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        catch (Exception ex)
        {
            // The message uses the exception's ToString, so it includes the stack trace and any
            // inner exceptions.
            MessageBox.Show($"起動時にエラーが発生しました:\n{ex}", "アリカ - 起動エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code -1 marks the failed start; the explicit call is needed because the mode
            // may still be OnExplicitShutdown.
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Watchers are disposed first so no new jobs are enqueued while the pools stop; the pools are
    /// stopped before the host so their services are still resolvable. Exit is raised before the
    /// dispatcher shuts down, and the pools' progress handlers wait on it with Invoke, so the stops
    /// run on the thread pool and OnExit pushes a dispatcher frame that serves those calls until
    /// the stops have ended.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        foreach (var watcher in _folderWatchers)
        {
            watcher.Dispose();
        }

        // This is null only when building the host threw during startup.
        if (_host is not null)
        {
            var host = _host;
            var stopTask = Task.Run(async () =>
            {
                // StopAsync is called on all three pools whether or not OnStartup started them.
                var workerPool = host.Services.GetRequiredService<IJobWorkerPool>();
                await workerPool.StopAsync();

                var embeddingWorkerPool = host.Services.GetRequiredService<IEmbeddingWorkerPool>();
                await embeddingWorkerPool.StopAsync();

                var transcriptionWorkerPool = host.Services.GetRequiredService<ITranscriptionWorkerPool>();
                await transcriptionWorkerPool.StopAsync();

                // The host is stopped and disposed last, after every pool; if any step throws, the
                // remaining steps are skipped and the exception surfaces at GetResult below.
                await host.StopAsync();
                host.Dispose();
            });

            var frame = new DispatcherFrame();
            // ContinueWith runs on success or fault, and BeginInvoke queues the frame exit onto
            // the dispatcher, so PushFrame returns once the stop task has ended either way.
            stopTask.ContinueWith(_ => Dispatcher.BeginInvoke(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            // By this point the task has completed; GetResult rethrows its exception directly
            // rather than wrapped in an AggregateException.
            stopTask.GetAwaiter().GetResult();
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Most services are singletons shared across the app; only the view models and windows that
    /// are opened on demand are transient.
    /// </summary>
    private static void ConfigureServices(HostBuilderContext context, IServiceCollection services)
    {
        // Adds the debug provider on top of the logging defaults that CreateDefaultBuilder already
        // configures.
        services.AddLogging(builder => builder.AddDebug());

        services.AddSingleton<IAppPaths, AppPaths>();
        services.AddSingleton<ISettingsService, JsonSettingsService>();
        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<IIndexWriter, IndexWriter>();
        services.AddSingleton<IJobQueue, SqliteJobQueue>();
        services.AddSingleton<IWatchedFolderRepository, WatchedFolderRepository>();
        services.AddSingleton<FolderScanner>();
        services.AddSingleton<IFolderPickerService, WpfFolderPickerService>();
        services.AddSingleton<FtsSearchService>();

        // セマンティック検索(EmbeddingGemma)関連。多言語への日本語対応(EmbeddingGemma)と、
        // sqlite-vec未使用(.NET 10 SIMD実装)を採用。
        services.AddSingleton<IEmbeddingModelLocator, EmbeddingModelLocator>();
        services.AddSingleton<IEmbeddingRepository, EmbeddingRepository>();

        // IEmbeddingService はスレッド安全でないため、ワーカーごとに独立したインスタンスを返す
        // Factory を AddSingleton<Func<IEmbeddingService>> として登録。
        // IEmbeddingWorkerPool はこれを WorkerCount 回呼び出し、pool 内にインスタンスを保持する。
        services.AddSingleton<IEmbeddingService>(sp => new LlamaSharpEmbeddingService(
            sp.GetRequiredService<IEmbeddingModelLocator>(),
            sp.GetRequiredService<ILogger<LlamaSharpEmbeddingService>>(),
            0));

        // .NET 10 SIMD実装のベクトル検索(sqlite-vec未使用)
        services.AddSingleton<IVectorSearchService>(sp => new SimdVectorSearchService(
            sp.GetRequiredService<IEmbeddingRepository>(),
            LlamaSharpEmbeddingService.ModelFileName));

        // Consumers of ISearchService get HybridSearchService; FtsSearchService is registered
        // separately under its concrete type.
        services.AddSingleton<ISearchService, HybridSearchService>();
        services.AddSingleton<ISemanticHighlightService, SemanticHighlightService>();
        services.AddSingleton<IEmbeddingJobQueue, EmbeddingJobQueue>();
        // Forwarding to the IEmbeddingJobQueue registration makes both interfaces resolve to the
        // same queue instance, not two separate ones.
        services.AddSingleton<IEmbeddingJobEnqueuer>(sp => sp.GetRequiredService<IEmbeddingJobQueue>());

        // 各 Embedding Worker が専用に持つ IEmbeddingService Factory
        // (LLamaParam の ThreadCount は LlamaSharpEmbeddingService インスタンス生成時に確定する)
        services.AddSingleton<Func<IEmbeddingService>>(sp => () => new LlamaSharpEmbeddingService(
            sp.GetRequiredService<IEmbeddingModelLocator>(),
            sp.GetRequiredService<ILogger<LlamaSharpEmbeddingService>>(),
            sp.GetRequiredService<ISettingsService>().Current.EmbeddingThreadsPerWorker));

        services.AddSingleton<IEmbeddingWorkerPool, EmbeddingWorkerPool>();

        // 文字起こし(Whisper.net)関連
        // モデルが配置されていない場合は動画・音声は Pending のまま残る(Worker が起動しないため)。
        services.AddSingleton<ITranscriptionModelLocator, TranscriptionModelLocator>();
        services.AddSingleton<ITranscriptionJobQueue, TranscriptionJobQueue>();

        // 各 Transcription Worker が専用に持つ ITranscriptionService Factory
        // (Whisper.net の Runtime 設定は WhisperTranscriptionService インスタンス生成時に確定する)
        services.AddSingleton<Func<ITranscriptionService>>(sp => () => new WhisperTranscriptionService(
            sp.GetRequiredService<IAppPaths>().TranscriptionModelFilePath,
            sp.GetRequiredService<ILogger<WhisperTranscriptionService>>(),
            sp.GetRequiredService<ISettingsService>().Current.TranscriptionThreadsPerWorker));

        services.AddSingleton<ITranscriptionWorkerPool, TranscriptionWorkerPool>();

        // 画像からの文字認識(OCR)関連
        // 軽量モードはWindows標準OCR、高精度モードはTesseractをバンドル。
        services.AddSingleton<WindowsOcrEngine>();
        // The tessdata folder is resolved under the application's base directory, not under the
        // user data paths.
        services.AddSingleton<TesseractOcrEngine>(sp => new TesseractOcrEngine(
            Path.Combine(AppContext.BaseDirectory, "tessdata"),
            sp.GetRequiredService<ILogger<TesseractOcrEngine>>()));
        services.AddSingleton<IImagePreprocessor, OpenCvImagePreprocessor>();
        services.AddSingleton<OcrService>();

        services.AddSingleton<IPdfRasterizer, PdfiumPdfRasterizer>();
        services.AddSingleton<IPdfTextExtractor, PdfiumPdfTextExtractor>();
        // With four IContentExtractor registrations, resolving IEnumerable<IContentExtractor>
        // yields all of them in this order, while resolving a single IContentExtractor gives the
        // last one.
        services.AddSingleton<IContentExtractor, PlainTextContentExtractor>();
        services.AddSingleton<IContentExtractor, OfficeContentExtractor>();
        services.AddSingleton<IContentExtractor, PdfContentExtractor>();
        services.AddSingleton<IContentExtractor, OcrImageContentExtractor>();
        services.AddSingleton<IJobWorkerPool, JobWorkerPool>();

        services.AddSingleton<SearchViewModel>();
        services.AddSingleton<MainViewModel>();
        // Transient view models give each opened window fresh state.
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ErrorListViewModel>();
        services.AddTransient<AboutViewModel>();

        // MainWindow is a singleton, so the instance shown at startup is the only one.
        services.AddSingleton<MainWindow>();
        services.AddTransient<SettingsWindow>();
        // Each call of the Func resolves a new transient window with its own transient view model,
        // so callers can open a fresh dialog each time without holding the service provider.
        services.AddSingleton<Func<SettingsWindow>>(sp => () => sp.GetRequiredService<SettingsWindow>());
        services.AddTransient<ErrorListWindow>();
        services.AddSingleton<Func<ErrorListWindow>>(sp => () => sp.GetRequiredService<ErrorListWindow>());
        services.AddTransient<AboutWindow>();
        services.AddSingleton<Func<AboutWindow>>(sp => () => sp.GetRequiredService<AboutWindow>());
    }
}
