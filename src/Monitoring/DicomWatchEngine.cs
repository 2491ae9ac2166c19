/*
 * Background loop that turns files in the watched directories into database records and scheduled
 * archives. After waiting for the ingest gate, it loads the directories, subscribes to watch and
 * settings events, and starts the watch coordinator. Watch events pass the DICOM path check and
 * the debouncer into the stability checker. Every 300 ms the loop runs either a requested baseline
 * or a due periodic scan, then ingests whatever the stability checker reports as stable. Ingestion
 * locks each file, inspects and parses files in parallel, batch-inserts the results, marks
 * non-DICOM files as processed, requeues files that are not ready, and schedules archiving for
 * each affected study. A settings change reloads the directories and requests a baseline, which
 * marks older files as processed without converting them.
 */
using System.IO;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Dicom;
using EZ_DicomWatch.Services;

namespace EZ_DicomWatch.Monitoring;

/// <summary>监控目录 → 稳定文件 → 解析 → 入库 → 安排归档；启动/清空/目录变更后只基线标记历史文件。</summary>
public sealed class DicomWatchEngine : BackgroundService
{
    /// <summary>
    /// Also used as the polling step while waiting for the ingest gate.
    /// </summary>
    private static readonly TimeSpan LoopInterval = TimeSpan.FromMilliseconds(300);

    // 文件修改时间取自内核的粗粒度时钟，起点后立即写入的文件可能早于会话起点几毫秒；留出余量，避免当作历史文件
    private static readonly TimeSpan TimestampTolerance = TimeSpan.FromMilliseconds(100);

    private readonly SettingsService _settingsService;
    private readonly EffectiveWatchDirectoryProvider _watchDirectoryProvider;
    private readonly SqliteDatabase _database;
    private readonly DicomMetadataExtractor _extractor;
    private readonly DicomWatchFileInspector _inspector;
    private readonly WatchDirectoryCoordinator _watchCoordinator;
    private readonly WatchDirectoryEventDebouncer _debouncer;
    private readonly FileStabilityChecker _stabilityChecker;
    private readonly WatchFileProcessingCoordinator _processingCoordinator;
    private readonly WatchEngineResetCoordinator _resetCoordinator;
    private readonly WatchIngestGate _ingestGate;
    private readonly StudyArchiveService _archiveService;
    private readonly ILogger<DicomWatchEngine> _logger;
    /// <summary>
    /// The array is swapped whole from the settings handler and read by the loop and scans, so
    /// volatile makes the latest array visible without locking.
    /// </summary>
    private volatile string[] _directories = Array.Empty<string>();

    public DicomWatchEngine(
        SettingsService settingsService,
        EffectiveWatchDirectoryProvider watchDirectoryProvider,
        SqliteDatabase database,
        DicomMetadataExtractor extractor,
        DicomWatchFileInspector inspector,
        WatchDirectoryCoordinator watchCoordinator,
        WatchDirectoryEventDebouncer debouncer,
        FileStabilityChecker stabilityChecker,
        WatchFileProcessingCoordinator processingCoordinator,
        WatchEngineResetCoordinator resetCoordinator,
        WatchIngestGate ingestGate,
        StudyArchiveService archiveService,
        ILogger<DicomWatchEngine> logger)
    {
        _settingsService = settingsService;
        _watchDirectoryProvider = watchDirectoryProvider;
        _database = database;
        _extractor = extractor;
        _inspector = inspector;
        _watchCoordinator = watchCoordinator;
        _debouncer = debouncer;
        _stabilityChecker = stabilityChecker;
        _processingCoordinator = processingCoordinator;
        _resetCoordinator = resetCoordinator;
        _ingestGate = ingestGate;
        _archiveService = archiveService;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!_ingestGate.IsReady)
            {
                await Task.Delay(LoopInterval, stoppingToken).ConfigureAwait(false);
            }

            _directories = await _watchDirectoryProvider.GetEffectiveWatchDirectoriesAsync(stoppingToken).ConfigureAwait(false);
            // Handlers are attached before Start, so events raised as soon as watching begins
            // still reach OnFileChanged.
            _watchCoordinator.FileChanged += OnFileChanged;
            _settingsService.SettingsChanged += OnSettingsChanged;
            _watchCoordinator.Start(_directories);

            // The first periodic scan runs one interval after start, not immediately.
            var nextScanUtc = NextPeriodicScanUtc();
            while (!stoppingToken.IsCancellationRequested)
            {
                IReadOnlyList<string> stable = Array.Empty<string>();
                try
                {
                    // A pending baseline takes this round. A periodic scan that is due runs on the
                    // next round, because nextScanUtc is left unchanged.
                    if (_ingestGate.TryConsumeBaselineRequest())
                    {
                        await BaselineAsync(stoppingToken).ConfigureAwait(false);
                    }
                    else if (DateTime.UtcNow >= nextScanUtc)
                    {
                        await PeriodicScanAsync(stoppingToken).ConfigureAwait(false);
                        nextScanUtc = NextPeriodicScanUtc();
                    }

                    // stable is declared outside the try so that the catch can requeue exactly the
                    // files this round took.
                    stable = _stabilityChecker.CollectStableFiles();
                    if (stable.Count > 0)
                    {
                        await IngestAsync(stable, stoppingToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "监控处理失败，将在下一轮重试");
                    // Requeued files get another chance next round. If the failure happened before
                    // CollectStableFiles, stable is empty and nothing is requeued.
                    foreach (var filePath in stable)
                    {
                        _stabilityChecker.NotifyChanged(filePath);
                    }
                }

                await Task.Delay(LoopInterval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Unsubscribes on every exit path, so no handler runs against a stopped engine.
            _settingsService.SettingsChanged -= OnSettingsChanged;
            _watchCoordinator.FileChanged -= OnFileChanged;
        }

        _logger.LogInformation("监控引擎已停止");
    }

    /// <summary>
    /// The interval is at least one minute, so a setting of 0 or less still scans once per minute.
    /// </summary>
    private DateTime NextPeriodicScanUtc()
        => DateTime.UtcNow.AddMinutes(Math.Max(1, _settingsService.GetEffectiveOptions().PeriodicScanMinutes));

    private void OnFileChanged(object? sender, string filePath)
    {
        // The debouncer filters repeated events for the same path before the stability checker
        // sees them.
        if (DicomFileValidator.IsLikelyDicomPath(filePath) && _debouncer.ShouldProcess(filePath))
        {
            _stabilityChecker.NotifyChanged(filePath);
        }
    }

    private void OnSettingsChanged(object? sender, EventArgs e)
    {
        try
        {
            _directories = _watchDirectoryProvider.GetEffectiveWatchDirectories();
            _watchCoordinator.Reload(_directories);
            // A baseline is requested so that files already present in newly added directories are
            // marked historical instead of converted.
            _ingestGate.RequestBaselineOnly();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "重新加载监控目录失败");
        }
    }

    /// <summary>会话起点之前的文件只标记为已处理（历史不转换），之后的交给稳定性检查。</summary>
    private async Task BaselineAsync(CancellationToken cancellationToken)
    {
        // The scan lock keeps this pass and a periodic scan from interleaving.
        using var scanLock = await _processingCoordinator.AcquireScanLockAsync(cancellationToken).ConfigureAwait(false);
        // Files written before the gate's epoch minus the tolerance count as historical.
        var epochUtc = new DateTime(_ingestGate.EpochTicks, DateTimeKind.Utc) - TimestampTolerance;
        var historical = new List<(string FilePath, long FileSize, DateTime LastModifiedUtc)>();
        var recent = 0;
        foreach (var filePath in await FindUnprocessedFilesAsync(cancellationToken).ConfigureAwait(false))
        {
            var info = new FileInfo(filePath);
            if (!info.Exists)
            {
                // Files that disappeared after the directory scan are skipped.
                continue;
            }

            if (info.LastWriteTimeUtc < epochUtc)
            {
                historical.Add((filePath, info.Length, info.LastWriteTimeUtc));
            }
            else
            {
                _stabilityChecker.NotifyChanged(filePath);
                recent++;
            }
        }

        // Historical files are recorded with their size and write time, so they are skipped later
        // unless the file on disk no longer matches.
        await _database.MarkFilesProcessedBatchAsync(historical, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("基线完成：已标记历史文件 {Historical} 个（不转换），待处理新增文件 {Recent} 个", historical.Count, recent);
    }

    /// <summary>定时扫描：补上监控事件遗漏的未处理文件。</summary>
    private async Task PeriodicScanAsync(CancellationToken cancellationToken)
    {
        using var scanLock = await _processingCoordinator.AcquireScanLockAsync(cancellationToken).ConfigureAwait(false);
        var found = 0;
        // Unlike BaselineAsync, every unprocessed file is queued here regardless of age.
        foreach (var filePath in await FindUnprocessedFilesAsync(cancellationToken).ConfigureAwait(false))
        {
            _stabilityChecker.NotifyChanged(filePath);
            found++;
        }

        if (found > 0)
        {
            _logger.LogInformation("定时扫描发现未处理文件 {Count} 个", found);
        }
    }

    private async Task<List<string>> FindUnprocessedFilesAsync(CancellationToken cancellationToken)
    {
        var files = await _database.ScanExistingDicomFilesAsync(_directories, cancellationToken).ConfigureAwait(false);
        var processed = await _database.GetProcessedFilePathSetAsync(cancellationToken).ConfigureAwait(false);
        // Files the stability checker already tracks are left out, so rescans do not reset their
        // pending state. Here only the path decides whether a file counts as processed.
        return files.Where(f => !processed.Contains(f) && !_stabilityChecker.IsPending(f)).ToList();
    }

    private async Task IngestAsync(IReadOnlyList<string> stableFiles, CancellationToken cancellationToken)
    {
        // The ingest scope from the reset coordinator is held for the whole batch, including
        // database writes and archive scheduling.
        using var ingestScope = await _resetCoordinator.EnterIngestAsync(cancellationToken).ConfigureAwait(false);
        var fileLocks = new List<IDisposable>();
        try
        {
            var candidates = new List<(string FilePath, long FileSize, DateTime LastModifiedUtc)>();
            // Taking the file locks in one sorted, de-duplicated order means two callers locking
            // overlapping sets cannot each hold a lock the other is waiting for.
            foreach (var filePath in stableFiles.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase))
            {
                // Each lock is taken before the processed check and held until the finally block,
                // even for files that are skipped.
                fileLocks.Add(await _processingCoordinator.AcquireFileLockAsync(filePath, cancellationToken).ConfigureAwait(false));
                var info = new FileInfo(filePath);
                // The processed check compares path, length and write time, so a file whose length
                // or write time no longer matches its processed record becomes a candidate again.
                if (info.Exists
                    && !await _database.IsFileProcessedAsync(filePath, info.Length, info.LastWriteTimeUtc, cancellationToken).ConfigureAwait(false))
                {
                    candidates.Add((filePath, info.Length, info.LastWriteTimeUtc));
                }
            }

            // The arrays are indexed by candidate position, so parallel workers each write only
            // their own slot and the sequential pass below keeps the candidate order.
            var inspections = new WatchFileInspection[candidates.Count];
            var parsed = new DicomMetadata?[candidates.Count];
            // Parallelism is at least 1, even if the setting is 0 or negative.
            var parallelism = Math.Max(1, _settingsService.GetEffectiveOptions().IngestParallelism);
            await Parallel.ForEachAsync(
                Enumerable.Range(0, candidates.Count),
                new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = cancellationToken },
                async (i, token) =>
                {
                    inspections[i] = await _inspector.InspectAsync(candidates[i].FilePath, token).ConfigureAwait(false);
                    // A file that is not ready is left unparsed, and the sequential pass decides
                    // what happens to it from its readiness.
                    if (inspections[i].Readiness != WatchFileReadiness.Ready)
                    {
                        return;
                    }

                    try
                    {
                        parsed[i] = await _extractor.ExtractAsync(candidates[i].FilePath, token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A failed parse leaves parsed[i] null with readiness Ready, so the loop
                        // below requeues the file.
                        _logger.LogDebug(ex, "读取 DICOM 失败，稍后重试: {FilePath}", candidates[i].FilePath);
                    }
                }).ConfigureAwait(false);

            var items = new List<(StudyRecord Study, SeriesRecord Series, InstanceRecord Instance, string FilePath, long FileSize, DateTime LastModifiedUtc)>();
            var notDicom = new List<(string FilePath, long FileSize, DateTime LastModifiedUtc)>();
            // One timestamp is shared by every study record in this batch.
            var now = DateTime.UtcNow;
            for (var i = 0; i < candidates.Count; i++)
            {
                var (filePath, fileSize, lastModifiedUtc) = candidates[i];
                var metadata = parsed[i];
                if (metadata != null)
                {
                    items.Add((
                        new StudyRecord
                        {
                            StudyInstanceUid = metadata.StudyInstanceUid,
                            PatientId = metadata.PatientId,
                            PatientName = metadata.PatientName,
                            StudyDate = metadata.StudyDate,
                            Modality = metadata.Modality,
                            CreatedAtUtc = now,
                            UpdatedAtUtc = now
                        },
                        new SeriesRecord
                        {
                            SeriesInstanceUid = metadata.SeriesInstanceUid,
                            StudyInstanceUid = metadata.StudyInstanceUid,
                            Modality = metadata.Modality
                        },
                        new InstanceRecord
                        {
                            SopInstanceUid = metadata.SopInstanceUid,
                            SeriesInstanceUid = metadata.SeriesInstanceUid,
                            StudyInstanceUid = metadata.StudyInstanceUid,
                            FilePath = filePath,
                            ImagePositionPatient = metadata.ImagePositionPatient,
                            ImageOrientationPatient = metadata.ImageOrientationPatient,
                            PixelSpacing = metadata.PixelSpacing,
                            Rows = metadata.Rows,
                            Columns = metadata.Columns,
                            BitsAllocated = metadata.BitsAllocated,
                            InstanceNumber = metadata.InstanceNumber,
                            SliceLocation = metadata.SliceLocation
                        },
                        filePath, fileSize, lastModifiedUtc));
                }
                else if (inspections[i].Readiness == WatchFileReadiness.NotDicom)
                {
                    _logger.LogWarning("{Message}，已标记跳过: {FilePath}", inspections[i].Message, filePath);
                    notDicom.Add(candidates[i]);
                }
                else if (inspections[i].Readiness != WatchFileReadiness.Missing)
                {
                    _logger.LogDebug("{Message}，稍后重试: {FilePath}", inspections[i].Message, filePath);
                    _stabilityChecker.NotifyChanged(filePath);
                }
            }

            // Runs even when nothing was parsed, so non-DICOM files are recorded in every batch.
            await _database.MarkFilesProcessedBatchAsync(notDicom, cancellationToken).ConfigureAwait(false);
            if (items.Count == 0)
            {
                return;
            }

            await _database.IngestDicomInstancesBatchAsync(items, cancellationToken).ConfigureAwait(false);
            // Archiving is scheduled once per distinct study in the batch, not once per file.
            var studies = items.Select(item => item.Study.StudyInstanceUid).Distinct(StringComparer.Ordinal).ToList();
            _logger.LogInformation("已入库 DICOM 文件 {Count} 个，涉及检查 {StudyCount} 个", items.Count, studies.Count);
            foreach (var studyUid in studies)
            {
                _archiveService.ScheduleArchive(studyUid);
            }
        }
        finally
        {
            // Locks are released only after the database writes and archive scheduling have
            // finished or failed.
            foreach (var fileLock in fileLocks)
            {
                fileLock.Dispose();
            }
        }
    }
}
