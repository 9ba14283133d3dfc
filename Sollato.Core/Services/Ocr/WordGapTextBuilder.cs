/*
 * Joins OCR words, taken in list order, into one line of text, choosing a tab, a space or nothing
 * between neighbours. The choice depends on the horizontal gap from one word's right edge to the
 * next word's left edge, measured against the average word height. Small gaps join words directly,
 * as in Japanese text without spaces.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Sollato.Core.Services.Ocr;

/// <summary>
/// 単語の bounding box（画像ピクセル座標）から、行内の空白量に比例して
/// タブやスペースを挿入した行テキストを組み立てる。
///
/// Tesseract の TSV 出力の <c>left</c>/<c>width</c> と、Windows.Media.Ocr の
/// <c>OcrWord.BoundingRect</c> はどちらも画像ピクセル座標で提供される。
/// </summary>
internal static class WordGapTextBuilder
{
    /// <summary>日本語文のレイアウトを保持するスペース型スペーシング規定（単語間スペース相当＝45%）。</summary>
    private const double SpaceGapRatio = 0.45;

    /// <summary>日本語文のレイアウトを保持するタブ型スペーシング規定（吹き出しと文章等の段差）。</summary>
    private const double TabGapRatio = 1.20;

    public static string Build(IReadOnlyList<WordSpan> words)
    {
        if (words.Count == 0)
        {
            return string.Empty;
        }

        // Average height scales the thresholds. Example: height 20 gives a tab above 24 pixels, a
        // space above 9, otherwise no separator.
        var avgHeight = words.Average(w => w.Height);
        var sb = new StringBuilder(words[0].Text);

        for (var i = 1; i < words.Count; i++)
        {
            var prev = words[i - 1];
            // Overlapping boxes give a negative gap, so no separator is added.
            var gap = words[i].X - (prev.X + prev.Width);
            // With zero or negative average height, no separators are inserted and the words are
            // simply concatenated.
            if (avgHeight > 0)
            {
                if (gap > avgHeight * TabGapRatio)
                {
                    sb.Append('\t');
                }
                else if (gap > avgHeight * SpaceGapRatio)
                {
                    sb.Append(' ');
                }
            }

            sb.Append(words[i].Text);
        }

        return sb.ToString();
    }

    /// <param name="Text">単語文字列。</param>
    /// <param name="X">左端の画像X座標（ピクセル、左上原点・下方向に増加）。</param>
    /// <param name="Y">上端の画像Y座標（ピクセル）。</param>
    /// <param name="Width">幅（ピクセル）。</param>
    /// <param name="Height">高さ（ピクセル）。</param>
    public readonly record struct WordSpan(string Text, double X, double Y, double Width, double Height);
}
