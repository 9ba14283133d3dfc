/*
 * Builds a highlighted string from plain text and a query.
 */
namespace Sollato.Core.Search;

public interface ISemanticHighlightService
{
    Task<string> HighlightAsync(
        string plainText,
        string query,
        CancellationToken cancellationToken = default);
}
