/*
 * Decides whether a file in a watched folder can be ingested as DICOM. The checks run in a fixed
 * order: the file exists; the stability checker reports it neither pending nor recently modified;
 * it parses with large tags skipped; it still exists with the same length after the parse; and it
 * has study, series and instance UIDs. The first failing check chooses the readiness value and
 * message that are returned, so only a file that passes every check is Ready. The async wrapper
 * runs the synchronous checks on the thread pool.
 */
using System.IO;
using FellowOakDicom;

namespace EZ_DicomWatch.Monitoring;

public enum WatchFileReadiness
{
    Ready,
    UnstableCheckpointRequired,
    UnstableWaitingForStability,
    UnstableSizeChanged,
    Missing,
    NotDicom,
    Unreadable
}

public sealed class WatchFileInspection
{
    public WatchFileReadiness Readiness { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>判断监控目录中的文件是否已写完并可作为 DICOM 入库。</summary>
public sealed class DicomWatchFileInspector
{
    private readonly FileStabilityChecker _stabilityChecker;

    public DicomWatchFileInspector(FileStabilityChecker stabilityChecker)
    {
        _stabilityChecker = stabilityChecker;
    }

    /// <summary>
    /// The token only stops the work from being scheduled; once Inspect has started, it runs to
    /// completion.
    /// </summary>
    public Task<WatchFileInspection> InspectAsync(string filePath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Inspect(filePath), cancellationToken);
    }

    private WatchFileInspection Inspect(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return Result(WatchFileReadiness.Missing, "文件不存在");
        }

        if (_stabilityChecker.IsPending(filePath))
        {
            return Result(WatchFileReadiness.UnstableWaitingForStability,
                $"等待文件稳定（{_stabilityChecker.StableDuration.TotalSeconds:0} 秒无变化）");
        }

        if (_stabilityChecker.IsRecentlyModified(filePath))
        {
            return Result(WatchFileReadiness.UnstableCheckpointRequired, "文件刚被修改，需稍后再次检查");
        }

        // The length is captured before parsing, so a writer still appending during the read is
        // reported as a size change rather than as a parse error on a truncated file.
        var lengthBefore = new FileInfo(filePath).Length;
        DicomDataset? ds = null;
        Exception? error = null;
        try
        {
            ds = DicomFile.Open(filePath, FileReadOption.SkipLargeTags).Dataset;
        }
        catch (Exception ex)
        {
            error = ex;
        }

        if (!File.Exists(filePath))
        {
            return Result(WatchFileReadiness.Missing, "文件不存在");
        }

        if (new FileInfo(filePath).Length != lengthBefore)
        {
            return Result(WatchFileReadiness.UnstableSizeChanged, "读取期间文件大小发生变化，可能仍在写入");
        }

        if (ds == null)
        {
            // A DicomFileException whose cause is not an I/O error means the content itself was
            // rejected, which gives NotDicom. I/O causes, and any other exception, give
            // Unreadable, which a later retry may clear.
            return error is DicomFileException { InnerException: not IOException }
                ? Result(WatchFileReadiness.NotDicom, $"不是有效的 DICOM 文件：{error.Message}")
                : Result(WatchFileReadiness.Unreadable, $"无法读取文件：{error?.Message}");
        }

        // A UID that is absent, or present but whitespace-only, counts as missing. For example, a
        // dataset without SeriesInstanceUID yields a NotDicom message that lists that tag's
        // keyword.
        var missing = new[] { DicomTag.StudyInstanceUID, DicomTag.SeriesInstanceUID, DicomTag.SOPInstanceUID }
            .Where(tag => !ds.TryGetString(tag, out var value) || string.IsNullOrWhiteSpace(value))
            .Select(tag => tag.DictionaryEntry.Keyword)
            .ToArray();
        return missing.Length > 0
            ? Result(WatchFileReadiness.NotDicom, $"缺少必需的 UID：{string.Join("、", missing)}")
            : Result(WatchFileReadiness.Ready, "就绪");
    }

    private static WatchFileInspection Result(WatchFileReadiness readiness, string message)
        => new() { Readiness = readiness, Message = message };
}
