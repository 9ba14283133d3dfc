/*
 * Keeps the current settings in memory and reads and writes them as indented JSON at the settings
 * path given by IAppPaths. Current starts as defaults, so callers see valid values before
 * LoadAsync runs or when no file exists. SaveAsync writes whatever Current holds at that moment.
 */
using System.Text.Json;
using Sollato.Core.Services;
using Microsoft.Extensions.Logging;

namespace Sollato.Core.Settings;

/// <summary>
/// JSONファイルベースの設定永続化。DBは使わず、AppDataフォルダ直下の
/// settings.json1ファイルに保存する(再起動後も保持)。
/// </summary>
public sealed class JsonSettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
    };

    private readonly IAppPaths _appPaths;
    private readonly ILogger<JsonSettingsService> _logger;

    public JsonSettingsService(IAppPaths appPaths, ILogger<JsonSettingsService> logger)
    {
        _appPaths = appPaths;
        _logger = logger;
        Current = new AppSettings();
    }

    public AppSettings Current { get; private set; }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file leaves Current as it is, which on first run means the defaults.
        if (!File.Exists(_appPaths.SettingsFilePath))
        {
            return;
        }

        try
        {
            await using var stream = File.OpenRead(_appPaths.SettingsFilePath);
            // A file holding just the JSON literal null deserialises to null and falls back to
            // defaults.
            Current = await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions, cancellationToken)
                      ?? new AppSettings();
        }
        catch (JsonException ex)
        {
            // Only malformed JSON is tolerated here; I/O errors and cancellation propagate to the
            // caller.
            _logger.LogWarning(ex, "設定ファイルの読み込みに失敗したため、既定値を使用します。");
            Current = new AppSettings();
        }
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // 書き込み途中の破損を避けるため、いったん一時ファイルへ書いてから置き換える。
        var tempPath = _appPaths.SettingsFilePath + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, Current, SerializerOptions, cancellationToken);
        }

        // The finished temp file replaces the target in one move, so readers never see a
        // half-written settings file.
        File.Move(tempPath, _appPaths.SettingsFilePath, overwrite: true);
    }
}
