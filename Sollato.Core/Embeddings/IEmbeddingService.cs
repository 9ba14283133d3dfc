/*
 * Turns text into a float vector and exposes the model name and dimension it reports.
 */
namespace Sollato.Core.Embeddings;

public interface IEmbeddingService
{
    string ModelName { get; }

    int Dimension { get; }

    /// <summary>
    /// テキストから embedding ベクトルを内部生成。
    /// </summary>
    Task<float[]> GetEmbeddingAsync(
        string text,
        CancellationToken cancellationToken = default);
}
