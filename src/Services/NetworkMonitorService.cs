/*
 * Background service that runs the network self-check again and again and logs only when its
 * outcome changes. It first waits until the host reports that the application has started, then
 * subscribes to system network change events, each of which releases a semaphore. Each round
 * checks, logs any change with every issue as a warning, and waits up to one minute for a signal.
 * A signal is followed by a short settle delay and a drain of further signals, so a burst of
 * changes leads to one check. The event handlers are removed when the loop ends.
 */
using System.Net.NetworkInformation;

namespace EZ_DicomWatch.Services;

/// <summary>网络变化时及定时重新自检，状态有变化时写日志。</summary>
public sealed class NetworkMonitorService : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(2);

    private readonly NetworkStatusService _networkStatusService;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<NetworkMonitorService> _logger;
    /// <summary>
    /// Counts pending network change events; it starts at zero and each event adds one.
    /// </summary>
    private readonly SemaphoreSlim _networkChanged = new(0);

    public NetworkMonitorService(
        NetworkStatusService networkStatusService,
        IHostApplicationLifetime lifetime,
        ILogger<NetworkMonitorService> logger)
    {
        _networkStatusService = networkStatusService;
        _lifetime = lifetime;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // 首次自检等 HTTP 等服务都启动之后
        var started = new TaskCompletionSource();
        // Both registrations are disposed once the wait ends; if stopping wins, the service
        // returns without subscribing to anything.
        using (_lifetime.ApplicationStarted.Register(() => started.TrySetResult()))
        using (stoppingToken.Register(() => started.TrySetCanceled()))
        {
            try
            {
                await started.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        try
        {
            string? lastState = null;
            while (true)
            {
                var report = _networkStatusService.CheckNow();
                // Fingerprint of the check. mDNS status is not listed directly, but its problems
                // show up in Issues, so mDNS changes are still detected.
                var state = $"{report.HttpListening}|{string.Join(",", report.ReachableBaseUrls)}|{string.Join("；", report.Issues)}|{report.UdpDiscoveryMode}";
                // On the first round lastState is null, so the first result is always logged,
                // under the self-check title.
                if (state != lastState)
                {
                    _logger.LogInformation(
                        "{Title}: HTTP {Http}，客户端地址 {Urls}，mDNS {Mdns}，UDP 发现 {UdpMode}",
                        lastState == null ? "网络自检" : "网络状态变化",
                        report.HttpListening ? "正常" : "未监听",
                        report.ReachableBaseUrls.Count > 0 ? string.Join(", ", report.ReachableBaseUrls) : "无",
                        report.MdnsRegistered ? "正常" : "未注册",
                        report.UdpDiscoveryMode);
                    foreach (var issue in report.Issues)
                    {
                        _logger.LogWarning("网络自检问题: {Issue}", issue);
                    }

                    lastState = state;
                }

                // Returns false when the minute passes without an event, which gives the periodic
                // recheck, and true when an event arrived.
                if (await _networkChanged.WaitAsync(CheckInterval, stoppingToken).ConfigureAwait(false))
                {
                    // 网络变化常成串到来，稍等后合并为一次自检
                    await Task.Delay(SettleDelay, stoppingToken).ConfigureAwait(false);
                    // Wait(0) takes a signal without blocking; the loop empties the count so
                    // events from the settle period do not cause a second check.
                    while (_networkChanged.Wait(0))
                    {
                    }

                    _logger.LogInformation("检测到网络变化，重新自检");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        }
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        _networkChanged.Release();
    }
}
