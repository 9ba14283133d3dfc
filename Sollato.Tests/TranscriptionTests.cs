/*
 * Drives audio and video files through a TestApp's scan, transcription queue, worker pool, error
 * list, search and settings backfill. It checks that transcript segments become searchable hits
 * with time-range labels, and that failing files are retried, listed and requeued. The first test
 * injects a scripted service; the second keeps the default one to check the message shown when the
 * model file is absent.
 */
using Sollato.Core.Indexing;
using Sollato.Core.Transcription;

namespace Sollato.Tests;

public class TranscriptionTests
{
    /// <summary>Hears two sentences in any file, except files named "noise", which it cannot read.</summary>
    private sealed class ScriptedTranscriptionService : ITranscriptionService
    {
        /// <summary>
        /// The two segments give labels with both minutes and seconds: 1 s to 3.5 s, and 65 s to 70
        /// s.
        /// </summary>
        public Task<Transcript> TranscribeAsync(string sourcePath, CancellationToken cancellationToken = default)
        {
            if (Path.GetFileName(sourcePath).StartsWith("noise"))
            {
                throw new InvalidDataException("音声を認識できませんでした");
            }

            var transcript = new Transcript();
            transcript.AddSegment(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3.5), "本日は新製品の発表を行います");
            transcript.AddSegment(TimeSpan.FromSeconds(65), TimeSpan.FromSeconds(70), "質問をお受けします");
            return Task.FromResult(transcript);
        }
    }

    [Fact]
    public async Task Audio_is_transcribed_found_by_a_spoken_word_and_failures_are_listed_and_requeued()
    {
        await using var app = new TestApp(transcriptionServiceFactory: () => new ScriptedTranscriptionService());
        var noise = app.WriteDoc("noise.wav", "RIFF");
        await app.AddDocsAndScanAsync();
        // Scanning alone queues one job for the audio file, before any worker runs.
        Assert.Equal(1, app.Count("SELECT COUNT(*) FROM transcription_jobs"));
        await app.TranscriptionWorkerPool.StartAsync(app.Settings.Current.TranscriptionWorkerConcurrency);

        await TestApp.WaitUntilAsync(() => app.Main.TranscriptionFailedCount == 1);
        // Once its failure is reported, the job records three attempts, so a failing file is
        // retried before it counts as failed.
        Assert.Equal(3, app.Count("SELECT attempt_count FROM transcription_jobs"));
        var errors = app.CreateErrorListViewModel();
        await errors.RefreshCommand.ExecuteAsync(null);
        var entry = Assert.Single(errors.Entries);
        Assert.Equal((noise, "文字起こし", null, "音声を認識できませんでした"), (entry.SourcePath, entry.Category, entry.Kind, entry.ErrorMessage));

        var talk = app.WriteDoc("talk.mp4", "ftyp");
        await app.Scanner.ScanAsync((await app.Folders.ListAsync()).Single());
        await TestApp.WaitUntilAsync(() => app.Main.TranscriptionSucceededCount == 1);
        var hit = Assert.Single(await app.SearchAsync("新製品"));
        // Labels read minutes:seconds with any fraction dropped, so 1 s to 3.5 s gives
        // 00:01〜00:03.
        Assert.Equal((talk, DocumentKind.AudioVideo, "00:01〜00:03"), (hit.SourcePath, hit.Kind, hit.LocationLabel));
        Assert.Equal("01:05〜01:10", Assert.Single(await app.SearchAsync("質問")).LocationLabel);

        await app.TranscriptionWorkerPool.StopAsync();
        File.WriteAllText(app.Paths.TranscriptionModelFilePath, "model");
        var settings = app.CreateSettingsViewModel();
        await settings.LoadAsync();
        await settings.StartTranscriptionBackfillCommand.ExecuteAsync(null);
        Assert.True(settings.IsTranscriptionBackfillRunning);
        // The requeued noise job is pending or running, and talk.mp4 counts as succeeded. Summing
        // pending and running keeps the check independent of whether work has already started.
        Assert.Equal((1, 1), (settings.TranscriptionBackfillPendingCount + settings.TranscriptionBackfillRunningCount, settings.TranscriptionBackfillSucceededCount));
    }

    [Fact]
    public async Task Without_the_model_whisper_fails_with_its_own_message()
    {
        await using var app = new TestApp();
        app.WriteDoc("memo.m4a", "audio");
        await app.AddDocsAndScanAsync();
        await app.TranscriptionWorkerPool.StartAsync(1);

        await TestApp.WaitUntilAsync(() => app.Main.TranscriptionFailedCount == 1);
        var errors = app.CreateErrorListViewModel();
        await errors.RefreshCommand.ExecuteAsync(null);
        // With no model file present, the default service's error message ends with the full
        // expected model path.
        Assert.Equal("Whisperモデルが見つかりません: " + app.Paths.TranscriptionModelFilePath, Assert.Single(errors.Entries).ErrorMessage);
    }
}
