using System.Text.RegularExpressions;

namespace Sollato.Core.Watch;

/// <summary>
/// Simple glob matching used for exclude patterns. Supports '*' (any chars except path separators)
/// and '**' (any chars including separators), and '?' (one char). Pattern matched against a
/// file's relative path (for patterns containing a separator) or its bare filename otherwise.
/// </summary>
public static class GlobMatcher
{
    public static bool IsExcluded(string relativePath, string fileName, IEnumerable<string> patterns)
    {
        foreach (var pattern in patterns)
        {
            // Patterns with either separator are matched against the relative path. Others are
            // matched against the bare file name, so "*.tmp" matches at any depth.
            var input = pattern.Contains('\\') || pattern.Contains('/') ? relativePath : fileName;
            if (IsMatch(input, pattern))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsMatch(string input, string pattern)
    {
        // Escape the pattern first so special characters stay literal, then replace the
        // escaped wildcard sequences with their regex equivalents. Either separator in the pattern
        // matches either one in the path, so "node_modules/**" also excludes "node_modules\a.txt".
        var escaped = Regex.Escape(pattern.Replace('\\', '/'));
        // "**" must be replaced before "*". Otherwise each star becomes [^\\/]* and "**" could
        // never cross a separator. Example: "*.tmp" becomes ^[^\\/]*\.tmp$.
        var regexPattern = "^"
            + escaped.Replace("/", @"[\\/]").Replace(@"\*\*", ".*").Replace(@"\*", @"[^\\/]*").Replace(@"\?", ".")
            + "$";
        return Regex.IsMatch(input, regexPattern, RegexOptions.IgnoreCase);
    }
}
