/*
 * Cuts text into sentence spans in one pass, closing a span at each full-width terminator, at each
 * newline and at the end of the text; spans index into the original string, so nothing is copied.
 */
namespace Sollato.Core.Search;

/// <summary>
/// <c>。!?</c> と改行を区切りに、プレーンテキストを文ごとの <see cref="SentenceSpan"/> 列へ分割する。
/// 正規化済みテキストは段単位で改行が保持されているため、改行も区切りに含める。
/// 区切り文字は原文のまま残し、境界より後ろの空白はスパンに含めない。
/// </summary>
public static class JapaneseSentenceSplitter
{
    private static readonly char[] SentenceTerminators = ['。', '！', '？'];

    public static IReadOnlyList<SentenceSpan> SplitToSpans(string text)
    {
        var spans = new List<SentenceSpan>();
        var start = 0;

        for (var i = 0; i < text.Length; i++)
        {
            if (Array.IndexOf(SentenceTerminators, text[i]) >= 0)
            {
                // The terminator stays inside its span: "晴れ。\n 雨" yields (0,3), nothing for the
                // empty newline segment, then (5,1) once the space is skipped.
                AddIfNonWhitespace(spans, text, start, i + 1);
                start = i + 1;
            }
            else if (text[i] == '\n')
            {
                AddIfNonWhitespace(spans, text, start, i);
                start = i + 1;
            }
        }

        AddIfNonWhitespace(spans, text, start, text.Length);
        return spans;
    }

    /// <summary>
    /// Only leading whitespace is skipped, so a trailing '\r' before a newline stays in the span;
    /// empty or all-whitespace segments add nothing, and empty text gives an empty list.
    /// </summary>
    private static void AddIfNonWhitespace(List<SentenceSpan> spans, string text, int start, int end)
    {
        var trimmedStart = start;
        while (trimmedStart < end && char.IsWhiteSpace(text[trimmedStart]))
        {
            trimmedStart++;
        }

        if (trimmedStart < end)
        {
            spans.Add(new SentenceSpan(trimmedStart, end - trimmedStart));
        }
    }
}
