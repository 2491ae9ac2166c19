/*
 * Keeps CBCT volume data, built by CbctVolumePreprocessor from a study's instance files, both in
 * an in-memory dictionary and as a .bin/.json pair in the study's archive directory. A cached copy
 * counts as current only while its metadata's SourceInstanceCount equals the number of instance
 * paths the resolver returns now; otherwise it is discarded and rebuilt. EnsureCachedAsync checks
 * memory, then disk, then takes the per-key semaphore from VolumeBuildSync and repeats both checks
 * before building, so concurrent callers build a key once. GetOrBuildAsync and
 * TryReadMetadataAsync sit on top of it, while the invalidate, reload and seed methods edit the
 * two copies directly.
 */
using System.Collections.Concurrent;
using System.IO;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Dicom;
using Microsoft.Extensions.Logging;

namespace EZ_DicomWatch.Services;

public sealed class VolumeCacheService
{
    private readonly SettingsService _settingsService;
    private readonly SqliteDatabase _database;
    private readonly InstancePathResolver _pathResolver;
    private readonly ILogger<VolumeCacheService> _logger;
    /// <summary>
    /// Keyed by BuildCacheKey. Each entry holds the whole volume byte array. Entries leave this
    /// dictionary only through GetOrBuildAsync, InvalidateStudyCache and ReloadStudyCache.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedVolumeEntry> _memoryCache = new();

    public VolumeCacheService(
        SettingsService settingsService,
        SqliteDatabase database,
        InstancePathResolver pathResolver,
        ILogger<VolumeCacheService> logger)
    {
        _settingsService = settingsService;
        _database = database;
        _pathResolver = pathResolver;
        _logger = logger;
    }

    /// <summary>
    /// Computes where the cache pair would live without checking or creating anything. Returns null
    /// when the study is not in the database or the archive root setting is blank.
    /// </summary>
    public async Task<VolumeCachePaths?> GetCachePathsAsync(
        string studyInstanceUid,
        int downsampleFactor = 2,
        CancellationToken cancellationToken = default)
    {
        var study = await _database.GetStudyAsync(studyInstanceUid, cancellationToken);
        if (study is null)
        {
            return null;
        }

        var archiveRoot = _settingsService.ResolveArchiveDirectory();
        if (string.IsNullOrWhiteSpace(archiveRoot))
        {
            return null;
        }

        // Both file names are derived from the downsample factor, so pairs for different factors
        // sit side by side in one study directory.
        var studyDirectory = StudyArchiveService.GetStudyArchiveDirectory(archiveRoot, study);
        return new VolumeCachePaths
        {
            StudyDirectory = studyDirectory,
            BinPath = Path.Combine(studyDirectory, CbctVolumePreprocessor.GetCacheBinFileName(downsampleFactor)),
            JsonPath = Path.Combine(studyDirectory, CbctVolumePreprocessor.GetCacheJsonFileName(downsampleFactor)),
            DownsampleFactor = downsampleFactor
        };
    }

    public async Task<CachedVolumeEntry?> GetOrBuildAsync(
        string studyInstanceUid,
        int downsampleFactor = 2,
        CancellationToken cancellationToken = default)
    {
        // The resolved count is the freshness test. For example, an entry built from 120 slices is
        // stale once 121 paths resolve.
        var instancePaths = await _pathResolver.ResolveStudyInstancePathsAsync(studyInstanceUid, cancellationToken);
        if (instancePaths.Count == 0)
        {
            return null;
        }

        var cacheKey = BuildCacheKey(studyInstanceUid, downsampleFactor);
        // Metadata can be null when stored JSON failed to parse, and a null comparison is false,
        // so such an entry is treated as stale.
        if (_memoryCache.TryGetValue(cacheKey, out var memoryEntry)
            && memoryEntry.Metadata?.SourceInstanceCount == instancePaths.Count)
        {
            return memoryEntry;
        }

        // Dropping the stale entry first means that if EnsureCachedAsync bails out early, the
        // lookup below returns null rather than outdated data.
        _memoryCache.TryRemove(cacheKey, out _);
        await EnsureCachedAsync(studyInstanceUid, downsampleFactor, cancellationToken);
        // EnsureCachedAsync returns paths, not the entry, so the result is read back from the
        // dictionary that it fills.
        return _memoryCache.TryGetValue(cacheKey, out var rebuiltEntry) ? rebuiltEntry : null;
    }

    public async Task<VolumeCachePaths?> EnsureCachedAsync(
        string studyInstanceUid,
        int downsampleFactor = 2,
        CancellationToken cancellationToken = default)
    {
        // Null here means the study is unknown or no archive root is configured.
        var paths = await GetCachePathsAsync(studyInstanceUid, downsampleFactor, cancellationToken);
        if (paths is null)
        {
            return null;
        }

        var cacheKey = BuildCacheKey(studyInstanceUid, downsampleFactor);
        var instancePaths = await _pathResolver.ResolveStudyInstancePathsAsync(studyInstanceUid, cancellationToken);
        if (instancePaths.Count == 0)
        {
            return null;
        }

        if (_memoryCache.TryGetValue(cacheKey, out var memoryEntry)
            && memoryEntry.Metadata?.SourceInstanceCount == instancePaths.Count)
        {
            return paths;
        }

        // This disk check runs without the lock. A pair that is unparseable or built from a
        // different slice count is deleted so the build below replaces it.
        if (File.Exists(paths.BinPath) && File.Exists(paths.JsonPath))
        {
            var metaJson = await File.ReadAllTextAsync(paths.JsonPath, cancellationToken);
            var meta = CbctVolumePreprocessor.TryParseMetadata(metaJson);
            if (meta is not null && meta.SourceInstanceCount == instancePaths.Count)
            {
                LoadIntoMemory(cacheKey, paths, metaJson);
                return paths;
            }

            DeleteCacheFiles(paths);
        }

        // Uses the same "uid:dsN" key format as BuildCacheKey, so one semaphore covers one memory
        // entry and one file pair.
        var buildLock = VolumeBuildSync.Get(studyInstanceUid, downsampleFactor);
        await buildLock.WaitAsync(cancellationToken);
        try
        {
            // Repeats the memory and disk checks because another caller may have finished the same
            // build while this one waited on the semaphore.
            if (_memoryCache.TryGetValue(cacheKey, out memoryEntry)
                && memoryEntry.Metadata?.SourceInstanceCount == instancePaths.Count)
            {
                return paths;
            }

            if (File.Exists(paths.BinPath) && File.Exists(paths.JsonPath))
            {
                var diskJson = await File.ReadAllTextAsync(paths.JsonPath, cancellationToken);
                var diskMeta = CbctVolumePreprocessor.TryParseMetadata(diskJson);
                if (diskMeta is not null && diskMeta.SourceInstanceCount == instancePaths.Count)
                {
                    LoadIntoMemory(cacheKey, paths, diskJson);
                    return paths;
                }

                DeleteCacheFiles(paths);
            }

            Directory.CreateDirectory(paths.StudyDirectory);
            var options = _settingsService.GetEffectiveOptions();
            // BuildVolume is synchronous and runs on the calling thread while the semaphore is
            // held. Other waiters for the same key block until it and the writes finish.
            var result = CbctVolumePreprocessor.BuildVolume(instancePaths, downsampleFactor, options.ParallelVolumeBuild);

            // .bin 写完后再整体换入 .json：锁外的磁盘检查只会看到完整的元数据
            await File.WriteAllBytesAsync(paths.BinPath, result.BinData, cancellationToken);
            await File.WriteAllTextAsync(paths.JsonPath + ".tmp", result.MetadataJson, cancellationToken);
            File.Move(paths.JsonPath + ".tmp", paths.JsonPath, overwrite: true);

            // The entry reuses the byte array just written to disk instead of reading the file
            // back.
            _memoryCache[cacheKey] = new CachedVolumeEntry
            {
                BinData = result.BinData,
                MetadataJson = result.MetadataJson,
                Metadata = result.Metadata,
                BinPath = paths.BinPath,
                JsonPath = paths.JsonPath
            };

            // Size is logged in MiB; for example, 134,217,728 bytes / 1,048,576 = 128.0.
            _logger.LogInformation(
                "已生成 CBCT 体数据缓存: Study={StudyUid}, DS={Downsample}, 体素={DimX}x{DimY}x{DimZ}, HU int16, 大小={SizeMb:F1}MB",
                studyInstanceUid,
                downsampleFactor,
                result.Metadata.DimX,
                result.Metadata.DimY,
                result.Metadata.DimZ,
                result.BinData.Length / (1024.0 * 1024.0));

            return paths;
        }
        finally
        {
            // Runs only once WaitAsync has acquired the semaphore. A cancellation while waiting
            // throws before the try block, so nothing is released that was not taken.
            buildLock.Release();
        }
    }

    /// <summary>
    /// May trigger a full volume build when nothing current is cached.
    /// </summary>
    public async Task<CbctVolumePreprocessor.VolumeMetadata?> TryReadMetadataAsync(
        string studyInstanceUid,
        int downsampleFactor = 2,
        CancellationToken cancellationToken = default)
    {
        var entry = await GetOrBuildAsync(studyInstanceUid, downsampleFactor, cancellationToken);
        return entry?.Metadata;
    }

    /// <summary>
    /// Blocks on GetStudyAsync synchronously. Memory entries are cleared only after both the
    /// archive root and the study resolve; otherwise the method returns with them untouched.
    /// </summary>
    public void InvalidateStudyCache(string studyInstanceUid)
    {
        var archiveRoot = _settingsService.ResolveArchiveDirectory();
        if (string.IsNullOrWhiteSpace(archiveRoot))
        {
            return;
        }

        var study = _database.GetStudyAsync(studyInstanceUid).GetAwaiter().GetResult();
        if (study is null)
        {
            return;
        }

        // The "uid:ds" prefix removes entries for every downsample factor. ToList takes a snapshot
        // of the keys before removal starts.
        foreach (var key in _memoryCache.Keys.Where(k => k.StartsWith(studyInstanceUid + ":ds", StringComparison.Ordinal)).ToList())
        {
            _memoryCache.TryRemove(key, out _);
        }

        var studyDir = StudyArchiveService.GetStudyArchiveDirectory(archiveRoot, study);
        if (!Directory.Exists(studyDir))
        {
            return;
        }

        // The wildcard patterns remove cache pairs for every downsample factor in the directory,
        // not just one.
        foreach (var file in Directory.EnumerateFiles(studyDir, "volume_cache_ds*.bin"))
        {
            FileDeletionHelper.DeleteFileWithRetry(file, 8);
        }

        foreach (var file in Directory.EnumerateFiles(studyDir, "volume_cache_ds*.json"))
        {
            FileDeletionHelper.DeleteFileWithRetry(file, 8);
        }
    }

    /// <summary>
    /// Fire-and-forget: returns at once, passes no cancellation token, and logs any failure instead
    /// of throwing.
    /// </summary>
    public void ScheduleWarmup(string studyInstanceUid, int downsampleFactor = 2)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await EnsureCachedAsync(studyInstanceUid, downsampleFactor);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "后台预热体数据缓存失败: {StudyUid}", studyInstanceUid);
            }
        });
    }

    /// <summary>
    /// Reloads the disk pair into memory without taking the build semaphore or checking the
    /// instance count. If either file is missing, memory stays empty, so the next GetOrBuildAsync
    /// rebuilds.
    /// </summary>
    public void ReloadStudyCache(string studyInstanceUid, int downsampleFactor = 2)
    {
        var cacheKey = BuildCacheKey(studyInstanceUid, downsampleFactor);
        _memoryCache.TryRemove(cacheKey, out _);

        var paths = GetCachePathsAsync(studyInstanceUid, downsampleFactor).GetAwaiter().GetResult();
        if (paths is null || !File.Exists(paths.BinPath) || !File.Exists(paths.JsonPath))
        {
            return;
        }

        var metadataJson = File.ReadAllText(paths.JsonPath);
        LoadIntoMemory(cacheKey, paths, metadataJson);
    }

    /// <summary>
    /// Stores a result built elsewhere in memory only; no files are written. The paths are used
    /// only to fill the entry, and nothing is stored when they cannot be resolved.
    /// </summary>
    public void SeedStudyCache(
        string studyInstanceUid,
        int downsampleFactor,
        CbctVolumePreprocessor.VolumeResult result)
    {
        var paths = GetCachePathsAsync(studyInstanceUid, downsampleFactor).GetAwaiter().GetResult();
        if (paths is null)
        {
            return;
        }

        var cacheKey = BuildCacheKey(studyInstanceUid, downsampleFactor);
        _memoryCache[cacheKey] = new CachedVolumeEntry
        {
            BinData = result.BinData,
            MetadataJson = result.MetadataJson,
            Metadata = result.Metadata,
            BinPath = paths.BinPath,
            JsonPath = paths.JsonPath
        };
    }

    /// <summary>
    /// Reads the whole .bin synchronously. Metadata stays null if the JSON does not parse.
    /// </summary>
    private void LoadIntoMemory(string cacheKey, VolumeCachePaths paths, string metadataJson)
    {
        var binData = File.ReadAllBytes(paths.BinPath);
        var metadata = CbctVolumePreprocessor.TryParseMetadata(metadataJson);
        _memoryCache[cacheKey] = new CachedVolumeEntry
        {
            BinData = binData,
            MetadataJson = metadataJson,
            Metadata = metadata,
            BinPath = paths.BinPath,
            JsonPath = paths.JsonPath
        };
    }

    /// <summary>
    /// Checking existence first skips the retrying delete for files that are already gone.
    /// </summary>
    private static void DeleteCacheFiles(VolumeCachePaths paths)
    {
        if (File.Exists(paths.BinPath))
        {
            FileDeletionHelper.DeleteFileWithRetry(paths.BinPath, 8);
        }

        if (File.Exists(paths.JsonPath))
        {
            FileDeletionHelper.DeleteFileWithRetry(paths.JsonPath, 8);
        }
    }

    /// <summary>
    /// Must match VolumeBuildSync's key format and the "uid:ds" prefix that InvalidateStudyCache
    /// matches on.
    /// </summary>
    private static string BuildCacheKey(string studyInstanceUid, int downsampleFactor) =>
        $"{studyInstanceUid}:ds{downsampleFactor}";
}

/// <summary>
/// Defaults are empty values, so an entry never has a null array or null strings, though Metadata
/// may be null.
/// </summary>
public sealed class CachedVolumeEntry
{
    public CbctVolumePreprocessor.VolumeMetadata? Metadata { get; init; }

    public byte[] BinData { get; init; } = Array.Empty<byte>();

    public string MetadataJson { get; init; } = string.Empty;

    public string BinPath { get; init; } = string.Empty;

    public string JsonPath { get; init; } = string.Empty;
}

/// <summary>
/// Only describes locations. GetCachePathsAsync fills it without touching the file system.
/// </summary>
public sealed class VolumeCachePaths
{
    public int DownsampleFactor { get; init; }

    public string StudyDirectory { get; init; } = string.Empty;

    public string BinPath { get; init; } = string.Empty;

    public string JsonPath { get; init; } = string.Empty;
}
