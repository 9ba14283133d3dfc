/*
 * Scores each sentence against the query by cosine similarity of embeddings and brackets the
 * closest ones. The splitter supplies the spans; the embedding service is called once for the
 * query and then once per sentence in sequence; the result is rebuilt from the original text.
 */
using Sollato.Core.Embeddings;

namespace Sollato.Core.Search;

/// <summary>
/// 検索クエリとの意味的類似度に基づき、本文中の意味上の関連箇所を特定して
/// 角括弧 <c>[…]</c> で装飾した文字列を返す（単語単位ではなく文単位でハイライトする）。
/// </summary>
public sealed class SemanticHighlightService : ISemanticHighlightService
{
    /// <summary>
    /// A sentence qualifies only if it scores at least MinScoreThreshold and lies within
    /// TopScoreGapThreshold of the best score; at most MaxHighlightedSentences are bracketed.
    /// </summary>
    private const double MinScoreThreshold = 0.5;
    private const double TopScoreGapThreshold = 0.15;
    private const int MaxHighlightedSentences = 2;
    private readonly IEmbeddingService _embeddingService;

    public SemanticHighlightService(IEmbeddingService embeddingService)
    {
        _embeddingService = embeddingService;
    }

    public async Task<string> HighlightAsync(
        string plainText,
        string query,
        CancellationToken cancellationToken = default)
    {
        var spans = JapaneseSentenceSplitter.SplitToSpans(plainText);
        // With zero or one sentence nothing can stand out, so the text comes back before any
        // embedding call.
        if (spans.Count <= 1)
        {
            return plainText;
        }

        var queryVector = await _embeddingService.GetEmbeddingAsync(query, cancellationToken);
        var scores = new double[spans.Count];
        for (var i = 0; i < spans.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sentence = plainText[spans[i].Start..spans[i].End];
            var sentenceVector = await _embeddingService.GetEmbeddingAsync(sentence, cancellationToken);
            scores[i] = CosineSimilarity(queryVector, sentenceVector);
        }

        var topScore = scores.Max();
        if (topScore < MinScoreThreshold)
        {
            return plainText;
        }

        // With scores 0.72, 0.60 and 0.55 the top is 0.72; 0.60 is 0.12 below and kept, 0.55 is
        // 0.17 below and dropped, so two sentences are bracketed.
        var highlightIndices = Enumerable.Range(0, spans.Count)
            .Where(i => scores[i] >= MinScoreThreshold && topScore - scores[i] <= TopScoreGapThreshold)
            .OrderByDescending(i => scores[i])
            .Take(MaxHighlightedSentences)
            .ToHashSet();

        return BuildMarkedUpText(plainText, spans, highlightIndices);
    }

    private static string BuildMarkedUpText(
        string plainText,
        IReadOnlyList<SentenceSpan> spans,
        HashSet<int> highlightIndices)
    {
        var builder = new System.Text.StringBuilder();
        var copiedUpTo = 0;
        for (var i = 0; i < spans.Count; i++)
        {
            var span = spans[i];
            // Copies what lies between the previous span and this one, such as newlines and
            // skipped spaces, so the output differs from the input only by the added brackets.
            builder.Append(plainText, copiedUpTo, span.Start - copiedUpTo);
            var sentence = plainText[span.Start..span.End];
            if (highlightIndices.Contains(i))
            {
                builder.Append('[').Append(sentence).Append(']');
            }
            else
            {
                builder.Append(sentence);
            }
            copiedUpTo = span.End;
        }
        builder.Append(plainText, copiedUpTo, plainText.Length - copiedUpTo);
        return builder.ToString();
    }

    private static double CosineSimilarity(float[] a, float[] b)
    {
        var dot = 0d;
        var normA = 0d;
        var normB = 0d;
        for (var i = 0; i < a.Length; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }

        // The small constant keeps a zero vector from dividing by zero, giving 0 instead.
        return dot / (Math.Sqrt(normA) * Math.Sqrt(normB) + 1e-9);
    }
}
