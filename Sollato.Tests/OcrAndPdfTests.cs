/*
 * Drives images and PDFs drawn on the fly with SkiaSharp through the full TestApp pipeline of
 * scan, index workers and search, and checks which OCR path produced each hit. DrawImage and
 * WritePdf both go through DrawLines, which either draws real glyphs or fills their outlines, so a
 * PDF page can be made with or without a text layer. The perspective test calls the OpenCV
 * corrector directly on synthetic Mats, with no app around it.
 */
using OpenCvSharp;
using SkiaSharp;
using Sollato.Core.Indexing;
using Sollato.Core.Models;
using Sollato.Core.Services.Preprocessing;

namespace Sollato.Tests;

public class OcrAndPdfTests
{
    /// <summary>
    /// Every drawing helper loads this font file, so these tests need it at this exact path to
    /// render the Japanese lines.
    /// </summary>
    private const string CjkFontFile = "/usr/share/fonts/opentype/noto/NotoSansCJK-Regular.ttc";

    [Fact]
    public async Task Images_are_read_by_tesseract_in_auto_and_tesseract_modes()
    {
        await using var app = new TestApp();
        var receipt = Path.Combine(app.DocsFolder, "receipt.png");
        DrawImage(receipt, "御請求書 株式会社サンプル", "Total amount 1.234.567 yen");
        await app.AddDocsAndScanAsync();
        await app.IndexAsync();

        var hit = Assert.Single(await app.SearchAsync("請求書"));
        Assert.Equal((receipt, DocumentKind.OcrImage), (hit.SourcePath, hit.Kind));
        Assert.Equal(receipt, Assert.Single(await app.SearchAsync("1,234,567")).SourcePath);
        // Count returns the first column of the first row, which here is the engine of the
        // receipt's only segment.
        Assert.Equal((long)OcrEngineKind.Tesseract, app.Count("SELECT engine_kind FROM segments"));

        // The folder is already watched and the workers started by IndexAsync are still running,
        // so switching the mode needs only a rescan and a wait.
        app.Settings.Current.OcrEngineMode = OcrEngineMode.Tesseract;
        var notice = Path.Combine(app.DocsFolder, "notice.png");
        DrawImage(notice, "お支払期限は来月末です");
        await app.Scanner.ScanAsync((await app.Folders.ListAsync()).Single());
        await app.WaitForIndexingAsync();
        Assert.Equal(notice, Assert.Single(await app.SearchAsync("支払期限")).SourcePath);
    }

    [Fact]
    public async Task Windows_ocr_mode_fails_for_want_of_a_language_pack()
    {
        await using var app = new TestApp();
        // Set before scanning so the image job runs under this mode; the expected outcome is a
        // single error entry with the language-pack message, not a search hit.
        app.Settings.Current.OcrEngineMode = OcrEngineMode.WindowsOcr;
        DrawImage(Path.Combine(app.DocsFolder, "scan.png"), "テスト");
        await app.AddDocsAndScanAsync();
        await app.IndexAsync();

        var errors = app.CreateErrorListViewModel();
        await errors.RefreshCommand.ExecuteAsync(null);
        var entry = Assert.Single(errors.Entries);
        Assert.Equal(DocumentKind.OcrImage, entry.Kind);
        Assert.Equal("日本語のOCR言語パックが見つかりません。Windowsの設定からインストールしてください。", entry.ErrorMessage);
    }

    [Fact]
    public async Task Pdf_pages_use_their_text_layer_or_else_ocr()
    {
        await using var app = new TestApp();
        var pdf = Path.Combine(app.DocsFolder, "契約書.pdf");
        // Pages one and two carry real text; page three is drawn as filled glyph outlines, so only
        // OCR can read it, as the engine_kind check below expects.
        WritePdf(pdf, ("第一条 本契約は業務委託について定めるものとする。", true), ("第二条 報酬の支払いは翌月末日までに行うものとする。", true), ("納品スケジュール確定", false));
        // Snapshot of the rasterizer's temp folders before indexing; the last assertion requires
        // the same set afterwards, so any folder made while rendering page three must be removed.
        var pageFolders = Directory.GetDirectories(Path.GetTempPath(), "docdigitizer_pdf_*");
        await app.AddDocsAndScanAsync();
        await app.IndexAsync();

        var first = Assert.Single(await app.SearchAsync("業務委託"));
        Assert.Equal((pdf, DocumentKind.OcrPdfPage, "1ページ目"), (first.SourcePath, first.Kind, first.LocationLabel));
        Assert.Equal("2ページ目", Assert.Single(await app.SearchAsync("報酬")).LocationLabel);
        Assert.Equal("3ページ目", Assert.Single(await app.SearchAsync("スケジュール")).LocationLabel);
        Assert.Equal(
            [(long)OcrEngineKind.ExistingPdfText, (long)OcrEngineKind.ExistingPdfText, (long)OcrEngineKind.Tesseract],
            Enumerable.Range(0, 3).Select(i => app.Count($"SELECT engine_kind FROM segments WHERE seg_index = {i}")));
        Assert.Equal(pageFolders, Directory.GetDirectories(Path.GetTempPath(), "docdigitizer_pdf_*"));
    }

    [Fact]
    public void Perspective_corrector_straightens_a_document_photo_and_rejects_a_blank_one()
    {
        using var photo = new Mat(600, 800, MatType.CV_8UC1, Scalar.All(40));
        // Edge lengths of this quad are about 462 (top), 463 (bottom), 382 (left) and 392 (right)
        // pixels, which is why the straightened size is expected in 440–480 by 370–410.
        Cv2.FillConvexPoly(photo, [new Point(180, 90), new Point(640, 130), new Point(600, 520), new Point(140, 470)], Scalar.All(235));

        Assert.True(PerspectiveCorrector.TryCorrect(photo, out var straightened));
        using (straightened)
        {
            Assert.InRange(straightened.Width, 440, 480);
            Assert.InRange(straightened.Height, 370, 410);
            // The fill is 235 on a background of 40, so a mean above 200 shows the output is
            // mostly page.
            Assert.True(Cv2.Mean(straightened).Val0 > 200);
        }

        using var blank = new Mat(600, 800, MatType.CV_8UC1, Scalar.All(128));
        // A uniform Mat has no edges to find; even on failure the out value is a Mat of the
        // input's size and is disposed.
        Assert.False(PerspectiveCorrector.TryCorrect(blank, out var copy));
        using (copy)
        {
            Assert.Equal(blank.Size(), copy.Size());
        }
    }

    private static void DrawImage(string path, params string[] lines)
    {
        // Two lines give 1600 by 360: the first baseline sits at 120 and each further line adds
        // 110.
        using var bitmap = new SKBitmap(1600, 140 + 110 * lines.Length);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            DrawLines(canvas, lines.Select(line => (line, true)));
        }

        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }

    /// <summary>Writes one page a line; a page drawn as outlines has no text layer.</summary>
    private static void WritePdf(string path, params (string Text, bool AsText)[] pages)
    {
        // The document is disposed before the stream, and Close finishes the PDF while the stream
        // is still open.
        using var stream = File.Create(path);
        using var document = SKDocument.CreatePdf(stream);
        foreach (var page in pages)
        {
            DrawLines(document.BeginPage(1600, 400), [page]);
            document.EndPage();
        }

        document.Close();
    }

    private static void DrawLines(SKCanvas canvas, IEnumerable<(string Text, bool AsText)> lines)
    {
        using var typeface = SKTypeface.FromFile(CjkFontFile, 0);
        using var font = new SKFont(typeface, 56);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        var y = 120;
        foreach (var (text, asText) in lines)
        {
            if (asText)
            {
                canvas.DrawText(text, 80, y, SKTextAlign.Left, font, paint);
            }
            else
            {
                // GetTextPath turns the glyphs into geometry, so the page stores shapes rather
                // than characters and has no extractable text.
                using var outline = font.GetTextPath(text, new SKPoint(80, y));
                canvas.DrawPath(outline, paint);
            }

            y += 110;
        }
    }
}
