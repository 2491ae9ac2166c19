/*
 * Carries the fields supplied when inserting or updating a monitor directory. Unlike the stored
 * record, it has no identity, count, status or timestamps.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class CtMonitorDirectoryUpsert
{
    public string SoftwareName { get; init; } = string.Empty;
    public string SoftwareType { get; init; } = "cbct";
    public string MonitorPath { get; init; } = string.Empty;
    public string? SourceFile { get; init; }
    public string DetectMethod { get; init; } = "registry";
    public bool Enable { get; init; } = true;
}
