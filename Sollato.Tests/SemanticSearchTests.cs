/*
 * Runs the embedding backfill and the semantic and hybrid search modes end to end, once with a
 * model file written into the models folder and once without it. With the model, three one-line
 * documents are embedded and a paraphrased query must rank the meeting note first without a
 * literal match. Without it, hybrid search still returns keyword hits, while semantic search,
 * backfill and the model check each report the missing model in their messages.
 */
namespace Sollato.Tests;

public class SemanticSearchTests
{
    private const string Meeting = "東京本社で予算会議を開催した。資料は共有フォルダにある。";

    [Fact]
    public async Task Backfill_embeds_segments_and_semantic_search_finds_and_marks_related_text()
    {
        await using var app = new TestApp();
        TinyEmbeddingModel.Write(app.Paths.EmbeddingModelFilePath);
        var meeting = app.WriteDoc("meeting.txt", Meeting);
        var agenda = app.WriteDoc("agenda.txt", "議事録：予算会議を開く予定です。");
        app.WriteDoc("report.txt", "Quarterly sales report for the western region");
        await app.AddDocsAndScanAsync();
        await app.IndexAsync();

        var settings = app.CreateSettingsViewModel();
        await settings.StartBackfillCommand.ExecuteAsync(null);
        Assert.True(settings.IsBackfillRunning);
        // Each text file yields one segment, so three embeddings mean every document is done.
        await TestApp.WaitUntilAsync(() => app.Count("SELECT COUNT(*) FROM segment_embeddings") == 3);
        await settings.RefreshBackfillCommand.ExecuteAsync(null);
        Assert.Equal((3, 0, 0), (settings.BackfillSucceededCount, settings.BackfillPendingCount, settings.BackfillFailedCount));
        // Main's count is fed by the pool's progress event, so it can trail the table.
        await TestApp.WaitUntilAsync(() => app.Main.EmbeddingSucceededCount == 3);
        await settings.PauseBackfillCommand.ExecuteAsync(null);
        Assert.False(settings.IsBackfillRunning || app.EmbeddingWorkerPool.IsRunning);

        // Differs from the stored sentence by の, so it is no substring of the meeting note and
        // HasLiteralMatch must be false.
        const string query = "東京の本社で予算会議を開催した";
        var semantic = await app.SearchAsync(query, "意味で検索");
        Assert.Null(app.Search.ErrorMessage);
        Assert.Equal(meeting, semantic[0].SourcePath);
        Assert.False(semantic[0].HasLiteralMatch);

        app.Search.SelectedResult = semantic[0];
        await app.Search.WaitForPendingHighlightForTestsAsync();
        // The brackets mark the span the highlight service judged related to the query.
        Assert.Equal("[東京本社で予算会議を開催した。]資料は共有フォルダにある。", app.Search.PreviewText);

        var both = await app.SearchAsync(query, "両方(おすすめ)");
        Assert.Equal(meeting, both[0].SourcePath);
        Assert.Contains(agenda, both.Select(r => r.SourcePath));
    }

    [Fact]
    public async Task Without_the_model_hybrid_falls_back_to_keywords_and_semantic_reports_it()
    {
        await using var app = new TestApp();
        var meeting = app.WriteDoc("meeting.txt", Meeting);
        await app.AddDocsAndScanAsync();
        await app.IndexAsync();

        Assert.Equal(meeting, Assert.Single(await app.SearchAsync("予算", "両方(おすすめ)")).SourcePath);
        await app.SearchAsync("予算会議", "意味で検索");
        Assert.StartsWith("検索中にエラーが発生しました: embeddingモデルが見つかりません", app.Search.ErrorMessage);

        var settings = app.CreateSettingsViewModel();
        await settings.StartBackfillCommand.ExecuteAsync(null);
        Assert.Equal("モデルが未配置のためバックフィルを開始できません。先にモデルを配置してください。", settings.StatusMessage);
        Assert.False(app.EmbeddingWorkerPool.IsRunning);

        TinyEmbeddingModel.Write(app.Paths.EmbeddingModelFilePath);
        // After the model file appears, a recheck must report it and set IsModelAvailable without
        // restarting anything.
        settings.RecheckModelCommand.Execute(null);
        Assert.Equal(("モデルを検出しました。", true), (settings.StatusMessage, settings.IsModelAvailable));
    }
}
