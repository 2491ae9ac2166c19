using System.IO;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Monitoring;

namespace EZ_DicomWatch.Services;

public sealed class DataResetService
{
    private readonly SqliteDatabase _database;
    private readonly SettingsService _settingsService;
    private readonly WatchEngineResetCoordinator _resetCoordinator;
    private readonly WatchFileProcessingCoordinator _processingCoordinator;
    private readonly WatchIngestGate _ingestGate;
    private readonly ILogger<DataResetService> _logger;

    public DataResetService(
        SqliteDatabase database,
        SettingsService settingsService,
        WatchEngineResetCoordinator resetCoordinator,
        WatchFileProcessingCoordinator processingCoordinator,
        WatchIngestGate ingestGate,
        ILogger<DataResetService> logger)
    {
        _database = database;
        _settingsService = settingsService;
        _resetCoordinator = resetCoordinator;
        _processingCoordinator = processingCoordinator;
        _ingestGate = ingestGate;
        _logger = logger;
    }

    /// <summary>清空数据库记录、归档与照片文件；监控目录不动，之后新增的文件重新入库。</summary>
    public async Task<DataResetResult> ResetAllAsync(CancellationToken cancellationToken = default)
    {
        using var _ = await _resetCoordinator.BeginResetAsync(cancellationToken).ConfigureAwait(false);
        var archiveDirectory = _settingsService.ResolveArchiveDirectory();
        var deletedRows = await _database.ClearAllDataAsync(cancellationToken).ConfigureAwait(false);
        var deletedArchiveFiles = DeleteAllFiles(archiveDirectory);
        var deletedPhotoFiles = DeleteAllFiles(_settingsService.ResolvePhotoExportDirectory());
        _processingCoordinator.ClearStudyNotifications();
        _ingestGate.ResetAfterClear();

        _logger.LogInformation(
            "已清空清单: 数据库记录 {Rows} 条，归档文件 {ArchiveFiles} 个，照片 {PhotoFiles} 个",
            deletedRows, deletedArchiveFiles, deletedPhotoFiles);

        return new DataResetResult
        {
            DatabasePath = _settingsService.ResolveDatabasePath(),
            ArchiveDirectory = archiveDirectory,
            DeletedDatabaseRows = deletedRows,
            DeletedArchiveFiles = deletedArchiveFiles,
            DeletedPhotoFiles = deletedPhotoFiles
        };
    }

    private int DeleteAllFiles(string root)
    {
        if (!Directory.Exists(root))
        {
            return 0;
        }

        var deleted = 0;
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).ToList())
        {
            if (FileDeletionHelper.DeleteFileWithRetry(file, 8))
            {
                deleted++;
            }
            else
            {
                _logger.LogWarning("清空时无法删除文件: {Path}", file);
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "清空时无法删除目录: {Path}", directory);
            }
        }

        return deleted;
    }
}

public sealed class DataResetResult
{
    public string DatabasePath { get; init; } = string.Empty;
    public string ArchiveDirectory { get; init; } = string.Empty;
    public int DeletedDatabaseRows { get; init; }
    public int DeletedArchiveFiles { get; init; }
    public int DeletedPhotoFiles { get; init; }
}
