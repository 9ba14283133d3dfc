/*
 * Exposes the current AppSettings and loads and saves them asynchronously.
 */
namespace Sollato.Core.Settings;

public interface ISettingsService
{
    AppSettings Current { get; }

    Task LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(CancellationToken cancellationToken = default);
}
