/*
 * Exposes where the embedding model file is expected and whether it is there.
 */
namespace Sollato.Core.Embeddings;

/// <summary>
/// embeddingモデルの有無を判定する。
/// </summary>
public interface IEmbeddingModelLocator
{
    string ExpectedModelPath { get; }

    bool IsModelAvailable { get; }
}
