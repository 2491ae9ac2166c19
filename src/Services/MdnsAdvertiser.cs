/*
 * Background service that publishes the HTTP API over mDNS/DNS-SD and reports the outcome to
 * NetworkStatusService. When bound to all interfaces it lets the multicast library pick the
 * interfaces. When bound to one address it first checks that a network card holds that IPv4
 * address and that the system's default multicast route goes out through it, and it stops with a
 * reported reason if not. After start-up it advertises and announces a profile, waits until
 * shutdown, then unadvertises. Failures other than cancellation are reported and logged instead of
 * stopping the host.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using EZ_DicomWatch.Configuration;
using Makaretu.Dns;

namespace EZ_DicomWatch.Services;

/// <summary>以 ServiceName 为实例名、MdnsServiceType 为服务类型在 HttpPort 上发布 mDNS（DNS-SD）。</summary>
public sealed class MdnsAdvertiser : BackgroundService
{
    /// <summary>
    /// The IPv4 mDNS group and port; used here only as the destination for the route probe.
    /// </summary>
    private static readonly IPEndPoint MdnsGroupIp4 = new(IPAddress.Parse("224.0.0.251"), 5353);

    private readonly SettingsService _settingsService;
    private readonly NetworkStatusService _networkStatusService;
    private readonly ILogger<MdnsAdvertiser> _logger;

    public MdnsAdvertiser(
        SettingsService settingsService,
        NetworkStatusService networkStatusService,
        ILogger<MdnsAdvertiser> logger)
    {
        _settingsService = settingsService;
        _networkStatusService = networkStatusService;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Exceptions are caught here so an mDNS failure is reported as a status and does not
            // bring down the host.
            await AdvertiseAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _networkStatusService.ReportMdns(false, ex.Message);
            _logger.LogError(ex, "mDNS 发布失败");
        }
    }

    private async Task AdvertiseAsync(CancellationToken stoppingToken)
    {
        var options = _settingsService.GetEffectiveOptions();
        var bindAddress = NetworkStatusService.ParseBindAddress(options.BindAddress);
        MulticastService mdns;
        if (NetworkStatusService.IsAnyAddress(bindAddress))
        {
            mdns = new MulticastService();
        }
        else
        {
            // Cards holding the bind address; the list may be empty, which the check below
            // reports.
            var nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(bindAddress)))
                .ToList();
            // The check must pass before the multicast service is created, so a bind-specific
            // setup never joins multicast on another network card.
            var problem = CheckMulticastInterface(bindAddress, nics);
            if (problem != null)
            {
                _networkStatusService.ReportMdns(false, problem);
                _logger.LogWarning("mDNS 未注册: {Reason}", problem);
                return;
            }

            // 过滤器直接给出绑定地址所在网卡（0.27.0 传入的列表在有其他网卡时不含回环）
            mdns = new MulticastService(_ => nics) { UseIpv6 = false };
        }

        var interfacesReady = false;
        // Set by the library when it finds a usable interface. It is read right after Start, so
        // only interfaces found during Start count.
        mdns.NetworkInterfaceDiscovered += (_, _) => interfacesReady = true;
        using (mdns)
        using (var discovery = new ServiceDiscovery(mdns))
        {
            mdns.Start();
            if (!interfacesReady)
            {
                _networkStatusService.ReportMdns(false, "未找到可用网卡或 5353 端口不可用");
                _logger.LogWarning("mDNS 未注册: 未找到可用网卡或 5353 端口不可用");
                return;
            }

            // Clients are told only the addresses they could reach; a wildcard bind gives every
            // ranked IPv4 address, and a specific bind gives just that address.
            var addresses = NetworkStatusService.GetClientIpAddresses(bindAddress).Select(IPAddress.Parse).ToList();
            var profile = new ServiceProfile(options.ServiceName, options.MdnsServiceType, (ushort)options.HttpPort,
                addresses.Count > 0 ? addresses : null);
            profile.AddProperty("role", options.ServerAccessRole);
            profile.AddProperty("serverNo", options.UdpDiscoveryServerNo);
            // TXT properties let clients read the access role, the server number and the API base
            // path without another request.
            profile.AddProperty("path", "/api");
            discovery.Advertise(profile);
            // Registration is reported right after Advertise, before the unsolicited Announce is
            // sent.
            _networkStatusService.ReportMdns(true);
            discovery.Announce(profile);
            _logger.LogInformation("mDNS 已注册: {Instance} 端口 {Port}", profile.FullyQualifiedName, options.HttpPort);

            try
            {
                // Waits until shutdown; the cancellation is swallowed so the profile is still
                // unadvertised and the stopped state reported.
                await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            discovery.Unadvertise(profile);
            _networkStatusService.ReportMdns(false, "服务已停止");
            _logger.LogInformation("mDNS 已注销: {Instance}", profile.FullyQualifiedName);
        }
    }

    /// <summary>
    /// Makaretu.Dns.Multicast 0.27.0 的发送套接字在系统默认组播接口上加入 224.0.0.251；
    /// 只有该接口就是绑定地址所在网卡时，mDNS 才不越出 BindAddress。
    /// </summary>
    private static string? CheckMulticastInterface(IPAddress bindAddress, IReadOnlyList<NetworkInterface> nics)
    {
        if (nics.Count == 0)
        {
            return $"没有网卡持有绑定地址 {bindAddress}";
        }

        // Only IPv4 is accepted because the bind-specific service runs with IPv6 turned off.
        if (bindAddress.AddressFamily != AddressFamily.InterNetwork)
        {
            return $"绑定地址 {bindAddress} 不是 IPv4 地址";
        }

        try
        {
            // UDP Connect 只选路由，不发送数据
            using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket makes the system pick the local address it would use to
            // reach the mDNS group; the check passes only if that address belongs to one of the
            // cards that hold the bind address. For example, a service bound to a wired card fails
            // it when the default route goes out through wireless.
            probe.Connect(MdnsGroupIp4);
            var local = ((IPEndPoint)probe.LocalEndPoint!).Address;
            return nics.SelectMany(nic => nic.GetIPProperties().UnicastAddresses).Any(u => u.Address.Equals(local))
                ? null
                : $"组播默认经由 {local} 所在网卡，超出绑定地址 {bindAddress}";
        }
        catch (SocketException ex)
        {
            return $"没有到 {MdnsGroupIp4.Address} 的组播路由（{ex.Message}）";
        }
    }
}
