/*
 * Drives indexing end to end through the TestApp harness: files are written to a documents folder,
 * scanned into the job queue, indexed, and searched through the search view model. Further tests
 * cover rescans, the folder watcher, retries and the error list, the plain-text extractor, the
 * queue's ordering, and the settings view model.
 */
using System.Text;
using Sollato.Core.Indexing;
using Sollato.Core.Indexing.Extractors;
using Sollato.Core.Jobs;
using Sollato.Core.Models;
using Sollato.Core.Search;
using Sollato.Core.Settings;
using Sollato.Core.Watch;
using Microsoft.Extensions.Logging.Abstractions;

namespace Sollato.Tests;

public class IndexingPipelineTests
{
    [Fact]
    public async Task Scanned_text_files_are_indexed_and_found_by_content_and_name()
    {
        await using var app = new TestApp();
        var minutes = app.WriteDoc("議事録.txt", "本日の議題は来期の予算について。\n見積書を確認した。");
        var notes = app.WriteDoc(Path.Combine("sub", "notes.md"), "quarterly roadmap draft");
        // This file and the next two are expected to be counted as excluded or unsupported; .zip
        // is not in FileKindResolver's table.
        app.WriteDoc("~$budget.txt", "予算の下書き");
        app.WriteDoc("archive.zip", "予算");
        app.WriteDoc(Path.Combine("node_modules", "lib.txt"), "予算");

        var scan = await app.AddDocsAndScanAsync();
        Assert.Equal((2, 3), (scan.New, scan.ExcludedOrUnsupported));
        await app.IndexAsync();
        Assert.Equal((2, 0, 0), (app.Main.SucceededCount, app.Main.PendingCount, app.Main.FailedCount));

        // Only the minutes contain this word among the indexed files, so exactly one hit is
        // expected, with the match bracketed in its snippet.
        var hit = Assert.Single(await app.SearchAsync("予算"));
        Assert.Equal(minutes, hit.SourcePath);
        Assert.Contains("[予算]", hit.Snippet);
        // When one query term contains another, the expected snippet brackets the longer match
        // rather than the shorter one inside it.
        Assert.Contains("来期[の予算]について", Assert.Single(await app.SearchAsync("予算 の予算")).Snippet);
        Assert.Equal(DocumentKind.PlainText, hit.Kind);
        Assert.Equal(notes, Assert.Single(await app.SearchAsync("roadmap")).SourcePath);
        // The default scope also matches file names, so the minutes are found by their title.
        Assert.Equal(minutes, Assert.Single(await app.SearchAsync("議事録")).SourcePath);

        // The chosen scope stays set for the searches that follow, so the kind filter below is
        // applied on top of the content-only scope.
        app.Search.SelectedSearchScope = app.Search.SearchScopeOptions.Single(o => o.Scope == SearchScope.FilenameOnly);
        Assert.Empty(await app.SearchAsync("予算"));
        Assert.Equal(notes, Assert.Single(await app.SearchAsync("notes")).SourcePath);
        app.Search.SelectedSearchScope = app.Search.SearchScopeOptions.Single(o => o.Scope == SearchScope.ContentOnly);
        Assert.Empty(await app.SearchAsync("議事録"));

        app.Search.SelectedKindFilter = app.Search.KindFilterOptions.Single(o => o.Kind == DocumentKind.OfficeDoc);
        // No OfficeDoc file exists, so the filter leaves nothing.
        Assert.Empty(await app.SearchAsync("予算"));
    }

    [Fact]
    public async Task Results_are_paged()
    {
        await using var app = new TestApp();
        // Fifty-three files share a word: the expected page size of 50 gives two pages, the second
        // holding 3.
        for (var i = 0; i < 53; i++)
        {
            app.WriteDoc($"report{i:D2}.txt", $"共通の言葉 {i}");
        }

        await app.AddDocsAndScanAsync();
        await app.IndexAsync();

        Assert.Equal(50, (await app.SearchAsync("共通")).Count);
        Assert.Equal((53, 2), (app.Search.TotalCount, app.Search.PageCount));
        // The paging commands are disabled at either end.
        Assert.False(app.Search.PreviousPageCommand.CanExecute(null));
        await app.Search.NextPageCommand.ExecuteAsync(null);
        Assert.Equal(3, app.Search.Results.Count);
        Assert.False(app.Search.NextPageCommand.CanExecute(null));
        await app.Search.PreviousPageCommand.ExecuteAsync(null);
        Assert.Equal(50, app.Search.Results.Count);
    }

    [Fact]
    public async Task Rescan_skips_unchanged_files_reindexes_changed_ones_and_drops_deleted_ones()
    {
        await using var app = new TestApp();
        var kept = app.WriteDoc("kept.txt", "変わらない文書");
        var changed = app.WriteDoc("changed.txt", "古い本文です");
        var deleted = app.WriteDoc("deleted.txt", "消える文書");
        await app.AddDocsAndScanAsync();
        await app.IndexAsync();
        var folder = (await app.Folders.ListAsync()).Single();

        var again = await app.Scanner.ScanAsync(folder);
        Assert.Equal((0, 0, 3), (again.New, again.Changed, again.Unchanged));
        // An unchanged rescan adds no jobs beyond the first three.
        Assert.Equal(3, app.Count("SELECT COUNT(*) FROM index_jobs"));

        File.WriteAllText(changed, "新しい本文です");
        // Moving the write time a minute ahead lets the scan see the change even when the rewrite
        // lands within the file system's time resolution.
        File.SetLastWriteTimeUtc(changed, DateTime.UtcNow.AddMinutes(1));
        File.Delete(deleted);
        var third = await app.Scanner.ScanAsync(folder);
        Assert.Equal((0, 1, 1, 1), (third.New, third.Changed, third.Unchanged, third.Deleted));
        await app.IndexAsync();

        Assert.Empty(await app.SearchAsync("古い"));
        Assert.Equal(changed, Assert.Single(await app.SearchAsync("新しい")).SourcePath);
        Assert.Empty(await app.SearchAsync("消える"));
        Assert.Equal(kept, Assert.Single(await app.SearchAsync("変わらない")).SourcePath);
        // The deleted file keeps its documents row, marked Deleted.
        Assert.Equal((long)DocumentStatus.Deleted, app.Count($"SELECT status FROM documents WHERE source_path = '{deleted}'"));
    }

    [Fact]
    public async Task Watcher_indexes_created_files_and_drops_deleted_ones()
    {
        await using var app = new TestApp();
        app.WriteDoc(Path.Combine("old", "moved.txt"), "フォルダごと移した文書");
        await app.AddDocsAndScanAsync();
        await app.IndexAsync();
        // The watcher starts after the initial scan and index, so only later file system changes
        // are under test.
        using var watcher = new FolderWatcher((await app.Folders.ListAsync()).Single(), app.JobQueue, app.IndexWriter,
            new FileReadinessChecker(), app.Settings, null, app.TranscriptionJobQueue);
        watcher.Start();

        var created = app.WriteDoc("new.txt", "監視中に追加した文書");
        // Waits for two rows with status 1: the file indexed by the scan and the one just created.
        await TestApp.WaitUntilAsync(() => app.Count("SELECT COUNT(*) FROM documents WHERE status = 1") == 2);
        Assert.Equal(created, Assert.Single(await app.SearchAsync("追加")).SourcePath);

        File.Delete(created);
        await TestApp.WaitUntilAsync(() => app.Count("SELECT COUNT(*) FROM documents WHERE status = 1") == 1);
        Assert.Empty(await app.SearchAsync("追加"));

        // A subfolder renamed inside the watched folder, then moved out of it.
        var renamed = Path.Combine(app.DocsFolder, "renamed");
        // Renaming the subfolder inside the watched folder is expected to keep one live row, now
        // under the new path.
        Directory.Move(Path.Combine(app.DocsFolder, "old"), renamed);
        await TestApp.WaitUntilAsync(() => app.Count("SELECT COUNT(*) FROM documents WHERE status = 1") == 1 &&
            app.Count($"SELECT COUNT(*) FROM documents WHERE status = 1 AND source_path = '{Path.Combine(renamed, "moved.txt")}'") == 1);
        // Moving the subfolder out of the watched folder is expected to drop its document.
        Directory.Move(renamed, Path.Combine(app.Root, "outside"));
        await TestApp.WaitUntilAsync(() => app.Count("SELECT COUNT(*) FROM documents WHERE status = 1") == 0);
        Assert.Empty(await app.SearchAsync("移した"));
    }

    [Fact]
    public async Task Unreadable_file_fails_three_times_then_shows_in_the_error_list()
    {
        await using var app = new TestApp();
        var broken = Path.Combine(app.DocsFolder, "broken.txt");
        // The link points to a target that does not exist, so every read of it fails with file not
        // found.
        File.CreateSymbolicLink(broken, Path.Combine(app.Root, "missing-target.txt"));
        await app.AddDocsAndScanAsync();
        await app.IndexAsync();

        // Three attempts match JobWorkerPool's MaxAttempts before the job is marked failed for
        // good.
        Assert.Equal(3, app.Count("SELECT attempt_count FROM index_jobs"));
        Assert.Equal(1, app.Main.FailedCount);
        var errors = app.CreateErrorListViewModel();
        await errors.RefreshCommand.ExecuteAsync(null);
        var entry = Assert.Single(errors.Entries);
        // The entry carries the expected category label and the kind resolved from the .txt
        // extension.
        Assert.Equal((broken, "索引化", DocumentKind.PlainText), (entry.SourcePath, entry.Category, entry.Kind));
        Assert.Contains("Could not find file", entry.ErrorMessage);
        Assert.NotNull(entry.FinishedAtUtc);
    }

    [Fact]
    public async Task Text_is_decoded_by_its_byte_order_mark_and_split_on_whole_lines()
    {
        await using var app = new TestApp();
        // Each line is 600 characters plus a newline, 601 in all, and the last 2500 characters
        // have no newline.
        var line = new string('あ', 600) + "\n";
        var text = line + line + new string('い', 2500);
        var path = Path.Combine(app.DocsFolder, "utf16.txt");
        // Encoding.Unicode writes UTF-16 with a byte-order mark, which the read detects even
        // though the extractor asks for UTF-8.
        File.WriteAllText(path, text, Encoding.Unicode);
        var extractor = new PlainTextContentExtractor();

        var document = await extractor.ExtractAsync(new IndexJob(1, path, DocumentKind.PlainText, 0));
        // Traced through TextSegmenter: the first line closes at 601 because adding the second
        // would make 1202; the second closes at 1202 when the long tail arrives; the
        // 2500-character tail is cut at 2202 and 3202 and ends at 3702.
        Assert.Equal(
            [(0, 601), (601, 1202), (1202, 2202), (2202, 3202), (3202, 3702)],
            document.Segments.Select(s => (s.StartOffset, s.EndOffset)));
        Assert.Equal([0, 1, 2, 3, 4], document.Segments.Select(s => s.Index));
        // Joined back together, the segment texts must give the whole text, so no character is
        // lost or repeated at a cut.
        Assert.Equal(text, string.Concat(document.Segments.Select(s => s.Text)));
        // The size is counted in bytes on disk, not in characters.
        Assert.Equal(new FileInfo(path).Length, document.FileSizeBytes);

        File.WriteAllText(path, string.Empty);
        // An empty file yields no segment.
        Assert.Empty((await extractor.ExtractAsync(new IndexJob(2, path, DocumentKind.PlainText, 0))).Segments);
    }

    [Fact]
    public async Task Queue_hands_out_the_highest_priority_then_the_oldest_job_once()
    {
        await using var app = new TestApp();
        // The first job has priority 0 and the second has 5; enqueuing a.txt again while it waits
        // returns its existing id.
        var first = await app.JobQueue.EnqueueAsync("/a.txt", DocumentKind.PlainText);
        var urgent = await app.JobQueue.EnqueueAsync("/b.txt", DocumentKind.PlainText, priority: 5);
        Assert.Equal(first, await app.JobQueue.EnqueueAsync("/a.txt", DocumentKind.PlainText));

        // The higher priority is handed out first, although it was queued later.
        Assert.Equal(urgent, (await app.JobQueue.DequeueAsync())!.JobId);
        var job = await app.JobQueue.DequeueAsync();
        // A first claim reports AttemptCount 0.
        Assert.Equal(new IndexJob(first, "/a.txt", DocumentKind.PlainText, 0), job);
        Assert.Null(await app.JobQueue.DequeueAsync());
        // A running job still counts as active, so enqueuing a.txt again returns the same id.
        Assert.Equal(first, await app.JobQueue.EnqueueAsync("/a.txt", DocumentKind.PlainText));

        // Both claimed jobs were running and go back to pending; the urgent one again comes out
        // first.
        Assert.Equal(2, await app.JobQueue.RequeueOrphanedRunningJobsAsync());
        Assert.Equal(urgent, (await app.JobQueue.DequeueAsync())!.JobId);
    }

    [Fact]
    public async Task Settings_window_manages_folders_scans_rebuilds_and_saves()
    {
        await using var app = new TestApp();
        app.WriteDoc("a.txt", "一つ目");
        app.WriteDoc("b.txt", "二つ目");
        app.WriteDoc("big.txt", new string('大', 200));
        // The limit is 100 bytes; big.txt holds 200 characters, so it is over the limit in any
        // encoding.
        app.Settings.Current.MaxIndexableFileSizeBytes = 100;
        var settings = app.CreateSettingsViewModel();

        app.FolderPicker.Path = app.DocsFolder;
        await settings.AddFolderCommand.ExecuteAsync(null);
        Assert.Equal(app.DocsFolder, Assert.Single(settings.Folders).Path);
        Assert.Equal(2, settings.BackfillFolderOptions.Count);

        await settings.RescanNowCommand.ExecuteAsync(null);
        Assert.Equal("再スキャン完了: 新規2件・変更0件をジョブキューへ投入しました(サイズ超過のため1件をスキップ)。", settings.StatusMessage);
        await app.IndexAsync();
        await settings.LoadAsync();
        // Two files are indexed, one is skipped for size, and none failed.
        Assert.Equal((2, 1, 0), (settings.IndexedCount, settings.SizeExceededCount, settings.ErrorCount));

        // Rebuilding leaves no indexed document and puts the two indexable files back in the queue
        // as pending.
        await settings.RebuildIndexCommand.ExecuteAsync(null);
        Assert.Equal(0, settings.IndexedCount);
        Assert.Equal(2, app.Count("SELECT COUNT(*) FROM index_jobs WHERE job_status = 0"));
        await app.WaitForIndexingAsync();
        await settings.VacuumDatabaseCommand.ExecuteAsync(null);
        Assert.StartsWith("データベースを最適化しました", settings.StatusMessage);
        Assert.Equal(2, settings.IndexedCount);

        settings.SelectedFolder = settings.Folders[0];
        await settings.RemoveFolderCommand.ExecuteAsync(null);
        Assert.Empty(settings.Folders);

        settings.OcrEngineMode = OcrEngineMode.Tesseract;
        settings.OcrLanguage = OcrLanguage.English;
        settings.SemanticRelevanceLevel = SemanticRelevanceLevel.Loose;
        // The size is entered in megabytes and expected to be saved as 7 × 1024 × 1024 bytes.
        settings.MaxIndexableFileSizeMb = 7;
        settings.UseFastEmbeddingProfile = true;
        await settings.SaveCommand.ExecuteAsync(null);
        var reloaded = new JsonSettingsService(app.Paths, NullLogger<JsonSettingsService>.Instance);
        await reloaded.LoadAsync();
        // Turning on the fast embedding profile is expected to save 2 embedding workers with 4
        // threads each.
        Assert.Equal(
            (OcrEngineMode.Tesseract, OcrLanguage.English, SemanticRelevanceLevel.Loose, 7L * 1024 * 1024, 2, 4),
            (reloaded.Current.OcrEngineMode, reloaded.Current.OcrLanguage, reloaded.Current.SemanticRelevanceLevel,
                reloaded.Current.MaxIndexableFileSizeBytes, reloaded.Current.EmbeddingWorkerConcurrency, reloaded.Current.EmbeddingThreadsPerWorker));
    }
}
