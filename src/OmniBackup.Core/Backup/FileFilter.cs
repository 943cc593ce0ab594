/*
 * Decides whether a path is left out of a backup by testing it against a list of patterns in one
 * of three modes. Regex patterns are compiled once in the constructor. Glob patterns are turned
 * into an anchored regex on every call. ShouldExclude changes backslashes to forward slashes and
 * returns true as soon as any pattern matches.
 */
using System.Text.RegularExpressions;

namespace OmniBackup.Core.Backup;

public sealed class FileFilter
{
    private readonly string[] _patterns;
    private readonly FileFilterMode _mode;
    private readonly List<Regex> _regexes = [];

    public FileFilter(IEnumerable<string> patterns, FileFilterMode mode)
    {
        _patterns = patterns.ToArray();
        _mode = mode;
        if (_mode == FileFilterMode.Regex)
        {
            foreach (var p in _patterns)
            {
                // An invalid regex is dropped without notice, so it never excludes anything; if
                // every pattern is invalid, no path is excluded.
                try { _regexes.Add(new Regex(p, RegexOptions.IgnoreCase | RegexOptions.Compiled)); }
                catch { /* invalid pattern — skip */ }
            }
        }
    }

    public bool ShouldExclude(string path)
    {
        if (_patterns.Length == 0) return false;
        var normalizedPath = path.Replace('\\', '/');
        return _mode switch
        {
            FileFilterMode.Substring => _patterns.Any(p => normalizedPath.Contains(p, StringComparison.OrdinalIgnoreCase)),
            FileFilterMode.Glob => _patterns.Any(p => IsGlobMatch(normalizedPath, p)),
            FileFilterMode.Regex => _regexes.Any(re => re.IsMatch(normalizedPath)),
            _ => false,
        };
    }

    private static bool IsGlobMatch(string path, string pattern)
    {
        var converted = Regex.Escape(pattern.Replace('\\', '/'))
            .Replace("\\*\\*/", "____PREFIX_DOUBLE_STAR____")
            .Replace("/\\*\\*", "____SUFFIX_DOUBLE_STAR____")
            .Replace("\\*\\*", ".*")
            .Replace("\\*", "[^/]*")
            .Replace("\\?", ".")
            .Replace("____PREFIX_DOUBLE_STAR____", "(.*/)?")
            .Replace("____SUFFIX_DOUBLE_STAR____", "(/.*)?");
        
        // The whole path must match the converted pattern
        return Regex.IsMatch(path, $"^{converted}$", RegexOptions.IgnoreCase);
    }
}
