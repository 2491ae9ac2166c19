using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Dicom;
using EZ_DicomWatch.Monitoring;
using EZ_DicomWatch.Notifications;

namespace EZ_DicomWatch.Services;

public sealed class StudyArchiveService
{
    private readonly SettingsService _settingsService;
    private readonly SqliteDatabase _database;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly WebSocketNotificationService _notifications;
    private readonly DicomWatchFileInspector _inspector;
    private readonly EffectiveWatchDirectoryProvider _watchDirectoryProvider;
    private readonly ILogger<StudyArchiveService> _logger;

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

    public bool UsesVolumeBinaryArchive => throw new NotImplementedException();

    public static string GetStudyArchiveDirectory(string archiveRoot, StudyRecord study)
    {
        throw new NotImplementedException();
    }

    /// <summary>监控引擎入库某 Study 的新文件后调用；ArchiveDebounceSeconds 内无新文件即归档并通知。</summary>
    public void ScheduleArchive(string studyInstanceUid)
    {
    }

    public string? ResolveInstanceFilePath(StudyRecord study, InstanceRecord instance)
    {
        throw new NotImplementedException();
    }

    public Task<StudyFileManifest?> BuildStudyFileManifestAsync(string studyInstanceUid, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }

    public DirectoryManifest BuildDirectoryManifest()
    {
        throw new NotImplementedException();
    }

    public Task<CbctVolumePreprocessor.VolumeMetadata?> TryGetArchivedVolumeMetadataAsync(StudyRecord study, int? downsampleFactor, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }
}
