/*
 * Tracks files that were reported as changed and releases each one only after its size has stayed
 * the same for the configured duration. Callers report changes through NotifyChanged, then poll
 * CollectStableFiles. That method returns, and forgets, every file whose length still matches the
 * recorded one and whose last recorded change is old enough. A change in length restarts the wait.
 * Every access to the pending map goes through one lock, and paths compare case-insensitively.
 */
using System.IO;

namespace EZ_DicomWatch.Monitoring;

public sealed class FileStabilityChecker
{
    private readonly TimeSpan _stableDuration;
    private readonly Dictionary<string, (long Length, DateTime LastWrite)> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public FileStabilityChecker(TimeSpan stableDuration)
    {
        _stableDuration = stableDuration;
    }

    public TimeSpan StableDuration => _stableDuration;

    public void NotifyChanged(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return;
        }

        var info = new FileInfo(filePath);
        lock (_sync)
        {
            // Records when the change was seen, not the file's own write time, so the wait counts
            // from the latest notification.
            _pending[filePath] = (info.Length, DateTime.UtcNow);
        }
    }

    public bool IsRecentlyModified(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        var info = new FileInfo(filePath);
        // Uses the file system's last write time instead. With a 5 s duration, a file written 3 s
        // ago counts as recent.
        return DateTime.UtcNow - info.LastWriteTimeUtc < _stableDuration;
    }

    public bool IsPending(string filePath)
    {
        lock (_sync)
        {
            return _pending.ContainsKey(filePath);
        }
    }

    public IReadOnlyList<string> CollectStableFiles()
    {
        var stable = new List<string>();
        var now = DateTime.UtcNow;

        lock (_sync)
        {
            // Copies the keys first, so entries can be removed or replaced while looping.
            foreach (var filePath in _pending.Keys.ToList())
            {
                if (!File.Exists(filePath))
                {
                    _pending.Remove(filePath);
                    continue;
                }

                var info = new FileInfo(filePath);
                var entry = _pending[filePath];

                // A file recorded at 100 bytes that is now 200 bytes is stored again at 200 with
                // the current time, which restarts its wait.
                if (info.Length != entry.Length)
                {
                    _pending[filePath] = (info.Length, DateTime.UtcNow);
                    continue;
                }

                if (now - entry.LastWrite < _stableDuration)
                {
                    continue;
                }

                stable.Add(filePath);
                _pending.Remove(filePath);
            }
        }

        return stable;
    }

    public int PendingCount
    {
        get
        {
            lock (_sync)
            {
                return _pending.Count;
            }
        }
    }
}
