/*
 * A half-open range into a string; End is one past the last character.
 */
namespace Sollato.Core.Search;

public readonly record struct SentenceSpan(int Start, int Length)
{
    public int End => Start + Length;
}
