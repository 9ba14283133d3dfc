/*
 * Asynchronously tells whether a file at a path is ready.
 */
namespace Sollato.Core.Watch;

public interface IFileReadinessChecker
{
    Task<bool> IsReadyAsync(string path, CancellationToken cancellationToken = default);
}
