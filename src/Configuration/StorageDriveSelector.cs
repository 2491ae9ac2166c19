/*
 * Chooses where the service stores data. On Windows with at least two ready fixed drives, one of
 * them not the system drive, storage goes under ProductFolderName on the first such drive by name;
 * otherwise it goes under the user's LocalApplicationData. Each call queries the drives again, and
 * the relocation helpers compare full paths case-insensitively to report whether a path actually
 * moves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EZ_DicomWatch.Configuration;

/// <summary>优先使用非系统盘的固定磁盘，避免默认写入 C 盘。</summary>
public static class StorageDriveSelector
{
    public const string ProductFolderName = "DALRALIA-DicomWatch";

    /// <summary>
    /// Returns ready fixed drives sorted by name; if enumeration throws, an empty list comes back
    /// and callers fall back to the user folder.
    /// </summary>
    public static IReadOnlyList<DriveInfo> GetFixedReadyDrives()
    {
        try
        {
            return DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed && d.IsReady && !string.IsNullOrWhiteSpace(d.Name))
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<DriveInfo>();
        }
    }

    /// <summary>
    /// With fewer than two fixed drives, the system drive is used even on Windows.
    /// </summary>
    public static bool ShouldAvoidSystemDrive()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false; // 系统盘（C 盘）仅 Windows 存在
        }

        var fixedDrives = GetFixedReadyDrives();
        if (fixedDrives.Count < 2)
        {
            return false;
        }

        return GetPreferredNonSystemDrive() != null;
    }

    /// <summary>按盘符排序后第一个非系统固定盘；若没有非系统盘则返回 null。</summary>
    public static DriveInfo? GetPreferredNonSystemDrive()
    {
        return GetFixedReadyDrives()
            .FirstOrDefault(d => !IsSystemDriveRoot(d.RootDirectory.FullName));
    }

    /// <summary>
    /// The null-forgiving operator relies on ShouldAvoidSystemDrive returning true only when
    /// GetPreferredNonSystemDrive found a drive.
    /// </summary>
    public static string GetPreferredStorageRoot()
    {
        if (ShouldAvoidSystemDrive())
        {
            var drive = GetPreferredNonSystemDrive();
            return Path.Combine(drive!.RootDirectory.FullName.TrimEnd('\\', '/'), ProductFolderName);
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ProductFolderName);
    }

    public static string GetPreferredArchiveDirectory()
    {
        return Path.Combine(GetPreferredStorageRoot(), "Archive");
    }

    public static string GetPreferredPhotoExportDirectory()
    {
        return Path.Combine(GetPreferredStorageRoot(), "PhotoExport");
    }

    public static string GetPreferredAppDataDirectory()
    {
        return GetPreferredStorageRoot();
    }

    /// <summary>
    /// The same path the preferred root uses when the system drive is not avoided, so on
    /// single-drive machines the legacy and preferred settings files coincide.
    /// </summary>
    public static string GetLegacyLocalAppDataDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ProductFolderName);
    }

    /// <summary>
    /// Blank or unparsable paths count as not on the system drive.
    /// </summary>
    public static bool IsOnSystemDrive(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full);
            return IsSystemDriveRoot(root);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the last folder name and re-roots it under the preferred storage root. Example:
    /// C:\Scans\Out\ becomes &lt;root&gt;\Out. A path ending in ProductFolderName maps to the root
    /// itself, and a blank leaf uses fallbackFolderName. Returns false, leaving relocated equal to
    /// path, when no move applies or the target is the same full path.
    /// </summary>
    public static bool TryRelocateOffSystemDrive(string? path, string fallbackFolderName, out string relocated)
    {
        relocated = path!;
        if (!ShouldAvoidSystemDrive() || !IsOnSystemDrive(path))
        {
            return false;
        }

        var storageRoot = GetPreferredStorageRoot();
        var leaf = fallbackFolderName;
        try
        {
            var name = Path.GetFileName((path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (!string.IsNullOrWhiteSpace(name) &&
                !name.Equals(ProductFolderName, StringComparison.OrdinalIgnoreCase))
            {
                leaf = name;
            }
            else if (name.Equals(ProductFolderName, StringComparison.OrdinalIgnoreCase))
            {
                relocated = GetPreferredStorageRoot();
                return !string.Equals(Path.GetFullPath(path!), Path.GetFullPath(relocated), StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
            // ignore
        }

        relocated = Path.Combine(storageRoot, leaf);
        return !string.Equals(Path.GetFullPath(path!), Path.GetFullPath(relocated), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Always proposes the preferred app-data root; blank or unparsable input counts as needing
    /// relocation.
    /// </summary>
    public static bool TryRelocateAppDataToPreferredRoot(string? path, out string relocated)
    {
        relocated = GetPreferredAppDataDirectory();
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        try
        {
            return !string.Equals(Path.GetFullPath(path), Path.GetFullPath(relocated), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Builds a user-facing message; drive names lose their trailing backslash, so D:\ is listed as
    /// D:.
    /// </summary>
    public static string DescribeDrivePolicy()
    {
        var drives = GetFixedReadyDrives();
        if (drives.Count == 0)
        {
            return "未检测到可用固定磁盘，将使用默认用户目录。";
        }

        var list = string.Join("、", drives.Select(d => d.Name.TrimEnd('\\')));
        if (ShouldAvoidSystemDrive())
        {
            var preferred = GetPreferredNonSystemDrive();
            var preferredName = preferred!.Name.TrimEnd('\\');
            return $"检测到 {drives.Count} 个固定磁盘（{list}）。落盘优先使用 {preferredName}，避免写入 C 盘。";
        }

        return $"检测到 {drives.Count} 个固定磁盘（{list}）。仅一盘可用时允许使用 C 盘。";
    }

    /// <summary>
    /// Finds the system drive from the root of the Windows folder, defaulting to C:\, and compares
    /// trimmed full paths; if that throws, it falls back to a C: prefix check.
    /// </summary>
    private static bool IsSystemDriveRoot(string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        try
        {
            var systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
            return string.Equals(Path.GetFullPath(root).TrimEnd('\\', '/'),
                Path.GetFullPath(systemDrive).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return root.StartsWith("C:", StringComparison.OrdinalIgnoreCase);
        }
    }
}
