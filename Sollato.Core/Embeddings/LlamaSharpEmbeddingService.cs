/*
 * Computes text embeddings with LLamaSharp and loads the GGUF model lazily on first use.
 * GetEmbeddingAsync cuts the input to a fixed length and awaits EnsureLoadedAsync. That method
 * uses a double-checked semaphore so one caller at a time builds the weights and the embedder. The
 * model path and its availability come from the locator, and a missing file makes the call throw
 * InvalidOperationException. Dispose releases the embedder, the weights and the semaphore.
 */
using LLama;
using Microsoft.Extensions.Logging;
using LLama.Abstractions;
using LLama.Common;
using LLama.Native;

namespace Sollato.Core.Embeddings;

public sealed class LlamaSharpEmbeddingService : IEmbeddingService, IDisposable
{
    /// <summary>
    /// Also returned as ModelName.
    /// </summary>
    public const string ModelFileName = "embeddinggemma-300M-Q8_0.gguf";
    /// <summary>
    /// Fixed value reported through Dimension.
    /// </summary>
    public const int ExpectedDimension = 768;

    private readonly IEmbeddingModelLocator _modelLocator;
    private readonly ILogger<LlamaSharpEmbeddingService> _logger;
    private readonly int _threads;

    /// <summary>
    /// Null until a load succeeds. It is written only inside the lock.
    /// </summary>
    private LLamaWeights? _weights;
    /// <summary>
    /// Null until a load succeeds. The fast path reads it without the lock, and the locked section
    /// writes it.
    /// </summary>
    private LLamaEmbedder? _embedder;
    /// <summary>
    /// Capacity one, so the load section runs for one caller at a time.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(initialCount: 1, maxCount: 1);

    // EmbeddingServiceに渡すテキストの上限(文字数)。
    private const int MaxInputChars = 1500;

    /// <summary>
    /// With threads = 0 on an 8-processor machine, _threads becomes 4. On a single processor, 1 / 2
    /// is 0 and Math.Max raises it to 1.
    /// </summary>
    public LlamaSharpEmbeddingService(
        IEmbeddingModelLocator modelLocator,
        ILogger<LlamaSharpEmbeddingService> logger,
        int threads = 0)
    {
        _modelLocator = modelLocator;
        _logger = logger;
        // threads==0 の場合は論理プロセッサ数の半分を既定値とする。
        // 全プロセッサを LLama の推論に渡すと UI スレッドや他プロセス(OCR、
        // Whisper、FTS5 等)が CPU を待ってしまい、検索体感が落ちるため、
        // 半分に留める。明示的に渡された場合はそのまま採用。
        _threads = threads > 0
            ? threads
            : Math.Max(1, Environment.ProcessorCount / 2);
    }

    public string ModelName => ModelFileName;
    public int Dimension => ExpectedDimension;

    public async Task<float[]> GetEmbeddingAsync(string text, CancellationToken cancellationToken = default)
    {
        var embedder = await EnsureLoadedAsync(cancellationToken);
        // A 2000-character input keeps only its first 1500 characters. Shorter text is passed
        // unchanged.
        var trimmed = text.Length > MaxInputChars ? text[..MaxInputChars] : text;
        // The caller's token only cancels waiting for the load. The embedding call itself always
        // gets CancellationToken.None.
        var embeddings = await embedder.GetEmbeddings(trimmed, CancellationToken.None);
        // Single throws InvalidOperationException unless exactly one vector came back.
        return embeddings.Single();
    }

    private async Task<LLamaEmbedder> EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        // Once loaded, callers skip the semaphore entirely.
        if (_embedder is not null) return _embedder;

        await _loadLock.WaitAsync(cancellationToken);
        try
        {
            // This second check is needed because another caller may have finished loading while
            // this one waited. Without it, a second set of weights would be created.
            if (_embedder is not null) return _embedder;

            // A failed check leaves _embedder null, so a later call checks again. A model placed
            // after a failure can then load without a restart.
            if (!_modelLocator.IsModelAvailable)
            {
                throw new InvalidOperationException(
                    $"embeddingモデルが見つかりません: {_modelLocator.ExpectedModelPath}。" +
                    "設定画面の「意味検索」からモデルを配置してください。");
            }

            _logger.LogInformation(
                "embeddingモデルをロードします(スレッド数={Threads}): {Path}",
                _threads, _modelLocator.ExpectedModelPath);

            // Embeddings = true enables embedding output. Mean pooling averages token vectors into
            // one vector, and the context holds 2048 tokens.
            var modelParams = new ModelParams(_modelLocator.ExpectedModelPath)
            {
                PoolingType = LLamaPoolingType.Mean,
                ContextSize = 2048u,
                Threads = _threads,
                Embeddings = true,
            };

            // If loading throws, finally still releases the lock and _embedder stays null, so the
            // next call retries the load.
            _weights = LLamaWeights.LoadFromFile(modelParams);
            _embedder = new LLamaEmbedder(_weights, modelParams);
            return _embedder;
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// The embedder is disposed before the weights it was built from. Either may be null if no load
    /// ever happened.
    /// </summary>
    public void Dispose()
    {
        _embedder?.Dispose();
        _weights?.Dispose();
        _loadLock.Dispose();
    }
}
