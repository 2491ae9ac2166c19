/*
 * Maps instance records to files that a DICOM reader can open directly. It returns the recorded
 * original path if that file still exists, and otherwise asks the archive service for the study's
 * archive copy. Plain copies are returned as they are. Gzip copies are decompressed into a
 * _decompressed folder next to the copy and reused while the cached file is not older than the
 * archive. Decompression goes through a uniquely named temporary file that is moved into place,
 * and failed decompressions are logged and give null.
 */
using System.IO;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;
using Microsoft.Extensions.Logging;

namespace EZ_DicomWatch.Services;

/// <summary>实例 → 可由 DicomFile.Open 读取的文件：原始文件，否则归档副本（.gz 副本解压到旁边的缓存目录）。</summary>
public sealed class InstancePathResolver
{
    private const string DecompressedFolderName = "_decompressed";

    private readonly SqliteDatabase _database;
    private readonly StudyArchiveService _archiveService;
    private readonly ILogger<InstancePathResolver> _logger;

    public InstancePathResolver(SqliteDatabase database, StudyArchiveService archiveService, ILogger<InstancePathResolver> logger)
    {
        _database = database;
        _archiveService = archiveService;
        _logger = logger;
    }

    public async Task<string?> ResolveInstancePathAsync(InstanceRecord instance, CancellationToken cancellationToken = default)
    {
        if (File.Exists(instance.FilePath))
        {
            return instance.FilePath;
        }

        var study = await _database.GetStudyAsync(instance.StudyInstanceUid, cancellationToken).ConfigureAwait(false);
        return study is null ? null : await ResolveArchivedPathAsync(study, instance, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Instances that cannot be resolved are left out, so the list can be shorter than the study's
    /// instances; order follows the database result.
    /// </summary>
    public async Task<IReadOnlyList<string>> ResolveStudyInstancePathsAsync(string studyInstanceUid, CancellationToken cancellationToken = default)
    {
        var instances = await _database.GetInstancesByStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        var paths = new List<string>(instances.Count);
        StudyRecord? study = null;
        foreach (var instance in instances)
        {
            if (File.Exists(instance.FilePath))
            {
                paths.Add(instance.FilePath);
                continue;
            }

            // The study is looked up only after the first missing original and is reused
            // afterwards; if the lookup finds no study, no archived paths are resolved.
            study ??= await _database.GetStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
            var path = study is null ? null : await ResolveArchivedPathAsync(study, instance, cancellationToken).ConfigureAwait(false);
            if (path is not null)
            {
                paths.Add(path);
            }
        }

        return paths;
    }

    private async Task<string?> ResolveArchivedPathAsync(StudyRecord study, InstanceRecord instance, CancellationToken cancellationToken)
    {
        var archived = _archiveService.ResolveInstanceFilePath(study, instance);
        if (string.IsNullOrEmpty(archived) || !File.Exists(archived))
        {
            return null;
        }

        if (!DicomArchiveHelper.IsCompressedArchivePath(archived))
        {
            return archived;
        }

        var cachePath = Path.Combine(
            Path.GetDirectoryName(archived)!,
            DecompressedFolderName,
            DicomArchiveHelper.ToLogicalDicomFileName(archived));
        // The cache is reused only if it was written at or after the archive copy; a newer copy
        // forces a fresh decompression.
        if (File.Exists(cachePath) && File.GetLastWriteTimeUtc(cachePath) >= File.GetLastWriteTimeUtc(archived))
        {
            return cachePath;
        }

        // A unique temporary name lets two concurrent resolutions of the same instance decompress
        // without writing into one file.
        var tempPath = $"{cachePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            await using (var source = DicomArchiveHelper.OpenArchiveReadStream(archived))
            await using (var target = File.Create(tempPath))
            {
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }

            // The cache file appears only after a complete copy, so readers never open a
            // half-written file; with overwrite, the last concurrent writer's file remains.
            File.Move(tempPath, cachePath, overwrite: true);
            _logger.LogInformation("已解压归档 DICOM 供读取: {Path}", cachePath);
            return cachePath;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the partial temporary file is removed and the cancellation still
            // reaches the caller.
            FileDeletionHelper.DeleteFileWithRetry(tempPath, 3);
            throw;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // InvalidDataException covers damaged gzip data; returning null makes the callers skip
            // this instance.
            FileDeletionHelper.DeleteFileWithRetry(tempPath, 3);
            _logger.LogWarning(ex, "解压归档 DICOM 失败，已跳过: {Path}", archived);
            return null;
        }
    }
}
