namespace Sollato.Core.Indexing.Extractors;

/// <summary>
/// Splits extracted text into Segments of whole lines up to a bounded length; a single line longer
/// than that is cut.
/// </summary>
public static class TextSegmenter
{
    public const int MaxSegmentLength = 1000;

    /// <summary>
    /// Appends the segments of text to the list, numbering them after those already there.
    /// Offsets are baseOffset plus the character position in text; empty text adds nothing.
    /// </summary>
    public static void Append(List<Segment> segments, string text, int baseOffset = 0, string? metadataJson = null)
    {
        var start = 0;
        var position = 0;
        while (position < text.Length)
        {
            var newline = text.IndexOf('\n', position);
            var lineEnd = newline < 0 ? text.Length : newline + 1;
            if (lineEnd - start > MaxSegmentLength)
            {
                // The lines gathered so far fit, so they close the segment before this line.
                if (position > start)
                {
                    Add(segments, text, start, position, baseOffset, metadataJson);
                    start = position;
                }

                while (lineEnd - start > MaxSegmentLength)
                {
                    // A cut never separates a surrogate pair.
                    var cut = start + MaxSegmentLength;
                    if (char.IsHighSurrogate(text[cut - 1]))
                    {
                        cut--;
                    }

                    Add(segments, text, start, cut, baseOffset, metadataJson);
                    start = cut;
                }
            }

            position = lineEnd;
        }

        if (position > start)
        {
            Add(segments, text, start, position, baseOffset, metadataJson);
        }
    }

    private static void Add(List<Segment> segments, string text, int start, int end, int baseOffset, string? metadataJson)
    {
        segments.Add(new Segment(segments.Count, baseOffset + start, baseOffset + end, text[start..end], MetadataJson: metadataJson));
    }
}
