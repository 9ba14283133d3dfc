/*
 * Job states. The embedding and transcription queue counts leave out Cancelled.
 */
namespace Sollato.Core.Indexing;

public enum JobStatus
{
    Pending,
    Running,
    Succeeded,
    Failed,
    Cancelled,
}
