/*
 * Holds the session start time and the flags that decide when watching is ready and when a
 * baseline pass is owed. Startup, or clearing the list, sets the epoch to now, marks the gate
 * ready and requests a baseline. RequestBaselineOnly asks again only once the gate is ready.
 * TryConsumeBaselineRequest hands each request to exactly one caller. All state is read and
 * written under one lock, and the logs state that historical files are not converted.
 */
using EZ_DicomWatch.Data;
namespace EZ_DicomWatch.Monitoring;

public sealed class WatchIngestGate
{
    private readonly object _sync = new();
    private readonly ILogger<WatchIngestGate> _logger;
    /// <summary>
    /// Holds the construction time until a startup or clear resets it.
    /// </summary>
    private long _epochTicks = DateTime.UtcNow.Ticks;
    private bool _ready;
    private bool _baselinePending;

    public WatchIngestGate(ILogger<WatchIngestGate> logger)
    {
        _logger = logger;
    }

    public bool IsReady
    {
        get
        {
            lock (_sync)
            {
                return _ready;
            }
        }
    }

    public long EpochTicks
    {
        get
        {
            lock (_sync)
            {
                return _epochTicks;
            }
        }
    }

    public Task CompleteStartupAsync(
        SqliteDatabase database,
        IReadOnlyList<string> watchDirectories,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ResetEpochAndRequestBaseline(watchDirectories.Count, "启动");
        return Task.CompletedTask;
    }

    public void ResetAfterClear()
    {
        ResetEpochAndRequestBaseline(-1, "清空清单");
    }

    public void RequestBaselineOnly()
    {
        lock (_sync)
        {
            // Before startup completes, the request is ignored; startup will request a baseline
            // itself.
            if (!_ready)
            {
                return;
            }

            _baselinePending = true;
        }

        _logger.LogInformation("监控目录已变更：将重新基线标记历史文件（不转换）");
    }

    public bool TryConsumeBaselineRequest()
    {
        lock (_sync)
        {
            if (!_baselinePending)
            {
                return false;
            }

            // The flag is cleared under the lock, so two concurrent callers cannot both receive
            // true for one request.
            _baselinePending = false;
            return true;
        }
    }

    private void ResetEpochAndRequestBaseline(int watchDirectoryCount, string reason)
    {
        var now = DateTime.UtcNow;
        lock (_sync)
        {
            _epochTicks = now.Ticks;
            _ready = true;
            _baselinePending = true;
        }

        // The -1 passed by ResetAfterClear selects the message without a directory count.
        if (watchDirectoryCount >= 0)
        {
            _logger.LogInformation(
                "{Reason}：监控已就绪，目录数={Count}，会话起点={Epoch:o}；历史不转换，仅处理之后新增 DICOM",
                reason, watchDirectoryCount, now);
        }
        else
        {
            _logger.LogInformation(
                "{Reason}：会话起点={Epoch:o}；历史不转换，仅处理之后新增 DICOM",
                reason, now);
        }
    }
}
