/*
 * Reports the expected transcription model path and whether the model is present.
 */
namespace Sollato.Core.Transcription;

public interface ITranscriptionModelLocator
{
    string ExpectedModelPath { get; }

    bool IsModelAvailable { get; }
}
