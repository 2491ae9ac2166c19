/*
 * Carries the outcome of one automatic search for CT monitor directories: the resulting records,
 * with a count for each detection source and the number enabled.
 */
namespace EZ_DicomWatch.Data.Models;

/// <summary>CT 监控目录自动发现结果</summary>
public sealed class CtDirectoryDiscoveryResult
{
    public IReadOnlyList<CtMonitorDirectoryRecord> Directories { get; init; } = Array.Empty<CtMonitorDirectoryRecord>();
    public int RegistryFound { get; init; }
    public int ConfigFound { get; init; }
    public int DcmScanFound { get; init; }
    public int TotalEnabled { get; init; }
}
