/*
 * Runs the search screen. RunSearchAsync builds a SearchQuery from the query text, the selected
 * kind, mode and scope options and the page index, passes it to ISearchService, and replaces
 * Results and TotalCount with the answer. Changing the kind, mode or scope starts a new search
 * right away. Editing the query text only resets the page, and the search command runs the search.
 * Selecting a result shows its plain preview and may then start a semantic highlight that can
 * replace it. Each search and each highlight gets its own token source, and the next one cancels
 * it, so a stale answer never overwrites newer state.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Sollato.Core.Indexing;
using Sollato.Core.Search;

namespace Sollato.Core.ViewModels;

/// <summary>
/// 検索画面のビューモデル。
/// ISearchService は静的ファクトリ/イベント購読を一切持たないので、
/// このクラスは単体テストの擬似実装を注入するだけでテストできます。
/// </summary>
public partial class SearchViewModel : ObservableObject
{
    private readonly ISearchService _searchService;
    private readonly ISemanticHighlightService? _semanticHighlightService;
    /// <summary>
    /// Token source of the latest search. RunSearchAsync cancels it and replaces it on every call.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Token source of the highlight for the current selection. It is cancelled whenever the
    /// selection changes.
    /// </summary>
    private CancellationTokenSource? _highlightCts;

    [ObservableProperty]
    private string _queryText = string.Empty;

    [ObservableProperty]
    private ObservableCollection<SearchResultItem> _results = new();

    [ObservableProperty]
    private SearchResultItem? _selectedResult;

    [ObservableProperty]
    private string? _previewText;

    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// Zero-based page number. SearchAsync and any query text change reset it to 0.
    /// </summary>
    [ObservableProperty]
    private int _pageIndex;

    public int PageSize { get; } = 50;

    [ObservableProperty]
    private bool _isSearching;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private DocumentKindFilterOption _selectedKindFilter;

    [ObservableProperty]
    private SearchModeOption _selectedSearchMode;

    [ObservableProperty]
    private SearchScopeOption _selectedSearchScope;

    public SearchViewModel(ISearchService searchService, ISemanticHighlightService? semanticHighlightService = null)
    {
        _searchService = searchService;
        _semanticHighlightService = semanticHighlightService;

        KindFilterOptions = new ObservableCollection<DocumentKindFilterOption>
        {
            new("すべて", null),
            new("テキスト", DocumentKind.PlainText),
            new("Office文書(Word/Excel/PowerPoint)", DocumentKind.OfficeDoc),
            new("画像(JPEG/PNG等)", DocumentKind.OcrImage),
            new("PDF", DocumentKind.OcrPdfPage),
            new("音声・動画(MP3/MP4等)", DocumentKind.AudioVideo),
        };
        // The defaults are assigned to the backing fields, not the properties, so the generated
        // change handlers do not fire and no search runs during construction.
        _selectedKindFilter = KindFilterOptions[0];

        SearchModeOptions = new ObservableCollection<SearchModeOption>
        {
            new("完全一致", SearchMode.Keyword),
            new("意味で検索", SearchMode.Semantic),
            new("両方(おすすめ)", SearchMode.Hybrid),
        };
        // Index 2 is Hybrid in the list above.
        _selectedSearchMode = SearchModeOptions[2];

        SearchScopeOptions = new ObservableCollection<SearchScopeOption>
        {
            new("本文+ファイル名", SearchScope.ContentAndFilename),
            new("本文のみ", SearchScope.ContentOnly),
            new("ファイル名のみ", SearchScope.FilenameOnly),
        };
        _selectedSearchScope = SearchScopeOptions[0];
    }

    public ObservableCollection<DocumentKindFilterOption> KindFilterOptions { get; }

    public ObservableCollection<SearchModeOption> SearchModeOptions { get; }

    public ObservableCollection<SearchScopeOption> SearchScopeOptions { get; }

    /// <summary>
    /// Ceiling division. For example, 101 hits with a page size of 50 give (101 + 49) / 50 = 3
    /// pages, and 0 hits give 0 pages.
    /// </summary>
    public int PageCount => TotalCount == 0 ? 0 : (TotalCount + PageSize - 1) / PageSize;

    /// <summary>
    /// ファイル名のみ検索では意味検索を使わないため、
    /// 選択肢から「意味で検索」を外して非表示にする。
    /// </summary>
    private void UpdateSearchModeAvailability(SearchScope scope)
    {
        // This is null when an earlier filename-only scope already removed the option.
        var semanticOption = SearchModeOptions.FirstOrDefault(o => o.Mode == SearchMode.Semantic);
        if (scope == SearchScope.FilenameOnly)
        {
            // The selection moves to Hybrid before the option is removed, so the combo box never
            // points at an item that left the list. Setting the property also starts a search,
            // which the caller's own search then cancels.
            if (SelectedSearchMode.Mode == SearchMode.Semantic)
            {
                SelectedSearchMode = SearchModeOptions.Single(o => o.Mode == SearchMode.Hybrid);
            }
            if (semanticOption is not null)
            {
                SearchModeOptions.Remove(semanticOption);
            }
        }
        else if (semanticOption is null)
        {
            // Index 1 puts the option back between Keyword and Hybrid, as in the constructor.
            SearchModeOptions.Insert(1, new SearchModeOption("意味で検索", SearchMode.Semantic));
        }
    }

    /// <summary>
    /// テスト用: 進行中の自動強調(<see cref="OnSelectedResultChanged(SearchResultItem?)"/>で
    /// 非同期に起動される処理)の完了を待てるようにする。
    /// </summary>
    public Task WaitForPendingHighlightForTestsAsync() => _pendingHighlightTask ?? Task.CompletedTask;
    /// <summary>
    /// Set only when a highlight is actually started. Otherwise it stays null, so the test wait
    /// completes at once.
    /// </summary>
    private Task? _pendingHighlightTask;

    private async Task EnhancePreviewWithSemanticHighlightAsync(SearchResultItem item, CancellationToken cancellationToken)
    {
        try
        {
            // OnSelectedResultChanged starts this only when the service and the preview text are
            // non-null.
            var highlighted = await _semanticHighlightService!
                .HighlightAsync(item.PreviewText!, QueryText, cancellationToken);
            // A service that finishes without watching the token must not overwrite the preview
            // of a newer selection.
            cancellationToken.ThrowIfCancellationRequested();
            // If this line is not reached, the plain preview set on selection stays shown.
            PreviewText = highlighted;
        }
        catch (OperationCanceledException)
        {
            // 結果選択が別のものに変わった等で中断されただけ。プレーンテキストのまま。
        }
        catch (Exception)
        {
            // AIモデルの初期化/推論の失敗でプレビュー表示自体を失わせない。
        }
    }

    [RelayCommand]
    private Task SearchAsync()
    {
        // A new search always starts from the first page.
        PageIndex = 0;
        return RunSearchAsync();
    }

    [RelayCommand(CanExecute = nameof(CanGoToPreviousPage))]
    private Task PreviousPageAsync()
    {
        // Keeps the index at 0 or above even if the command runs while its CanExecute is false.
        PageIndex = Math.Max(0, PageIndex - 1);
        return RunSearchAsync();
    }

    private bool CanGoToPreviousPage() => PageIndex > 0;

    [RelayCommand(CanExecute = nameof(CanGoToNextPage))]
    private Task NextPageAsync()
    {
        // CanGoToNextPage allows this only below the last page. With 3 pages, index 1 may advance
        // (1 + 1 < 3), but index 2 may not.
        PageIndex++;
        return RunSearchAsync();
    }

    private bool CanGoToNextPage() => PageIndex + 1 < PageCount;

    [RelayCommand]
    private void OpenFile(SearchResultItem? item)
    {
        // When no command parameter is passed, the current selection is used.
        item ??= SelectedResult;
        if (item is null || !File.Exists(item.SourcePath))
        {
            return; // パスが存在しない時は何もしない
        }
        // Shell execution opens the file with the application the OS associates with it.
        Process.Start(new ProcessStartInfo(item.SourcePath) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenContainingFolder(SearchResultItem? item)
    {
        item ??= SelectedResult;
        if (item is null)
        {
            return;
        }
        // explorer.exe /select,"<パス>" でファイルを含むフォルダをそのファイルを選択した状態で開く
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{item.SourcePath}\"")
        {
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// 新しい検索要求の前に必ず前回の検索をキャンセルするので、
    /// 古い検索結果が後から表示中の結果一覧を上書きすることはない。
    /// </summary>
    private async Task RunSearchAsync()
    {
        // Cancelling first means that, of several overlapping runs, only the newest may write
        // Results.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        // An empty or whitespace query clears the list without calling the service. The token
        // source created above still replaces the previous one, so any search in flight is
        // discarded, and the busy flag it leaves set is cleared here.
        if (string.IsNullOrWhiteSpace(QueryText))
        {
            Results.Clear();
            TotalCount = 0;
            ErrorMessage = null;
            IsSearching = false;
            PreviousPageCommand.NotifyCanExecuteChanged();
            NextPageCommand.NotifyCanExecuteChanged();
            return;
        }

        IsSearching = true;
        ErrorMessage = null;
        try
        {
            var query = new SearchQuery(
                QueryText,
                KindFilter: SelectedKindFilter.Kind,
                PageIndex: PageIndex,
                PageSize: PageSize,
                Mode: SelectedSearchMode.Mode,
                Scope: SelectedSearchScope.Scope);
            var result = await _searchService.SearchAsync(query, cts.Token);
            // The service may return normally without watching the token, so cancellation is
            // checked again after the await.
            if (cts.IsCancellationRequested)
            {
                return; // キャンセル後に届いた古い結果を表示に反映しない
            }
            // The whole collection is replaced rather than changed item by item, so one property
            // change notification refreshes the bound list.
            Results = new ObservableCollection<SearchResultItem>(result.Items);
            TotalCount = result.TotalCount;
            // The page commands are told to re-evaluate, because PageCount has changed with the
            // new TotalCount.
            PreviousPageCommand.NotifyCanExecuteChanged();
            NextPageCommand.NotifyCanExecuteChanged();
        }
        catch (OperationCanceledException)
        {
            // 新しい検索要求で取り消されただけ。エラーではない。
        }
        catch (Exception ex)
        {
            // Results keep the previous page, and only the message is shown.
            ErrorMessage = $"検索中にエラーが発生しました: {ex.Message}";
        }
        finally
        {
            // A cancelled run leaves the busy flag to the newer run that cancelled it.
            if (!cts.IsCancellationRequested)
            {
                IsSearching = false;
            }
        }
    }

    partial void OnQueryTextChanged(string value)
    {
        // Only the page is reset here; no search is started.
        PageIndex = 0;
    }

    partial void OnSelectedResultChanged(SearchResultItem? value)
    {
        // 前の選択に対する強調処理を取り消す
        _highlightCts?.Cancel();

        // The plain preview appears at once, and the semantic highlight may replace it later.
        PreviewText = value?.PreviewText;

        // Cleared so a test waiting after this selection does not wait on the previous selection's
        // task.
        _pendingHighlightTask = null;

        // 検索語がそのまま含まれる場合や「完全一致」モードでは、
        // 意味による自動強調を行わず、不要なモデル推論を起こさない。
        if (value?.PreviewText is null || value.HasLiteralMatch || _semanticHighlightService is null ||
            SelectedSearchMode.Mode == SearchMode.Keyword)
        {
            return;
        }

        // A fresh source for each selection, so OnSelectedResultChanged can cancel just this
        // highlight on the next change.
        var highlightCts = new CancellationTokenSource();
        _highlightCts = highlightCts;
        _pendingHighlightTask = EnhancePreviewWithSemanticHighlightAsync(value, highlightCts.Token);
    }

    partial void OnSelectedKindFilterChanged(DocumentKindFilterOption value)
    {
        // The task is discarded. RunSearchAsync catches service failures itself and reports them
        // through ErrorMessage.
        _ = RunSearchAsync();
    }

    partial void OnSelectedSearchModeChanged(SearchModeOption value)
    {
        _ = RunSearchAsync();
    }

    partial void OnSelectedSearchScopeChanged(SearchScopeOption value)
    {
        // Mode availability is updated before searching, so the query uses Hybrid once Semantic
        // has been removed.
        UpdateSearchModeAvailability(value.Scope);
        _ = RunSearchAsync();
    }
}
