namespace EZ_DicomWatch.Services;

public sealed class NetworkStatusService
{
    public NetworkStatusReport CheckNow()
    {
        throw new NotImplementedException();
    }

    public static IReadOnlyList<string> GetDistinctNetworkConnectIps(int max)
    {
        throw new NotImplementedException();
    }
}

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
