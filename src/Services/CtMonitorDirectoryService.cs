using EZ_DicomWatch.Data.Models;

namespace EZ_DicomWatch.Services;

public enum CtRescanMode
{
    Quick,
    Full
}

public sealed class CtMonitorDirectoryService
{
    public bool IsDiscoveryEnabled => false;

    public Task<IReadOnlyList<CtMonitorDirectoryRecord>> ListAsync(bool? enabledOnly = null, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }

    public Task<CtDirectoryDiscoveryResult> RescanAsync(CancellationToken cancellationToken = default)
    {
        return RescanAsync(null, cancellationToken, CtRescanMode.Full);
    }

    public Task<CtDirectoryDiscoveryResult> RescanAsync(IProgress<string>? progress, CancellationToken cancellationToken, CtRescanMode mode)
    {
        throw new NotImplementedException();
    }

    public Task<CtMonitorDirectoryRecord?> SetEnabledAsync(long id, bool enabled, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }

    public Task SwitchToManualWatchConfigurationAsync()
    {
        throw new NotImplementedException();
    }

    public Task<int> DisableUnsafeMonitorRootsAsync()
    {
        return Task.FromResult(0);
    }
}
