using System.IO;
using System.IO.Compression;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;

namespace EZ_DicomWatch.Services;

public sealed class DicomPackageService
{
    private readonly SqliteDatabase _database;
    private readonly StudyArchiveService _archiveService;

    public DicomPackageService(SqliteDatabase database, StudyArchiveService archiveService)
    {
        _database = database;
        _archiveService = archiveService;
    }

    /// <summary>把 Study 的 DICOM 逐个写入 ZIP（异步写出响应流）；gz 归档副本解压后以 .dcm 逻辑名写入。</summary>
    public async Task<bool> WriteStudyZipAsync(string studyInstanceUid, Stream output, string compression, CancellationToken cancellationToken = default)
    {
        var study = await _database.GetStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        if (study is null)
        {
            return false;
        }

        var instances = await _database.GetInstancesByStudyAsync(studyInstanceUid, cancellationToken).ConfigureAwait(false);
        var files = instances
            .Select(instance => (Instance: instance, Path: _archiveService.ResolveInstanceFilePath(study, instance)))
            .Where(f => f.Path != null)
            .ToList();
        if (files.Count == 0)
        {
            return false;
        }

        var level = compression.Equals("deflate", StringComparison.OrdinalIgnoreCase)
            ? CompressionLevel.Optimal
            : CompressionLevel.NoCompression;
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var zip = await ZipArchive.CreateAsync(output, ZipArchiveMode.Create, leaveOpen: true, entryNameEncoding: null, cancellationToken).ConfigureAwait(false);
        foreach (var (instance, path) in files)
        {
            var entry = zip.CreateEntry(StudyArchiveService.GetPackageEntryName(path!, instance, usedNames), level);
            await using var entryStream = await entry.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using var source = DicomArchiveHelper.OpenArchiveReadStream(path!);
            await source.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>无 Study 记录的实例：归档副本或原始文件中可读的那个。</summary>
    public Task<string?> ResolveDicomFilePathAsync(InstanceRecord instance, CancellationToken cancellationToken = default)
    {
        var study = new StudyRecord { StudyInstanceUid = instance.StudyInstanceUid };
        return Task.FromResult(_archiveService.ResolveInstanceFilePath(study, instance));
    }
}
