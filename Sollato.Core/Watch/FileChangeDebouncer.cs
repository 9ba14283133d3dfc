/*
 * Coalesces repeated change notifications per path, compared case-insensitively, and raises
 * Flushed once a path has stayed quiet for the debounce window, which a polling timer checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Sollato.Core.Watch;

public sealed class FileChangeDebouncer : IFileChangeDebouncer, IDisposable
{
    private readonly TimeSpan _debounceWindow;
    private readonly Timer _timer;
    private readonly ConcurrentDictionary<string, (DateTime LastSeenUtc, FileChangeKind Kind)> _pending =
        new(StringComparer.OrdinalIgnoreCase);

    public FileChangeDebouncer(TimeSpan? debounceWindow = null, TimeSpan? pollInterval = null)
    {
        _debounceWindow = debounceWindow ?? TimeSpan.FromMilliseconds(750);
        TimeSpan interval = pollInterval ?? TimeSpan.FromMilliseconds(500);
        _timer = new Timer(_ => FlushDue(), null, interval, interval);
    }

    public event Action<string, FileChangeKind>? Flushed;

    public void Enqueue(string path, FileChangeKind kind)
    {
        // Overwrites any earlier entry for the path, so a burst gives one event with the last kind
        // and restarts the quiet period.
        _pending[path] = (DateTime.UtcNow, kind);
    }

    private void FlushDue()
    {
        DateTime now = DateTime.UtcNow;
        foreach (var entry in _pending)
        {
            (string path, DateTime lastSeenUtc, FileChangeKind kind) = (entry.Key, entry.Value.LastSeenUtc, entry.Value.Kind);
            // With the defaults, a path enqueued at 0 ms is skipped on the 500 ms tick and flushed
            // on the 1000 ms tick.
            if (now - lastSeenUtc < _debounceWindow)
            {
                continue;
            }

            // Removal matches both key and value, so an Enqueue that lands after this scan read
            // the entry keeps the path pending.
            if (_pending.TryGetValue(path, out var current)
                && current.LastSeenUtc == lastSeenUtc
                && _pending.TryRemove(new KeyValuePair<string, (DateTime, FileChangeKind)>(path, current)))
            {
                Flushed?.Invoke(path, kind);
            }
        }
    }

    public void Dispose()
    {
        _timer.Dispose();
    }
}
