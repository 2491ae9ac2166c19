/*
 * Produces the list of directories to watch by merging manually configured directories from
 * settings with the enabled automatically discovered CT directories stored in the database. Each
 * path is trimmed and made absolute, trailing separators are removed, disk roots and system
 * directories are dropped, and duplicates are removed case-insensitively. A synchronous call
 * returns only the merged list. The async snapshot keeps the manual and automatic inputs next to
 * the merged result.
 */
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;

namespace EZ_DicomWatch.Services;

/// <summary>有效监控目录 = 手动配置目录 ∪ 已启用的 CT 自动发现目录（去重，排除系统目录和磁盘根）。</summary>
public sealed class EffectiveWatchDirectoryProvider
{
    private readonly SettingsService _settingsService;
    private readonly SqliteDatabase _database;

    public EffectiveWatchDirectoryProvider(SettingsService settingsService, SqliteDatabase database)
    {
        _settingsService = settingsService;
        _database = database;
    }

    /// <summary>
    /// Synchronous variant; it reads the automatic paths through a different database query than
    /// GetSnapshotAsync but merges them the same way.
    /// </summary>
    public string[] GetEffectiveWatchDirectories()
    {
        return Merge(_settingsService.GetWatchDirectories(), _database.QueryEnabledCtMonitorPaths());
    }

    public async Task<string[]> GetEffectiveWatchDirectoriesAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return snapshot.EffectiveDirectories;
    }

    public async Task<EffectiveWatchDirectorySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var manual = _settingsService.GetWatchDirectories();
        // true asks the database for enabled directories only; the full records are kept in the
        // snapshot.
        var auto = await _database.QueryCtMonitorDirectoriesAsync(true, cancellationToken).ConfigureAwait(false);
        return new EffectiveWatchDirectorySnapshot
        {
            ManualDirectories = manual,
            AutoDirectories = auto,
            EffectiveDirectories = Merge(manual, auto.Select(r => r.MonitorPath))
        };
    }

    private static string[] Merge(IEnumerable<string> manual, IEnumerable<string> auto)
    {
        return manual
            .Concat(auto)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .Where(path => !WatchDirectoryRootNormalizer.IsUnsafeMonitorRoot(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}

/// <summary>
/// Result of one GetSnapshotAsync call: the raw manual and automatic inputs alongside the merged
/// list, so callers can show where each watched directory came from.
/// </summary>
public sealed class EffectiveWatchDirectorySnapshot
{
    public IReadOnlyList<string> ManualDirectories { get; init; } = Array.Empty<string>();
    public IReadOnlyList<CtMonitorDirectoryRecord> AutoDirectories { get; init; } = Array.Empty<CtMonitorDirectoryRecord>();
    public string[] EffectiveDirectories { get; init; } = Array.Empty<string>();
}
