/*
 * Records passed between the job queue and its callers, plus a transcript that collects timed text
 * segments.
 */
namespace Sollato.Core.Transcription;

/// <summary>
/// AttemptCount is read from the row when the job is claimed, so it counts only the failures before
/// this run.
/// </summary>
public sealed record TranscriptionJob(long JobId, string SourcePath, int AttemptCount);

public sealed record FailedTranscriptionJob(string SourcePath, string? ErrorMessage, DateTime? FinishedAtUtc);

public sealed class Transcript
{
    private readonly List<TranscriptSegment> _segments = [];
    public IReadOnlyList<TranscriptSegment> Segments => _segments;

    public void AddSegment(TimeSpan start, TimeSpan end, string text)
    {
        // Segments are appended in call order, with no sorting and no check of start against end.
        _segments.Add(new TranscriptSegment { Start = start, End = end, Text = text });
    }
}

public sealed record TranscriptionJobProgressEventArgs(
    long JobId,
    string SourcePath,
    bool Succeeded,
    int PendingCount,
    int RunningCount,
    int SucceededCount,
    int FailedCount);
