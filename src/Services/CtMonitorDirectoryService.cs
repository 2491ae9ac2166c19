/*
 * Finds candidate CT image directories from three sources: the registry, CT software configuration
 * files and a DICOM folder scan. It normalises and deduplicates their paths, validates each one,
 * and upserts it into the monitor-directory table together with an auto-enable decision. After a
 * completed scan it raises the watch-directory change notification and marks the initial scan as
 * done. The remaining methods toggle a single record, end the initial scan without scanning, or
 * disable enabled records that point at unsafe roots; enabled-state changes raise the same
 * notification.
 */
using System.Diagnostics;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Discovery;
using Microsoft.Extensions.Logging;

namespace EZ_DicomWatch.Services;

public enum CtRescanMode
{
    Quick,
    Full
}

/// <summary>CT 自动发现目录：注册表 + 软件配置文件 + DICOM 目录扫描，结果存入 ct_monitor_dir。</summary>
public sealed class CtMonitorDirectoryService
{
    private readonly SettingsService _settingsService;
    private readonly SqliteDatabase _database;
    private readonly CtSoftwareCatalog _catalog;
    private readonly RegistryDirectoryScanner _registryScanner;
    private readonly ConfigFileDirectoryScanner _configScanner;
    private readonly DicomFolderScanner _dicomFolderScanner;
    private readonly ILogger<CtMonitorDirectoryService> _logger;

    public CtMonitorDirectoryService(
        SettingsService settingsService,
        SqliteDatabase database,
        CtSoftwareCatalog catalog,
        RegistryDirectoryScanner registryScanner,
        ConfigFileDirectoryScanner configScanner,
        DicomFolderScanner dicomFolderScanner,
        ILogger<CtMonitorDirectoryService> logger)
    {
        _settingsService = settingsService;
        _database = database;
        _catalog = catalog;
        _registryScanner = registryScanner;
        _configScanner = configScanner;
        _dicomFolderScanner = dicomFolderScanner;
        _logger = logger;
    }

    /// <summary>
    /// Read from the effective options on every access rather than cached.
    /// </summary>
    public bool IsDiscoveryEnabled => _settingsService.GetEffectiveOptions().EnableCtDirectoryDiscovery;

    public Task<IReadOnlyList<CtMonitorDirectoryRecord>> ListAsync(bool? enabledOnly = null, CancellationToken cancellationToken = default)
    {
        return _database.QueryCtMonitorDirectoriesAsync(enabledOnly, cancellationToken);
    }

    public Task<CtDirectoryDiscoveryResult> RescanAsync(CancellationToken cancellationToken = default)
    {
        // This overload performs a full scan without progress reporting.
        return RescanAsync(null, cancellationToken, CtRescanMode.Full);
    }

    public async Task<CtDirectoryDiscoveryResult> RescanAsync(IProgress<string>? progress, CancellationToken cancellationToken, CtRescanMode mode)
    {
        var stopwatch = Stopwatch.StartNew();
        // The three scanners run synchronously on a thread-pool thread. Cancellation is checked
        // between them, and the token also prevents the work from starting at all.
        var (registry, config, dicomFolders) = await Task.Run(() =>
        {
            progress?.Report("读取注册表…");
            // Only the configuration scan below is guarded. Its I/O and access errors degrade to
            // an empty list with a warning, while an exception from the registry scan ends the
            // rescan.
            var registry = _registryScanner.Scan();
            cancellationToken.ThrowIfCancellationRequested();

            progress?.Report("扫描 CT 软件配置文件…");
            IReadOnlyList<DiscoveredCtDirectory> config;
            try
            {
                config = _configScanner.Scan();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "CT 软件配置文件扫描中断");
                config = Array.Empty<DiscoveredCtDirectory>();
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Quick mode reaches the DICOM folder scanner only as a boolean flag, together with
            // the progress sink and the token.
            var dicomFolders = _dicomFolderScanner.Scan(mode == CtRescanMode.Quick, progress, cancellationToken);
            return (registry, config, dicomFolders);
        }, cancellationToken).ConfigureAwait(false);

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var discovered in registry.Concat(config).Concat(dicomFolders))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string path;
            try
            {
                // Paths are trimmed, made absolute and stripped of any trailing separator, so
                // C:\Data and C:\Data\ collide in the case-insensitive set. A path that fails to
                // normalise is skipped silently.
                path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(discovered.MonitorPath.Trim()));
            }
            catch
            {
                continue;
            }

            // When several sources report the same path, the first in registry, configuration and
            // DICOM-scan order wins, and its software name and detection method are the ones
            // stored.
            if (!paths.Add(path))
            {
                continue;
            }

            progress?.Report($"检查 {path}");
            // 结尾加分隔符，使黑名单段（\Temp\ 等）也能匹配目录本身
            var validation = CtMonitorPathValidator.Validate(
                Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar,
                _catalog.BlacklistSegments);
            // Only the ok and no_dicom statuses allow auto-enable. Every path is still upserted
            // with its status and count, so rejected paths are listed as disabled.
            var enable = validation.Status is "ok" or "no_dicom";
            // The unsafe-root check comes first, so a path that is both an unsafe root and too
            // large is logged only as an unsafe root.
            if (enable && WatchDirectoryRootNormalizer.IsUnsafeMonitorRoot(path))
            {
                enable = false;
                _logger.LogWarning("系统目录或磁盘根目录不自动监控: {Path}", path);
            }
            else if (enable && CtMonitorPathValidator.IsTooLargeForAutoEnable(path, out var estimated))
            {
                enable = false;
                _logger.LogWarning("目录 DICOM 文件过多（{Count}+），未自动启用: {Path}", estimated, path);
            }

            await _database.UpsertCtMonitorDirectoryAsync(
                new CtMonitorDirectoryUpsert
                {
                    SoftwareName = discovered.SoftwareName,
                    SoftwareType = discovered.SoftwareType,
                    MonitorPath = path,
                    SourceFile = discovered.SourceFile,
                    DetectMethod = discovered.DetectMethod,
                    Enable = enable
                },
                validation.Status,
                validation.DicomCount,
                cancellationToken).ConfigureAwait(false);
        }

        // Re-reads from the database so the result carries stored fields such as ids, then filters
        // to the paths found in this scan; rows from earlier scans remain in the table.
        var directories = (await ListAsync(null, cancellationToken).ConfigureAwait(false))
            .Where(r => paths.Contains(r.MonitorPath))
            .ToList();
        var result = new CtDirectoryDiscoveryResult
        {
            Directories = directories,
            RegistryFound = registry.Count,
            ConfigFound = config.Count,
            DcmScanFound = dicomFolders.Count,
            TotalEnabled = directories.Count(r => r.Enable)
        };

        // These run only after a scan completes; a cancellation or a registry failure leaves
        // before them, so the initial scan is not marked done.
        _settingsService.NotifyWatchDirectoriesChanged();
        _settingsService.MarkInitialDirectoryScanCompleted();
        _logger.LogInformation(
            "CT 目录扫描完成（{Mode}，{Elapsed} ms）：注册表 {Registry}，配置文件 {Config}，DICOM 目录 {Dcm}，已启用 {Enabled}/{Total}",
            mode, stopwatch.ElapsedMilliseconds, result.RegistryFound, result.ConfigFound, result.DcmScanFound,
            result.TotalEnabled, directories.Count);
        return result;
    }

    public async Task<CtMonitorDirectoryRecord?> SetEnabledAsync(long id, bool enabled, CancellationToken cancellationToken = default)
    {
        // False from the database means no row was updated, so null is returned and no change
        // notification is raised.
        if (!await _database.SetCtMonitorDirectoryEnabledAsync(id, enabled, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        var record = await _database.GetCtMonitorDirectoryAsync(id, cancellationToken).ConfigureAwait(false);
        _settingsService.NotifyWatchDirectoriesChanged();
        // The record lookup can return null, in which case the log shows an empty path.
        _logger.LogInformation(enabled ? "已启用监控目录: {Path}" : "已停用监控目录: {Path}", record?.MonitorPath);
        return record;
    }

    /// <summary>首次扫描被暂停/超时：不再自动扫描，改由用户在目录设置中手动配置。</summary>
    public Task SwitchToManualWatchConfigurationAsync()
    {
        // No directory is changed here, so no watch-directory notification is raised.
        _settingsService.MarkInitialDirectoryScanCompleted();
        _logger.LogInformation("首次目录扫描已结束，改为手动配置监控目录");
        return Task.CompletedTask;
    }

    /// <summary>停用已启用的系统目录/磁盘根监控记录，返回停用数量。</summary>
    public async Task<int> DisableUnsafeMonitorRootsAsync()
    {
        var disabled = 0;
        // Only enabled records are examined. The change notification is raised once, and only when
        // at least one record was disabled.
        foreach (var record in await ListAsync(true).ConfigureAwait(false))
        {
            if (WatchDirectoryRootNormalizer.IsUnsafeMonitorRoot(record.MonitorPath) &&
                await _database.SetCtMonitorDirectoryEnabledAsync(record.Id, false).ConfigureAwait(false))
            {
                disabled++;
                _logger.LogWarning("已停用系统目录或磁盘根监控: {Path}", record.MonitorPath);
            }
        }

        if (disabled > 0)
        {
            _settingsService.NotifyWatchDirectoriesChanged();
        }

        return disabled;
    }
}
