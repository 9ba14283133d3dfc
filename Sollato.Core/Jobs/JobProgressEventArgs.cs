/*
 * Declares immutable records for a failed index job and for a job status change carrying pending,
 * running, failed and succeeded counts.
 */
using Sollato.Core.Indexing;

namespace Sollato.Core.Jobs;

public sealed record FailedIndexJob(
    string SourcePath,
    DocumentKind Kind,
    string ErrorMessage,
    DateTime? FinishedAtUtc);

public sealed record JobProgressEventArgs(
    long JobId,
    string SourcePath,
    JobStatus Status,
    int PendingCount,
    int RunningCount,
    int FailedCount,
    int SucceededCount);
