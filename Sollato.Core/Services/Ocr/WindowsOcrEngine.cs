/*
 * Runs OCR through Windows.Media.Ocr and builds the result from word boxes. Language-pack checks
 * match the installed recognizer tags by prefix. Recognition creates an engine for the language
 * tag and throws if none can be created. It decodes the image into a Bgra8 bitmap and turns each
 * recognised line into an OcrLine. Each OcrLine has gap-aware text from WordGapTextBuilder and the
 * union of its word boxes.
 */
using Sollato.Core.Models;
using Microsoft.Extensions.Logging;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using OcrLine = Sollato.Core.Models.OcrLine;
using OcrResult = Sollato.Core.Models.OcrResult;

namespace Sollato.Core.Services.Ocr;

/// <summary>
/// Windows OCR（<c>Windows.Media.Ocr</c>）エンジン実装。
///
/// 設計上の意図：
/// - 日本語と英語の OCR 言語パックの有無を IsAvailableAsync で事前確認できる。未導入時の
///   RecognizeAsync は InvalidOperationException を投げる。
///   呼び出し側（OcrService）が Tesseract へフォールバックする判定に使う。</summary>
public sealed class WindowsOcrEngine : IOcrEngine
{
    private const string JapaneseLanguageTag = "ja";
    private const string EnglishLanguageTag = "en";
    private readonly ILogger<WindowsOcrEngine> _logger;

    public WindowsOcrEngine(ILogger<WindowsOcrEngine> logger)
    {
        _logger = logger;
    }

    public OcrEngineKind Kind => OcrEngineKind.WindowsOcr;

    public Task<bool> IsAvailableAsync(OcrLanguage language = OcrLanguage.Japanese, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(IsLanguagePackAvailable(language));
    }

    /// <summary>日本語 OCR 言語パックが利用可能かを同期的に判定する。</summary>
    public static bool IsJapaneseLanguagePackAvailable()
    {
        return IsLanguagePackAvailable(OcrLanguage.Japanese);
    }

    /// <summary>指定言語の OCR 言語パックが利用可能かを同期的に判定する。</summary>
    public static bool IsLanguagePackAvailable(OcrLanguage language)
    {
        var tag = ToBcp47LanguageTag(language);
        // Prefix matching lets "ja" match a regional tag such as "ja-JP", and "en" match "en-US"
        // or "en-GB".
        return OcrEngine.AvailableRecognizerLanguages
            .Any(l => l.LanguageTag.StartsWith(tag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any language value other than English maps to Japanese.
    /// </summary>
    private static string ToBcp47LanguageTag(OcrLanguage language) =>
        language == OcrLanguage.English ? EnglishLanguageTag : JapaneseLanguageTag;

    public async Task<OcrResult> RecognizeAsync(
        string imagePath,
        OcrLanguage language = OcrLanguage.Japanese,
        CancellationToken cancellationToken = default)
    {
        var languageTag = ToBcp47LanguageTag(language);
        // TryCreateFromLanguage returns null when no recognizer exists for the tag, which becomes
        // the exception below.
        var engine = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(languageTag));
        if (engine is null)
        {
            throw new InvalidOperationException(
                (language == OcrLanguage.English ? "英語" : "日本語") +
                "のOCR言語パックが見つかりません。Windowsの設定からインストールしてください。");
        }

        var storageFile = await StorageFile.GetFileFromPathAsync(imagePath);
        using var stream = await storageFile.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var softwareBitmap = await decoder.GetSoftwareBitmapAsync();

        // Bgra8 以外の SoftwareBitmap は Bgra8 に変換してから認識にかける。
        using var convertedBitmap = softwareBitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8
            ? null
            : SoftwareBitmap.Convert(softwareBitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        // A null from the conditional above means the decoded bitmap is already Bgra8 and is used
        // directly; only a converted copy is disposed by its using.
        var bitmapToRecognize = convertedBitmap ?? softwareBitmap;

        var result = await engine.RecognizeAsync(bitmapToRecognize);

        var lines = result.Lines.Select(line =>
        {
            var words = line.Words;
            if (words.Count == 0)
            {
                // A line without words keeps its text but gets an all-zero box.
                return new OcrLine(line.Text, 0, 0, 0, 0);
            }

            // 単語間の空間に応じて空白を補う（WordGapTextBuilder 参照）。
            var text = WordGapTextBuilder.Build(words
                .Select(w => new WordGapTextBuilder.WordSpan(
                    w.Text, w.BoundingRect.X, w.BoundingRect.Y, w.BoundingRect.Width, w.BoundingRect.Height))
                .ToList());

            var x = words.Min(w => w.BoundingRect.X);
            var y = words.Min(w => w.BoundingRect.Y);
            var right = words.Max(w => w.BoundingRect.X + w.BoundingRect.Width);
            var bottom = words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);

            // Same box union as the Tesseract path, so both engines give downstream code
            // comparable line geometry.
            return new OcrLine(text, x, y, right - x, bottom - y);
        }).ToList();

        _logger.LogInformation("Windows OCR（{Language}）で {LineCount} 行を認識しました: {Path}",
            language, lines.Count, imagePath);

        // FullText is the engine's own text, not the gap-rebuilt line texts.
        return new OcrResult(result.Text, lines, OcrEngineKind.WindowsOcr);
    }
}
