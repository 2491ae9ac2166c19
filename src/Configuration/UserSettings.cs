/*
 * JSON-serialized user settings that SettingsService loads, normalizes and writes.
 */
namespace EZ_DicomWatch.Configuration;

public sealed class UserSettings
{
    public string AppDataDirectory { get; set; } = string.Empty;
    public string[] WatchDirectories { get; set; } = Array.Empty<string>();
    public string ArchiveDirectory { get; set; } = string.Empty;
    public string PhotoExportDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Normalization replaces a non-positive port with the configured default.
    /// </summary>
    public int HttpPort { get; set; } = 19009;
    /// <summary>本机服务定位（ct / dental / both）；空表示尚未选择。</summary>
    public string ServerAccessRole { get; set; } = string.Empty;
    /// <summary>
    /// This flag, AutoStartPromptCompleted and InitialDirectoryScanCompleted cannot be reset to
    /// false through SettingsService.Save.
    /// </summary>
    public bool ServerAccessRoleConfigured { get; set; }
    public bool AutoStartPromptCompleted { get; set; }
    public bool AutoStartEnabled { get; set; }

    /// <summary>是否已完成首次全盘扫描。</summary>
    public bool InitialDirectoryScanCompleted { get; set; }
}
