/*
 * Reports where the embedding model file is expected, a path taken once from the app paths, and
 * checks on every read whether that file exists.
 */
using Sollato.Core.Services;

namespace Sollato.Core.Embeddings;

public sealed class EmbeddingModelLocator : IEmbeddingModelLocator
{
    public EmbeddingModelLocator(IAppPaths appPaths)
    {
        ExpectedModelPath = appPaths.EmbeddingModelFilePath;
    }

    public string ExpectedModelPath { get; }

    public bool IsModelAvailable => File.Exists(ExpectedModelPath);
}
