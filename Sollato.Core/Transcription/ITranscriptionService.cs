/*
 * Transcribes the file at a source path into a Transcript.
 */
namespace Sollato.Core.Transcription;

public interface ITranscriptionService
{
    Task<Transcript> TranscribeAsync(
        string sourcePath,
        CancellationToken cancellationToken = default);
}
