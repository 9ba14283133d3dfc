/*
 * One timed piece of transcribed text; start, end and text are all required at creation.
 */
namespace Sollato.Core.Transcription;

public sealed class TranscriptSegment
{
    public required TimeSpan Start { get; init; }
    public required TimeSpan End { get; init; }
    public required string Text { get; init; }
}
