using System.Text.Json;
using Sollato.Core.Transcription;

namespace Sollato.Core.Indexing.Extractors;

/// <summary>
/// Transcribes an audio or video file; each transcript segment becomes one Segment whose metadata
/// holds its start and end time in milliseconds.
/// </summary>
public sealed class AudioVideoContentExtractor : IContentExtractor
{
    private readonly ITranscriptionService _transcriptionService;

    public AudioVideoContentExtractor(ITranscriptionService transcriptionService)
    {
        _transcriptionService = transcriptionService;
    }

    public DocumentKind SupportedKind => DocumentKind.AudioVideo;

    public async Task<IndexableDocument> ExtractAsync(IndexJob job, CancellationToken cancellationToken = default)
    {
        var transcript = await _transcriptionService.TranscribeAsync(job.SourcePath, cancellationToken);

        // Offsets point into the segment texts joined by newlines.
        var segments = new List<Segment>(transcript.Segments.Count);
        var offset = 0;
        foreach (var part in transcript.Segments)
        {
            var metadata = JsonSerializer.Serialize(new
            {
                startMs = (long)part.Start.TotalMilliseconds,
                endMs = (long)part.End.TotalMilliseconds,
            });
            segments.Add(new Segment(segments.Count, offset, offset + part.Text.Length, part.Text, MetadataJson: metadata));
            offset += part.Text.Length + 1;
        }

        return IndexableDocument.FromFile(job, segments);
    }
}
