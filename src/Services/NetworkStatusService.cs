/*
 * Builds a snapshot of how reachable the service is for clients, and holds the latest mDNS and UDP
 * discovery states pushed in by those services. Each CheckNow reads the effective options and
 * probes the HTTP port with short TCP connects: first on loopback or the bind address, then, only
 * if that works, on every candidate client address. The results and the reported states are
 * combined into a list of issues. Static helpers shared with the mDNS advertiser parse the bind
 * address, rank client-usable IPv4 addresses and format base URLs.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Notifications;

namespace EZ_DicomWatch.Services;

public sealed class NetworkStatusService
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);

    private readonly SettingsService _settingsService;
    private readonly WebSocketNotificationService _notifications;
    /// <summary>
    /// Written by the reporting services and read by CheckNow on other threads without a lock.
    /// </summary>
    private volatile bool _mdnsRegistered;
    private volatile string? _mdnsProblem;
    private volatile string _udpDiscoveryMode = "stopped";

    public NetworkStatusService(SettingsService settingsService, WebSocketNotificationService notifications)
    {
        _settingsService = settingsService;
        _notifications = notifications;
    }

    /// <summary>MdnsAdvertiser 报告注册状态；未注册时附原因。</summary>
    public void ReportMdns(bool registered, string? problem = null)
    {
        // The problem is stored before the flag.
        _mdnsProblem = problem;
        _mdnsRegistered = registered;
    }

    /// <summary>CbctUdpDiscoveryService 报告当前模式（broadcast_high / broadcast_mid / broadcast_low / disabled / bind_failed / stopped）。</summary>
    public void ReportUdpDiscoveryMode(string mode)
    {
        _udpDiscoveryMode = mode;
    }

    public NetworkStatusReport CheckNow()
    {
        var options = _settingsService.GetEffectiveOptions();
        var bindAddress = ParseBindAddress(options.BindAddress);
        // A wildcard bind cannot be a connect target, so loopback is probed instead.
        var probeAddress = IsAnyAddress(bindAddress) ? IPAddress.Loopback : bindAddress;
        // Each probe can block up to one second, so one CheckNow can take up to one second plus
        // one second per local address.
        var httpListening = CanConnect(probeAddress, options.HttpPort);
        var localIps = GetClientIpAddresses(bindAddress);
        var reachable = httpListening
            ? localIps.Where(ip => CanConnect(IPAddress.Parse(ip), options.HttpPort))
                .Select(ip => BuildBaseUrl(ip, options.HttpPort))
                .ToList()
            : new List<string>();
        // The volatile fields are read once, so the issues and the returned report agree within
        // this call.
        var mdnsRegistered = _mdnsRegistered;
        var udpMode = _udpDiscoveryMode;

        var issues = new List<string>();
        // The no-address issue is added only when HTTP is listening, so a dead port gives one
        // issue, not two.
        if (!httpListening)
        {
            issues.Add($"HTTP 端口 {options.HttpPort} 未监听");
        }
        else if (reachable.Count == 0)
        {
            issues.Add("没有可供客户端连接的 IPv4 地址");
        }

        if (!mdnsRegistered)
        {
            var problem = _mdnsProblem;
            issues.Add(string.IsNullOrEmpty(problem) ? "mDNS 未注册" : $"mDNS 未注册：{problem}");
        }

        // Only a bind failure counts as an issue; disabled and stopped modes do not.
        if (udpMode == "bind_failed")
        {
            issues.Add($"UDP 发现端口 {options.UdpDiscoveryPort} 绑定失败");
        }

        return new NetworkStatusReport
        {
            IsReadyForClients = httpListening && reachable.Count > 0,
            ServiceName = options.ServiceName,
            ServerAccessRole = options.ServerAccessRole,
            ServerAccessDisplayName = options.ServerAccessDisplayName,
            HttpListening = httpListening,
            RecommendedBaseUrl = reachable.FirstOrDefault() ?? BuildBaseUrl(localIps.FirstOrDefault() ?? probeAddress.ToString(), options.HttpPort),
            ReachableBaseUrls = reachable,
            LocalIpAddresses = localIps,
            ConnectedWebSocketClients = _notifications.ConnectedClientCount,
            Issues = issues,
            MdnsRegistered = mdnsRegistered,
            UdpDiscoveryEnabled = options.EnableUdpDiscovery,
            UdpDiscoveryPort = options.UdpDiscoveryPort,
            UdpDiscoveryServerNo = options.UdpDiscoveryServerNo,
            UdpDiscoveryMode = udpMode
        };
    }

    public static IReadOnlyList<string> GetDistinctNetworkConnectIps(int max)
    {
        // 有网关的物理网卡优先，169.254 自动地址最后
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                          && nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .SelectMany(nic =>
            {
                var properties = nic.GetIPProperties();
                // Rank is 0 for a physical or wireless card with an IPv4 gateway, 1 for another
                // card type with a gateway, 2 for a physical card without one and 3 for another
                // card type without one; a 169.254 address adds 4. OrderBy is stable, so equal
                // ranks keep the system's card order, and Distinct then keeps each address at its
                // best rank.
                var rank = (properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                                 && !g.Address.Equals(IPAddress.Any)) ? 0 : 2)
                           + (nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211
                               or NetworkInterfaceType.GigabitEthernet ? 0 : 1);
                return properties.UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address))
                    .Select(u => (Ip: u.Address.ToString(), Rank: u.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal) ? rank + 4 : rank));
            })
            .OrderBy(x => x.Rank)
            .Select(x => x.Ip)
            .Distinct()
            .Take(max)
            .ToList();
    }

    /// <summary>与 Kestrel 的 UseUrls 相同的理解：IP 原样，localhost 为回环，其余（*、+、主机名）为所有接口。</summary>
    internal static IPAddress ParseBindAddress(string? bindAddress)
    {
        // "localhost" in any case gives loopback; an IP literal is used as it is; anything else,
        // including null, "*", "+" or a host name, means all interfaces.
        if (string.Equals(bindAddress, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return IPAddress.Loopback;
        }

        return IPAddress.TryParse(bindAddress, out var address) ? address : IPAddress.Any;
    }

    internal static bool IsAnyAddress(IPAddress address) =>
        address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);

    /// <summary>客户端可用的本机地址：绑定所有接口时为各网卡 IPv4 地址，否则只有绑定地址。</summary>
    internal static IReadOnlyList<string> GetClientIpAddresses(IPAddress bindAddress) =>
        IsAnyAddress(bindAddress) ? GetDistinctNetworkConnectIps(int.MaxValue) : new[] { bindAddress.ToString() };

    internal static string BuildBaseUrl(string ip, int port) => ip.Contains(':') ? $"http://[{ip}]:{port}" : $"http://{ip}:{port}";

    private static bool CanConnect(IPAddress address, int port)
    {
        try
        {
            using var client = new TcpClient(address.AddressFamily);
            // A connect that does not finish within one second counts as false, and a refused
            // connect that throws also gives false.
            return client.ConnectAsync(address, port).Wait(ConnectTimeout);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Result of one CheckNow; IsReadyForClients needs both a listening HTTP port and at least one
/// reachable URL.
/// </summary>
public sealed class NetworkStatusReport
{
    public bool IsReadyForClients { get; init; }
    public string ServiceName { get; init; } = string.Empty;
    public string ServerAccessRole { get; init; } = string.Empty;
    public string ServerAccessDisplayName { get; init; } = string.Empty;
    public bool HttpListening { get; init; }
    public string RecommendedBaseUrl { get; init; } = string.Empty;
    public IReadOnlyList<string> ReachableBaseUrls { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> LocalIpAddresses { get; init; } = Array.Empty<string>();
    public int ConnectedWebSocketClients { get; init; }
    public IReadOnlyList<string> Issues { get; init; } = Array.Empty<string>();
    public bool MdnsRegistered { get; init; }
    public bool UdpDiscoveryEnabled { get; init; }
    public int UdpDiscoveryPort { get; init; }
    public string UdpDiscoveryServerNo { get; init; } = string.Empty;
    public string UdpDiscoveryMode { get; init; } = string.Empty;
}
