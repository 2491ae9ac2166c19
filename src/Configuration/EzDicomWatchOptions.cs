/*
 * Holds the service's settings, each with a default that applies when nothing overrides it, plus a
 * helper that maps a free-form role code onto one of three fixed roles. ServerAccessRoles compares
 * codes case-insensitively and falls back to the combined role for anything it does not recognise,
 * so ServerAccessRole can hold any string and still yield a display name.
 */
namespace EZ_DicomWatch.Configuration;

public sealed class EzDicomWatchOptions
{
    public const string SectionName = "EZDicomWatch";
    /// <summary>
    /// These are the two accepted values for ArchiveMode. ArchiveMode is a plain string, so nothing
    /// in this class rejects other values.
    /// </summary>
    public const string ArchiveModeVolumeBinary = "volume_binary";
    public const string ArchiveModeLosslessCopy = "lossless_copy";

    /// <summary>
    /// Empty by default, so no directory is watched unless configuration supplies one.
    /// </summary>
    public string[] WatchDirectories { get; set; } = Array.Empty<string>();
    public int HttpPort { get; set; } = 19009;
    public string BindAddress { get; set; } = "0.0.0.0";
    public int FileStabilitySeconds { get; set; } = 1;
    public int PeriodicScanMinutes { get; set; } = 5;
    public string ServiceName { get; set; } = "DALRALIA-DicomWatch";
    public string MdnsServiceType { get; set; } = "_ez-dicom._tcp";
    public string DatabasePath { get; set; } = "ez_dicomwatch.db";
    public int DefaultVolumeDownsample { get; set; } = 2;

    /// <summary>本机服务定位（ct / dental / both）</summary>
    public string ServerAccessRole { get; set; } = ServerAccessRoles.Both;

    /// <summary>界面显示名称</summary>
    public string ServerAccessDisplayName { get; set; } = "CT / 牙片宝服务器";

    public bool EnableUdpDiscovery { get; set; } = true;
    public bool EnablePanoramicExport { get; set; } = false;
    public int UdpDiscoveryPort { get; set; } = 45678;
    public string UdpDiscoveryServerNo { get; set; } = "1";
    public string UdpDiscoveryServerId { get; set; } = string.Empty;
    public int UdpDiscoveryStartupWindowMinutes { get; set; } = 5;
    public int UdpDiscoveryStartupBroadcastSeconds { get; set; } = 5;
    public int UdpDiscoveryTransitionEndMinutes { get; set; } = 30;
    public int UdpDiscoveryTransitionBroadcastSeconds { get; set; } = 30;
    public int UdpDiscoveryKeepaliveMinutes { get; set; } = 2;
    public int UdpDiscoveryJitterPercent { get; set; } = 20;

    /// <summary>归档模式：volume_binary 或 lossless_copy</summary>
    public string ArchiveMode { get; set; } = ArchiveModeVolumeBinary;

    public int ArchiveDebounceSeconds { get; set; } = 2;

    public bool FastVolumeArchiveIntegrityCheck { get; set; } = true;
    public bool ParallelVolumeBuild { get; set; } = true;
    public int IngestParallelism { get; set; } = 8;
    public bool EnablePlanarPhotoExport { get; set; } = true;

    /// <summary>归档 DICOM 无损压缩（默认开启）</summary>
    public bool CompressArchiveDicom { get; set; } = true;

    /// <summary>管理接口鉴权令牌</summary>
    public string AdminApiToken { get; set; } = string.Empty;

    /// <summary>本机 CT/CBCT 监控目录自动发现</summary>
    public bool EnableCtDirectoryDiscovery { get; set; } = true;

    /// <summary>已知监控目录定时重扫间隔（分钟）</summary>
    public int CtDirectoryRescanMinutes { get; set; } = 30;
}

public static class ServerAccessRoles
{
    public const string Ct = "ct";
    public const string Dental = "dental";
    public const string Both = "both";

    /// <summary>
    /// Pairs each role code with its label. GetDisplayName keeps its own copy of these labels, so a
    /// change to one must be made in both.
    /// </summary>
    public static readonly (string Code, string Display)[] All =
    {
        (Ct, "CT 服务器"),
        (Dental, "牙片宝服务器"),
        (Both, "CT / 牙片宝服务器")
    };

    /// <summary>
    /// Matches case-insensitively without trimming: "CT" passes, while " CT " and null fail.
    /// </summary>
    public static bool IsValid(string? code) =>
        string.Equals(code, Ct, StringComparison.OrdinalIgnoreCase)
        || string.Equals(code, Dental, StringComparison.OrdinalIgnoreCase)
        || string.Equals(code, Both, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A valid code comes back lower-cased, so "Dental" becomes "dental". Null, empty or unknown
    /// codes such as "x" become Both. The null-forgiving operator holds because IsValid is false
    /// for null.
    /// </summary>
    public static string Normalize(string? code) =>
        IsValid(code) ? code!.Trim().ToLowerInvariant() : Both;

    /// <summary>
    /// Normalizes first, so an unknown code shares the combined-role label with Both.
    /// </summary>
    public static string GetDisplayName(string? code) => Normalize(code) switch
    {
        Ct => "CT 服务器",
        Dental => "牙片宝服务器",
        _ => "CT / 牙片宝服务器"
    };
}
