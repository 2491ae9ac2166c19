
/*
 * Turns user-supplied watch paths into monitoring roots and rejects unsafe ones. ToVolumeChildRoot
 * widens a path to its first folder below the drive root, with separate rules for user profiles
 * and system folders. IsUnsafeMonitorRoot refuses drive roots and lone top-level system folders.
 * NormalizeMany chains the two, dropping blanks, volume roots, unsafe and duplicate entries, and
 * sorts what remains.
 */
namespace EZ_DicomWatch.Configuration;

/// <summary>
/// Normalizes watch roots to volume children: C:\data\sub -> C:\data, C:\Users\someone\Desktop\sub -> C:\Users\someone\Desktop.
/// </summary>
public static class WatchDirectoryRootNormalizer
{
    /// <summary>
    /// Top-level folder names that are never widened and, when given alone, are rejected as monitor
    /// roots. They are also tested as the third segment under Users, e.g. AppData. Matching ignores
    /// case.
    /// </summary>
    private static readonly HashSet<string> ForbiddenVolumeChildRoots = new(StringComparer.OrdinalIgnoreCase)
    {
        "Users", "Windows", "Program Files", "Program Files (x86)", "ProgramData", "PerfLogs",
        "$Recycle.Bin", "System Volume Information", "Recovery", "AppData", "MSOCache", "Config.Msi"
    };

    /// <summary>
    /// Folder names under Users\&lt;profile&gt; that become the root themselves, in English and
    /// Chinese forms.
    /// </summary>
    private static readonly HashSet<string> UserSpecialFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Downloads", "Desktop", "Documents", "下载", "桌面", "文档"
    };

    /// <summary>
    /// Returns an empty string for a drive root, which NormalizeMany drops. Any exception from path
    /// handling falls back to the trimmed input.
    /// </summary>
    public static string ToVolumeChildRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path ?? string.Empty;
        }

        try
        {
            // Examples: C:\data\sub\x becomes C:\data, C:\Windows\System32 stays as given, and C:\
            // becomes empty.
            var fullPath = Path.GetFullPath(path.Trim());
            var driveRoot = Path.GetPathRoot(fullPath);
            if (string.IsNullOrWhiteSpace(driveRoot))
            {
                return fullPath;
            }

            var relative = fullPath[driveRoot.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(relative))
            {
                return string.Empty; // volume root C:\
            }

            var parts = relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return string.Empty;
            }

            var first = parts[0];
            // Users is tested before the forbidden set, which also lists it, so profile paths
            // follow the narrower rules in NormalizeUsersPath.
            if (first.Equals("Users", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeUsersPath(driveRoot, parts, fullPath);
            }

            if (ForbiddenVolumeChildRoots.Contains(first))
            {
                return fullPath; // keep explicit root, do not collapse to volume
            }

            // Any other first segment becomes the root, so C:\data\sub and C:\data\other both map
            // to C:\data.
            return Path.GetFullPath(Path.Combine(driveRoot, first));
        }
        catch
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// parts[0] is Users and parts[1] the profile name. Examples: C:\Users\a\Desktop\x gives
    /// C:\Users\a\Desktop, C:\Users\a\AppData\Local stays in full, and C:\Users\a\projects\x gives
    /// C:\Users\a.
    /// </summary>
    private static string NormalizeUsersPath(string driveRoot, string[] parts, string fullPath)
    {
        if (parts.Length < 2)
        {
            return string.Empty; // C:\Users -> volume only
        }

        if (parts.Length >= 3 && UserSpecialFolders.Contains(parts[2]))
        {
            return Path.GetFullPath(Path.Combine(driveRoot, parts[0], parts[1], parts[2]));
        }

        if (parts.Length >= 3 && ForbiddenVolumeChildRoots.Contains(parts[2]))
        {
            return fullPath;
        }

        return Path.GetFullPath(Path.Combine(driveRoot, parts[0], parts[1]));
    }

    /// <summary>系统目录及磁盘根目录禁止无人值守监控。</summary>
    public static bool IsUnsafeMonitorRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        try
        {
            // Trailing separators are trimmed on both sides so that C:\ becomes C: and compares
            // equal to the trimmed drive root.
            var fullPath = Path.GetFullPath(path.Trim()).TrimEnd('\\', '/');
            var pathRoot = Path.GetPathRoot(fullPath);
            var driveRoot = pathRoot?.TrimEnd('\\', '/');
            if (string.IsNullOrWhiteSpace(pathRoot))
            {
                return true;
            }

            if (string.Equals(fullPath, driveRoot, StringComparison.OrdinalIgnoreCase))
            {
                return true; // 本地磁盘根 C:\ 不允许
            }

            var relative = fullPath[pathRoot.Length..].TrimStart('\\', '/');
            var segments = relative.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return true;
            }

            // Only a lone system folder is unsafe: C:\Windows and C:\Users are rejected, but
            // C:\Windows\Temp passes.
            if (segments.Length == 1 && ForbiddenVolumeChildRoots.Contains(segments[0]))
            {
                return true;
            }

            return false;
        }
        catch
        {
            // Paths that cannot be resolved count as unsafe.
            return true;
        }
    }

    /// <summary>
    /// Widening runs before the safety check. For example, C:\Program Files\App is kept in full
    /// because its first folder is forbidden, and it passes with two segments. C:\ collapses to
    /// empty and is dropped. Duplicates are removed case-insensitively after widening, so C:\data\a
    /// and C:\data\b yield a single C:\data.
    /// </summary>
    public static string[] NormalizeMany(IEnumerable<string>? paths)
    {
        if (paths == null)
        {
            return [];
        }

        return paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(ToVolumeChildRoot)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Where(p => !IsUnsafeMonitorRoot(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
