/*
 * Produces a preview around the earliest case-insensitive match of any term, wraps every term
 * occurrence in that window in marks, and adds ellipses where text was cut. BuildSnippet takes the
 * match from FindEarliestMatch and widens the window's end so a straddling term is not split. It
 * then passes the window to HighlightAllOccurrences.
 */
namespace Sollato.Core.Search;

/// <summary>
/// Builds a short plain-text preview from raw text, windowed around the first
/// occurrence of any matched term, with optional highlight markers around each
/// matched term inside the window.
/// </summary>
public static class SnippetBuilder
{
    public static string? BuildSnippet(
        string? rawText,
        IReadOnlyList<string> terms,
        int contextChars = 20,
        string preMark = "[",
        string postMark = "]",
        string ellipsis = "...")
    {
        // Null or empty text, or an empty term list, yields null rather than an empty string. Text
        // where no term occurs also yields null.
        if (string.IsNullOrEmpty(rawText) || terms.Count == 0)
        {
            return null;
        }

        var earliest = FindEarliestMatch(rawText, terms);
        if (earliest is null)
        {
            return null;
        }

        var (matchIndex, matchLength) = earliest.Value;
        // The window spans contextChars on each side of the match start, clamped to the text. A
        // match at 50 in 100 characters with the default 20 gives 30 to 70.
        var windowStart = Math.Max(0, matchIndex - contextChars);
        var windowEnd = Math.Min(rawText.Length, matchIndex + contextChars);

        foreach (var term in terms)
        {
            // Only each term's first occurrence at or after windowStart is checked. If it starts
            // inside the window but runs past its end, the end moves to cover it, so a
            // five-character term at 68 moves the end from 70 to 73.
            var termIndex = rawText.IndexOf(term, windowStart, StringComparison.OrdinalIgnoreCase);
            if (termIndex >= 0 && termIndex < windowEnd && termIndex + term.Length > windowEnd)
            {
                windowEnd = Math.Min(rawText.Length, termIndex + term.Length);
            }
        }

        var window = rawText[windowStart..windowEnd];
        var highlighted = HighlightAllOccurrences(window, terms, preMark, postMark);
        var leadingEllipsis = windowStart > 0 ? ellipsis : string.Empty;
        var trailingEllipsis = windowEnd < rawText.Length ? ellipsis : string.Empty;

        return leadingEllipsis + highlighted + trailingEllipsis;
    }

    private static (int Index, int Length)? FindEarliestMatch(string rawText, IReadOnlyList<string> terms)
    {
        (int Index, int Length)? earliest = null;

        foreach (var term in terms)
        {
            if (string.IsNullOrEmpty(term))
            {
                continue;
            }

            var index = rawText.IndexOf(term, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                continue;
            }

            if (earliest is null || index < earliest.Value.Index)
            {
                earliest = (index, term.Length);
            }
        }

        return earliest;
    }

    private static string HighlightAllOccurrences(
        string window,
        IReadOnlyList<string> terms,
        string preMark,
        string postMark)
    {
        var ranges = new List<(int Start, int End)>();

        foreach (var term in terms)
        {
            if (string.IsNullOrEmpty(term))
            {
                continue;
            }

            var searchStart = 0;
            // Matches do not overlap within one term, but ranges from different terms may overlap
            // or nest; those are merged below.
            while (searchStart <= window.Length - term.Length)
            {
                var match = window.IndexOf(term, searchStart, StringComparison.OrdinalIgnoreCase);
                if (match < 0)
                {
                    break;
                }

                ranges.Add((match, match + term.Length));
                searchStart = match + term.Length;
            }
        }

        if (ranges.Count == 0)
        {
            return window;
        }

        // Sorting by descending start lets the merge compare each range only with the last kept
        // one. It also lets marks be inserted right to left, so earlier offsets stay valid.
        ranges.Sort((a, b) => b.Start.CompareTo(a.Start));

        // Ranges that overlap or nest are merged into one, so a mark never lands inside another
        // range and shifts its offsets.
        var merged = new List<(int Start, int End)>();
        foreach (var (start, end) in ranges)
        {
            if (merged.Count > 0 && end > merged[^1].Start)
            {
                // In "cat catalog" with terms cat and catalog, ranges (4,7) and (4,11) merge into
                // (4,11), while (0,3) stays separate, giving "[cat] [catalog]".
                merged[^1] = (start, Math.Max(end, merged[^1].End));
            }
            else
            {
                merged.Add((start, end));
            }
        }

        var builder = window;
        foreach (var (start, end) in merged)
        {
            // The post mark goes in first because inserting at end leaves start unchanged.
            // Inserting the pre mark first would shift end to the right.
            builder = builder[..end] + postMark + builder[end..];
            builder = builder[..start] + preMark + builder[start..];
        }

        return builder;
    }
}
