/*
 * Reports where the transcription model file should be and whether a file exists at that path.
 */
using Sollato.Core.Services;

namespace Sollato.Core.Transcription;

public sealed class TranscriptionModelLocator : ITranscriptionModelLocator
{
    public TranscriptionModelLocator(IAppPaths appPaths)
    {
        ExpectedModelPath = appPaths.TranscriptionModelFilePath;
    }

    public string ExpectedModelPath { get; }

    /// <summary>
    /// The path is fixed when the object is built, but the file check runs again on every read.
    /// </summary>
    public bool IsModelAvailable => File.Exists(ExpectedModelPath);
}
