/*
 * One place for file-system locations: app data, the settings file, logs, the index database and
 * the model files.
 */
namespace Sollato.Core.Services;

public interface IAppPaths
{
    string AppDataFolder { get; }

    string SettingsFilePath { get; }

    string LogsFolder { get; }

    string IndexDbFilePath { get; }

    string ModelsFolder { get; }

    string EmbeddingModelFilePath { get; }

    string TranscriptionModelFilePath { get; }
}
