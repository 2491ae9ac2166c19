namespace EZ_DicomWatch.Services;

public sealed class NetworkMonitorService : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return Task.CompletedTask;
    }
}
