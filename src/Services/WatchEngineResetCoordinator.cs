/*
 * Serialises monitor ingest batches against data resets with one single-slot semaphore. Both entry
 * methods take the same slot, so ingest batches also exclude one another. The gate stays held
 * until the caller disposes the returned handle.
 */
namespace EZ_DicomWatch.Services;

/// <summary>清空数据期间让监控引擎暂停入库：入库批次与清空操作互斥。</summary>
public sealed class WatchEngineResetCoordinator
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>监控引擎处理一批文件前调用；清空进行中时等待。</summary>
    public async Task<IDisposable> EnterIngestAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(_gate);
    }

    /// <summary>清空开始前调用：等待进行中的入库批次结束，并阻止新的批次。</summary>
    public async Task<IDisposable> BeginResetAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser(_gate);
    }

    private sealed class Releaser : IDisposable
    {
        private SemaphoreSlim? _semaphore;

        public Releaser(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // Exchange clears the field before releasing, so a second Dispose releases nothing and
            // the slot count can never rise above one.
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }
}
