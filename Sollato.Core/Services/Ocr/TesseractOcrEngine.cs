/*
 * Runs OCR through the Tesseract wrapper and rebuilds lines from word boxes. One native engine is
 * cached and rebuilt only when the requested language changes. Recognition iterates word by word
 * and collects the non-empty words of each text line. At the end of each line, WordGapTextBuilder
 * joins those words into text and their boxes are combined into one line box. IsAvailableAsync
 * checks only that every needed traineddata file exists in the tessdata folder.
 */
using Sollato.Core.Models;
using Microsoft.Extensions.Logging;
using Tesseract;

namespace Sollato.Core.Services.Ocr;

/// <summary>
/// Tesseract.NET による OCR エンジン実装。
///
/// 言語データはコンストラクタで渡された tessdata ディレクトリから読み込む。</summary>
public sealed class TesseractOcrEngine : IOcrEngine, IDisposable
{
    private readonly string _tessDataPath;
    private readonly ILogger<TesseractOcrEngine> _logger;
    /// <summary>
    /// Cached engine and the language it was built for; both are replaced together in
    /// GetOrCreateEngine.
    /// </summary>
    private TesseractEngine? _engine;
    private OcrLanguage? _loadedLanguage;

    public TesseractOcrEngine(string tessDataPath, ILogger<TesseractOcrEngine> logger)
    {
        _tessDataPath = tessDataPath;
        _logger = logger;
    }

    public OcrEngineKind Kind => OcrEngineKind.Tesseract;

    public Task<bool> IsAvailableAsync(OcrLanguage language = OcrLanguage.Japanese, CancellationToken cancellationToken = default)
    {
        var languageCode = ToTesseractLanguageCode(language);
        // Japanese maps to "jpn+eng", so both jpn.traineddata and eng.traineddata must exist;
        // English needs only eng.traineddata.
        var available = languageCode.Split('+').All(code =>
            File.Exists(Path.Combine(_tessDataPath, code + ".traineddata")));
        return Task.FromResult(available);
    }

    public Task<OcrResult> RecognizeAsync(
        string imagePath,
        OcrLanguage language = OcrLanguage.Japanese,
        CancellationToken cancellationToken = default)
    {
        // With Task.Run, the token only stops the work if it is cancelled before the task starts;
        // recognition already running is not interrupted.
        return Task.Run(() =>
        {
            // OcrService calls this under its single-slot Tesseract semaphore, which keeps two
            // calls from using or replacing the shared cached engine at the same time.
            var engine = GetOrCreateEngine(language);
            using var pix = Pix.LoadFromFile(imagePath);
            // Sparse-text segmentation looks for scattered text without assuming a page layout.
            using var page = engine.Process(pix, PageSegMode.SparseText);

            var lines = new List<OcrLine>();
            using (var iterator = page.GetIterator())
            {
                iterator.Begin();
                var words = new List<WordGapTextBuilder.WordSpan>();
                do
                {
                    // Empty or whitespace-only words are skipped, but the end-of-line check below
                    // still runs for them, so a line still closes on such a word.
                    var text = iterator.GetText(PageIteratorLevel.Word)?.Trim();
                    if (!string.IsNullOrEmpty(text) &&
                        iterator.TryGetBoundingBox(PageIteratorLevel.Word, out var rect))
                    {
                        words.Add(new WordGapTextBuilder.WordSpan(text, rect.X1, rect.Y1, rect.Width, rect.Height));
                    }

                    if (iterator.IsAtFinalOf(PageIteratorLevel.TextLine, PageIteratorLevel.Word))
                    {
                        // A text line with no kept words produces no OcrLine.
                        if (words.Count > 0)
                        {
                            lines.Add(BuildLine(words));
                        }
                        words.Clear();
                    }
                } while (iterator.Next(PageIteratorLevel.Word));
            }

            // The full text comes from Tesseract's own page output, not from the gap-rebuilt line
            // texts.
            var fullText = page.GetText();
            _logger.LogInformation("Tesseract（{Language}）で {LineCount} 行を認識しました: {Path}",
                language, lines.Count, imagePath);

            return new OcrResult(fullText, lines, OcrEngineKind.Tesseract);
        }, cancellationToken);
    }

    /// <summary>単語群から行をまとめ、WinRT 経路と同じ間隔復元テキストの行を作る。</summary>
    private static OcrLine BuildLine(List<WordGapTextBuilder.WordSpan> words)
    {
        var text = WordGapTextBuilder.Build(words);
        var x = words.Min(w => w.X);
        var y = words.Min(w => w.Y);
        var right = words.Max(w => w.X + w.Width);
        var bottom = words.Max(w => w.Y + w.Height);
        // The box is the union of the word boxes; example: words at (10,5,20,10) and (40,7,30,12)
        // give x=10, y=5, right=70, bottom=19, so the line is (10,5,60,14).
        return new OcrLine(text, x, y, right - x, bottom - y);
    }

    private TesseractEngine GetOrCreateEngine(OcrLanguage language)
    {
        if (_engine is not null && _loadedLanguage == language)
        {
            return _engine;
        }

        // The old native engine is disposed before a new one is loaded for a different language.
        _engine?.Dispose();
        _engine = new TesseractEngine(_tessDataPath, ToTesseractLanguageCode(language), EngineMode.Default);
        _loadedLanguage = language;
        return _engine;
    }

    /// <summary>
    /// 対象言語のみを読み込む。英語は英語データのみ、日本語は日本語＋英語（混在行向け）を読み込む。
    /// </summary>
    private static string ToTesseractLanguageCode(OcrLanguage language) =>
        language == OcrLanguage.English ? "eng" : "jpn+eng";

    public void Dispose()
    {
        _engine?.Dispose();
        _engine = null;
    }
}
