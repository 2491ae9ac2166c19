/*
 * Describes one stored monitor directory: its owning software, its path, how it was found, its
 * last file count, whether it is enabled, and when it was created and last checked.
 */
namespace EZ_DicomWatch.Data.Models;

/// <summary>已知监控目录记录</summary>
public sealed class CtMonitorDirectoryRecord
{
    public long Id { get; init; }
    public string SoftwareName { get; init; } = string.Empty;
    public string SoftwareType { get; init; } = "cbct";
    public string MonitorPath { get; init; } = string.Empty;
    public string? SourceFile { get; init; }
    public string DetectMethod { get; init; } = "registry";
    public int LastDcmCount { get; init; }
    public bool Enable { get; init; } = true;
    public string Status { get; init; } = "ok";
    public DateTime CreateTimeUtc { get; init; }
    public DateTime LastCheckTimeUtc { get; init; }
}
