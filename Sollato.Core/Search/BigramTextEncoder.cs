/*
 * Turns text into space-separated overlapping two-character pairs so that a full-text index which
 * cannot split Japanese into words can still match substrings. It also builds MATCH expressions
 * from user input with the same conversion. Because indexed text and query terms go through the
 * same bigram step, a term matches when its pairs appear as a consecutive phrase in the stored
 * text. BuildMatchExpression splits input on whitespace and makes each token a quoted phrase, or
 * an OR group of overlapping windows when it is longer than six characters, then joins them with
 * AND.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Sollato.Core.Search;

/// <summary>
/// 日本語検索精度向上のためのbigram（2文字ずつの重複分割）と、
/// 長い日本語検索語のbigram化変換を担うエンコーダー。
/// FTS5 の unicode61 トークナイザが日本語を単語単位で処理できないため、
/// 事前に スペース区切りのbigram に変換してFTSに登録し、検索時も同様に変換する。
/// </summary>
public static class BigramTextEncoder
{
    /// <summary>
    /// Tokens up to this length become a single phrase; longer ones are split into windows.
    /// </summary>
    private const int NaturalQueryThreshold = 6;
    private const int WindowSize = 6;
    /// <summary>
    /// A stride of half the window size makes consecutive windows share three characters.
    /// </summary>
    private const int WindowStride = 3;

    /// <summary>
    /// インデックス用（documents_fts / image_fts / media_review_fts への INSERT / MATCH 対象）に
    /// 日本語 2 文字ずつの bigram 化した文字列を返す。
    /// 例: "日本語" → "日本 本語"
    /// 1 文字以下の入力は変換せずそのまま返す。
    /// </summary>
    public static string EncodeForIndex(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length < 2)
        {
            return text ?? string.Empty;
        }

        // For n characters the output holds n-1 pairs and n-2 spaces, 3n-4 characters, so n*3 is
        // enough capacity.
        var sb = new StringBuilder(text.Length * 3);
        // Example: "日本語" gives "日本" at i=0, then " 本語" at i=1.
        for (var i = 0; i < text.Length - 1; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }

            sb.Append(text[i]).Append(text[i + 1]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// 検索用に bigram 化した文字列を FTS5 の MATCH 条件に埋め込める形に整える。
    /// 1 文字の場合は変換せずそのままダブルクォートで括る。
    /// </summary>
    public static string EncodeForQuery(string term)
    {
        if (string.IsNullOrEmpty(term))
        {
            return "\"\"";
        }

        if (term.Length < 2)
        {
            return $"\"{EscapeForFtsPhrase(term)}\"";
        }

        // Quotes are escaped after pairing, since pairing copies any quote character into two
        // neighbouring pairs.
        return $"\"{EscapeForFtsPhrase(EncodeForIndex(term))}\"";
    }

    /// <summary>
    /// ユーザー入力（空白区切り複数語 AND 検索）をFTS5 MATCH式に変換する。
    /// 6文字を超える検索語は重複分割ウィンドウに
    /// 分解してOR連結し、自然語のワード一致に近い検索を可能にする。
    /// 6文字以下の検索語はbigram化したフレーズとして扱う。
    /// </summary>
    public static string BuildMatchExpression(string userQuery)
    {
        // A null separator array splits on any whitespace; empty entries are dropped, so blank
        // input reaches the empty-phrase branch.
        var tokens = userQuery.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return "\"\"";
        }

        // AND requires every token to match.
        return string.Join(" AND ", tokens.Select(BuildTermExpression));
    }

    private static string BuildTermExpression(string term)
    {
        if (term.Length <= NaturalQueryThreshold)
        {
            return EncodeForQuery(term);
        }

        var windows = new List<string>();
        // Example, 10 characters: windows [0,6), [3,9), [6,10); the last reaches the end and stops
        // the loop.
        for (var start = 0; start < term.Length; start += WindowStride)
        {
            var length = Math.Min(WindowSize, term.Length - start);
            if (length < 2)
            {
                break;
            }

            windows.Add(term.Substring(start, length));
            if (start + length >= term.Length)
            {
                break;
            }
        }

        // Distinct drops repeated windows; the parentheses keep the OR group intact inside the
        // surrounding AND chain.
        var encoded = windows.Distinct().Select(EncodeForQuery);
        return "(" + string.Join(" OR ", encoded) + ")";
    }

    /// <summary>
    /// FTS5 のフレーズ内でダブルクォートをエスケープする（"" に置換）。
    /// </summary>
    private static string EscapeForFtsPhrase(string value)
    {
        // Doubling a quote keeps it literal inside an FTS5 quoted phrase.
        return value.Replace("\"", "\"\"");
    }
}
