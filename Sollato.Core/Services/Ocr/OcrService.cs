/*
 * Turns an image path into an OcrResult. It picks an engine from the settings, preprocesses the
 * image into a temporary file and runs the engine behind a per-engine semaphore. The lines are
 * then sorted into reading order, and the amount notation in each line and in the full text is
 * normalised. Windows OCR calls may run in parallel up to the configured count. Tesseract calls
 * run one at a time because that engine keeps a cached native instance.
 */
using Sollato.Core.Models;
using Sollato.Core.Settings;
using Sollato.Core.Services.Preprocessing;
using Microsoft.Extensions.Logging;

namespace Sollato.Core.Services.Ocr;

/// <summary>
/// 設定された OcrEngineMode に従い OCR エンジンを切り替える。
/// </summary>
/// <remarks>
/// 画像を受け取って OCR 結果を返す唯一の実装。前処理を
/// 各エンジンの手前で挟んでいるのもこのクラス。</remarks>
public sealed class OcrService
{
    private readonly WindowsOcrEngine _windowsOcrEngine;
    private readonly TesseractOcrEngine _tesseractOcrEngine;
    private readonly IImagePreprocessor _imagePreprocessor;
    private readonly ISettingsService _settingsService;
    private readonly ILogger<OcrService> _logger;

    /// <summary>Windows OCRエンジンの同時実行数。設定値 WindowsOcrConcurrency から生成時に決める。</summary>
    private readonly SemaphoreSlim _windowsOcrSemaphore;

    /// <summary>Tesseract エンジンの同時実行制限（エンジン内部の状態保護用で、並列化しても維持する）。</summary>
    private readonly SemaphoreSlim _tesseractSemaphore = new(1, 1);

    public OcrService(
        WindowsOcrEngine windowsOcrEngine,
        TesseractOcrEngine tesseractOcrEngine,
        IImagePreprocessor imagePreprocessor,
        ISettingsService settingsService,
        ILogger<OcrService> logger)
    {
        _windowsOcrEngine = windowsOcrEngine;
        _tesseractOcrEngine = tesseractOcrEngine;
        _imagePreprocessor = imagePreprocessor;
        _settingsService = settingsService;
        _logger = logger;

        // Values of zero or below are raised to 1, because a SemaphoreSlim needs a positive
        // maximum. The count is read only here, so later settings changes do not resize the gate.
        var concurrency = Math.Max(1, settingsService.Current.WindowsOcrConcurrency);
        _windowsOcrSemaphore = new SemaphoreSlim(concurrency, concurrency);
    }

    /// <summary>画像から OCR 結果を取得する。</summary>
    public async Task<OcrResult> RecognizeAsync(string imagePath, CancellationToken cancellationToken = default)
    {
        // The language is read once, so the engine check and the recognition use the same value
        // even if the settings change during the call.
        var language = _settingsService.Current.OcrLanguage;
        var engine = await ResolveEngineAsync(language, cancellationToken);
        // Preprocessing runs before the semaphore is taken, so it is not limited by the engine's
        // concurrency.
        var preprocessedPath = await _imagePreprocessor.PreprocessAsync(imagePath, cancellationToken);
        try
        {
            // Each engine kind has its own gate, so a Tesseract call never waits on a Windows OCR
            // slot.
            var gate = engine.Kind == OcrEngineKind.Tesseract ? _tesseractSemaphore : _windowsOcrSemaphore;
            await gate.WaitAsync(cancellationToken);
            try
            {
                // Reading-order sorting runs first and works only on positions; normalisation then
                // rewrites only the text.
                return NormalizeAmountNotation(SortLinesInReadingOrder(await engine.RecognizeAsync(preprocessedPath, language, cancellationToken)));
            }
            finally
            {
                gate.Release();
            }
        }
        finally
        {
            // The preprocessed file is deleted whether recognition succeeds, fails or is
            // cancelled.
            File.Delete(preprocessedPath);
        }
    }

    /// <summary>
    /// 検出行を読み順に並べ替える。
    ///
    /// なぜここで行うか：Windows OCR / Tesseract の検出配列は必ずしも読み取り順では
    /// なく（表組みではチャンクが行をまたいで分断される）、
    /// 並べ替えないまま下流に流すと、候補語句の行特定や検索窓の
    /// ハイライト位置に誤った位置が伝播する。検出配列が持つ位置情報の輪から
    /// なる置換なので、Find の一致行特定など既存の動作を壊さない（<see cref="OcrLineReadingOrderSorter"/>）。</summary>
    private static OcrResult SortLinesInReadingOrder(OcrResult result)
    {
        // The record copy replaces only Lines; FullText and the engine kind are carried over.
        return result with { Lines = OcrLineReadingOrderSorter.Sort(result.Lines) };
    }

    /// <summary>金額記法の正規化を OCR 結果全体に適用する。</summary>
    private static OcrResult NormalizeAmountNotation(OcrResult result)
    {
        // Each line's text and FullText are normalised separately, because FullText is the
        // engine's own text and is not rebuilt from the lines.
        var lines = result.Lines.Select(line => line with
        {
            Text = AmountNotationNormalizer.Normalize(line.Text)
        }).ToList();
        return result with
        {
            FullText = AmountNotationNormalizer.Normalize(result.FullText),
            Lines = lines
        };
    }

    /// <summary>
    /// OcrEngineMode 設定に従ってエンジンを決定する。
    /// Auto モードは Windows OCR の言語パック有無でフォールバックの要否を判定する。
    /// </summary>
    private async Task<IOcrEngine> ResolveEngineAsync(OcrLanguage language, CancellationToken cancellationToken)
    {
        // The mode is read on every call, so a settings change applies from the next recognition.
        var mode = _settingsService.Current.OcrEngineMode;
        if (mode == OcrEngineMode.Tesseract)
        {
            return _tesseractOcrEngine;
        }

        if (mode == OcrEngineMode.WindowsOcr)
        {
            return _windowsOcrEngine;
        }

        // Auto モード: Windows OCR を優先し、対象言語パック未導入時のみ Tesseract へフォールバック。
        if (await _windowsOcrEngine.IsAvailableAsync(language, cancellationToken))
        {
            // In Auto mode, an installed Windows language pack always wins.
            return _windowsOcrEngine;
        }

        // The log maps English to one label and every other language to the Japanese label.
        _logger.LogWarning("Windows OCRの{Language}言語パックが見つからないため、Tesseractにフォールバックします。",
            language == OcrLanguage.English ? "英語" : "日本語");
        return _tesseractOcrEngine;
    }
}
