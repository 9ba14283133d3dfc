/*
 * Reads the text layer already embedded in one PDF page through direct calls into the native
 * pdfium library and turns it into OCR-style lines, so image OCR can be skipped when that text is
 * usable. TryExtractPageTextAsync opens the document, the page and the text page, and BuildLines
 * groups characters into lines by vertical position and converts their boxes to pixel coordinates
 * at the requested DPI. The lines are put in reading order and scored with IsProblemCharacter and
 * IsTrusted. Only a trusted result is returned, with its amounts normalized, and any failure or
 * rejection yields null. The native library is initialized once, under a lock, before first use.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Sollato.Core.Models;
using Sollato.Core.Services.Ocr;
using Microsoft.Extensions.Logging;

namespace Sollato.Core.Services.Pdf;

public sealed class PdfiumPdfTextExtractor : IPdfTextExtractor
{
    /// <summary>
    /// A page with fewer than 20 extracted characters is never trusted, however clean they are.
    /// </summary>
    private const int MinTrustedCharacterCount = 20;
    /// <summary>
    /// At most 2% of the characters may be problem characters; see IsTrusted.
    /// </summary>
    private const double MaxProblemCharacterRatio = 0.02;
    /// <summary>
    /// A character joins the current line only if its vertical centre lies within this fraction of
    /// the taller of the line height and its own height from the line's centre.
    /// </summary>
    private const double LineClusterToleranceRatio = 0.6;

    /// <summary>
    /// Guards the one-time native initialization, which all instances share.
    /// </summary>
    private static readonly object InitLock = new();
    private static bool _libraryInitialized;

    private readonly ILogger<PdfiumPdfTextExtractor> _logger;

    public PdfiumPdfTextExtractor(ILogger<PdfiumPdfTextExtractor> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns null when the document, page or text page can't be opened, when the page has no
    /// characters or lines, or when the text fails the trust check; targetDpi only scales the
    /// returned boxes.
    /// </summary>
    public Task<OcrResult?> TryExtractPageTextAsync(string pdfPath, int pageIndex, int targetDpi, CancellationToken cancellationToken = default)
    {
        return Task.Run<OcrResult?>(() =>
        {
            EnsureLibraryInitialized();

            IntPtr document = IntPtr.Zero;
            IntPtr page = IntPtr.Zero;
            IntPtr textPage = IntPtr.Zero;

            try
            {
                document = NativeMethods.FPDF_LoadDocument(pdfPath, null);
                if (document == IntPtr.Zero)
                {
                    _logger.LogWarning("PDFの読み込みに失敗しました（既存テキスト抽出をスキップ）: {PdfPath}", pdfPath);
                    return null;
                }

                page = NativeMethods.FPDF_LoadPage(document, pageIndex);
                if (page == IntPtr.Zero)
                {
                    return null;
                }

                // The page height in points is needed to flip PDF's bottom-up y axis into top-down
                // pixel coordinates in BuildLines.
                double pageHeightPoints = NativeMethods.FPDF_GetPageHeight(page);

                textPage = NativeMethods.FPDFText_LoadPage(page);
                if (textPage == IntPtr.Zero)
                {
                    return null;
                }

                int charCount = NativeMethods.FPDFText_CountChars(textPage);
                if (charCount <= 0)
                {
                    return null;
                }

                List<OcrLine> pdfLines = BuildLines(textPage, charCount, pageHeightPoints, targetDpi);
                if (pdfLines.Count == 0)
                {
                    return null;
                }

                List<OcrLine> orderedLines = OcrLineReadingOrderSorter.Sort(pdfLines);
                int totalCharacters = orderedLines.Sum(l => l.Text.Length);
                // Spaces and surrogate halves count toward the total; halves have category
                // Surrogate, so they are not counted as problems.
                int problemCharacters = orderedLines.Sum(l => l.Text.Count(IsProblemCharacter));

                if (!IsTrusted(totalCharacters, problemCharacters))
                {
                    _logger.LogInformation(
                        "PDFの既存テキストは信頼できないと判断しOCRにフォールバックします: {PdfPath} ページ{PageIndex} 文字数={CharCount} 問題文字数={ProblemCount}",
                        pdfPath,
                        pageIndex,
                        totalCharacters,
                        problemCharacters);
                    return null;
                }

                // Each record is copied with only Text replaced, so the bounding boxes stay as
                // BuildLines computed them.
                List<OcrLine> normalizedLines = orderedLines
                    .Select(l => l with { Text = AmountNotationNormalizer.Normalize(l.Text) })
                    .ToList();

                string combinedText = AmountNotationNormalizer.Normalize(string.Join('\n', normalizedLines.Select(l => l.Text)));

                _logger.LogInformation(
                    "PDFの既存テキストレイヤーを使用します（OCRをスキップ）: {PdfPath} ページ{PageIndex} 行数={LineCount}",
                    pdfPath,
                    pageIndex,
                    normalizedLines.Count);

                return new OcrResult(combinedText, normalizedLines, OcrEngineKind.ExistingPdfText);
            }
            finally
            {
                if (textPage != IntPtr.Zero)
                {
                    NativeMethods.FPDFText_ClosePage(textPage);
                }

                if (page != IntPtr.Zero)
                {
                    NativeMethods.FPDF_ClosePage(page);
                }

                if (document != IntPtr.Zero)
                {
                    NativeMethods.FPDF_CloseDocument(document);
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Walks the characters in the order pdfium reports them and starts a new line whenever a
    /// character's vertical centre moves too far from the current line's, so returning to an
    /// earlier line later in the sequence produces a separate entry that the reading-order sort
    /// then places.
    /// </summary>
    private static List<OcrLine> BuildLines(
        IntPtr textPage,
        int charCount,
        double pageHeightPoints,
        int targetDpi)
    {
        // PDF points are 1/72 inch, so at 300 DPI one point is about 4.17 pixels.
        double pixelsPerPoint = targetDpi / 72.0;
        var lines = new List<OcrLine>();

        // Buffered characters of the current line, with boxes in page points and y growing upward.
        var currentChars = new List<(char c, double left, double right, double bottom, double top)>();

        // Emits the buffered characters as one line whose box is the union of their boxes, then
        // clears the buffer; an empty buffer adds nothing.
        void FlushCurrentLine()
        {
            if (currentChars.Count == 0)
            {
                return;
            }

            string lineText = new string(currentChars.Select(ch => ch.c).ToArray());
            double left = currentChars.Min(ch => ch.left);
            double right = currentChars.Max(ch => ch.right);
            double bottom = currentChars.Min(ch => ch.bottom);
            double top = currentChars.Max(ch => ch.top);

            double bboxX = left * pixelsPerPoint;
            // Example at 300 DPI on an 842-point-high page: a line with top 800 and bottom 790
            // gets y = 42 × 4.17 ≈ 175 and height ≈ 41.7 pixels.
            double bboxY = (pageHeightPoints - top) * pixelsPerPoint;
            double bboxWidth = (right - left) * pixelsPerPoint;
            double bboxHeight = (top - bottom) * pixelsPerPoint;

            lines.Add(new OcrLine(lineText, bboxX, bboxY, bboxWidth, bboxHeight));
            currentChars.Clear();
        }

        // These hold the vertical centre of the line's first character and the tallest character
        // height seen on the line so far.
        double currentLineCenterY = 0;
        double currentLineMaxHeight = 0;

        for (int i = 0; i < charCount; i++)
        {
            uint codePoint = NativeMethods.FPDFText_GetUnicode(textPage, i);
            // A code point of 0 carries no character value and is skipped.
            if (codePoint == 0)
            {
                continue;
            }

            // A code point above U+FFFF becomes a surrogate pair: c is its low half, and the high
            // half goes in just before it with the same box.
            string? surrogatePair = codePoint is > 0xFFFF and <= 0x10FFFF ? char.ConvertFromUtf32((int)codePoint) : null;
            char c = surrogatePair?[1] ?? (char)codePoint;

            // Control characters never enter a line, which also keeps them out of the
            // problem-character count.
            if (char.IsControl(c))
            {
                continue;
            }

            bool hasBox = NativeMethods.FPDFText_GetCharBox(
                textPage,
                i,
                out double left,
                out double right,
                out double bottom,
                out double top);

            if (!hasBox || right <= left || top <= bottom)
            {
                // Spaces and some other characters have empty bounding boxes; skip position processing
                // but still contribute to the reading text when on the same line.
                if (c == ' ' && currentChars.Count > 0)
                {
                    // The space gets a zero-width box at the previous character's right edge, so
                    // it doesn't widen the line; a space that would start a line is dropped.
                    var last = currentChars[^1];
                    currentChars.Add((c, last.right, last.right, last.bottom, last.top));
                }

                continue;
            }

            double charCenterY = (top + bottom) / 2.0;
            double charHeight = top - bottom;

            if (currentChars.Count > 0)
            {
                // Example: line height 10 and character height 12 give a tolerance of 7.2, so a
                // centre 8 points away starts a new line and one 5 points away joins it.
                double tolerance = Math.Max(currentLineMaxHeight, charHeight) * LineClusterToleranceRatio;
                if (Math.Abs(charCenterY - currentLineCenterY) > tolerance)
                {
                    FlushCurrentLine();
                    currentLineCenterY = charCenterY;
                    currentLineMaxHeight = charHeight;
                }
                else
                {
                    // The line centre stays at its first character's centre; only the height can
                    // grow.
                    currentLineMaxHeight = Math.Max(currentLineMaxHeight, charHeight);
                }
            }
            else
            {
                currentLineCenterY = charCenterY;
                currentLineMaxHeight = charHeight;
            }

            if (surrogatePair is not null)
            {
                // The high surrogate goes in first so that the pair reads correctly in the line
                // text.
                currentChars.Add((surrogatePair[0], left, right, bottom, top));
            }

            currentChars.Add((c, left, right, bottom, top));
        }

        // Flushes the last line, since no later character triggers it.
        FlushCurrentLine();

        return lines;
    }

    /// <summary>
    /// Example: 100 characters with 2 problems gives 0.02 and passes; with 3 problems it gives 0.03
    /// and fails.
    /// </summary>
    private static bool IsTrusted(int totalCharacters, int problemCharacters)
    {
        if (totalCharacters < MinTrustedCharacterCount)
        {
            return false;
        }

        return (double)problemCharacters / totalCharacters <= MaxProblemCharacterRatio;
    }

    /// <summary>
    /// Counts control characters, U+FFFD replacement characters, Private Use Area characters and
    /// code points unassigned in .NET's Unicode data as signs of unusable text.
    /// </summary>
    private static bool IsProblemCharacter(char c)
    {
        if (char.IsControl(c) || c == '\uFFFD')
        {
            return true;
        }

        if (c is >= '\uE000' and <= '\uF8FF')
        {
            return true;
        }

        return CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.OtherNotAssigned;
    }

    /// <summary>
    /// Double-checked lock: the unlocked check skips locking after the first call, and the check
    /// inside the lock keeps two threads from both initializing.
    /// </summary>
    private static void EnsureLibraryInitialized()
    {
        if (_libraryInitialized)
        {
            return;
        }

        lock (InitLock)
        {
            if (_libraryInitialized)
            {
                return;
            }

            NativeMethods.FPDF_InitLibraryWithConfig(IntPtr.Zero);
            _libraryInitialized = true;
        }
    }

    /// <summary>
    /// P/Invoke declarations for the native library named pdfium, all using the cdecl calling
    /// convention.
    /// </summary>
    private static class NativeMethods
    {
        private const string Lib = "pdfium";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_InitLibraryWithConfig(IntPtr config);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDF_LoadDocument(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath,
            string? password);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_ClosePage(IntPtr page);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_CloseDocument(IntPtr document);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern double FPDF_GetPageHeight(IntPtr page);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FPDFText_LoadPage(IntPtr page);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFText_ClosePage(IntPtr textPage);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDFText_CountChars(IntPtr textPage);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FPDFText_GetUnicode(IntPtr textPage, int index);

        /// <summary>
        /// The bool return uses default marshaling as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FPDFText_GetCharBox(
            IntPtr textPage,
            int index,
            out double left,
            out double right,
            out double bottom,
            out double top);
    }
}
