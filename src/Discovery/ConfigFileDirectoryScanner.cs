/*
 * Collects candidate CT image directories from configuration files under the catalog's scan roots.
 * Scan walks each root recursively and keeps files with a config extension whose folder or own
 * path the catalog matches to a software entry. It passes each of these to ScanConfigContent,
 * which pulls paths from key=value entries and from Windows absolute paths, and TryAddPath
 * normalizes and records them. One case-insensitive set, shared by the whole scan, keeps each
 * directory once and credits it to the first file that named it.
 */
using System.Text.RegularExpressions;

namespace EZ_DicomWatch.Discovery;

public sealed class ConfigFileDirectoryScanner
{
    /// <summary>
    /// Path.GetExtension includes the leading dot, and Scan compares these case-insensitively, so
    /// .INI also counts.
    /// </summary>
    private static readonly string[] ConfigExtensions = { ".ini", ".cfg", ".xml", ".json", ".config" };

    /// <summary>
    /// Segments may contain spaces and semicolons, so a match can run to the end of the line. For
    /// example, in Path=D:\Img\DICOM; the match keeps the semicolon, which callers trim afterwards.
    /// </summary>
    private static readonly Regex WindowsPathRegex = new(
        @"[A-Za-z]:\\(?:[^""\r\n<>|*?]+\\)*[^""\r\n<>|*?]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly CtSoftwareCatalog _catalog;

    public ConfigFileDirectoryScanner(CtSoftwareCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>
    /// maxConfigFiles counts only files matched to a software entry. Reaching it returns the
    /// results gathered so far and visits no later roots.
    /// </summary>
    public IReadOnlyList<DiscoveredCtDirectory> Scan(int maxConfigFiles = 400)
    {
        var results = new List<DiscoveredCtDirectory>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processed = 0;

        foreach (var root in _catalog.ScanRoots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            IEnumerable<string> files;
            try
            {
                // Enumeration is lazy, so this try covers only setup. IgnoreInaccessible skips
                // unreadable folders during iteration, and AttributesToSkip = 0 includes the
                // hidden and system files that the default options skip.
                files = Directory.EnumerateFiles(root, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                    .Where(f => ConfigExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase));
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                if (processed >= maxConfigFiles)
                {
                    return results;
                }

                var dir = Path.GetDirectoryName(file) ?? string.Empty;
                var software = _catalog.MatchSoftware(dir) ?? _catalog.MatchSoftware(file);
                if (software == null)
                {
                    continue;
                }

                processed++;
                try
                {
                    ScanConfigContent(file, software, results, seenPaths);
                }
                catch
                {
                    // 单个配置文件解析失败不影响其他来源
                }
            }
        }

        return results;
    }

    private void ScanConfigContent(
        string configFile,
        CtSoftwareCatalogEntry software,
        List<DiscoveredCtDirectory> results,
        HashSet<string> seenPaths)
    {
        var text = File.ReadAllText(configFile);
        if (text.Length > 2_000_000)
        {
            return;
        }

        foreach (var key in _catalog.PathConfigKeys)
        {
            // For a key Key, the text Key = "E:\CT\Out"; yields group 1 E:\CT\Out. The separator
            // may be = or :, one opening quote is skipped, and the value stops at a quote,
            // semicolon or line end.
            foreach (Match match in Regex.Matches(text, $@"(?i){Regex.Escape(key)}\s*[=:]\s*[""']?([^""'\r\n;]+)", RegexOptions.CultureInvariant))
            {
                TryAddPath(match.Groups[1].Value.Trim(), software, configFile, results, seenPaths);
            }
        }

        foreach (Match match in WindowsPathRegex.Matches(text))
        {
            // Trailing backslashes, commas, semicolons and quotes are removed, so D:\Dicom\;
            // becomes D:\Dicom.
            var candidate = match.Value.Trim().TrimEnd('\\', ',', ';', '"', '\'');
            if (_catalog.PathConfigKeys.Any(k => candidate.Contains(k, StringComparison.OrdinalIgnoreCase))
                || candidate.Contains("DICOM", StringComparison.OrdinalIgnoreCase)
                || candidate.Contains("dcm", StringComparison.OrdinalIgnoreCase))
            {
                TryAddPath(candidate, software, configFile, results, seenPaths);
            }
        }
    }

    private static void TryAddPath(
        string rawPath,
        CtSoftwareCatalogEntry software,
        string sourceFile,
        List<DiscoveredCtDirectory> results,
        HashSet<string> seenPaths)
    {
        if (string.IsNullOrWhiteSpace(rawPath) || rawPath.Length < 3)
        {
            return;
        }

        try
        {
            // Relative values resolve against the process's current directory, and an exception
            // here drops the candidate.
            rawPath = Path.GetFullPath(rawPath.Trim().Trim('"', '\''));
        }
        catch
        {
            return;
        }

        // Add returns false for a path already recorded from any file or key, so later duplicates
        // are dropped.
        if (!seenPaths.Add(rawPath))
        {
            return;
        }

        results.Add(new DiscoveredCtDirectory
        {
            SoftwareName = software.Name,
            SoftwareType = software.Type,
            MonitorPath = rawPath,
            DetectMethod = "config",
            SourceFile = sourceFile
        });
    }
}
