/*
 * The two change kinds the debouncer takes in and emits for a path.
 */
namespace Sollato.Core.Watch;

public enum FileChangeKind
{
    AddedOrModified,
    Removed,
}
