/*
 * Takes path changes through Enqueue and reports them through the Flushed event. It is disposable.
 */
namespace Sollato.Core.Watch;

public interface IFileChangeDebouncer : IDisposable
{
    void Enqueue(string path, FileChangeKind kind);

    event Action<string, FileChangeKind>? Flushed;
}
