/*
 * Drops a repeat event for the same path, compared case-insensitively, when it arrives within 500
 * ms of the last accepted event for that path.
 */
using System.Collections.Concurrent;

namespace EZ_DicomWatch.Monitoring;

public sealed class WatchDirectoryEventDebouncer
{
    private readonly TimeSpan _debounceWindow;
    private readonly ConcurrentDictionary<string, DateTime> _recentEvents = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<WatchDirectoryEventDebouncer> _logger;

    public WatchDirectoryEventDebouncer(ILogger<WatchDirectoryEventDebouncer> logger)
    {
        _logger = logger;
        _debounceWindow = TimeSpan.FromMilliseconds(500);
    }

    public bool ShouldProcess(string filePath)
    {
        var now = DateTime.UtcNow;
        if (_recentEvents.TryGetValue(filePath, out var last) &&
            now - last < _debounceWindow)
        {
            _logger.LogTrace("忽略重复监控事件: {FilePath}", filePath);
            return false;
        }

        // Only accepted events refresh the timestamp. Events every 300 ms are accepted at 0, 600
        // and 1200 ms, and those at 300 and 900 ms are dropped.
        _recentEvents[filePath] = now;
        PruneOldEvents(now);
        return true;
    }

    private void PruneOldEvents(DateTime now)
    {
        // Pruning starts only when more than 5000 paths are held. It then removes entries older
        // than the window; ConcurrentDictionary allows removal while it is being enumerated.
        if (_recentEvents.Count <= 5000)
        {
            return;
        }

        foreach (var pair in _recentEvents)
        {
            if (now - pair.Value > _debounceWindow)
            {
                _recentEvents.TryRemove(pair.Key, out _);
            }
        }
    }
}
