/*
 * Reports whether a file exists, can be opened for reading, and keeps the same length across a
 * short wait, and treats such a file as no longer being written.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Sollato.Core.Watch;

public sealed class FileReadinessChecker : IFileReadinessChecker
{
    private static readonly TimeSpan SizeStabilityInterval = TimeSpan.FromMilliseconds(200);

    public async Task<bool> IsReadyAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            long sizeBefore;
            using (FileStream first = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                sizeBefore = first.Length;
            }

            // Cancellation during this wait throws instead of returning false.
            await Task.Delay(SizeStabilityInterval, cancellationToken);

            using FileStream second = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return second.Length == sizeBefore;
        }
        catch (IOException)
        {
            // Opening fails here when another process holds the file without read sharing, or when
            // the file vanished after the existence check.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
