using Sollato.Core.Models;

namespace Sollato.Core.Settings;

/// <summary>
/// アプリケーション全体の設定(永続化する対象)。
/// </summary>
public sealed class AppSettings
{
    /// <summary>OCRエンジン選択方針。</summary>
    public OcrEngineMode OcrEngineMode { get; set; }

    /// <summary>OCR適用言語。</summary>
    public OcrLanguage OcrLanguage { get; set; }

    /// <summary>ライセンスキーが検証済みか。</summary>
    public bool LicenseKeyVerified { get; set; }

    /// <summary>Windows OCRエンジンの同時実行数。</summary>
    public int WindowsOcrConcurrency { get; set; } = 2;

    /// <summary>索引作成ワーカーの最大同時実行数(既定はCPU論理コア数の半分、1〜4の範囲)。</summary>
    public int MaxWorkerConcurrency { get; set; } = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2));

    /// <summary>索引対象とするファイルの最大サイズ(バイト、既定100MB)。</summary>
    public long MaxIndexableFileSizeBytes { get; set; } = 104857600L;

    /// <summary>索引対象から除外するパスのパターン。</summary>
    public List<string> ExcludePatterns { get; set; } = new List<string> { "*.tmp", "~$*", "node_modules\\**" };

    /// <summary>
    /// ベクトル埋め込み検索を利用するか。
    /// オフ(既定)の場合、埋め込みワーカーはモデル読み込みもジョブ処理も行わず、
    /// 検索はFTSのみの結果を返す。
    /// </summary>
    public bool EmbeddingSearchEnabled { get; set; } = false;

    /// <summary>ベクトル埋め込み用バックグラウンドワーカーの同時実行数(既定値1)。</summary>
    public int EmbeddingWorkerConcurrency { get; set; } = 1;

    /// <summary>埋め込みワーカー1件あたりLLamaSharpに渡すCPUスレッド数。</summary>
    public int EmbeddingThreadsPerWorker { get; set; } = 8;

    /// <summary>
    /// セマンティック検索結果の関連度しきい値レベル。既定は<see cref="SemanticRelevanceLevel.Standard"/>。
    /// </summary>
    public SemanticRelevanceLevel SemanticRelevanceLevel { get; set; } = SemanticRelevanceLevel.Standard;

    /// <summary>
    /// 音声・動画ファイルの文字起こし機能を利用するか(オフが既定)。
    /// </summary>
    public bool TranscriptionEnabled { get; set; } = false;

    /// <summary>音声文字起こしワーカーの同時実行数(既定値1)。</summary>
    public int TranscriptionWorkerConcurrency { get; set; } = 1;

    /// <summary>文字起こしワーカー1件あたりWhisper.netに渡すCPUスレッド数。</summary>
    public int TranscriptionThreadsPerWorker { get; set; } = 8;
}
