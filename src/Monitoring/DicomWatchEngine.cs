namespace EZ_DicomWatch.Monitoring;

public sealed class DicomWatchEngine : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return Task.CompletedTask;
    }
}
