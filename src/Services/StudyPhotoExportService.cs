/*
 * Writes each study's photo exports, plus a JSON manifest, into its own folder under the photo
 * export directory. Planar studies have every instance rendered to numbered JPEGs. CBCT studies
 * get a CPR JPEG, a MIP JPEG and a raw int16 .npy, sampled from the cached volume along a
 * dental-arch curve. The arch uses saved user points when at least three exist, and otherwise
 * points detected on an axial projection. Per-study semaphores keep the planar and panoramic
 * exports of one study from writing its folder at the same time. JSON files are written to a temp
 * name and moved into place. Status, photo path and manifest reads only inspect files on disk and
 * take no lock.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Dicom;
using EZ_DicomWatch.Dicom.PanoramicBuilder;
using EZ_DicomWatch.Notifications;
using SixLabors.ImageSharp;

namespace EZ_DicomWatch.Services;

/// <summary>平面片 JPEG 与 CBCT 派生全景片导出；每个 Study 一个目录（PhotoExportDirectory 下），含 JSON 清单。</summary>
public sealed class StudyPhotoExportService
{
    /// <summary>
    /// Manifest and user-point file names live in each study's photo folder. Deleting
    /// arch_user_points.json makes arches fall back to automatic points.
    /// </summary>
    private const string ManifestFileName = "photo_manifest.json";
    private const string UserArchPointsFileName = "arch_user_points.json";
    /// <summary>
    /// These three names are written by ExportPanoramicOnlyAsync and checked by HasPanoramicFiles
    /// and GetPanoramicExportStatus, so all of them must change together.
    /// </summary>
    private const string CprFileName = "panoramic_cpr.jpg";
    private const string MipFileName = "panoramic_mip.jpg";
    private const string RawNpyFileName = "panoramic_raw.npy";
    /// <summary>
    /// IsPlanarManifestStale recognises a planar manifest by the substring "planar" in ExportMode,
    /// so a rename here must keep it.
    /// </summary>
    private const string PlanarExportMode = "planar_jpeg";
    private const string PanoramicExportMode = "curved_mpr";
    private const int JpegQuality = 90;
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read. The same
    /// options are used both ways, so manifests and point lists round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly SettingsService _settingsService;
    private readonly SqliteDatabase _database;
    private readonly InstancePathResolver _pathResolver;
    private readonly VolumeCacheService _volumeCache;
    private readonly DicomImageRenderer _renderer;
    private readonly ILogger<StudyPhotoExportService> _logger;
    /// <summary>
    /// One semaphore per study UID, created on first use and kept for the life of the service.
    /// Planar and panoramic export share it.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _studyLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// UIDs with a background planar export queued or running. Only the key is used; the byte value
    /// is always 0.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _scheduledPlanar = new(StringComparer.Ordinal);

    public StudyPhotoExportService(
        SettingsService settingsService,
        SqliteDatabase database,
        InstancePathResolver pathResolver,
        VolumeCacheService volumeCache,
        DicomImageRenderer renderer,
        ILogger<StudyPhotoExportService> logger)
    {
        _settingsService = settingsService;
        _database = database;
        _pathResolver = pathResolver;
        _volumeCache = volumeCache;
        _renderer = renderer;
        _logger = logger;
    }

    /// <summary>
    /// Both flags are read from the effective options on each access, so settings changes apply to
    /// the next export.
    /// </summary>
    public bool IsPlanarPhotoExportEnabled => _settingsService.GetEffectiveOptions().EnablePlanarPhotoExport;

    public bool IsPanoramicExportEnabled => _settingsService.GetEffectiveOptions().EnablePanoramicExport;

    public async Task<StudyPhotoManifest?> TryGetManifestAsync(string studyInstanceUid, CancellationToken cancellationToken = default)
    {
        // No lock is taken. Because the manifest is replaced by a move, a reader sees either the
        // old file or the new one.
        var path = Path.Combine(GetStudyDirectory(studyInstanceUid), ManifestFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        // Malformed JSON makes the deserializer throw rather than return null. StudyArchiveService
        // catches such failures in its own calls.
        return await JsonSerializer.DeserializeAsync<StudyPhotoManifest>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public async Task<StudyPhotoManifest?> ExportPlanarStudyAsync(string studyInstanceUid, CancellationToken cancellationToken, bool force = false)
    {
        var study = await _database.GetStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        // Returns null before taking any lock when the study is unknown or not a planar modality.
        if (study is null || !PlanarPhotoModalities.IsPlanar(study.Modality))
        {
            return null;
        }

        var gate = _studyLocks.GetOrAdd(studyInstanceUid, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = GetStudyDirectory(studyInstanceUid);
            var instances = await _database.GetInstancesByStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
            var existing = await TryGetManifestAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
            // A current manifest is returned without re-rendering unless force is set.
            if (!force && existing is not null && !IsPlanarManifestStale(existing, study, instances.Count, directory))
            {
                return existing;
            }

            Directory.CreateDirectory(directory);
            var entries = new List<PhotoManifestEntry>();
            foreach (var instance in instances)
            {
                // Instances whose file cannot be resolved are skipped without a log entry.
                var path = await _pathResolver.ResolveInstancePathAsync(instance, cancellationToken).ConfigureAwait(false);
                if (path is null)
                {
                    continue;
                }

                byte[] jpeg;
                try
                {
                    // A render failure skips only that instance and is logged. Cancellation is not
                    // caught and ends the export.
                    jpeg = _renderer.RenderInstanceToJpeg(path, null, null, JpegQuality);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "平面片转 JPEG 失败: {StudyUid}, {Path}", studyInstanceUid, path);
                    continue;
                }

                // Numbering follows successful renders, not instance order. For example, 3
                // instances where the second fails give photo_001.jpg and photo_002.jpg.
                var fileName = $"photo_{entries.Count + 1:D3}.jpg";
                await File.WriteAllBytesAsync(Path.Combine(directory, fileName), jpeg, cancellationToken).ConfigureAwait(false);
                // Width and height come from the encoded JPEG itself.
                var info = Image.Identify(jpeg);
                entries.Add(CreateEntry(studyInstanceUid, fileName, PlanarExportMode, info.Width, info.Height, jpeg.Length));
            }

            // With nothing rendered, null is returned and the previous manifest and its files stay
            // as they were.
            if (entries.Count == 0)
            {
                return null;
            }

            // Photos listed in the previous manifest but not produced now are deleted, but only if
            // their name resolves inside this folder. For example, going from 5 photos to 3
            // deletes photo_004.jpg and photo_005.jpg.
            foreach (var old in existing?.Photos ?? Array.Empty<PhotoManifestEntry>())
            {
                if (entries.All(e => e.FileName != old.FileName) && ResolveInside(directory, old.FileName) is { } stalePath)
                {
                    FileDeletionHelper.DeleteFileWithRetry(stalePath, 3);
                }
            }

            // PhotoCount counts only rendered instances. If any instance fails to render, the next
            // non-forced call finds the count below the instance count and exports again.
            var manifest = new StudyPhotoManifest
            {
                StudyInstanceUid = studyInstanceUid,
                PatientId = study.PatientId,
                PatientName = study.PatientName,
                ExportMode = PlanarExportMode,
                PhotoCount = entries.Count,
                Photos = entries,
                PanoramicReady = MediaInfoListService.IsNativePanoramic(study),
                PanoramicSource = MediaInfoListService.IsNativePanoramic(study) ? "native_dicom" : null,
                GeneratedAtUtc = DateTime.UtcNow
            };
            await WriteManifestAsync(directory, manifest, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("已导出平面片 JPEG: {StudyUid}, {Count} 张", studyInstanceUid, entries.Count);
            return manifest;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<StudyPhotoManifest?> ExportStudyAsync(string studyInstanceUid, CancellationToken cancellationToken, bool force = false)
    {
        // The shortcut needs all three files on disk and a manifest marked PanoramicReady. It is
        // checked without the study lock.
        if (!force && HasPanoramicFiles(GetStudyDirectory(studyInstanceUid))
            && await TryGetManifestAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false) is { PanoramicReady: true } manifest)
        {
            return manifest;
        }

        // Uses CPR with OPG projection and passes no points. BuildArchAsync then falls back to
        // saved user points, or to automatic points when none are saved.
        var result = await ExportPanoramicOnlyAsync(studyInstanceUid, PanoramicAlgorithm.Cpr, ProjectionMode.Opg, null, cancellationToken)
            .ConfigureAwait(false);
        // Null when the arch could not be built. Otherwise the freshly written manifest is read
        // back.
        return result is null ? null : await TryGetManifestAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
    }

    public void SchedulePlanarPhotoExport(string studyInstanceUid)
    {
        // If the UID is already queued or running, the call returns at once, so repeated calls
        // collapse into one export.
        if (!_scheduledPlanar.TryAdd(studyInstanceUid, 0))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await ExportPlanarStudyAsync(studyInstanceUid, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "后台导出平面片照片失败: {StudyUid}", studyInstanceUid);
            }
            finally
            {
                // Removed in finally, so a failed export does not block later scheduling for the
                // study.
                _scheduledPlanar.TryRemove(studyInstanceUid, out _);
            }
        });
    }

    public async Task<PanoramicExportResult?> ExportPanoramicOnlyAsync(
        string studyInstanceUid,
        PanoramicAlgorithm algorithm,
        ProjectionMode projection,
        IReadOnlyList<(double X, double Y)>? archPoints,
        CancellationToken cancellationToken)
    {
        var study = await _database.GetStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        // Fewer than three points, or null, means no user points are passed on, and BuildArchAsync
        // then uses saved or automatic points.
        var userPoints = archPoints is { Count: >= 3 } ? archPoints.Select(p => new ArchPoint(p.X, p.Y)).ToList() : null;
        // The arch, including any volume cache build, is prepared before taking the study lock.
        var arch = study is null ? null : await BuildArchAsync(study, userPoints, cancellationToken).ConfigureAwait(false);
        // A curve needs at least two samples. Fewer, or no study or arch, returns null without
        // writing anything.
        if (study is null || arch is null || arch.Curve.Count < 2)
        {
            return null;
        }

        var gate = _studyLocks.GetOrAdd(studyInstanceUid, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = GetStudyDirectory(studyInstanceUid);
            Directory.CreateDirectory(directory);
            if (userPoints is not null)
            {
                // Only points supplied in this call are saved, and later automatic exports and
                // previews reuse them.
                await WriteJsonAsync(Path.Combine(directory, UserArchPointsFileName), userPoints, cancellationToken).ConfigureAwait(false);
            }

            var cpr = CprPanoramicBuilder.Build(arch.Volume, arch.Curve, projection);
            // When the requested projection is already MIP, the CPR image is reused as the MIP.
            var mip = projection == ProjectionMode.Mip ? cpr : CprPanoramicBuilder.Build(arch.Volume, arch.Curve, ProjectionMode.Mip);
            var entries = new List<PhotoManifestEntry>();
            // The order of this array fixes entries[0..2] as CPR, MIP and raw .npy, which the
            // result below relies on. Width and height for all three are taken from the CPR image.
            foreach (var (fileName, fileType, bytes) in new[]
                     {
                         (CprFileName, "panoramic_cpr", PanoramicImageEncoder.ToJpeg(cpr)),
                         (MipFileName, "panoramic_mip", PanoramicImageEncoder.ToJpeg(mip)),
                         (RawNpyFileName, "panoramic_raw_npy", PanoramicImageEncoder.ToNpyInt16(cpr))
                     })
            {
                await File.WriteAllBytesAsync(Path.Combine(directory, fileName), bytes, cancellationToken).ConfigureAwait(false);
                entries.Add(CreateEntry(studyInstanceUid, fileName, fileType, cpr.Width, cpr.Height, bytes.Length));
            }

            // Replaces any planar manifest in the same folder. Planar JPEG files are not deleted
            // here.
            await WriteManifestAsync(directory, new StudyPhotoManifest
            {
                StudyInstanceUid = studyInstanceUid,
                PatientId = study.PatientId,
                PatientName = study.PatientName,
                ExportMode = PanoramicExportMode,
                PhotoCount = entries.Count,
                Photos = entries,
                PanoramicReady = true,
                PanoramicSource = "ct_derived",
                GeneratedAtUtc = DateTime.UtcNow
            }, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation(
                "已导出 CBCT 全景片: {StudyUid}, {Algorithm}/{Projection}, {Width}x{Height}, 牙弓={Source}",
                studyInstanceUid,
                algorithm,
                projection,
                cpr.Width,
                cpr.Height,
                arch.UserPoints is null ? "自动" : "用户标定");

            return new PanoramicExportResult
            {
                CprDownloadUrl = entries[0].DownloadUrl,
                MipDownloadUrl = entries[1].DownloadUrl,
                RawNpyDownloadUrl = entries[2].DownloadUrl,
                PatientId = study.PatientId,
                PatientName = study.PatientName,
                DisplayPatientName = NotificationBuilder.FormatPatientName(study.PatientName),
                Entries = entries
            };
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<byte[]?> BuildPanoramicJpegPreviewAsync(string studyInstanceUid, ProjectionMode projection, CancellationToken cancellationToken)
    {
        var study = await _database.GetStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        var arch = study is null ? null : await BuildArchAsync(study, null, cancellationToken).ConfigureAwait(false);
        return arch is null || arch.Curve.Count < 2
            ? null
            : PanoramicImageEncoder.ToJpeg(CprPanoramicBuilder.Build(arch.Volume, arch.Curve, projection));
    }

    public async Task<(byte[] Jpeg, ArchGuideMetadata Meta)?> BuildArchGuideAsync(string studyInstanceUid, CancellationToken cancellationToken)
    {
        var study = await _database.GetStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        var arch = study is null ? null : await BuildArchAsync(study, null, cancellationToken).ConfigureAwait(false);
        // Unlike the export paths, this accepts an arch with an empty curve, so the guide image is
        // still available when too few points exist to trace one.
        if (arch is null)
        {
            return null;
        }

        var projection = arch.Projection;
        // Shows the saved user points when present, otherwise the automatically detected points.
        var jpeg = PanoramicImageEncoder.ToArchGuideJpeg(projection, arch.Curve, arch.UserPoints ?? arch.AutoPoints);
        return (jpeg, new ArchGuideMetadata
        {
            ImageWidth = projection.Width,
            ImageHeight = projection.Height,
            PixelSpacingX = projection.SpacingX,
            PixelSpacingY = projection.SpacingY,
            SlabStart = projection.SlabStart,
            SlabEnd = projection.SlabEnd,
            UsesUserPoints = arch.UserPoints is not null,
            AutoPoints = arch.AutoPoints,
            UserPoints = arch.UserPoints ?? Array.Empty<ArchPoint>()
        });
    }

    public Task<bool> ClearUserArchPointsAsync(string studyInstanceUid, CancellationToken cancellationToken)
    {
        // Runs without the study lock and completes synchronously. It returns false when no points
        // were saved.
        var path = Path.Combine(GetStudyDirectory(studyInstanceUid), UserArchPointsFileName);
        if (!File.Exists(path))
        {
            return Task.FromResult(false);
        }

        FileDeletionHelper.DeleteFileWithRetry(path, 3);
        _logger.LogInformation("已清除用户牙弓标定点: {StudyUid}", studyInstanceUid);
        return Task.FromResult(true);
    }

    public Task<string?> ResolvePhotoPathAsync(string studyInstanceUid, string fileName, CancellationToken cancellationToken)
    {
        // ResolveInside rejects names that leave the folder, such as "../x", so only files inside
        // the study's photo folder are returned.
        var path = ResolveInside(GetStudyDirectory(studyInstanceUid), fileName);
        return Task.FromResult(path is not null && File.Exists(path) ? path : null);
    }

    public PanoramicExportStatus GetPanoramicExportStatus(StudyRecord study)
    {
        // Status comes only from which files exist, not from the manifest. Ready needs all three
        // files, and the CPR URL doubles as the thumbnail.
        var directory = GetStudyDirectory(study.StudyInstanceUid);
        string? UrlIfExists(string fileName) => File.Exists(Path.Combine(directory, fileName))
            ? BuildDownloadUrl(study.StudyInstanceUid, fileName)
            : null;

        var cpr = UrlIfExists(CprFileName);
        var mip = UrlIfExists(MipFileName);
        var npy = UrlIfExists(RawNpyFileName);
        return new PanoramicExportStatus
        {
            Ready = cpr is not null && mip is not null && npy is not null,
            HasCpr = cpr is not null,
            HasMip = mip is not null,
            HasRawNpy = npy is not null,
            CprDownloadUrl = cpr,
            MipDownloadUrl = mip,
            RawNpyDownloadUrl = npy,
            ThumbnailUrl = cpr,
            PatientName = study.PatientName,
            DisplayPatientName = NotificationBuilder.FormatPatientName(study.PatientName)
        };
    }

    private async Task<ArchBuild?> BuildArchAsync(StudyRecord study, IReadOnlyList<ArchPoint>? userPoints, CancellationToken cancellationToken)
    {
        // Requires at least three instances and, below, a volume at least three slices deep.
        // Otherwise no arch is built.
        if (study.InstanceCount < 3)
        {
            return null;
        }

        var downsample = _settingsService.GetEffectiveOptions().DefaultVolumeDownsample;
        // GetOrBuildAsync may build the cache for the default downsample factor, which can be
        // slow.
        var entry = await _volumeCache.GetOrBuildAsync(study.StudyInstanceUid, downsample, cancellationToken).ConfigureAwait(false);
        var volume = entry?.Metadata is null ? null : VolumeBuilder.TryFromVolumeMetadata(entry.BinData, entry.Metadata);
        if (volume is null || volume.Depth < 3)
        {
            return null;
        }

        // Points passed in take precedence over saved points. Automatic points are still detected
        // either way, because the guide image shows them.
        userPoints ??= await ReadUserPointsAsync(study.StudyInstanceUid, cancellationToken).ConfigureAwait(false);
        var projection = DentalArch.BuildAxialProjection(volume);
        var autoPoints = DentalArch.DetectAutoPoints(projection);
        var active = userPoints ?? autoPoints;
        // With fewer than three active points the curve is empty, and the export and preview paths
        // then return null.
        var curve = active.Count >= 3
            ? DentalArch.SampleCurve(active, projection.SpacingX, projection.SpacingY)
            : Array.Empty<CurveSample>();
        return new ArchBuild(volume, projection, autoPoints, userPoints, curve);
    }

    private async Task<IReadOnlyList<ArchPoint>?> ReadUserPointsAsync(string studyInstanceUid, CancellationToken cancellationToken)
    {
        var path = Path.Combine(GetStudyDirectory(studyInstanceUid), UserArchPointsFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        var points = await JsonSerializer.DeserializeAsync<List<ArchPoint>>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
        // A saved list with fewer than three points is treated as no user points.
        return points is { Count: >= 3 } ? points : null;
    }

    private static bool IsPlanarManifestStale(StudyPhotoManifest manifest, StudyRecord study, int instanceCount, string directory)
    {
        // Stale means any one of these: not a planar export, a photo count differing from the
        // instance count, the study updated after generation, or a listed photo missing from disk.
        // For example, a manifest with 4 photos for a study that now has 5 instances is stale.
        return manifest.ExportMode?.Contains("planar", StringComparison.OrdinalIgnoreCase) != true
            || manifest.PhotoCount != instanceCount
            || study.UpdatedAtUtc > manifest.GeneratedAtUtc
            || (manifest.Photos ?? Array.Empty<PhotoManifestEntry>()).Any(p => !File.Exists(Path.Combine(directory, p.FileName)));
    }

    private static bool HasPanoramicFiles(string directory)
        => new[] { CprFileName, MipFileName, RawNpyFileName }.All(name => File.Exists(Path.Combine(directory, name)));

    /// <summary>某 Study 的照片导出目录（photoExportRoot 下）。</summary>
    public static string GetStudyPhotoDirectory(string photoExportRoot, string studyInstanceUid)
    {
        // UID 只含数字和点；其他字符替换为 '_'，全为点时不作目录名
        var safe = new string(studyInstanceUid.Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_').ToArray());
        // For example, "1.2.3" stays as it is, "a/b" becomes "a_b", and "." or ".." become "_", so
        // the path never resolves to the export root or its parent.
        return Path.Combine(photoExportRoot, safe.Trim('.').Length > 0 ? safe : "_");
    }

    private string GetStudyDirectory(string studyInstanceUid)
        => GetStudyPhotoDirectory(_settingsService.ResolvePhotoExportDirectory(), studyInstanceUid);

    private static string? ResolveInside(string directory, string fileName)
    {
        // The trailing separator keeps a sibling folder that shares the prefix, such as "…/123x"
        // against "…/123", from passing the StartsWith test.
        var root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        // A rooted fileName replaces the root in Path.Combine. It is accepted only if that
        // absolute path still lies inside the folder.
        var full = Path.GetFullPath(Path.Combine(root, fileName));
        return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
    }

    private static PhotoManifestEntry CreateEntry(string studyInstanceUid, string fileName, string fileType, int width, int height, long size)
        => new()
        {
            FileName = fileName,
            DownloadUrl = BuildDownloadUrl(studyInstanceUid, fileName),
            FileType = fileType,
            Width = width,
            Height = height,
            SizeBytes = size
        };

    private static string BuildDownloadUrl(string studyInstanceUid, string fileName)
        => $"/api/studies/{studyInstanceUid}/photos/{fileName}";

    private static Task WriteManifestAsync(string directory, StudyPhotoManifest manifest, CancellationToken cancellationToken)
        => WriteJsonAsync(Path.Combine(directory, ManifestFileName), manifest, cancellationToken);

    private static async Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        // 先写临时文件再替换，读者不会看到半个文件
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), cancellationToken).ConfigureAwait(false);
        // Overwrite replaces an existing file at the destination in a single move.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// A null UserPoints means the curve was sampled from AutoPoints. An empty Curve means fewer
    /// than three active points.
    /// </summary>
    private sealed record ArchBuild(
        VolumeBuilder.VolumeData Volume,
        AxialProjection Projection,
        IReadOnlyList<ArchPoint> AutoPoints,
        IReadOnlyList<ArchPoint>? UserPoints,
        IReadOnlyList<CurveSample> Curve);
}

/// <summary>牙弓标定底图信息：图像即体数据（DefaultVolumeDownsample）的轴位投影，点坐标为其像素坐标。</summary>
public sealed class ArchGuideMetadata
{
    public int ImageWidth { get; init; }
    public int ImageHeight { get; init; }
    public double PixelSpacingX { get; init; }
    public double PixelSpacingY { get; init; }
    /// <summary>
    /// The start and end are copied from the axial projection's slab bounds.
    /// </summary>
    public int SlabStart { get; init; }
    public int SlabEnd { get; init; }
    /// <summary>
    /// True only when saved or supplied points, not automatic ones, shaped the arch.
    /// </summary>
    public bool UsesUserPoints { get; init; }
    public IReadOnlyList<ArchPoint> AutoPoints { get; init; } = Array.Empty<ArchPoint>();
    /// <summary>
    /// Empty when the arch used automatic points.
    /// </summary>
    public IReadOnlyList<ArchPoint> UserPoints { get; init; } = Array.Empty<ArchPoint>();
}
