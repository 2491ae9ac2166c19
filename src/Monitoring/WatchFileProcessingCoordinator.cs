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
        var fileLock = _fileLocks.GetOrAdd(filePath, _ => new SemaphoreSlim(1, 1));
        await fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(fileLock);
    }

    public bool TryMarkStudyNotified(string studyInstanceUid)
    {
        return _notifiedStudies.TryAdd(studyInstanceUid, 0);
    }

    public void ClearStudyNotifications()
    {
        _notifiedStudies.Clear();
    }

    private sealed class Releaser : IDisposable
    {
        private readonly SemaphoreSlim _semaphore;

        public Releaser(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            _semaphore.Release();
        }
    }
}
