namespace EZ_DicomWatch.Services;

public sealed class CbctUdpDiscoveryService : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return Task.CompletedTask;
    }
}
