/*
 * Builds the application's Core services by hand over a temporary folder, so tests run the real
 * scanner, job queues, SQLite index, extractors, OCR, embedding and search without a host.
 * TestPaths puts settings, logs, the index database and models under Root/AppData, and TestApp
 * adds Root/Docs as the folder tests write into. A typical test writes files, calls
 * AddDocsAndScanAsync, then IndexAsync to start the workers and poll the jobs table until it
 * drains, then searches through the real SearchViewModel. DisposeAsync stops every worker pool and
 * deletes the whole tree.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Sollato.Core.Embeddings;
using Sollato.Core.Indexing;
using Sollato.Core.Indexing.Extractors;
using Sollato.Core.Jobs;
using Sollato.Core.Search;
using Sollato.Core.Services.Ocr;
using Sollato.Core.Services.Pdf;
using Sollato.Core.Services.Preprocessing;
using Sollato.Core.Services;
using Sollato.Core.Settings;
using Sollato.Core.Storage;
using Sollato.Core.Transcription;
using Sollato.Core.ViewModels;
using Sollato.Core.Watch;

namespace Sollato.Tests;

/// <summary>IAppPaths under a temporary folder, laid out as AppPaths lays out AppData.</summary>
public sealed class TestPaths : IAppPaths
{
    public TestPaths(string root)
    {
        AppDataFolder = Path.Combine(root, "AppData");
        SettingsFilePath = Path.Combine(AppDataFolder, "settings.json");
        LogsFolder = Path.Combine(AppDataFolder, "logs");
        IndexDbFilePath = Path.Combine(AppDataFolder, "index.db");
        ModelsFolder = Path.Combine(AppDataFolder, "models");
        EmbeddingModelFilePath = Path.Combine(ModelsFolder, AppPaths.EmbeddingModelFileName);
        TranscriptionModelFilePath = Path.Combine(ModelsFolder, AppPaths.TranscriptionModelFileName);
        // Creating logs and models also creates AppData; the settings file and index database are
        // not created here.
        Directory.CreateDirectory(LogsFolder);
        Directory.CreateDirectory(ModelsFolder);
    }

    public string AppDataFolder { get; }
    public string SettingsFilePath { get; }
    public string LogsFolder { get; }
    public string IndexDbFilePath { get; }
    public string ModelsFolder { get; }
    public string EmbeddingModelFilePath { get; }
    public string TranscriptionModelFilePath { get; }
}

/// <summary>A folder picker that answers with the path a test sets.</summary>
public sealed class FixedFolderPicker : IFolderPickerService
{
    public string? Path { get; set; }

    public string? PickFolder() => Path;
}

/// <summary>
/// Creates and joins the Core classes as App.ConfigureServices and App.OnStartup do, over a
/// temporary AppData folder and a watched folder "Docs".
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    /// <summary>
    /// extractors replaces the default extractor list and is called with this during construction,
    /// after OcrService is set but before WorkerPool, Search and Main exist;
    /// transcriptionServiceFactory replaces the Whisper factory.
    /// </summary>
    public TestApp(Func<TestApp, IEnumerable<IContentExtractor>>? extractors = null, Func<ITranscriptionService>? transcriptionServiceFactory = null)
    {
        // A fresh sollato_ folder per instance keeps tests apart; DisposeAsync deletes it.
        Root = Directory.CreateTempSubdirectory("sollato_").FullName;
        DocsFolder = Directory.CreateDirectory(Path.Combine(Root, "Docs")).FullName;
        Paths = new TestPaths(Root);
        Settings = new JsonSettingsService(Paths, NullLogger<JsonSettingsService>.Instance);
        ConnectionFactory = new SqliteConnectionFactory(Paths);
        EmbeddingJobQueue = new EmbeddingJobQueue(ConnectionFactory);
        // Construction follows the dependencies: connection factory, then the queues, the writer
        // that takes the embedding queue, and the scanner that takes both job queues.
        IndexWriter = new IndexWriter(ConnectionFactory, EmbeddingJobQueue);
        JobQueue = new SqliteJobQueue(ConnectionFactory);
        Folders = new WatchedFolderRepository(ConnectionFactory);
        TranscriptionJobQueue = new TranscriptionJobQueue(ConnectionFactory);
        Scanner = new FolderScanner(JobQueue, IndexWriter, Folders, ConnectionFactory, Settings, TranscriptionJobQueue);

        EmbeddingModelLocator = new EmbeddingModelLocator(Paths);
        // The search-side service gets 0 for the argument that the pool's services take from
        // EmbeddingThreadsPerWorker.
        EmbeddingService = new LlamaSharpEmbeddingService(EmbeddingModelLocator, NullLogger<LlamaSharpEmbeddingService>.Instance, 0);
        var repository = new EmbeddingRepository(ConnectionFactory);
        var vectorSearch = new SimdVectorSearchService(repository, LlamaSharpEmbeddingService.ModelFileName);
        SearchService = new HybridSearchService(new FtsSearchService(ConnectionFactory), EmbeddingService, vectorSearch, ConnectionFactory, Settings, NullLogger<HybridSearchService>.Instance);
        // A factory rather than an instance: each call builds a new service and reads
        // Settings.Current at that moment, so thread settings changed before a start take effect.
        EmbeddingWorkerPool = new EmbeddingWorkerPool(EmbeddingJobQueue, () => new LlamaSharpEmbeddingService(
            EmbeddingModelLocator, NullLogger<LlamaSharpEmbeddingService>.Instance, Settings.Current.EmbeddingThreadsPerWorker), repository, ConnectionFactory);

        TranscriptionModelLocator = new TranscriptionModelLocator(Paths);
        TranscriptionWorkerPool = new TranscriptionWorkerPool(
            TranscriptionJobQueue,
            transcriptionServiceFactory ?? (() => new WhisperTranscriptionService(
                Paths.TranscriptionModelFilePath, NullLogger<WhisperTranscriptionService>.Instance, Settings.Current.TranscriptionThreadsPerWorker)),
            IndexWriter,
            ConnectionFactory);

        // Both engines are built up front; the OCR tests change OcrEngineMode after construction
        // and expect it to take effect, so the mode is read from Settings when OCR runs.
        OcrService = new OcrService(
            new WindowsOcrEngine(NullLogger<WindowsOcrEngine>.Instance),
            new TesseractOcrEngine(TessdataFolder, NullLogger<TesseractOcrEngine>.Instance),
            new OpenCvImagePreprocessor(NullLogger<OpenCvImagePreprocessor>.Instance),
            Settings,
            NullLogger<OcrService>.Instance);
        WorkerPool = new JobWorkerPool(JobQueue, (extractors ?? (_ => [
            new PlainTextContentExtractor(),
            new OfficeContentExtractor(),
            new PdfContentExtractor(
                new PdfiumPdfTextExtractor(NullLogger<PdfiumPdfTextExtractor>.Instance),
                new PdfiumPdfRasterizer(NullLogger<PdfiumPdfRasterizer>.Instance),
                OcrService),
            new OcrImageContentExtractor(OcrService),
        ]))(this), IndexWriter, ConnectionFactory);
        // The highlighter shares EmbeddingService, so previews need the same model as semantic
        // search.
        Search = new SearchViewModel(SearchService, new SemanticHighlightService(EmbeddingService));
        Main = new MainViewModel(Search);
        // Main's progress counters, such as EmbeddingSucceededCount, are fed by these events from
        // the three pools.
        WorkerPool.ProgressChanged += Main.UpdateJobProgress;
        EmbeddingWorkerPool.ProgressChanged += Main.UpdateEmbeddingProgress;
        TranscriptionWorkerPool.ProgressChanged += Main.UpdateTranscriptionProgress;
    }

    /// <summary>Debian's tesseract-ocr-jpn and tesseract-ocr-eng data.</summary>
    public const string TessdataFolder = "/usr/share/tesseract-ocr/5/tessdata";

    public string Root { get; }
    public string DocsFolder { get; }
    public TestPaths Paths { get; }
    public JsonSettingsService Settings { get; }
    public SqliteConnectionFactory ConnectionFactory { get; }
    public EmbeddingJobQueue EmbeddingJobQueue { get; }
    public IndexWriter IndexWriter { get; }
    public SqliteJobQueue JobQueue { get; }
    public WatchedFolderRepository Folders { get; }
    public TranscriptionJobQueue TranscriptionJobQueue { get; }
    public FolderScanner Scanner { get; }
    public EmbeddingModelLocator EmbeddingModelLocator { get; }
    public LlamaSharpEmbeddingService EmbeddingService { get; }
    public HybridSearchService SearchService { get; }
    public EmbeddingWorkerPool EmbeddingWorkerPool { get; }
    public TranscriptionModelLocator TranscriptionModelLocator { get; }
    public TranscriptionWorkerPool TranscriptionWorkerPool { get; }
    public OcrService OcrService { get; }
    public JobWorkerPool WorkerPool { get; }
    public SearchViewModel Search { get; }
    public MainViewModel Main { get; }
    public FixedFolderPicker FolderPicker { get; } = new();

    public string WriteDoc(string relativePath, string text)
    {
        var path = Path.Combine(DocsFolder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Watches Docs with the given exclusions (null: the defaults) and scans it.</summary>
    public async Task<ScanResult> AddDocsAndScanAsync(IReadOnlyList<string>? excludePatterns = null)
    {
        // Call this once per TestApp: the Single below fails when a second watched folder exists,
        // so later rescans call Scanner.ScanAsync directly.
        await Folders.AddAsync(DocsFolder, includeSubfolders: true, excludePatterns);
        return await Scanner.ScanAsync((await Folders.ListAsync()).Single());
    }

    /// <summary>Starts the index workers and waits until no indexing job is pending or running.</summary>
    public async Task IndexAsync()
    {
        // Two workers run index jobs and keep running until DisposeAsync, so WaitForIndexingAsync
        // alone serves later rescans.
        await WorkerPool.StartAsync(2);
        await WaitForIndexingAsync();
    }

    /// <summary>Waits, with the index workers already running, until no indexing job is pending or running.</summary>
    public Task WaitForIndexingAsync() =>
        WaitUntilAsync(() => Count("SELECT COUNT(*) FROM index_jobs WHERE job_status IN (0, 1)") == 0);

    public async Task<IReadOnlyList<SearchResultItem>> SearchAsync(string text, string mode = "完全一致")
    {
        // Single throws when no option carries this label; the default label selects the
        // exact-match mode.
        Search.SelectedSearchMode = Search.SearchModeOptions.Single(o => o.Label == mode);
        Search.QueryText = text;
        // The command itself is awaited, so Results is filled by the time it returns.
        await Search.SearchCommand.ExecuteAsync(null);
        return Search.Results;
    }

    public SettingsViewModel CreateSettingsViewModel() => new(
        Folders, Settings, FolderPicker, Paths, ConnectionFactory, Scanner,
        EmbeddingModelLocator, EmbeddingJobQueue, EmbeddingWorkerPool,
        TranscriptionModelLocator, TranscriptionJobQueue, TranscriptionWorkerPool);

    public ErrorListViewModel CreateErrorListViewModel() => new(JobQueue, TranscriptionJobQueue);

    public long Count(string sql)
    {
        using var connection = ConnectionFactory.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // SQLite returns integers as Int64, so the query must yield an integer in the first column
        // of at least one row; only that first value is returned.
        return (long)command.ExecuteScalar()!;
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 60)
    {
        // Polls every 100 ms; the condition is checked before the deadline, and running past the
        // deadline fails the test through the assertion.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The workers stop before the services and the writer they use are disposed.
        await WorkerPool.StopAsync();
        await EmbeddingWorkerPool.StopAsync();
        await TranscriptionWorkerPool.StopAsync();
        EmbeddingService.Dispose();
        IndexWriter.Dispose();
        // Pooled SQLite connections keep the database file open; clearing the pools lets the
        // delete below remove index.db.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }
}
