/*
 * Searches indexed documents through SQLite full-text tables and returns one page of results
 * ordered in three tiers. SearchAsync opens a single connection and, depending on scope, runs up
 * to three queries: one against documents_fts (treated as filename hits), one against
 * segment_labels_fts (sheet-name hits) and one against segments_fts (content hits). All three
 * queries share the same filter SQL and parameter set. MergeByTier then keeps each document once,
 * in the first tier that lists it. It builds snippets through SnippetBuilder and, for
 * filename-only hits, loads the document's first segment. Paging is applied in memory after the
 * full merge, so the total count covers every tier.
 */
using System.Data.Common;
using Sollato.Core.Indexing;
using Sollato.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Sollato.Core.Search;

public sealed class FtsSearchService : ISearchService
{
    /// <summary>
    /// Each search opens its own connection from this factory and disposes it before returning.
    /// </summary>
    private readonly ISqliteConnectionFactory _connectionFactory;

    public FtsSearchService(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task.
    /// </summary>
    public Task<SearchPageResult> SearchAsync(
        SearchQuery query,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only text returns an empty page with a total of 0, without opening a
        // connection.
        if (string.IsNullOrWhiteSpace(query.Text))
        {
            return Task.FromResult(new SearchPageResult(Array.Empty<SearchResultItem>(), 0));
        }

        var matchExpression = BigramTextEncoder.BuildMatchExpression(query.Text);
        // A null separator splits on whitespace, so "foo  bar" gives ["foo", "bar"]. These terms
        // are used only for snippet highlighting, while matchExpression drives the FTS queries.
        var terms = query.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        using var connection = _connectionFactory.OpenConnection();

        // ContentOnly skips the filename query. FilenameOnly skips both the sheet-name and content
        // queries, so only tier 1 can produce results.
        var filenameMatches = query.Scope == SearchScope.ContentOnly
            ? new List<FilenameMatch>()
            : QueryFilenameMatches(connection, matchExpression, query);

        var sheetNameMatches = query.Scope == SearchScope.FilenameOnly
            ? new List<SheetNameMatch>()
            : QuerySheetNameMatches(connection, matchExpression, query);

        var contentMatches = query.Scope == SearchScope.FilenameOnly
            ? new List<ContentMatch>()
            : QueryAllContentMatches(connection, matchExpression, query);

        var results = MergeByTier(connection, filenameMatches, sheetNameMatches, contentMatches, terms);

        // Paging runs over the fully merged list. For example, PageIndex 2 with PageSize 20 skips
        // 40 items and returns items 41 to 60.
        var paged = results
            .Skip(query.PageIndex * query.PageSize)
            .Take(query.PageSize)
            .ToList();

        // The total is the merged count before paging, which lets callers compute how many pages
        // exist.
        return Task.FromResult(new SearchPageResult(paged, results.Count));
    }

    private static List<FilenameMatch> QueryFilenameMatches(
        SqliteConnection connection,
        string matchExpression,
        SearchQuery query)
    {
        using var command = connection.CreateCommand();
        // documents_fts rowids are joined to documents.doc_id. The filter fragment is appended
        // after the WHERE clause and relies on the alias d.
        command.CommandText = """
        SELECT d.doc_id, d.source_path, d.kind, d.mtime_utc
        FROM documents_fts
        JOIN documents d ON d.doc_id = documents_fts.rowid
        WHERE documents_fts MATCH $query AND d.status = $indexed
        """ + " " + BuildFilterSql(query) + ";";

        AddParameters(command, matchExpression, query);

        var results = new List<FilenameMatch>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new FilenameMatch(
                DocId: reader.GetInt64(0),
                SourcePath: reader.GetString(1),
                Kind: (DocumentKind)reader.GetInt32(2),
                MTime: DateTimeOffset.Parse(reader.GetString(3))));
        }

        return results;
    }

    /// <summary>
    /// In SQLite, GROUP BY doc_id without an aggregate yields one row per document. Its text and
    /// metadata columns come from one of that document's matching segments.
    /// </summary>
    private static List<SheetNameMatch> QuerySheetNameMatches(
        SqliteConnection connection,
        string matchExpression,
        SearchQuery query)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT doc_id, source_path, kind, mtime_utc, text, metadata_json
        FROM (
            SELECT d.doc_id AS doc_id, d.source_path AS source_path, d.kind AS kind,
                   d.mtime_utc AS mtime_utc, s.text AS text, s.metadata_json AS metadata_json
            FROM segment_labels_fts
            JOIN segments s ON s.segment_id = segment_labels_fts.rowid
            JOIN documents d ON d.doc_id = s.doc_id
            WHERE segment_labels_fts MATCH $query AND d.status = $indexed
        """ + " " + BuildFilterSql(query) + "\n)\nGROUP BY doc_id;";

        AddParameters(command, matchExpression, query);

        var results = new List<SheetNameMatch>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new SheetNameMatch(
                DocId: reader.GetInt64(0),
                SourcePath: reader.GetString(1),
                Kind: (DocumentKind)reader.GetInt32(2),
                MTime: DateTimeOffset.Parse(reader.GetString(3)),
                SegmentText: reader.GetString(4),
                MetadataJson: reader.IsDBNull(5) ? null : reader.GetString(5)));
        }

        return results;
    }

    private static List<ContentMatch> QueryAllContentMatches(
        SqliteConnection connection,
        string matchExpression,
        SearchQuery query)
    {
        using var command = connection.CreateCommand();
        // MIN(rank) as the single aggregate makes SQLite take the bare columns from the row
        // holding the minimum. bm25 scores better matches lower, so each document carries its best
        // segment's text, and ORDER BY best_rank puts the strongest documents first. LIMIT -1 sets
        // no row limit.
        command.CommandText = """
        SELECT doc_id, source_path, kind, mtime_utc, text, metadata_json, MIN(rank) AS best_rank
        FROM (
            SELECT d.doc_id AS doc_id, d.source_path AS source_path, d.kind AS kind,
                   d.mtime_utc AS mtime_utc, s.text AS text, s.metadata_json AS metadata_json,
                   bm25(segments_fts) AS rank
            FROM segments_fts
            JOIN segments s ON s.segment_id = segments_fts.rowid
            JOIN documents d ON d.doc_id = s.doc_id
            WHERE segments_fts MATCH $query AND d.status = $indexed
        """ + " " + BuildFilterSql(query) + "\n    LIMIT -1\n)\nGROUP BY doc_id\nORDER BY best_rank;";

        AddParameters(command, matchExpression, query);

        var results = new List<ContentMatch>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new ContentMatch(
                DocId: reader.GetInt64(0),
                SourcePath: reader.GetString(1),
                Kind: (DocumentKind)reader.GetInt32(2),
                MTime: DateTimeOffset.Parse(reader.GetString(3)),
                Text: reader.GetString(4),
                MetadataJson: reader.IsDBNull(5) ? null : reader.GetString(5),
                Rank: reader.GetDouble(6)));
        }

        return results;
    }

    private static List<SearchResultItem> MergeByTier(
        SqliteConnection connection,
        List<FilenameMatch> filenameMatches,
        List<SheetNameMatch> sheetNameMatches,
        List<ContentMatch> contentMatches,
        string[] terms)
    {
        // The content query groups by doc_id, so the keys are unique. ToDictionary would throw if
        // a document appeared twice.
        var contentByDocId = contentMatches.ToDictionary(c => c.DocId);
        // HashSet.Add returns false for a document already placed, which keeps each document in
        // the highest tier that lists it.
        var coveredDocIds = new HashSet<long>();
        var results = new List<SearchResultItem>();

        // Tier 1: filename matches
        foreach (var filenameMatch in filenameMatches)
        {
            if (!coveredDocIds.Add(filenameMatch.DocId))
            {
                continue;
            }

            // A filename hit that also matched content shows the content snippet. Otherwise the
            // first segment is loaded, which costs one extra query per such document.
            if (contentByDocId.TryGetValue(filenameMatch.DocId, out var content))
            {
                results.Add(BuildContentMatchItem(content, terms));
            }
            else
            {
                // This runs after every query reader has been disposed, so the shared connection
                // has no open reader.
                var (firstText, firstMeta) = LoadFirstSegmentText(connection, filenameMatch.DocId);
                results.Add(BuildFallbackMatchItem(
                    filenameMatch.DocId,
                    filenameMatch.SourcePath,
                    filenameMatch.Kind,
                    filenameMatch.MTime,
                    "ファイル名が一致",
                    firstText,
                    firstMeta));
            }
        }

        // Tier 2: sheet name matches
        var sheetResults = new List<SearchResultItem>();
        foreach (var sheetMatch in sheetNameMatches)
        {
            if (!coveredDocIds.Add(sheetMatch.DocId))
            {
                continue;
            }

            // A non-null snippet means the terms appear in the segment text, so the item is built
            // like a content hit with a placeholder Rank of 0. Otherwise the sheet-name label is
            // shown over the segment text.
            var snippet = SnippetBuilder.BuildSnippet(sheetMatch.SegmentText, terms, 20, "[", "]", "...");
            if (snippet is not null)
            {
                sheetResults.Add(BuildContentMatchItem(
                    new ContentMatch(
                        sheetMatch.DocId,
                        sheetMatch.SourcePath,
                        sheetMatch.Kind,
                        sheetMatch.MTime,
                        sheetMatch.SegmentText,
                        sheetMatch.MetadataJson,
                        Rank: 0),
                    terms));
            }
            else
            {
                sheetResults.Add(BuildFallbackMatchItem(
                    sheetMatch.DocId,
                    sheetMatch.SourcePath,
                    sheetMatch.Kind,
                    sheetMatch.MTime,
                    "シート名が一致",
                    sheetMatch.SegmentText,
                    sheetMatch.MetadataJson));
            }
        }
        results.AddRange(sheetResults);

        // Tier 3: content matches
        var contentResults = contentMatches
            .Where(c => coveredDocIds.Add(c.DocId))
            .Select(c => BuildContentMatchItem(c, terms));
        // Content-only documents keep the best_rank order produced by the SQL.
        results.AddRange(contentResults);

        return results;
    }

    private static SearchResultItem BuildContentMatchItem(ContentMatch content, string[] terms)
    {
        // Two snippets are cut from the same text with different size arguments: a short one for
        // the result list and a longer one for the preview.
        var displaySnippet = SnippetBuilder.BuildSnippet(content.Text, terms, 20, "[", "]", "...");
        var previewSnippet = SnippetBuilder.BuildSnippet(content.Text, terms, 250, "[", "]", "...");
        return new SearchResultItem(
            DocId: content.DocId,
            SourcePath: content.SourcePath,
            Kind: content.Kind,
            MTime: content.MTime,
            Snippet: displaySnippet ?? content.Text[..Math.Min(80, content.Text.Length)],
            PreviewText: previewSnippet ?? content.Text,
            LocationLabel: SegmentLocationFormatter.Format(content.MetadataJson),
            HasLiteralMatch: displaySnippet is not null);
    }

    /// <summary>
    /// Builds an item whose match was on a name rather than the text, so HasLiteralMatch is always
    /// true. A null text becomes empty. For a 300-character text, the Snippet holds the label plus
    /// the first 80 characters and the PreviewText holds the label plus the first 250.
    /// </summary>
    private static SearchResultItem BuildFallbackMatchItem(
        long docId,
        string sourcePath,
        DocumentKind kind,
        DateTimeOffset mtime,
        string matchLabel,
        string? firstSegmentText,
        string? metadataJson)
    {
        var text = firstSegmentText ?? string.Empty;
        return new SearchResultItem(
            DocId: docId,
            SourcePath: sourcePath,
            Kind: kind,
            MTime: mtime,
            Snippet: matchLabel + ": " + text[..Math.Min(80, text.Length)],
            PreviewText: matchLabel + "\n\n" + text[..Math.Min(250, text.Length)],
            LocationLabel: SegmentLocationFormatter.Format(metadataJson),
            HasLiteralMatch: true);
    }

    /// <summary>
    /// Picks the segment with the lowest seg_index. It returns (null, null) when the document has
    /// no segments.
    /// </summary>
    private static (string? Text, string? MetadataJson) LoadFirstSegmentText(
        SqliteConnection connection,
        long docId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
        SELECT text, metadata_json FROM segments WHERE doc_id = $docId ORDER BY seg_index LIMIT 1;
        """;
        command.Parameters.AddWithValue("$docId", docId);

        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            return (reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1));
        }

        return (null, null);
    }

    /// <summary>
    /// Each fragment starts with " AND" and uses the documents alias d. The result is empty when no
    /// filter is set. The conditions must stay in step with AddParameters, or a placeholder would
    /// be left unbound.
    /// </summary>
    private static string BuildFilterSql(SearchQuery query)
    {
        var filter = string.Empty;
        if (query.KindFilter.HasValue)
        {
            filter += " AND d.kind = $kind";
        }

        // mtime_utc is compared as text, so the >= only orders by time if stored values use the
        // same round-trip "O" format written in AddParameters.
        if (query.ModifiedAfterUtc.HasValue)
        {
            filter += " AND d.mtime_utc >= $modifiedAfter";
        }

        return filter;
    }

    /// <summary>
    /// Called once per query command. It adds $kind and $modifiedAfter only under the same
    /// conditions that BuildFilterSql uses to emit them.
    /// </summary>
    private static void AddParameters(SqliteCommand command, string matchExpression, SearchQuery query)
    {
        command.Parameters.AddWithValue("$query", matchExpression);
        // Only indexed documents are searched.
        command.Parameters.AddWithValue("$indexed", (int)DocumentStatus.Indexed);

        if (query.KindFilter.HasValue)
        {
            command.Parameters.AddWithValue("$kind", (int)query.KindFilter.Value);
        }

        if (query.ModifiedAfterUtc.HasValue)
        {
            // The cutoff is converted to UTC before formatting, so an offset such as +09:00 is
            // normalized to match the stored UTC strings.
            command.Parameters.AddWithValue("$modifiedAfter", query.ModifiedAfterUtc.Value.UtcDateTime.ToString("O"));
        }
    }

    /// <summary>
    /// Per-query row shapes kept private to the merge. ContentMatch also carries the segment text
    /// and bm25 rank, and SheetNameMatch can be turned into a ContentMatch for tier 2.
    /// </summary>
    private sealed record FilenameMatch(
        long DocId,
        string SourcePath,
        DocumentKind Kind,
        DateTimeOffset MTime);

    private sealed record SheetNameMatch(
        long DocId,
        string SourcePath,
        DocumentKind Kind,
        DateTimeOffset MTime,
        string SegmentText,
        string? MetadataJson);

    private sealed record ContentMatch(
        long DocId,
        string SourcePath,
        DocumentKind Kind,
        DateTimeOffset MTime,
        string Text,
        string? MetadataJson,
        double Rank);
}
