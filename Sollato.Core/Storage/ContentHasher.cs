/*
 * Hashes a document's segment texts, joined with NUL characters, into an uppercase hexadecimal
 * SHA-256 string, so identical segment text always gives the same hash.
 */
using Sollato.Core.Indexing;
using System.Security.Cryptography;
using System.Text;

namespace Sollato.Core.Storage;

public static class ContentHasher
{
    public static string ComputeHash(IEnumerable<Segment> segments)
    {
        var combined = string.Join('\0', segments.Select(s => s.Text));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
        return Convert.ToHexString(bytes);
    }
}
