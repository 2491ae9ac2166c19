/*
 * Copies a study's files into a per-study archive folder once new files stop arriving for it, or
 * makes sure a volume cache exists, depending on the archive mode. It then runs photo or panoramic
 * export and broadcasts a study notification. ScheduleArchive keeps one cancellation source per
 * study in _pendingArchives, and each new call cancels the previous debounce timer. A timer that
 * survives must still own its dictionary entry, and it then runs under _archiveLock, so archive
 * runs for different studies never overlap. The same folder layout lets ResolveInstanceFilePath
 * prefer an archived copy over the original path. That layout also backs the download manifests,
 * which carry SHA-256 hashes, sizes and volume and photo URLs.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Dicom;
using EZ_DicomWatch.Monitoring;
using EZ_DicomWatch.Notifications;

namespace EZ_DicomWatch.Services;

/// <summary>
/// Holds per-study debounce state between calls, so every ScheduleArchive call for a study must
/// reach the same instance for debouncing to work. Services that need a scope are resolved from a
/// new scope for each run.
/// </summary>
public sealed class StudyArchiveService
{
    private readonly SettingsService _settingsService;
    private readonly SqliteDatabase _database;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly WebSocketNotificationService _notifications;
    private readonly DicomWatchFileInspector _inspector;
    private readonly EffectiveWatchDirectoryProvider _watchDirectoryProvider;
    private readonly ILogger<StudyArchiveService> _logger;
    /// <summary>
    /// Maps a study UID to the cancellation source of its most recent schedule. An entry is removed
    /// only by the debounce run that still owns it. Keys compare ordinally, so UIDs differing only
    /// in case are separate studies.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingArchives = new(StringComparer.Ordinal);
    /// <summary>
    /// One-slot semaphore that lets only one ArchiveStudyAsync run at a time, across all studies.
    /// </summary>
    private readonly SemaphoreSlim _archiveLock = new(1, 1);

    public StudyArchiveService(
        SettingsService settingsService,
        SqliteDatabase database,
        IServiceScopeFactory scopeFactory,
        WebSocketNotificationService notifications,
        DicomWatchFileInspector inspector,
        EffectiveWatchDirectoryProvider watchDirectoryProvider,
        ILogger<StudyArchiveService> logger)
    {
        _settingsService = settingsService;
        _database = database;
        _scopeFactory = scopeFactory;
        _notifications = notifications;
        _inspector = inspector;
        _watchDirectoryProvider = watchDirectoryProvider;
        _logger = logger;
    }

    /// <summary>
    /// Read from the effective options on each access, so a changed ArchiveMode applies to the next
    /// archive run. Any other value, including a different spelling, falls through to the lossless
    /// copy branch of ArchiveStudyAsync.
    /// </summary>
    public bool UsesVolumeBinaryArchive => string.Equals(
        _settingsService.GetEffectiveOptions().ArchiveMode,
        EzDicomWatchOptions.ArchiveModeVolumeBinary,
        StringComparison.OrdinalIgnoreCase);

    public static string GetStudyArchiveDirectory(string archiveRoot, StudyRecord study)
    {
        return Path.Combine(archiveRoot, ToSafeFileName(study.StudyInstanceUid));
    }

    /// <summary>监控引擎入库某 Study 的新文件后调用；ArchiveDebounceSeconds 内无新文件即归档并通知。</summary>
    public void ScheduleArchive(string studyInstanceUid)
    {
        // A new source is made for every call. If the UID is already pending, the update delegate
        // cancels the older source, which makes that run's Task.Delay throw and end quietly. For
        // example, with a 10 s debounce, calls at t=0 and t=3 archive once, at about t=13.
        var cts = new CancellationTokenSource();
        _pendingArchives.AddOrUpdate(studyInstanceUid, cts, (_, previous) =>
        {
            previous.Cancel();
            return cts;
        });
        // The task is not awaited. ArchiveAfterDebounceAsync catches and logs its own exceptions.
        _ = ArchiveAfterDebounceAsync(studyInstanceUid, cts);
    }

    public string? ResolveInstanceFilePath(StudyRecord study, InstanceRecord instance)
    {
        // The archived copy wins over the watched source file. The .dcm name is checked before
        // .dcm.gz.
        var archived = FindArchivedCopy(GetStudyArchiveDirectory(_settingsService.ResolveArchiveDirectory(), study), instance);
        if (archived != null)
        {
            return archived;
        }

        // Null means no readable file for this instance. Manifest building skips such instances.
        return !string.IsNullOrWhiteSpace(instance.FilePath) && File.Exists(instance.FilePath) ? instance.FilePath : null;
    }

    public async Task<StudyFileManifest?> BuildStudyFileManifestAsync(string studyInstanceUid, CancellationToken cancellationToken = default)
    {
        // Returns null only for an unknown study. A study whose instances have no files still gets
        // a manifest with zero files.
        var study = await _database.GetStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        if (study is null)
        {
            return null;
        }

        var instances = await _database.GetInstancesByStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        var files = new List<ManifestFileEntry>(instances.Count);
        // Names that differ only by case count as duplicates. GetPackageEntryName renames the
        // later one after its SOP UID.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var instance in instances)
        {
            var path = ResolveInstanceFilePath(study, instance);
            if (path is null)
            {
                // Missing files are left out, so InstanceCount and TotalBytes describe only the
                // files found, not every database instance.
                continue;
            }

            // The hash and size come from the bytes read through OpenArchiveReadStream, not from
            // the file length on disk. Each listed file is read in full.
            var (sha256, size) = await ComputeSha256Async(path, cancellationToken).ConfigureAwait(false);
            files.Add(new ManifestFileEntry
            {
                SopInstanceUid = instance.SopInstanceUid,
                SeriesInstanceUid = instance.SeriesInstanceUid,
                FileName = GetPackageEntryName(path, instance, usedNames),
                SizeBytes = size,
                Sha256 = sha256,
                DownloadUrl = $"/api/instances/{instance.SopInstanceUid}/dicom"
            });
        }

        // The same downsample factor is used for the cache lookup and for the volume URLs, so
        // VolumeReady refers to the file the URLs request.
        var ds = _settingsService.GetEffectiveOptions().DefaultVolumeDownsample;
        var studyDirectory = GetStudyArchiveDirectory(_settingsService.ResolveArchiveDirectory(), study);
        // Null when no cache JSON exists for this factor or it does not parse. VolumeReady is then
        // false and the volume fields are zero or empty.
        var volume = await TryGetArchivedVolumeMetadataAsync(study, ds, cancellationToken).ConfigureAwait(false);
        // Failures reading the photo manifest, other than cancellation, are logged in
        // TryGetPhotoManifestAsync and treated as no photos.
        var photoManifest = await TryGetPhotoManifestAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        var photoUrls = NotificationBuilder.BuildPhotoUrls(studyInstanceUid, photoManifest);

        return new StudyFileManifest
        {
            StudyInstanceUid = study.StudyInstanceUid,
            PatientId = study.PatientId,
            PatientName = study.PatientName,
            StudyDate = study.StudyDate,
            Modality = study.Modality,
            ArchiveDirectory = studyDirectory,
            InstanceCount = files.Count,
            TotalBytes = files.Sum(f => f.SizeBytes),
            PackageUrl = $"/api/studies/{studyInstanceUid}/dicom.zip",
            VolumeReady = volume is not null,
            VolumeBinUrl = volume is null ? string.Empty : $"/api/studies/{studyInstanceUid}/volume.bin?downsample={ds}",
            VolumeJsonUrl = volume is null ? string.Empty : $"/api/studies/{studyInstanceUid}/volume.json?downsample={ds}",
            VolumeBinSizeBytes = volume?.BinSizeBytes ?? 0,
            VolumeDimX = volume?.DimX ?? 0,
            VolumeDimY = volume?.DimY ?? 0,
            VolumeDimZ = volume?.DimZ ?? 0,
            VolumeDownsampleFactor = ds,
            PhotoManifestUrl = photoManifest is null ? string.Empty : $"/api/studies/{studyInstanceUid}/photo-manifest",
            PhotoExportReady = photoUrls.Count > 0,
            PhotoCount = photoManifest?.PhotoCount ?? 0,
            ExportMode = photoManifest?.ExportMode ?? string.Empty,
            PanoramicSource = photoManifest?.PanoramicSource ?? string.Empty,
            PanoramicReady = photoManifest?.PanoramicReady ?? false,
            PreviewUrl = photoUrls.Count > 0 ? photoUrls[0] : string.Empty,
            PanoramicCprUrl = NotificationBuilder.FindPhotoUrl(studyInstanceUid, photoManifest, "panoramic_cpr"),
            PanoramicRawNpyUrl = NotificationBuilder.FindPhotoUrl(studyInstanceUid, photoManifest, "panoramic_raw_npy"),
            Files = files
        };
    }

    public DirectoryManifest BuildDirectoryManifest()
    {
        var snapshot = _settingsService.GetSnapshot();
        // The database path is tested with File.Exists because it is a file. The other entries are
        // tested with Directory.Exists at the moment of the call.
        var entries = new List<DirectoryManifestEntry>
        {
            new() { Key = "appData", Path = snapshot.AppDataDirectory, Exists = Directory.Exists(snapshot.AppDataDirectory) },
            new() { Key = "database", Path = snapshot.DatabasePath, Exists = File.Exists(snapshot.DatabasePath) },
            DirectoryEntry("archive", _settingsService.ResolveArchiveDirectory()),
            DirectoryEntry("photoExport", _settingsService.ResolvePhotoExportDirectory())
        };
        // Each effective watch directory adds one entry with the key "watch", so keys are not
        // unique in the list.
        entries.AddRange(_watchDirectoryProvider.GetEffectiveWatchDirectories().Select(path => DirectoryEntry("watch", path)));

        return new DirectoryManifest
        {
            GeneratedAtUtc = DateTime.UtcNow,
            Directories = entries,
            TransferPolicy = new TransferPolicy { ArchiveMode = _settingsService.GetEffectiveOptions().ArchiveMode }
        };
    }

    public async Task<CbctVolumePreprocessor.VolumeMetadata?> TryGetArchivedVolumeMetadataAsync(StudyRecord study, int? downsampleFactor, CancellationToken cancellationToken = default)
    {
        // A null factor falls back to DefaultVolumeDownsample, so callers can pass null to mean
        // the configured default.
        var ds = downsampleFactor ?? _settingsService.GetEffectiveOptions().DefaultVolumeDownsample;
        var jsonPath = Path.Combine(
            GetStudyArchiveDirectory(_settingsService.ResolveArchiveDirectory(), study),
            CbctVolumePreprocessor.GetCacheJsonFileName(ds));
        // Only an existing cache JSON is read here; nothing is built. Building happens through
        // VolumeCacheService during archiving.
        if (!File.Exists(jsonPath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(jsonPath, cancellationToken).ConfigureAwait(false);
        // The result may still be null if the JSON cannot be parsed as metadata.
        return CbctVolumePreprocessor.TryParseMetadata(json);
    }

    /// <summary>ZIP 条目 / 清单文件名：去掉 .gz 的逻辑名；同名时改用 SOP UID 命名。</summary>
    internal static string GetPackageEntryName(string path, InstanceRecord instance, HashSet<string> usedNames)
    {
        // usedNames is changed by this call, so one set must be shared across all entries of a
        // single package or manifest. For example, two instances whose files both map to
        // "IM1.dcm": the first keeps it, and the second becomes "<its SOP UID>.dcm".
        var name = DicomArchiveHelper.ToLogicalDicomFileName(path);
        return usedNames.Add(name) ? name : $"{ToSafeFileName(instance.SopInstanceUid)}.dcm";
    }

    private async Task ArchiveAfterDebounceAsync(string studyInstanceUid, CancellationTokenSource cts)
    {
        try
        {
            // The debounce length is read when this run starts, so a settings change affects only
            // later schedules.
            var delay = TimeSpan.FromSeconds(_settingsService.GetEffectiveOptions().ArchiveDebounceSeconds);
            await Task.Delay(delay, cts.Token).ConfigureAwait(false);
            // Removes the entry only if the UID still maps to this exact source. If a newer
            // ScheduleArchive replaced it after the delay ended, this run stops and the newer one
            // archives.
            if (!_pendingArchives.TryRemove(new KeyValuePair<string, CancellationTokenSource>(studyInstanceUid, cts)))
            {
                return;
            }

            // No token is passed, so once past the debounce this run waits for the lock even if
            // new files arrive. Those files trigger a further run later.
            await _archiveLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await ArchiveStudyAsync(studyInstanceUid).ConfigureAwait(false);
            }
            finally
            {
                _archiveLock.Release();
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // 防抖期间又有新文件，由后一次调度归档
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "归档或通知失败: {StudyUid}", studyInstanceUid);
        }
    }

    /// <summary>
    /// The order matters. Missing studies produce nothing. An archive failure is logged and leaves
    /// archiveReady false, but photo export and the notification still go ahead.
    /// </summary>
    private async Task ArchiveStudyAsync(string studyInstanceUid)
    {
        var study = await _database.GetStudyAsync(studyInstanceUid).ConfigureAwait(false);
        if (study is null)
        {
            return;
        }

        var options = _settingsService.GetEffectiveOptions();
        var studyDirectory = GetStudyArchiveDirectory(_settingsService.ResolveArchiveDirectory(), study);
        // Planar studies count as archive-ready in volume mode without building a cache. Their
        // export takes the planar photo branch below.
        var planar = PlanarPhotoModalities.IsPlanar(study.Modality);
        // Disposed when the method returns, so scoped services from it live for this run only.
        using var scope = _scopeFactory.CreateScope();
        var services = scope.ServiceProvider;

        var archiveReady = false;
        try
        {
            if (UsesVolumeBinaryArchive)
            {
                // Ready when EnsureCachedAsync returns a non-null entry for the default downsample
                // factor.
                archiveReady = planar || await services.GetRequiredService<VolumeCacheService>()
                    .EnsureCachedAsync(studyInstanceUid, options.DefaultVolumeDownsample).ConfigureAwait(false) is not null;
            }
            else
            {
                await CopyStudyFilesAsync(study, studyDirectory, options.CompressArchiveDicom).ConfigureAwait(false);
                archiveReady = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Study 归档失败: {StudyUid}, 模式={Mode}", studyInstanceUid, options.ArchiveMode);
        }

        StudyPhotoManifest? photoManifest = null;
        var photoService = services.GetRequiredService<StudyPhotoExportService>();
        // Exactly one export path is tried per run: planar JPEGs for planar modalities, otherwise
        // a CT-derived panoramic if it is enabled and the study qualifies. Neither path can be
        // cancelled here.
        if (planar)
        {
            try
            {
                if (photoService.IsPlanarPhotoExportEnabled)
                {
                    photoManifest = await photoService.ExportPlanarStudyAsync(studyInstanceUid, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "平面片照片导出失败: {StudyUid}", studyInstanceUid);
            }
        }
        else if (photoService.IsPanoramicExportEnabled && MediaInfoListService.IsCtCandidate(study))
        {
            try
            {
                photoManifest = await photoService.ExportStudyAsync(studyInstanceUid, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CBCT 全景片导出失败: {StudyUid}", studyInstanceUid);
            }
        }

        // When the coordinator returns false, this run ends without broadcasting, even though
        // archiving and export have already happened.
        if (!services.GetRequiredService<WatchFileProcessingCoordinator>().TryMarkStudyNotified(studyInstanceUid))
        {
            return;
        }

        // Reads whatever cache JSON exists now, so in volume mode it sees the cache that
        // EnsureCachedAsync just wrote.
        var volume = await TryGetArchivedVolumeMetadataAsync(study, options.DefaultVolumeDownsample).ConfigureAwait(false);
        var instances = await _database.GetInstancesByStudyAsync(studyInstanceUid).ConfigureAwait(false);
        // Uses the middle instance as the preview. For example, 7 instances give index 3 and 1
        // instance gives index 0. No instances give no preview URL.
        var previewUrl = instances.Count > 0 ? $"/api/instances/{instances[instances.Count / 2].SopInstanceUid}/render" : null;
        var notification = NotificationBuilder.BuildStudyNotification(
            study, archiveReady, volume?.BinSizeBytes, options.DefaultVolumeDownsample, photoManifest, previewUrl, options.ServiceName);
        await _notifications.BroadcastAsync(notification).ConfigureAwait(false);
        _logger.LogInformation(
            "已推送新 Study 通知: {StudyUid}, 影像={Count}, 客户端={Clients}",
            studyInstanceUid, study.InstanceCount, _notifications.ConnectedClientCount);
    }

    /// <summary>lossless_copy：按 SOP UID 拷贝 DICOM 原文件（可 gzip 无损压缩）；相同 SOP 已归档则跳过。</summary>
    private async Task CopyStudyFilesAsync(StudyRecord study, string studyDirectory, bool compress)
    {
        // Created even when no file ends up copied.
        Directory.CreateDirectory(studyDirectory);
        var copied = 0;
        foreach (var instance in await _database.GetInstancesByStudyAsync(study.StudyInstanceUid).ConfigureAwait(false))
        {
            // Both .dcm and .dcm.gz count as already archived, whatever the current compress
            // setting, so changing it does not re-copy earlier files.
            if (FindArchivedCopy(studyDirectory, instance) != null)
            {
                continue;
            }

            // Files not Ready are skipped and logged, not copied. Later lookups then fall back to
            // the original FilePath through ResolveInstanceFilePath.
            var inspection = await _inspector.InspectAsync(instance.FilePath).ConfigureAwait(false);
            if (inspection.Readiness != WatchFileReadiness.Ready)
            {
                _logger.LogWarning("归档跳过：{Message} {Path}", inspection.Message, instance.FilePath);
                continue;
            }

            var target = Path.Combine(studyDirectory, ToSafeFileName(instance.SopInstanceUid) + (compress ? ".dcm.gz" : ".dcm"));
            // Writing to a .tmp name and moving it into place keeps FindArchivedCopy from finding
            // a partly written file. An interrupted copy leaves only a .tmp file, which the
            // lookups ignore.
            var temp = target + ".tmp";
            // FileShare.ReadWrite lets the source open while another handle still has it open for
            // writing.
            await using (var source = new FileStream(instance.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, useAsync: true))
            await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                if (compress)
                {
                    // The gzip stream is disposed at the end of this block, which writes its
                    // trailer before the file is moved.
                    await using var gzip = new GZipStream(output, CompressionLevel.Optimal);
                    await source.CopyToAsync(gzip).ConfigureAwait(false);
                }
                else
                {
                    await source.CopyToAsync(output).ConfigureAwait(false);
                }
            }

            // Overwrites any target file at the final name.
            File.Move(temp, target, overwrite: true);
            copied++;
        }

        _logger.LogInformation("已无损归档 DICOM: {StudyUid}, 新拷贝 {Count} 个文件 → {Directory}", study.StudyInstanceUid, copied, studyDirectory);
    }

    /// <summary>
    /// Uses its own scope because StudyPhotoExportService is resolved from the container rather
    /// than injected here.
    /// </summary>
    private async Task<StudyPhotoManifest?> TryGetPhotoManifestAsync(string studyInstanceUid, CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<StudyPhotoExportService>()
                .TryGetManifestAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "读取照片清单失败: {StudyUid}", studyInstanceUid);
            return null;
        }
    }

    /// <summary>
    /// Streams the file in 80 KiB chunks, so large files are never loaded whole. The hash is 64
    /// lowercase hex characters. An empty stream yields size 0 and the SHA-256 of empty input.
    /// </summary>
    private static async Task<(string Sha256, long Size)> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = DicomArchiveHelper.OpenArchiveReadStream(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long size = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            size += read;
        }

        return (Convert.ToHexStringLower(hash.GetHashAndReset()), size);
    }

    private static string? FindArchivedCopy(string studyDirectory, InstanceRecord instance)
    {
        // Checked in a fixed order, so if both copies exist the uncompressed one is returned.
        var plain = Path.Combine(studyDirectory, ToSafeFileName(instance.SopInstanceUid) + ".dcm");
        if (File.Exists(plain))
        {
            return plain;
        }

        var compressed = plain + ".gz";
        return File.Exists(compressed) ? compressed : null;
    }

    private static DirectoryManifestEntry DirectoryEntry(string key, string path)
    {
        return new DirectoryManifestEntry { Key = key, Path = path, Exists = Directory.Exists(path) };
    }

    private static string ToSafeFileName(string value)
    {
        // Every character that Path.GetInvalidFileNameChars reports for the current platform
        // becomes '_'. For example, "a/b" becomes "a_b".
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }

        // Whitespace-only input becomes "unknown". Otherwise surrounding spaces are trimmed after
        // replacement.
        return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
    }
}
