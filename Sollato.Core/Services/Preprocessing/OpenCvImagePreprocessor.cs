/*
 * Cleans a scanned page image before it is read. PreprocessAsync loads the image as grayscale and
 * measures its contrast. Only low-contrast images are denoised before the deskew step and
 * adaptively binarised after it. Skew comes from rotating an Otsu-binarised, downscaled copy
 * through candidate angles and keeping the angle whose row sums vary most. The result is written
 * as a new PNG in the temp folder and its path is returned.
 */
using Microsoft.Extensions.Logging;
using OpenCvSharp;

namespace Sollato.Core.Services.Preprocessing;

/// <summary>
/// OpenCvSharp実装の画像前処理。
/// スキャン画像の傾きの補正(明瞭な画像では弊害が出ないようにする)。
///
/// 方針: コントラスト(輝度の標準偏差)で画像品質を判定する。
///   1. コントラスト測定(平滑化処理をかける前に測定する)
///   2. 品質良好と判定: 平滑化と適応二値化を行わず、傾き補正のみ行う
///   3. 低品質と判定: fastNlMeansDenoisingで平滑化 -> 傾き補正 -> 適応二値化
/// 傾き検出には射影プロファイル分散最大化法を使う。
/// 前処理結果は一時フォルダのPNGファイルに書き出し、そのパスを返す。
/// </summary>
public sealed class OpenCvImagePreprocessor : IImagePreprocessor
{
    // 良好判定: コントラスト(標準偏差)がこの値以上なら平滑化・適応二値化を行わない
    private const double GoodQualityContrastStdDevThreshold = 16.0;

    // 検出した傾きがこの角度(度)未満なら補正しない
    private const double MinSkewAngleToCorrect = 0.30;

    private readonly ILogger<OpenCvImagePreprocessor> _logger;

    public OpenCvImagePreprocessor(ILogger<OpenCvImagePreprocessor> logger)
    {
        _logger = logger;
    }

    public Task<string> PreprocessAsync(string inputImagePath, CancellationToken cancellationToken = default)
    {
        // The token is passed only to Task.Run, so it can cancel the work before it starts; once
        // the lambda is running, it never checks the token.
        return Task.Run(() =>
        {
            // グレースケール(8bit単チャネル)で読み込み、以降の処理はすべてグレースケールで行う
            using var src = Cv2.ImRead(inputImagePath, ImreadModes.Grayscale);

            var contrast = MeasureContrastStdDev(src);
            // Example: a standard deviation of 20 is at least 16, so the image skips denoising and
            // binarisation; a value of 12 takes the full path.
            var isGoodQuality = contrast >= GoodQualityContrastStdDevThreshold;

            // 低コントラスト時のみ平滑化する
            using var afterDenoise = isGoodQuality ? src.Clone() : Denoise(src);

            var angle = EstimateSkewAngle(afterDenoise);
            // An estimate of 0.2 degrees is below 0.30 and leaves the image unrotated; 0.5 degrees
            // rotates it.
            using var afterDeskew = Math.Abs(angle) < MinSkewAngleToCorrect
                ? afterDenoise.Clone()
                : Rotate(afterDenoise, angle);

            Mat output;
            if (isGoodQuality)
            {
                // 品質良好な画像では適応二値化を行わない
                output = afterDeskew.Clone();
            }
            else
            {
                output = new Mat();
                // Each pixel becomes 255 if it is above the Gaussian-weighted mean of its 35 by 35
                // neighbourhood minus 15, otherwise 0.
                Cv2.AdaptiveThreshold(afterDeskew, output, 255, AdaptiveThresholdTypes.GaussianC,
                    ThresholdTypes.Binary, 35, 15);
            }

            using (output)
            {
                // The file is not deleted here; the caller receives only its path.
                var outputPath = Path.Combine(Path.GetTempPath(), $"docdigitizer_pre_{Guid.NewGuid():N}.png");
                output.SaveImage(outputPath);
                _logger.LogInformation("画像前処理完了: {Path} コントラスト標準偏差={StdDev:F1}（{Quality}）, 傾き補正={Angle:F2}度, 二値化={Binarized} -> {OutputPath}",
                    inputImagePath, contrast, isGoodQuality ? "良好・簡易処理" : "低品質・フル処理", angle, !isGoodQuality, outputPath);
                return outputPath;
            }
        }, cancellationToken);
    }

    /// <summary>品質判定用のコントラスト指標(輝度の標準偏差。明瞭な画像ほど大きな値になる)。</summary>
    private static double MeasureContrastStdDev(Mat gray)
    {
        Cv2.MeanStdDev(gray, out _, out var stdDev);
        return stdDev.Val0;
    }

    private static Mat Denoise(Mat gray)
    {
        var smoothed = new Mat();
        Cv2.FastNlMeansDenoising(gray, smoothed, h: 10, templateWindowSize: 7, searchWindowSize: 21);
        return smoothed;
    }

    /// <summary>
    /// 射影プロファイル分散最大化法による傾き検出。正しく水平に揃うほど行ごとの射影の
    /// 分散が大きくなる性質を利用して角度を選ぶ。計算量を抑えるため縮小画像上で2段階で探索する。
    /// </summary>
    private static double EstimateSkewAngle(Mat gray)
    {
        using var binary = new Mat();
        // With the Otsu flag the given threshold of 0 is ignored, and the threshold is chosen from
        // the image histogram.
        Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Binary | ThresholdTypes.Otsu);
        using var small = DownscaleForSearch(binary, maxDimension: 800);

        // 粗から密の2段探索
        var coarseBest = FindBestAngle(small, fromDegrees: -15.0, toDegrees: 15.0, stepDegrees: 1.0);
        // Example: a coarse best of 3 searches 2.0 to 4.0 in 0.1 steps, so the fine result can lie
        // up to one degree outside the coarse range of -15 to 15.
        var fineBest = FindBestAngle(small, fromDegrees: coarseBest - 1.0, toDegrees: coarseBest + 1.0, stepDegrees: 0.1);

        // 探索範囲の端付近の角度は誤検出とみなして補正しない
        return Math.Abs(fineBest) >= 14.0 ? 0.0 : fineBest;
    }

    private static Mat DownscaleForSearch(Mat src, int maxDimension)
    {
        // Example: a 3200 by 2400 page gives a scale of 0.25 and an 800 by 600 copy; a page whose
        // longer side is already 800 or less is copied at full size.
        var scale = Math.Min(1.0, (double)maxDimension / Math.Max(src.Width, src.Height));
        if (scale >= 1.0)
        {
            return src.Clone();
        }

        var resized = new Mat();
        Cv2.Resize(src, resized, new Size(0, 0), scale, scale, InterpolationFlags.Area);
        return resized;
    }

    private static double FindBestAngle(Mat binary, double fromDegrees, double toDegrees, double stepDegrees)
    {
        var bestAngle = 0.0;
        var bestScore = double.MinValue;
        for (var angle = fromDegrees; angle <= toDegrees; angle += stepDegrees)
        {
            var score = ComputeProjectionVarianceScore(binary, angle);
            // The comparison is strictly greater, so on a tie the first angle tried, which is the
            // lower one, is kept.
            if (score > bestScore)
            {
                bestScore = score;
                bestAngle = angle;
            }
        }

        return bestAngle;
    }

    /// <summary>
    /// 行ごとの射影(画素値の総和)の分散を返す。行が水平に揃っているほど、文字を多く含む行と
    /// ほとんど含まない行に分かれるため値が大きくなる(射影プロファイル分散最大化法の指標)。
    /// </summary>
    private static double ComputeProjectionVarianceScore(Mat binary, double angleDegrees)
    {
        using var rotated = Math.Abs(angleDegrees) < 1e-6 ? binary.Clone() : Rotate(binary, angleDegrees);
        using var reduced = new Mat();
        // Column reduction sums each row into one value. The 64-bit float output keeps sums of
        // many 255-valued pixels from overflowing.
        Cv2.Reduce(rotated, reduced, ReduceDimension.Column, ReduceTypes.Sum, MatType.CV_64F);
        Cv2.MeanStdDev(reduced, out _, out var stdDev);
        return stdDev.Val0 * stdDev.Val0;
    }

    private static Mat Rotate(Mat src, double angleDegrees)
    {
        // The image turns about its centre with no scaling. The angle that scored best on the
        // small copy is applied unchanged to the full image, so both use the same sign convention.
        using var rotation = Cv2.GetRotationMatrix2D(new Point2f(src.Width / 2f, src.Height / 2f), angleDegrees, 1.0);
        var output = new Mat();
        // The output keeps the source size, so rotated corners are cropped. Areas left uncovered
        // are filled by repeating edge pixels rather than turning black.
        Cv2.WarpAffine(src, output, rotation, src.Size(),
            InterpolationFlags.Cubic, BorderTypes.Replicate);
        return output;
    }
}
