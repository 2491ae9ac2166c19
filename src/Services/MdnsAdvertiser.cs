namespace EZ_DicomWatch.Services;

public sealed class MdnsAdvertiser : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return Task.CompletedTask;
    }
}
