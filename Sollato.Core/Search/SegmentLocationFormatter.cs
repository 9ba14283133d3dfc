/*
 * Turns a segment's JSON metadata into a short Japanese location label, checking keys in a fixed
 * priority: sheet name, then slide with notes marked, then page, then a millisecond time range.
 * Null or blank text, malformed JSON, or none of these keys gives null.
 */
using System.Text.Json;

namespace Sollato.Core.Search;

public static class SegmentLocationFormatter
{
    public static string? Format(string? metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(metadataJson);
            var root = document.RootElement;

            if (root.TryGetProperty("sheetName", out var sheetName))
            {
                return $"シート: {sheetName.GetString()}";
            }

            if (root.TryGetProperty("slide", out var slide))
            {
                // The notes marker is added only when "part" is exactly the string "notes".
                if (root.TryGetProperty("part", out var part) && part.GetString() == "notes")
                {
                    return $"スライド {slide.GetInt32()}(ノート)";
                }

                return $"スライド {slide.GetInt32()}";
            }

            if (root.TryGetProperty("page", out var page))
            {
                return $"{page.GetInt32()}ページ目";
            }

            if (root.TryGetProperty("startMs", out var startMs))
            {
                // Times under an hour print as mm:ss and longer ones as h:mm:ss, so startMs 65000
                // and endMs 3725000 give "01:05〜1:02:05".
                var start = FormatTimestamp(TimeSpan.FromMilliseconds(startMs.GetInt64()));
                if (root.TryGetProperty("endMs", out var endMs))
                {
                    var end = FormatTimestamp(TimeSpan.FromMilliseconds(endMs.GetInt64()));
                    return $"{start}〜{end}";
                }

                return start;
            }

            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string FormatTimestamp(TimeSpan time)
    {
        return time.ToString(time.Hours > 0 ? @"h\:mm\:ss" : @"mm\:ss");
    }
}
