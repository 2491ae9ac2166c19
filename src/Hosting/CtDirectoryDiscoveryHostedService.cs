/*
 * Background service that does no ongoing work. It logs one message chosen by whether directory
 * discovery is enabled, then returns a completed task, so it never runs a loop and never rescans
 * on a timer.
 */
namespace EZ_DicomWatch.Hosting;

public sealed class CtDirectoryDiscoveryHostedService : BackgroundService
{
    private readonly Services.CtMonitorDirectoryService _directoryService;
    private readonly ILogger<CtDirectoryDiscoveryHostedService> _logger;

    public CtDirectoryDiscoveryHostedService(
        Services.CtMonitorDirectoryService directoryService,
        ILogger<CtDirectoryDiscoveryHostedService> logger)
    {
        _directoryService = directoryService;
        _logger = logger;
    }

    /// <summary>
    /// Both branches return at once. The only difference is the log text: either discovery is
    /// disabled, or the full scan runs only at first start or when triggered by hand.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_directoryService.IsDiscoveryEnabled)
        {
            _logger.LogInformation("CT 目录自动识别已禁用");
            return Task.CompletedTask;
        }

        _logger.LogInformation("CT/DICOM 全盘扫描仅首次启动或手动触发，定时重扫已关闭");
        return Task.CompletedTask;
    }
}
