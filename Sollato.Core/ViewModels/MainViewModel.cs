/*
 * Holds twelve observable counters for three job pipelines (general, transcription and embedding),
 * plus the injected search view model, for a bound view to display. Callers push progress
 * snapshots in through the three Update methods. Each one copies the pending, running, succeeded
 * and failed counts onto generated properties that raise change notifications. The settings and
 * about commands only raise events, so subscribers decide how to open those windows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sollato.Core.Embeddings;
using Sollato.Core.Jobs;
using Sollato.Core.Transcription;

namespace Sollato.Core.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public MainViewModel(SearchViewModel search)
    {
        Search = search;
    }

    public SearchViewModel Search { get; }

    /// <summary>
    /// The toolkit generates a public property from each underscored field, such as PendingCount
    /// here, which raises PropertyChanged on a changed value. Assigning the field directly skips
    /// that notification.
    /// </summary>
    [ObservableProperty]
    private int _pendingCount;

    [ObservableProperty]
    private int _runningCount;

    [ObservableProperty]
    private int _succeededCount;

    [ObservableProperty]
    private int _failedCount;

    [ObservableProperty]
    private int _transcriptionPendingCount;

    [ObservableProperty]
    private int _transcriptionRunningCount;

    [ObservableProperty]
    private int _transcriptionSucceededCount;

    [ObservableProperty]
    private int _transcriptionFailedCount;

    [ObservableProperty]
    private int _embeddingPendingCount;

    [ObservableProperty]
    private int _embeddingRunningCount;

    [ObservableProperty]
    private int _embeddingSucceededCount;

    [ObservableProperty]
    private int _embeddingFailedCount;

    public event Action? OpenSettingsRequested;

    /// <summary>
    /// Generates OpenSettingsCommand for binding. With no subscriber, the null-conditional invoke
    /// does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenSettings()
    {
        OpenSettingsRequested?.Invoke();
    }

    public event Action? OpenAboutRequested;

    [RelayCommand]
    private void OpenAbout()
    {
        OpenAboutRequested?.Invoke();
    }

    public void UpdateJobProgress(JobProgressEventArgs e)
    {
        // Each assignment notifies on its own, so listeners can briefly see old and new counts
        // mixed.
        PendingCount = e.PendingCount;
        RunningCount = e.RunningCount;
        SucceededCount = e.SucceededCount;
        FailedCount = e.FailedCount;
    }

    public void UpdateTranscriptionProgress(TranscriptionJobProgressEventArgs e)
    {
        TranscriptionPendingCount = e.PendingCount;
        TranscriptionRunningCount = e.RunningCount;
        TranscriptionSucceededCount = e.SucceededCount;
        TranscriptionFailedCount = e.FailedCount;
    }

    public void UpdateEmbeddingProgress(EmbeddingJobProgressEventArgs e)
    {
        EmbeddingPendingCount = e.PendingCount;
        EmbeddingRunningCount = e.RunningCount;
        EmbeddingSucceededCount = e.SucceededCount;
        EmbeddingFailedCount = e.FailedCount;
    }
}
