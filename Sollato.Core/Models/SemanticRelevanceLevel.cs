/*
 * Three relevance settings for semantic search: Strict, Standard and Loose.
 */
namespace Sollato.Core.Models;

public enum SemanticRelevanceLevel
{
    Strict,
    Standard,
    Loose,
}
