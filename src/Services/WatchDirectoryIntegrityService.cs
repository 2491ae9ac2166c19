/*
 * Builds a health report for the watch directories. For each directory it counts DICOM-like files,
 * records how the file inspector classifies each one, lists which subfolders hold them, and notes
 * problems. It then compares the total file count with the sum of instance counts stored in the
 * database to estimate duplicate copies. InspectWatchDirectoriesAsync inspects each effective
 * directory in turn, adds each result to the totals, pages through every study record, and
 * attaches the stability checker's state and a fixed policy text. Each directory is enumerated
 * several times: once per subfolder, once for the root, and once for the full inspection walk.
 */
using System.IO;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Dicom;
using EZ_DicomWatch.Monitoring;

namespace EZ_DicomWatch.Services;

/// <summary>监控目录完整性与重复拷贝排查。</summary>
public sealed class WatchDirectoryIntegrityService
{
    // 递归统计时跳过无权访问的子目录，不让整个报告失败
    private static readonly EnumerationOptions RecursiveOptions = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };

    private readonly SettingsService _settingsService;
    private readonly EffectiveWatchDirectoryProvider _watchDirectoryProvider;
    private readonly SqliteDatabase _database;
    private readonly DicomWatchFileInspector _inspector;
    private readonly FileStabilityChecker _stabilityChecker;

    public WatchDirectoryIntegrityService(
        SettingsService settingsService,
        EffectiveWatchDirectoryProvider watchDirectoryProvider,
        SqliteDatabase database,
        DicomWatchFileInspector inspector,
        FileStabilityChecker stabilityChecker)
    {
        _settingsService = settingsService;
        _watchDirectoryProvider = watchDirectoryProvider;
        _database = database;
        _inspector = inspector;
        _stabilityChecker = stabilityChecker;
    }

    public async Task<WatchDirectoryIntegrityReport> InspectWatchDirectoriesAsync(
        CancellationToken cancellationToken = default)
    {
        // Directories are inspected one after another, not in parallel.
        var directories = await _watchDirectoryProvider.GetEffectiveWatchDirectoriesAsync(cancellationToken)
            .ConfigureAwait(false);
        var entries = new List<WatchDirectoryIntegrityEntry>();
        var totals = new WatchDirectoryIntegrityTotals();

        foreach (var directory in directories)
        {
            var entry = await InspectDirectoryAsync(directory, cancellationToken).ConfigureAwait(false);
            entries.Add(entry);
            totals.Add(entry);
        }

        var uniqueInstances = 0;
        PagedResult<StudyRecord> studyPage;
        var page = 1;
        // Pages of 1000 are read until a short page comes back. For example, 2350 studies give
        // pages of 1000, 1000 and 350; exactly 2000 needs a third, empty page to stop.
        do
        {
            // 逐页累计全部 Study，不止第一页
            studyPage = await _database.QueryStudiesAsync(
                new StudyQueryFilter { Page = page++, PageSize = 1000 },
                cancellationToken).ConfigureAwait(false);
            foreach (var st in studyPage.Items)
            {
                uniqueInstances += st.InstanceCount;
            }
        }
        while (studyPage.Items.Count == studyPage.PageSize); // 不满一页即为最后一页

        // The total study count is taken from the last page fetched.
        totals.UniqueStudyCount = studyPage.TotalCount;
        totals.UniqueInstanceCount = uniqueInstances;
        // Example: 600 DICOM-like files against 400 stored instances gives 200. The file count
        // includes pending and invalid files, and the result is clamped at 0 when the database
        // holds more instances than the folders.
        totals.EstimatedDuplicateFiles = Math.Max(0, totals.DicomLikeFiles - uniqueInstances);

        var duplicateWarning = totals.EstimatedDuplicateFiles > 0
            ? $"监控目录共 {totals.DicomLikeFiles} 个 DICOM 文件，但数据库仅 {uniqueInstances} 个唯一切片，" +
              $"约 {totals.EstimatedDuplicateFiles} 个为重复副本。复制其中任意一个不会增加归档文件数。"
            : null;

        // The int cast truncates, so a 2.9-second stability window reports 2.
        return new WatchDirectoryIntegrityReport
        {
            GeneratedAtUtc = DateTime.UtcNow,
            StabilitySeconds = (int)_stabilityChecker.StableDuration.TotalSeconds,
            PendingStableCount = _stabilityChecker.PendingCount,
            ArchiveCopyPolicy = "单文件变更只处理该文件；相同 SOP 已归档则跳过重复拷贝；清空后重扫会处理目录内全部未标记文件",
            DuplicateWarning = duplicateWarning,
            Directories = entries,
            Totals = totals
        };
    }

    private async Task<WatchDirectoryIntegrityEntry> InspectDirectoryAsync(
        string directory,
        CancellationToken cancellationToken)
    {
        var entry = new WatchDirectoryIntegrityEntry
        {
            Path = directory,
            Exists = Directory.Exists(directory)
        };

        // A missing directory returns with zero counts but still adds to DirectoryCount in the
        // totals.
        if (!entry.Exists)
        {
            entry.Issues.Add("监控目录不存在");
            return entry;
        }

        // 统计每个子目录的 DICOM 文件数，识别 dicom、dicom-1 这类重复同级目录
        foreach (var subDir in Directory.EnumerateDirectories(directory))
        {
            // RecursiveOptions sets AttributesToSkip to 0, so hidden and system files are counted
            // too, which EnumerationOptions skips by default.
            var subCount = Directory.EnumerateFiles(subDir, "*.*", RecursiveOptions)
                .Count(DicomFileValidator.IsLikelyDicomPath);
            if (subCount > 0)
            {
                entry.SubFolders.Add(new WatchSubFolderStats
                {
                    Name = Path.GetFileName(subDir),
                    Path = subDir,
                    DicomLikeFiles = subCount
                });
            }
        }

        // Files directly in the watch root get their own pseudo-subfolder entry so they take part
        // in the duplicate check.
        var rootDicom = Directory.EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly)
            .Count(DicomFileValidator.IsLikelyDicomPath);
        if (rootDicom > 0)
        {
            entry.SubFolders.Add(new WatchSubFolderStats
            {
                Name = "(根目录)",
                Path = directory,
                DicomLikeFiles = rootDicom
            });
        }

        // Warns only when at least two locations each hold 32 or more files. For example, dicom
        // with 300 and dicom-1 with 300 warns, but dicom with 300 plus 5 root files does not.
        if (entry.SubFolders.Count > 1
            && entry.SubFolders.Count(f => f.DicomLikeFiles >= 32) >= 2)
        {
            entry.Issues.Add(
                $"检测到 {entry.SubFolders.Count} 个位置均含大量 DICOM（如 dicom、dicom-1），" +
                "极可能是同一 Study 的重复拷贝，建议只保留一份");
        }

        // This full recursive walk sets the directory's own counts, covering root and subfolder
        // files alike. Each file is inspected sequentially.
        foreach (var filePath in Directory.EnumerateFiles(directory, "*.*", RecursiveOptions))
        {
            if (!DicomFileValidator.IsLikelyDicomPath(filePath))
            {
                continue;
            }

            entry.DicomLikeFiles++;
            var inspection = await _inspector.InspectAsync(filePath, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Ready files count as ready and the three unstable states count as pending. Any other
            // readiness counts as invalid, and only the first five invalid files keep a sample
            // message.
            switch (inspection.Readiness)
            {
                case WatchFileReadiness.Ready:
                    entry.ReadyFiles++;
                    break;
                case WatchFileReadiness.UnstableCheckpointRequired:
                case WatchFileReadiness.UnstableWaitingForStability:
                case WatchFileReadiness.UnstableSizeChanged:
                    entry.PendingFiles++;
                    break;
                default:
                    entry.InvalidFiles++;
                    if (entry.SampleIssues.Count < 5)
                    {
                        entry.SampleIssues.Add($"{Path.GetFileName(filePath)}: {inspection.Message}");
                    }

                    break;
            }
        }

        // Reached only for an existing directory, so this is distinct from the "does not exist"
        // issue above.
        if (entry.DicomLikeFiles == 0)
        {
            entry.Issues.Add("目录中未发现 DICOM 文件");
        }

        return entry;
    }
}

/// <summary>
/// Returned by InspectWatchDirectoriesAsync. DuplicateWarning is null when no duplicates are
/// estimated.
/// </summary>
public sealed class WatchDirectoryIntegrityReport
{
    public IReadOnlyList<WatchDirectoryIntegrityEntry> Directories { get; init; } = Array.Empty<WatchDirectoryIntegrityEntry>();

    public WatchDirectoryIntegrityTotals Totals { get; init; } = new();

    public DateTime GeneratedAtUtc { get; init; }

    public int StabilitySeconds { get; init; }

    public int PendingStableCount { get; init; }

    public string ArchiveCopyPolicy { get; init; } = string.Empty;

    public string? DuplicateWarning { get; init; }
}

/// <summary>
/// The counts are mutable so InspectDirectoryAsync can increment them while walking files.
/// </summary>
public sealed class WatchDirectoryIntegrityEntry
{
    public string Path { get; init; } = string.Empty;
    public bool Exists { get; init; }
    public int DicomLikeFiles { get; set; }
    public int ReadyFiles { get; set; }
    public int PendingFiles { get; set; }
    public int InvalidFiles { get; set; }
    public List<WatchSubFolderStats> SubFolders { get; } = new();
    public List<string> Issues { get; } = new();
    public List<string> SampleIssues { get; } = new();
}

/// <summary>
/// The three unique and duplicate figures are filled in by InspectWatchDirectoriesAsync, not by
/// Add.
/// </summary>
public sealed class WatchDirectoryIntegrityTotals
{
    public int DirectoryCount { get; set; }
    public int DicomLikeFiles { get; set; }
    public int ReadyFiles { get; set; }
    public int PendingFiles { get; set; }
    public int InvalidFiles { get; set; }
    public int UniqueStudyCount { get; set; }
    public int UniqueInstanceCount { get; set; }
    public int EstimatedDuplicateFiles { get; set; }

    /// <summary>
    /// Adds the per-directory file counts; each call counts one more directory, including
    /// directories that do not exist.
    /// </summary>
    public void Add(WatchDirectoryIntegrityEntry entry)
    {
        DirectoryCount++;
        DicomLikeFiles += entry.DicomLikeFiles;
        ReadyFiles += entry.ReadyFiles;
        PendingFiles += entry.PendingFiles;
        InvalidFiles += entry.InvalidFiles;
    }
}

/// <summary>
/// Only subfolders with at least one DICOM-like file, plus the root pseudo-entry, get one of these.
/// </summary>
public sealed class WatchSubFolderStats
{
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public int DicomLikeFiles { get; init; }
}
