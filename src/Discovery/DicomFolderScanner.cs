/*
 * Walks directories breadth-first from the user profile and from each fixed ready drive root,
 * looking for a directory whose own files include one that DicomFileValidator accepts as likely
 * DICOM. Each hit is mapped to a monitor root and reported once. The scan does not descend into a
 * hit, and later directories under any found root are skipped. The visited set and the found roots
 * are shared across all bases, so a folder reachable from both the profile and a drive root is
 * scanned only once. Depth and per-base directory limits depend on quick. The scan never enters
 * this program's own directories, blacklisted paths or Unix system directories.
 */
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Dicom;

namespace EZ_DicomWatch.Discovery;

/// <summary>在用户目录和固定磁盘中查找含 DICOM 文件的目录，报告其监控根目录。</summary>
public sealed class DicomFolderScanner
{
    // 非 Windows 系统目录：全盘扫描时不进入
    private static readonly HashSet<string> UnixSystemDirectories = new(StringComparer.Ordinal)
    {
        "/proc", "/sys", "/dev", "/run", "/usr", "/bin", "/sbin", "/lib", "/lib32", "/lib64", "/libx32",
        "/boot", "/etc", "/var", "/tmp", "/snap", "/lost+found"
    };

    // 隐藏/系统目录（回收站、System Volume Information、Unix 点目录）与链接不进入
    private static readonly EnumerationOptions EnumerationOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
    };

    private readonly CtSoftwareCatalog _catalog;
    private readonly SettingsService _settingsService;

    public DicomFolderScanner(CtSoftwareCatalog catalog, SettingsService settingsService)
    {
        _catalog = catalog;
        _settingsService = settingsService;
    }

    /// <summary>quick：首次启动扫描（浅层）；否则为手动全盘扫描。</summary>
    public IReadOnlyList<DiscoveredCtDirectory> Scan(bool quick, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // Quick scans stop at depth 4 and 20,000 directories per base; full scans stop at depth 12
        // and 200,000. The count restarts for each base.
        var maxDepth = quick ? 4 : 12;
        var maxDirectoriesPerBase = quick ? 20_000 : 200_000;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // 本程序自己的数据/归档/照片目录不作为监控来源
        var ownDirectories = new[]
            {
                _settingsService.ResolveAppDataDirectory(),
                _settingsService.ResolveArchiveDirectory(),
                _settingsService.ResolvePhotoExportDirectory()
            }
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => Path.TrimEndingDirectorySeparator(Path.GetFullPath(d)))
            .ToArray();

        var bases = new List<string>();
        if (!string.IsNullOrWhiteSpace(profile))
        {
            bases.Add(profile);
        }

        // On non-Windows systems, a drive mounted at or under a system directory, for example
        // under /boot, is not scanned at all.
        bases.AddRange(StorageDriveSelector.GetFixedReadyDrives()
            .Select(d => d.RootDirectory.FullName)
            .Where(root => OperatingSystem.IsWindows() || !UnixSystemDirectories.Any(s => IsSameOrUnder(root, s))));

        var results = new List<DiscoveredCtDirectory>();
        var monitorRoots = new List<string>();
        // Paths are marked visited when dequeued and compared ignoring case, so a directory
        // already scanned from an earlier base is skipped.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var baseDirectory in bases)
        {
            progress?.Report($"扫描 {baseDirectory}");
            var scanned = 0;
            var queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((Path.TrimEndingDirectorySeparator(baseDirectory), 0));

            // Once the limit is reached, the directories still queued for this base are dropped.
            while (queue.Count > 0 && scanned < maxDirectoriesPerBase)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (directory, depth) = queue.Dequeue();
                // A directory under an already-found monitor root needs no scan, because that root
                // is already reported.
                if (!visited.Add(directory) || monitorRoots.Any(root => IsSameOrUnder(directory, root)))
                {
                    continue;
                }

                scanned++;
                // Progress is reported every 500th scanned directory, so long scans stay visible
                // without a message per folder.
                if (scanned % 500 == 0)
                {
                    progress?.Report(directory);
                }

                try
                {
                    // Only files directly in this directory are checked, and Any stops at the
                    // first likely DICOM file.
                    if (Directory.EnumerateFiles(directory, "*", EnumerationOptions).Any(DicomFileValidator.IsLikelyDicomPath))
                    {
                        var root = ToMonitorRoot(directory, profile);
                        // If no root can be derived, the directory is treated like any other and
                        // its children are still queued.
                        if (!string.IsNullOrWhiteSpace(root))
                        {
                            monitorRoots.Add(root);
                            var software = _catalog.MatchSoftware(directory);
                            results.Add(new DiscoveredCtDirectory
                            {
                                SoftwareName = software?.Name ?? "未识别软件",
                                SoftwareType = software?.Type ?? "dicom",
                                MonitorPath = root,
                                DetectMethod = "dcm_scan",
                                SourceFile = directory
                            });
                            progress?.Report($"发现 DICOM 目录: {root}");
                            // The scan does not descend further, because everything below is
                            // covered by the monitor root.
                            continue;
                        }
                    }

                    // The base is depth 0, so with maxDepth 4 the deepest scanned directories are
                    // four levels below it, and their children are not queued.
                    if (depth >= maxDepth)
                    {
                        continue;
                    }

                    foreach (var child in Directory.EnumerateDirectories(directory, "*", EnumerationOptions))
                    {
                        // Exact matches against UnixSystemDirectories can only hit children of
                        // "/", such as "/proc".
                        if (ownDirectories.Any(own => IsSameOrUnder(child, own)) ||
                            CtMonitorPathValidator.IsBlacklistedPath(child + Path.DirectorySeparatorChar, _catalog.BlacklistSegments) ||
                            (!OperatingSystem.IsWindows() && UnixSystemDirectories.Contains(child)))
                        {
                            continue;
                        }

                        queue.Enqueue((child, depth + 1));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // 单个目录不可读不影响扫描
                }
            }
        }

        // Results follow base order (profile first), then breadth-first discovery order.
        return results;
    }

    /// <summary>
    /// 用户目录下取用户目录的下一级（C:\Users\me\Desktop、~/CBCT）；其余按 WatchDirectoryRootNormalizer 取磁盘下一级（D:\CBCTData）。
    /// </summary>
    private static string ToMonitorRoot(string directory, string profile)
    {
        // Under the profile, the root is the profile's first-level child. For profile C:\Users\me
        // and directory C:\Users\me\Desktop\scans\a, the remainder "\Desktop\scans\a" yields
        // "Desktop", giving C:\Users\me\Desktop. The profile itself maps to the profile.
        if (!string.IsNullOrWhiteSpace(profile) && IsSameOrUnder(directory, profile))
        {
            profile = Path.TrimEndingDirectorySeparator(profile);
            var first = directory[profile.Length..]
                .Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault();
            return first == null ? profile : Path.Combine(profile, first);
        }

        // Outside the profile, WatchDirectoryRootNormalizer decides the root.
        return WatchDirectoryRootNormalizer.ToVolumeChildRoot(directory);
    }

    private static bool IsSameOrUnder(string path, string root)
    {
        root = Path.TrimEndingDirectorySeparator(root);
        // A separator is appended so that C:\Data2 is not treated as under C:\Data. A root like
        // "/" or "C:\" already ends in a separator, because TrimEndingDirectorySeparator keeps it.
        // Matching ignores case on every platform.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
