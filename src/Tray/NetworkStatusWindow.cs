using System.Windows;

namespace EZ_DicomWatch.Tray;

public sealed class NetworkStatusSummary
{
    public string ServerType { get; init; } = string.Empty;
    public IReadOnlyList<string> IpAddresses { get; init; } = Array.Empty<string>();
    public bool Mode1Enabled { get; init; }
    public bool Mode2Enabled { get; init; }
    public string Mode3Text { get; init; } = string.Empty;
    public string Issues { get; init; } = string.Empty;
    public bool SoftwareOk { get; init; }
    public string FullDetail { get; init; } = string.Empty;
}

public sealed class NetworkStatusWindow : Window
{
    public NetworkStatusWindow(NetworkStatusSummary summary)
    {
        throw new NotImplementedException();
    }
}
