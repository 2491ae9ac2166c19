/*
 * Provides async locks and a notification record. There is one global scan lock and one lock per
 * file path, compared case-insensitively, and each is handed out as a handle whose Dispose
 * releases it. The coordinator also keeps a set of study UIDs that have already been notified.
 */
using System.Collections.Concurrent;

namespace EZ_DicomWatch.Monitoring;

public sealed class WatchFileProcessingCoordinator
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _scanLock = new(1, 1);
    private readonly ConcurrentDictionary<string, byte> _notifiedStudies = new(StringComparer.Ordinal);

    public async Task<IDisposable> AcquireScanLockAsync(CancellationToken cancellationToken = default)
    {
        await _scanLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(_scanLock);
    }

    public async Task<IDisposable> AcquireFileLockAsync(string filePath, CancellationToken cancellationToken = default)
    {
        while (true)
        {
            var fileLock = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
            await fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            // If the dictionary no longer holds this semaphore after the wait, the previous holder
            // removed it when releasing. Looping again ensures that all current callers for a path
            // share one semaphore.
            if (_fileLocks.TryGetValue(filePath, out var current) && current == fileLock)
            {
                // 释放时移出字典，路径锁不会随处理过的文件数无限增长
                return new Releaser(fileLock, () => _fileLocks.TryRemove(KeyValuePair.Create(filePath, fileLock)));
            }

            fileLock.Release(); // 该锁已被上一持有者移除，换用新锁
        }
    }

    public bool TryMarkStudyNotified(string studyInstanceUid)
    {
        // Returns true only for the first call with a given UID until ClearStudyNotifications
        // runs.
        return _notifiedStudies.TryAdd(studyInstanceUid, 0);
    }

    public void ClearStudyNotifications()
    {
        _notifiedStudies.Clear();
    }

    private sealed class Releaser : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;
        private readonly Action? _onRelease;

        public Releaser(SemaphoreSlim semaphore, Action? onRelease = null)
        {
            _semaphore = semaphore;
            _onRelease = onRelease;
        }

        public void Dispose()
        {
            // The entry is removed before Release, so a waiter woken by Release finds it gone and
            // retries on a fresh semaphore.
            _onRelease?.Invoke();
            _semaphore.Release();
        }
    }
}
