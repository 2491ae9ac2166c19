/*
 * Init-only set of resolved storage paths that SettingsService builds under its lock, so every
 * path comes from one settings state and blank values are already replaced by defaults.
 */
namespace EZ_DicomWatch.Configuration;

public sealed class DirectorySettingsSnapshot
{
    public string AppDataDirectory { get; init; } = string.Empty;
    public IReadOnlyList<string> WatchDirectories { get; init; } = Array.Empty<string>();
    public string ArchiveDirectory { get; init; } = string.Empty;
    public string PhotoExportDirectory { get; init; } = string.Empty;
    public string DatabasePath { get; init; } = string.Empty;
    public string UserSettingsFile { get; init; } = string.Empty;
}
