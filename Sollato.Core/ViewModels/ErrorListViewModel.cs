/*
 * Builds one list of failed jobs from the indexing and transcription queues. RefreshAsync awaits
 * each queue in turn, maps both kinds into FailedFileEntry rows tagged with a category label,
 * sorts them newest first and swaps in a new collection, setting IsLoading around the work.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sollato.Core.Indexing;
using Sollato.Core.Jobs;
using Sollato.Core.Transcription;

namespace Sollato.Core.ViewModels;

/// <summary>
/// Kind is always null for transcription rows.
/// </summary>
public sealed record FailedFileEntry(
    string SourcePath,
    string Category,
    DocumentKind? Kind,
    string ErrorMessage,
    DateTime? FinishedAtUtc);

public partial class ErrorListViewModel : ObservableObject
{
    private readonly IJobQueue _jobQueue;
    private readonly ITranscriptionJobQueue _transcriptionJobQueue;

    [ObservableProperty]
    private ObservableCollection<FailedFileEntry> _entries = new();

    [ObservableProperty]
    private bool _isLoading;

    public ErrorListViewModel(IJobQueue jobQueue, ITranscriptionJobQueue transcriptionJobQueue)
    {
        _jobQueue = jobQueue;
        _transcriptionJobQueue = transcriptionJobQueue;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsLoading = true;
        try
        {
            var indexFailures = await _jobQueue.GetFailedJobsAsync();
            var transcriptionFailures = await _transcriptionJobQueue.GetFailedJobsAsync();

            // Descending order puts rows with a null finish time last, since null sorts lowest.
            var merged = indexFailures
                .Select(f => new FailedFileEntry(f.SourcePath, "索引化", f.Kind, f.ErrorMessage, f.FinishedAtUtc))
                .Concat(transcriptionFailures
                    .Select(f => new FailedFileEntry(f.SourcePath, "文字起こし", null, f.ErrorMessage, f.FinishedAtUtc)))
                .OrderByDescending(e => e.FinishedAtUtc)
                .ToList();

            // Replacing the whole collection raises one property change rather than one event per
            // item.
            Entries = new ObservableCollection<FailedFileEntry>(merged);
        }
        finally
        {
            // Runs even if a queue call throws, so the flag is cleared while the exception
            // propagates and Entries keeps its old contents.
            IsLoading = false;
        }
    }
}
