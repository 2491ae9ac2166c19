/*
 * Collects candidate CT software directories from the Windows registry. For every catalog entry
 * and each of its registry key names, the key is opened in the 64-bit and 32-bit LocalMachine
 * views and in CurrentUser. ReadKey then searches that key and two further levels of subkeys for
 * string values whose name is an install-location name or contains a catalog path key. Each value
 * is stripped of quotes, has environment variables expanded, and is kept only if fully qualified
 * and not already seen. The seen-path set is shared across all software, so a path is credited to
 * the first entry that reports it. Other platforms get an empty list.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace EZ_DicomWatch.Discovery;

/// <summary>从注册表读取已知 CT 软件的安装/影像目录（仅 Windows）。</summary>
public sealed class RegistryDirectoryScanner
{
    /// <summary>
    /// These names are matched exactly, ignoring case; PathConfigKeys are matched as substrings.
    /// </summary>
    private static readonly string[] InstallValueNames = { "InstallLocation", "InstallPath", "InstallDir" };

    private readonly CtSoftwareCatalog _catalog;

    public RegistryDirectoryScanner(CtSoftwareCatalog catalog)
    {
        _catalog = catalog;
    }

    public IReadOnlyList<DiscoveredCtDirectory> Scan()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<DiscoveredCtDirectory>();
        }

        var results = new List<DiscoveredCtDirectory>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hives = new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default)
        };

        foreach (var software in _catalog.Software)
        {
            foreach (var keyName in software.RegistryKeys)
            {
                foreach (var (hive, view) in hives)
                {
                    try
                    {
                        using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                        using var key = baseKey.OpenSubKey(keyName);
                        if (key != null)
                        {
                            // Any error reading this key or its subkeys is swallowed below, but
                            // results added before the error are kept.
                            ReadKey(key, software, depth: 0, results, seenPaths);
                        }
                    }
                    catch
                    {
                        // 无权限或键不可读时跳过
                    }
                }
            }
        }

        return results;
    }

    [SupportedOSPlatform("windows")]
    private void ReadKey(
        RegistryKey key,
        CtSoftwareCatalogEntry software,
        int depth,
        List<DiscoveredCtDirectory> results,
        HashSet<string> seenPaths)
    {
        foreach (var valueName in key.GetValueNames())
        {
            if (!InstallValueNames.Contains(valueName, StringComparer.OrdinalIgnoreCase) &&
                !_catalog.PathConfigKeys.Any(k => valueName.Contains(k, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Non-string registry values such as numbers or binary data cannot be paths and are
            // skipped.
            if (key.GetValue(valueName) is not string value)
            {
                continue;
            }

            var path = Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
            // Relative or empty results are dropped, and duplicates are compared ignoring case.
            // Whether the directory exists is not checked.
            if (!Path.IsPathFullyQualified(path) || !seenPaths.Add(path))
            {
                continue;
            }

            results.Add(new DiscoveredCtDirectory
            {
                SoftwareName = software.Name,
                SoftwareType = software.Type,
                MonitorPath = path,
                DetectMethod = "registry",
                SourceFile = key.Name + "\\" + valueName
            });
        }

        // The opened key is depth 0, so subkeys are read two levels deep and no further.
        if (depth >= 2)
        {
            return;
        }

        foreach (var subKeyName in key.GetSubKeyNames())
        {
            using var subKey = key.OpenSubKey(subKeyName);
            if (subKey != null)
            {
                ReadKey(subKey, software, depth + 1, results, seenPaths);
            }
        }
    }
}
