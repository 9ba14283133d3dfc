using Sollato.Core.Embeddings;
using Sollato.Core.Indexing;
using Sollato.Core.Models;
using Sollato.Core.Settings;
using Sollato.Core.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Sollato.Core.Search;

/// <summary>
/// キーワード検索と意味検索を統合するサービス。
/// </summary>
public sealed class HybridSearchService : ISearchService
{
    /// <summary>
    /// Reciprocal rank fusion constant: a document at zero-based rank r in one list adds 1/(60 + r
    /// + 1), so rank 0 adds 1/61 and rank 9 adds 1/70, which keeps top ranks from dominating.
    /// </summary>
    private const int RrfK = 60;
    /// <summary>
    /// Maximum number of hits taken from each source before fusion or paging, so page windows and
    /// total counts never reach beyond this pool per source.
    /// </summary>
    private const int CandidatePoolSize = 200;

    private readonly FtsSearchService _keywordSearch;
    private readonly IEmbeddingService _embeddingService;
    private readonly IVectorSearchService _vectorSearchService;
    private readonly ISqliteConnectionFactory _connectionFactory;
    /// <summary>
    /// Optional; when absent the Standard semantic relevance level is used for the cutoff.
    /// </summary>
    private readonly ISettingsService? _settingsService;
    private readonly ILogger<HybridSearchService>? _logger;

    public HybridSearchService(
        FtsSearchService keywordSearch,
        IEmbeddingService embeddingService,
        IVectorSearchService vectorSearchService,
        ISqliteConnectionFactory connectionFactory,
        ISettingsService? settingsService = null,
        ILogger<HybridSearchService>? logger = null)
    {
        _keywordSearch = keywordSearch;
        _embeddingService = embeddingService;
        _vectorSearchService = vectorSearchService;
        _connectionFactory = connectionFactory;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Blank query text returns an empty page without calling any backend; Keyword mode delegates
    /// unchanged, and an unrecognised mode throws.
    /// </summary>
    public async Task<SearchPageResult> SearchAsync(SearchQuery query, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query.Text))
        {
            return new SearchPageResult(Array.Empty<SearchResultItem>(), 0);
        }

        return query.Mode switch
        {
            SearchMode.Keyword => await _keywordSearch.SearchAsync(query, cancellationToken),
            SearchMode.Semantic => await SearchSemanticAsync(query, cancellationToken),
            SearchMode.Hybrid => await SearchHybridAsync(query, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(query), query.Mode, "未知の検索モードです。")
        };
    }

    /// <summary>
    /// Paging runs in memory over the already cut-off candidate list, so totalCount is the
    /// candidate count after the relevance cutoff; PageIndex 2 with PageSize 10 skips 20 and takes
    /// 10.
    /// </summary>
    private async Task<SearchPageResult> SearchSemanticAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        var candidates = await GetSemanticCandidatesAsync(query, cancellationToken);
        var totalCount = candidates.Count;
        var items = candidates
            .Skip(query.PageIndex * query.PageSize)
            .Take(query.PageSize)
            .Select(c => c.ToSearchResultItem(query.Text))
            .ToList();

        return new SearchPageResult(items, totalCount);
    }

    private async Task<SearchPageResult> SearchHybridAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        // Keyword results are always requested from page 0 with the full pool, because fusion
        // needs the top ranks regardless of the requested page; paging is applied only after
        // fusion.
        var keywordTask = _keywordSearch.SearchAsync(query with { PageIndex = 0, PageSize = CandidatePoolSize }, cancellationToken);
        var semanticTask = GetSemanticCandidatesForHybridAsync(query, cancellationToken);

        // Both tasks are started before this await so they run concurrently; afterwards .Result
        // does not block, and a fault in either task rethrows here.
        await Task.WhenAll(keywordTask, semanticTask);

        var kw = keywordTask.Result.Items;
        var sem = semanticTask.Result;

        var fused = new Dictionary<long, (SearchResultItem Item, double Score)>();

        for (var i = 0; i < kw.Count; i++)
        {
            // The rank passed is the zero-based position in the keyword list.
            AddRrfContribution(fused, kw[i].DocId, kw[i], i);
        }

        for (var i = 0; i < sem.Count; i++)
        {
            var candidate = sem[i];
            // If the keyword pass already added this document, this item is discarded and only its
            // RRF score is added.
            AddRrfContribution(fused, candidate.DocId, candidate.ToSearchResultItem(query.Text), i);
        }

        // A document at rank 0 in both lists scores 2/61 ≈ 0.0328, higher than any single-list
        // document, whose maximum is 1/61 ≈ 0.0164.
        var ranked = fused.Values
            .OrderByDescending(f => f.Score)
            .Select(f => f.Item)
            .ToList();

        var totalCount = ranked.Count;
        var pageItems = ranked
            .Skip(query.PageIndex * query.PageSize)
            .Take(query.PageSize)
            .ToList();

        return new SearchPageResult(pageItems, totalCount);
    }

    /// <summary>
    /// The first item stored for a document is kept; later calls only add to its score, so keyword
    /// items win over semantic items for the same document.
    /// </summary>
    private static void AddRrfContribution(
        Dictionary<long, (SearchResultItem Item, double Score)> fused,
        long docId,
        SearchResultItem item,
        int rank)
    {
        var rrfScore = 1.0 / (RrfK + rank + 1);
        if (fused.TryGetValue(docId, out var existing))
        {
            fused[docId] = (existing.Item, existing.Score + rrfScore);
        }
        else
        {
            fused[docId] = (item, rrfScore);
        }
    }

    /// <summary>
    /// Only InvalidOperationException is treated as semantic search being unavailable; the empty
    /// list lets hybrid ranking proceed on keyword ranks alone, while other exceptions still
    /// propagate.
    /// </summary>
    private async Task<List<SemanticCandidate>> GetSemanticCandidatesForHybridAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        try { return await GetSemanticCandidatesAsync(query, cancellationToken); }
        catch (InvalidOperationException ex)
        {
            _logger?.LogWarning(ex, "意味検索が利用できないため、Hybridモードはキーワード検索のみで実行します。");
            return new List<SemanticCandidate>();
        }
    }

    /// <summary>
    /// Embeds the query, fetches the nearest segments, loads their filtered document metadata,
    /// keeps one candidate per document, sorts by score and applies the relevance cutoff.
    /// </summary>
    private async Task<List<SemanticCandidate>> GetSemanticCandidatesAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        // Filename-only scope yields no semantic candidates, so hybrid search in that scope ranks
        // keyword results only.
        if (query.Scope == SearchScope.FilenameOnly)
        {
            return new List<SemanticCandidate>();
        }

        var embedding = await _embeddingService.GetEmbeddingAsync(query.Text, cancellationToken);
        var vectorHits = await _vectorSearchService.SearchAsync(embedding, CandidatePoolSize, cancellationToken);
        // With no hits the database connection is never opened.
        if (vectorHits.Count == 0)
        {
            return new List<SemanticCandidate>();
        }

        using var connection = _connectionFactory.OpenConnection();
        var segmentIds = vectorHits.Select(h => h.SegmentId).ToList();
        // Segments whose documents fail the status, kind or date filters are missing from this map
        // and are skipped in the loop below.
        var metadata = LoadSegmentMetadata(connection, segmentIds, query);

        var candidates = new Dictionary<long, SemanticCandidate>();
        // The first hit seen for a document supplies its text and score; later segments of the
        // same document are dropped.
        foreach (var hit in vectorHits)
        {
            if (!metadata.TryGetValue(hit.SegmentId, out var seg))
            {
                continue;
            }

            if (candidates.ContainsKey(seg.DocId))
            {
                continue;
            }

            candidates[seg.DocId] = new SemanticCandidate(
                seg.DocId,
                seg.SourcePath,
                seg.Kind,
                seg.MTime,
                seg.Text,
                seg.MetadataJson,
                hit.Score);
        }

        // Re-sorted by score because dictionary enumeration order carries no ranking.
        var scored = candidates.Values
            .OrderByDescending(c => c.Score)
            .ToList();

        var level = _settingsService?.Current.SemanticRelevanceLevel ?? SemanticRelevanceLevel.Standard;
        var thresholds = SemanticResultRanker.ResolveThresholds(level);
        // The cutoff receives scores in descending order and returns how many leading candidates
        // to keep.
        var cutoffCount = SemanticResultRanker.DetermineCutoffCount(scored.Select(c => c.Score).ToList(), thresholds);

        return scored.Take(cutoffCount).ToList();
    }

    /// <summary>
    /// Returns a map keyed by segment id; segments that do not match the query filters are absent.
    /// </summary>
    private static Dictionary<long, SegmentMetadata> LoadSegmentMetadata(
        SqliteConnection connection,
        IReadOnlyList<long> segmentIds,
        SearchQuery query)
    {
        var result = new Dictionary<long, SegmentMetadata>();
        // Guards against emitting "IN ()", which is not valid SQL.
        if (segmentIds.Count == 0)
        {
            return result;
        }

        using var command = connection.CreateCommand();
        // One placeholder per id, e.g. three ids give "$id0,$id1,$id2"; the names must match the
        // parameters bound below.
        var idList = string.Join(",", segmentIds.Select((_, i) => $"$id{i}"));
        // BuildFilterSql appends clauses after the status condition, and each placeholder it emits
        // is bound only when the matching filter has a value.
        command.CommandText = $"""
            SELECT s.segment_id, s.doc_id, d.source_path, d.kind, d.mtime_utc, s.text, s.metadata_json
            FROM segments s
            JOIN documents d ON d.doc_id = s.doc_id
            WHERE s.segment_id IN ({idList}) AND d.status = $indexed{BuildFilterSql(query)};
            """;

        for (var i = 0; i < segmentIds.Count; i++)
        {
            command.Parameters.AddWithValue($"$id{i}", segmentIds[i]);
        }

        // Document status is stored as its integer value.
        command.Parameters.AddWithValue("$indexed", (int)DocumentStatus.Indexed);

        if (query.KindFilter.HasValue)
        {
            command.Parameters.AddWithValue("$kind", (int)query.KindFilter.Value);
        }

        if (query.ModifiedAfterUtc.HasValue)
        {
            // The cutoff is bound as a round-trip UTC string and compared textually with
            // mtime_utc, so ordering holds for values stored in that same format.
            command.Parameters.AddWithValue("$modifiedAfter", query.ModifiedAfterUtc.Value.UtcDateTime.ToString("O"));
        }

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var segmentId = reader.GetInt64(0);
            result[segmentId] = new SegmentMetadata(
                DocId: reader.GetInt64(1),
                SourcePath: reader.GetString(2),
                Kind: (DocumentKind)reader.GetInt32(3),
                MTime: DateTimeOffset.Parse(reader.GetString(4)),
                Text: reader.GetString(5),
                MetadataJson: reader.IsDBNull(6) ? null : reader.GetString(6));
        }

        return result;
    }

    /// <summary>
    /// Emits only fixed clause text and placeholder names, never values; with neither filter set it
    /// returns an empty string.
    /// </summary>
    private static string BuildFilterSql(SearchQuery query)
    {
        var clauses = "";
        if (query.KindFilter.HasValue)
        {
            clauses += " AND d.kind = $kind";
        }

        if (query.ModifiedAfterUtc.HasValue)
        {
            clauses += " AND d.mtime_utc >= $modifiedAfter";
        }

        return clauses;
    }

    /// <summary>
    /// One joined segment and document row as read by LoadSegmentMetadata.
    /// </summary>
    private sealed record SegmentMetadata(
        long DocId,
        string SourcePath,
        DocumentKind Kind,
        DateTimeOffset MTime,
        string Text,
        string? MetadataJson);

    /// <summary>
    /// Score is the vector score of the document's first accepted segment.
    /// </summary>
    private sealed record SemanticCandidate(
        long DocId,
        string SourcePath,
        DocumentKind Kind,
        DateTimeOffset MTime,
        string Text,
        string? MetadataJson,
        float Score)
    {
        public SearchResultItem ToSearchResultItem(string queryText)
        {
            // A null separator array splits on whitespace, so each word of the query becomes a
            // highlight term.
            var terms = queryText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var snippet = SnippetBuilder.BuildSnippet(Text, terms, 20, "[", "]", "...");
            // With no term found in the text, the snippet falls back to the first 80 characters,
            // and HasLiteralMatch becomes false.
            var snippetText = snippet ?? Text.Substring(0, Math.Min(80, Text.Length));
            // The preview uses a wider window with the same markers, falling back to the full
            // segment text when no term is found.
            var previewText = SnippetBuilder.BuildSnippet(Text, terms, 250, "[", "]", "...") ?? Text;
            // The location label is derived only from the segment's metadata JSON, which may be
            // null.
            var location = SegmentLocationFormatter.Format(MetadataJson);

            return new SearchResultItem(
                DocId,
                SourcePath,
                Kind,
                MTime,
                snippetText,
                previewText,
                location,
                HasLiteralMatch: snippet != null);
        }
    }
}
