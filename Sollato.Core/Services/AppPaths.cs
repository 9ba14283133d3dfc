/*
 * Builds every path the application uses under a Sollato folder in the user's roaming
 * ApplicationData, all once in the constructor, and exposes them as read-only properties; the two
 * model paths join ModelsFolder with the file-name constants.
 */
using Sollato.Core.Settings;

namespace Sollato.Core.Services;

/// <summary>
/// アプリケーションフォルダ・ファイルパスの準備・提供。
/// 管理者権限を必要としないよう、ユーザープロファイルのAppData(Roaming)フォルダに配置する。
/// </summary>
public sealed class AppPaths : IAppPaths
{
    public const string EmbeddingModelFileName = "embeddinggemma-300M-Q8_0.gguf";
    public const string TranscriptionModelFileName = "ggml-small.bin";

    public AppPaths()
    {
        AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Sollato");
        SettingsFilePath = Path.Combine(AppDataFolder, "settings.json");
        LogsFolder = Path.Combine(AppDataFolder, "logs");
        IndexDbFilePath = Path.Combine(AppDataFolder, "index.db");
        ModelsFolder = Path.Combine(AppDataFolder, "models");
        EmbeddingModelFilePath = Path.Combine(ModelsFolder, EmbeddingModelFileName);
        TranscriptionModelFilePath = Path.Combine(ModelsFolder, TranscriptionModelFileName);

        // The three folders exist as soon as an instance is built, so code holding one can write
        // settings, logs or models without checking first. CreateDirectory does nothing for a
        // folder that already exists, and no files are created here.
        Directory.CreateDirectory(AppDataFolder);
        Directory.CreateDirectory(LogsFolder);
        Directory.CreateDirectory(ModelsFolder);
    }

    public string AppDataFolder { get; }

    public string SettingsFilePath { get; }

    public string LogsFolder { get; }

    public string IndexDbFilePath { get; }

    public string ModelsFolder { get; }

    public string EmbeddingModelFilePath { get; }

    public string TranscriptionModelFilePath { get; }
}
