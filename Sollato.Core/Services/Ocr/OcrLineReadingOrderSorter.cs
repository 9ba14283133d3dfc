/*
 * Puts OCR lines into reading order: rows come from grouping lines whose vertical centres are
 * close, rows run top to bottom, and lines within a row run left to right. Sort builds that index
 * order with ClusterAndSort and measures it with the private ratio overload. If the order keeps
 * too few of the input's neighbouring pairs, Sort returns the input order unchanged. The result is
 * always a reordering of the same OcrLine objects, so no line is added, dropped or changed.
 */
using Sollato.Core.Models;

namespace Sollato.Core.Services.Ocr;

/// <summary>
/// OCR の検出配列を「読み順」に並べ替える純粋ロジック。
///
/// なぜ必要か：Windows OCR / Tesseract とも行（とくに単語）を必ずしも読み順で返さない
/// ことがあり、表組み等で読み取り順のチャンクが行またぎで分断される。こうした位置
/// （候補語句が属する行・検索窓のハイライト位置）を下流で当てるには、検出配列自体が
/// 読み順であることが前提になる。</summary>
public static class OcrLineReadingOrderSorter
{
    /// <summary>同じ行とみなす縦方向の近さ。行の高さに対する割合。</summary>
    private const double RowClusterToleranceRatio = 0.6;

    /// <summary>並べ替え後の「元の配列における隣接ペアの保存率」の採用下限。</summary>
    private const double MinAdjacencyPreservationRatio = 0.2;

    /// <summary>検出配列を読み順に並べ替える。</summary>
    /// <remarks>
    /// 行を縦方向の中心位置でクラスタリングし、行内を横方向（左から右）で並べる。
    /// 結果は入力の位置情報の輪からなる置換（<c>List&lt;T&gt;.Find(Predicate&lt;T&gt;)</c>
    /// の一致行特定を壊さない）。
    ///
    /// 検出配列がもともと読み順であるなら、安定ソートで読み取り順を保つため結果は同一。
    /// 検出配列が読み順から外れていても正しく並べ替えられる。ただし、位置情報が
    /// おかしく並べ替えが逆に読み取り順を崩している場合は、原配列の隣接関係の保存割合が
    /// 下限を下回るときに並べ替えずに入力をそのまま返し、既存挙動にフォールバックする
    /// （フェイルセーフ）。</remarks>
    public static List<OcrLine> Sort(IReadOnlyList<OcrLine> lines)
    {
        // An empty or one-line input cannot be reordered, so a copy comes back as it is.
        if (lines.Count <= 1) return [.. lines];

        // 行の縦位置でクラスタリングし、中心座標の昇順に並べた「行」の列を作る
        var order = ClusterAndSort(lines);

        // 元の配列で隣り合っていた要素が読み順でも隣り合っているか＝並べ替え前の配列が
        // ほぼ読み順だったか。安定ソートは読み取り順のときに恒等写像を返すので、この値が
        // 入力がほぼ読み順だったことの判定として使える。
        if (ComputeAdjacencyPreservationRatio(order) < MinAdjacencyPreservationRatio)
        {
            // Fallback path: a new list in the original detection order.
            return [.. lines];
        }

        // order holds input indices, so this maps each index back to its line object.
        return order.Select(i => lines[i]).ToList();
    }

    /// <summary>配列の順序がどれだけ正しいかを、読み順に並べた結果から見た割合で示す。</summary>
    /// <remarks>
    /// 元の検出配列で要素 i と i+1 が読み順でも隣り合っているペアの割合を返す
    /// （1.0=配列が読み順。低い値=読み順と無関係）。テストや診断用。</remarks>
    public static double ComputeAdjacencyPreservationRatio(IReadOnlyList<OcrLine> lines)
    {
        // Runs the same clustering as Sort, then scores it, so tests see exactly the order Sort
        // would judge.
        return ComputeAdjacencyPreservationRatio(ClusterAndSort(lines));
    }

    /// <summary>
    /// Example: order [2,3,0,1] gives position[0]=2, [1]=3, [2]=0, [3]=1; pairs (0,1) and (2,3)
    /// stay adjacent but (1,2) does not, so the result is 2/3.
    /// </summary>
    private static double ComputeAdjacencyPreservationRatio(IReadOnlyList<int> order)
    {
        var count = order.Count;
        // With fewer than two elements there are no pairs to compare, so the order counts as fully
        // preserved.
        if (count < 2) return 1.0;

        var position = new int[count];
        // Inverts the permutation so that position[k] is where input line k ended up.
        for (var p = 0; p < count; p++) position[order[p]] = p;

        var adjacent = 0;
        for (var i = 0; i < count - 1; i++)
        {
            // Either direction counts, so a row whose two items are swapped still keeps that pair.
            if (Math.Abs(position[i] - position[i + 1]) == 1) adjacent++;
        }
        return (double)adjacent / (count - 1);
    }

    /// <summary>
    /// 全要素を縦方向（中心位置）の昇順に並べ、クラスタ内で横方向（左端）の昇順に
    /// した並べ替え順を返す。
    /// </summary>
    /// <remarks>
    /// クラスタはその先頭要素（クラスタ内で最も上の要素）の中心からの距離で判定する。
    /// 許容幅は先頭要素と対象要素のうち高い方の高さに比例する。</remarks>
    private static List<int> ClusterAndSort(IReadOnlyList<OcrLine> lines)
    {
        if (lines.Count == 0) return [];

        // OrderBy is stable, so lines with equal centres keep their input order.
        var byVertical = Enumerable.Range(0, lines.Count)
            .OrderBy(i => VerticalCenter(lines[i]))
            .ToList();

        var rows = new List<List<int>>();
        var current = new List<int> { byVertical[0] };
        for (var i = 1; i < byVertical.Count; i++)
        {
            var index = byVertical[i];
            // The row is always compared with its first, topmost member rather than the latest
            // one, so a slowly descending chain cannot stretch one row down the page.
            var anchor = current[0];
            // Example: anchor height 20 with centre 110, candidate height 10 with centre 120; the
            // tolerance is 20*0.6=12 and the distance of 10 is within it, so the candidate joins
            // the row.
            var tolerance = Math.Max(lines[anchor].Height, lines[index].Height) * RowClusterToleranceRatio;
            if (Math.Abs(VerticalCenter(lines[index]) - VerticalCenter(lines[anchor])) <= tolerance)
            {
                current.Add(index);
            }
            else
            {
                rows.Add(current);
                current = [index];
            }
        }
        rows.Add(current);

        var order = new List<int>(lines.Count);
        foreach (var row in rows)
        {
            // Within a row only the left edge decides; ties keep vertical-centre order because the
            // sort is stable.
            order.AddRange(row.OrderBy(i => lines[i].X));
        }
        return order;
    }

    private static double VerticalCenter(OcrLine line)
    {
        return line.Y + (line.Height / 2.0);
    }
}
