/*
 * Judges whether a directory can be monitored and estimates how many DICOM-like files it holds.
 * Validate normalizes the path and rejects empty, malformed, blacklisted, missing or unreadable
 * folders. It then samples the tree and returns a status, a count and a message.
 * IsTooLargeForAutoEnable relies on EstimateDicomFileCount, a deeper capped breadth-first walk, to
 * compare a tree against the auto-enable limit, and both walks classify files with
 * DicomFileValidator.IsLikelyDicomPath.
 */
using EZ_DicomWatch.Dicom;

namespace EZ_DicomWatch.Discovery;

public static class CtMonitorPathValidator
{
    /// <summary>
    /// The estimate stops at one above this value, so passing the limit can be proven without
    /// walking the whole tree.
    /// </summary>
    public const int MaxAutoEnableDicomEstimate = 50000;

    public static bool IsBlacklistedPath(string path, IReadOnlyList<string> blacklistSegments)
    {
        // Slashes are unified to backslashes first. Each segment is then a plain case-insensitive
        // substring test, so it can also match part of a folder name.
        var normalized = path.Replace('/', '\\');
        return blacklistSegments.Any(segment =>
            normalized.Contains(segment, StringComparison.OrdinalIgnoreCase));
    }

    public static CtPathValidationResult Validate(string path, IReadOnlyList<string> blacklistSegments)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return new CtPathValidationResult("missing", 0, "路径为空");
        }

        try
        {
            // The path is normalized before the blacklist test, so relative paths and .. segments
            // are resolved first.
            path = Path.GetFullPath(path.Trim());
        }
        catch
        {
            return new CtPathValidationResult("missing", 0, "路径格式无效");
        }

        if (IsBlacklistedPath(path, blacklistSegments))
        {
            return new CtPathValidationResult("no_access", 0, "临时/系统目录，已过滤");
        }

        if (!Directory.Exists(path))
        {
            return new CtPathValidationResult("missing", 0, "目录不存在");
        }

        try
        {
            // Reading a single entry forces a real listing, which surfaces permission or I/O
            // errors without walking the folder.
            _ = Directory.EnumerateFileSystemEntries(path).Take(1).Any();
        }
        catch (UnauthorizedAccessException)
        {
            return new CtPathValidationResult("no_access", 0, "无读取权限");
        }
        catch (IOException ioEx)
        {
            return new CtPathValidationResult("no_access", 0, ioEx.Message);
        }

        // Looks at the root plus two levels of subfolders and stops at 2000, so a count of 2000
        // means at least that many.
        var sampleCount = CountDicomLikeFiles(path, maxDepth: 2, maxFiles: 2000);
        if (sampleCount == 0)
        {
            // This differs from missing: the folder exists and is readable, but no sampled file
            // looked like DICOM.
            return new CtPathValidationResult(
                "no_dicom",
                0,
                "目录内暂未发现 DICOM 文件（仍将监控新文件）");
        }

        return new CtPathValidationResult(
            "ok",
            sampleCount,
            $"发现 {sampleCount} 个 DICOM 样例文件");
    }

    public static int EstimateDicomFileCount(string root, int maxDepth = 4, int maxCount = MaxAutoEnableDicomEstimate + 1)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            return 0;
        }

        var count = 0;
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((root, 0));

        // Breadth-first with a depth limit: shallower folders are counted first and unreadable
        // ones are skipped. A maxDepth of 4 enters four levels below the root.
        while (queue.Count > 0 && count < maxCount)
        {
            var (dir, depth) = queue.Dequeue();
            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(dir);
            }
            catch
            {
                continue;
            }

            foreach (var entry in entries)
            {
                if (count >= maxCount)
                {
                    break;
                }

                try
                {
                    if (Directory.Exists(entry))
                    {
                        if (depth < maxDepth)
                        {
                            queue.Enqueue((entry, depth + 1));
                        }

                        continue;
                    }

                    if (DicomFileValidator.IsLikelyDicomPath(entry))
                    {
                        count++;
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }

        return count;
    }

    public static bool IsTooLargeForAutoEnable(string path, out int estimatedCount)
    {
        // Example: a tree with 60000 matches stops counting at 50001, which exceeds 50000. This
        // returns true with estimatedCount 50001 rather than the real total.
        estimatedCount = EstimateDicomFileCount(path, maxDepth: 4, maxCount: MaxAutoEnableDicomEstimate + 1);
        return estimatedCount > MaxAutoEnableDicomEstimate;
    }

    /// <summary>
    /// Same walk as EstimateDicomFileCount but without the per-entry try. Only Validate calls it,
    /// with a shallower depth and a lower cap.
    /// </summary>
    private static int CountDicomLikeFiles(string root, int maxDepth, int maxFiles)
    {
        var count = 0;
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((root, 0));

        while (queue.Count > 0 && count < maxFiles)
        {
            var (dir, depth) = queue.Dequeue();

            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(dir);
            }
            catch
            {
                continue;
            }

            foreach (var entry in entries)
            {
                if (count >= maxFiles)
                {
                    break;
                }

                if (Directory.Exists(entry))
                {
                    if (depth < maxDepth)
                    {
                        queue.Enqueue((entry, depth + 1));
                    }

                    continue;
                }

                if (DicomFileValidator.IsLikelyDicomPath(entry))
                {
                    count++;
                }
            }
        }

        return count;
    }
}
