/*
 * Runs UDP discovery on a single socket with two concurrent loops. One loop answers any datagram
 * that is not itself an identity message by sending a "response" identity back to its sender. The
 * other loop broadcasts an "announce" identity on a schedule that slows down the longer the
 * service has been running. Both loops share the UdpClient and stop when the stopping token
 * cancels. Throughout, the service reports its mode (disabled, bind_failed, a broadcast tier,
 * stopped) to the network status service. Identity payloads are built from the effective options
 * at each send, while the bind address, port and schedule are read once at start.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EZ_DicomWatch.Configuration;

namespace EZ_DicomWatch.Services;

/// <summary>
/// UDP 发现：在 UdpDiscoveryPort 上应答任何发现请求（如 "EZ_DICOM_DISCOVER"），并按开机窗口 / 过渡期 / 兜底的节奏广播本机身份。
/// 身份报文为 JSON，type 为 "response" 或 "announce"；收到的此类报文（含自己的广播）不作应答。
/// </summary>
public sealed class CbctUdpDiscoveryService : BackgroundService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string Version = typeof(CbctUdpDiscoveryService).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    private readonly SettingsService _settingsService;
    private readonly NetworkStatusService _networkStatusService;
    private readonly ILogger<CbctUdpDiscoveryService> _logger;

    public CbctUdpDiscoveryService(
        SettingsService settingsService,
        NetworkStatusService networkStatusService,
        ILogger<CbctUdpDiscoveryService> logger)
    {
        _settingsService = settingsService;
        _networkStatusService = networkStatusService;
        _logger = logger;
    }

    /// <summary>启动后经过 <paramref name="elapsed"/> 时的广播模式与下次广播间隔；<paramref name="random"/> ∈ [0,1) 决定 ±UdpDiscoveryJitterPercent 抖动。</summary>
    public static (string Mode, TimeSpan Delay) GetAnnounceSchedule(TimeSpan elapsed, EzDicomWatchOptions options, double random)
    {
        // Elapsed time picks the tier. Before the startup window ends, the startup interval in
        // seconds applies; before the transition end, the transition interval in seconds; after
        // that, the keepalive interval in minutes.
        var (mode, interval) =
            elapsed < TimeSpan.FromMinutes(options.UdpDiscoveryStartupWindowMinutes)
                ? ("broadcast_high", TimeSpan.FromSeconds(options.UdpDiscoveryStartupBroadcastSeconds))
                : elapsed < TimeSpan.FromMinutes(options.UdpDiscoveryTransitionEndMinutes)
                    ? ("broadcast_mid", TimeSpan.FromSeconds(options.UdpDiscoveryTransitionBroadcastSeconds))
                    : ("broadcast_low", TimeSpan.FromMinutes(options.UdpDiscoveryKeepaliveMinutes));
        // random*2-1 maps [0,1) onto [-1,1). With a 10-second interval and 20 percent jitter,
        // random 0.0 gives 8 s, 0.5 gives 10 s, and values near 1 approach 12 s.
        return (mode, interval * (1 + (random * 2 - 1) * options.UdpDiscoveryJitterPercent / 100.0));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Options are read once here, so later changes to enablement, bind address, port or
        // schedule do not affect the running loops.
        var options = _settingsService.GetEffectiveOptions();
        if (!options.EnableUdpDiscovery)
        {
            _networkStatusService.ReportUdpDiscoveryMode("disabled");
            _logger.LogInformation("UDP 发现已禁用");
            return;
        }

        var bindAddress = NetworkStatusService.ParseBindAddress(options.BindAddress);
        UdpClient udp;
        try
        {
            // EnableBroadcast is required for sends to subnet broadcast addresses. A bind failure,
            // such as the port already being in use, ends the service after it reports
            // bind_failed.
            udp = new UdpClient(new IPEndPoint(bindAddress, options.UdpDiscoveryPort)) { EnableBroadcast = true };
        }
        catch (SocketException ex)
        {
            _networkStatusService.ReportUdpDiscoveryMode("bind_failed");
            _logger.LogWarning("UDP 发现端口 {Port} 绑定失败: {Message}", options.UdpDiscoveryPort, ex.Message);
            return;
        }

        _logger.LogInformation("UDP 发现已监听: {Address}:{Port}", bindAddress, options.UdpDiscoveryPort);
        using (udp)
        {
            try
            {
                // WhenAll completes only after both loops finish, which in normal operation
                // happens when the stopping token cancels them.
                await Task.WhenAll(
                    AnswerRequestsAsync(udp, bindAddress, stoppingToken),
                    AnnounceAsync(udp, bindAddress, options, stoppingToken)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
            finally
            {
                _networkStatusService.ReportUdpDiscoveryMode("stopped");
                _logger.LogInformation("UDP 发现已停止");
            }
        }
    }

    private async Task AnswerRequestsAsync(UdpClient udp, IPAddress bindAddress, CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                var request = await udp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // Skipping identity messages keeps the service from answering its own
                // announcements or a peer's responses, which would otherwise start endless reply
                // exchanges between instances.
                if (IsIdentityMessage(request.Buffer))
                {
                    continue;
                }

                // Any other payload counts as a request, and its contents are not inspected. The
                // reply goes to the endpoint that sent it.
                await udp.SendAsync(BuildIdentity(bindAddress, "response"), request.RemoteEndPoint, cancellationToken)
                    .ConfigureAwait(false);
                _logger.LogDebug("已应答 UDP 发现请求: {RemoteEndPoint}", request.RemoteEndPoint);
            }
            catch (SocketException ex)
            {
                // Windows 上对端端口不可达会让下一次接收报 ConnectionReset，继续监听
                _logger.LogDebug("UDP 发现收发失败: {Message}", ex.Message);
            }
        }
    }

    private async Task AnnounceAsync(UdpClient udp, IPAddress bindAddress, EzDicomWatchOptions options, CancellationToken cancellationToken)
    {
        // Schedule tiers are measured from the moment this loop starts.
        var started = DateTime.UtcNow;
        var currentMode = string.Empty;
        while (true)
        {
            var (mode, delay) = GetAnnounceSchedule(DateTime.UtcNow - started, options, Random.Shared.NextDouble());
            // The mode is reported and logged only when it changes, not on every cycle.
            if (mode != currentMode)
            {
                currentMode = mode;
                _networkStatusService.ReportUdpDiscoveryMode(mode);
                _logger.LogInformation("UDP 发现广播模式: {Mode}", mode);
            }

            var announcement = BuildIdentity(bindAddress, "announce");
            // Targets are recomputed on every cycle, and a send failure to one target is logged
            // without skipping the remaining targets.
            foreach (var target in GetBroadcastTargets(bindAddress))
            {
                try
                {
                    await udp.SendAsync(announcement, new IPEndPoint(target, options.UdpDiscoveryPort), cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (SocketException ex)
                {
                    _logger.LogDebug("UDP 发现广播到 {Target} 失败: {Message}", target, ex.Message);
                }
            }

            // The delay observes the stopping token, so shutdown ends this loop with
            // OperationCanceledException.
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    private byte[] BuildIdentity(IPAddress bindAddress, string type)
    {
        var options = _settingsService.GetEffectiveOptions();
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            type,
            serviceName = options.ServiceName,
            serverNo = options.UdpDiscoveryServerNo,
            serverId = string.IsNullOrWhiteSpace(options.UdpDiscoveryServerId)
                ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    $"{Environment.MachineName}|{options.ServiceName}|{options.HttpPort}")))[..16].ToLowerInvariant()
                : options.UdpDiscoveryServerId,
            serverAccessRole = options.ServerAccessRole,
            displayName = options.ServerAccessDisplayName,
            httpPort = options.HttpPort,
            baseUrls = NetworkStatusService.GetClientIpAddresses(bindAddress)
                .Select(ip => NetworkStatusService.BuildBaseUrl(ip, options.HttpPort)),
            version = Version
        }, JsonOptions);
    }

    private static bool IsIdentityMessage(byte[] buffer)
    {
        // Anything that is not a JSON object with a string "type" of "response" or "announce" is
        // treated as a discovery request, including payloads that are not JSON at all.
        try
        {
            using var document = JsonDocument.Parse(buffer);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("type", out var type)
                   && type.ValueKind == JsonValueKind.String
                   && type.GetString() is "response" or "announce";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>回环绑定只发往绑定地址本身；否则发往绑定地址所允许网卡的子网广播地址。</summary>
    private static IEnumerable<IPAddress> GetBroadcastTargets(IPAddress bindAddress)
    {
        if (IPAddress.IsLoopback(bindAddress))
        {
            return new[] { bindAddress };
        }

        var any = NetworkStatusService.IsAnyAddress(bindAddress);
        // A wildcard bind takes every up, non-loopback interface's IPv4 addresses; a specific bind
        // keeps only the address equal to it.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && (any || u.Address.Equals(bindAddress)))
            .Select(u =>
            {
                var address = u.Address.GetAddressBytes();
                var mask = u.IPv4Mask.GetAddressBytes();
                for (var i = 0; i < address.Length; i++)
                {
                    // OR-ing each byte with the inverted mask sets all host bits. With mask bytes
                    // 255, 255, 255, 0, the first three bytes are kept and the last becomes 255.
                    address[i] |= (byte)~mask[i];
                }

                return new IPAddress(address);
            })
            .Distinct();
    }
}
