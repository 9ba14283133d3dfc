/*
 * States a document record can have, including deleted and size-exceeded.
 */
namespace Sollato.Core.Indexing;

public enum DocumentStatus
{
    Pending,
    Indexed,
    Failed,
    Excluded,
    Deleted,
    SizeExceeded,
}
