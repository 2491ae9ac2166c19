/*
 * Defines the two messages pushed to clients: a study event carrying patient, study, readiness and
 * output-link fields, and a heartbeat with fixed status text. Both carry a defaulted EventType and
 * ServiceName, so a receiver can tell the two apart by EventType.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class StudyNotification
{
    public string EventType { get; set; } = "new_study";
    /// <summary>
    /// The default matches the ServiceName default in the options class, but the value is not read
    /// from it here.
    /// </summary>
    public string ServiceName { get; set; } = "DALRALIA-DicomWatch";
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string StudyInstanceUid { get; set; } = string.Empty;
    public string PatientId { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string DisplayPatientName { get; set; } = string.Empty;
    public string StudyDate { get; set; } = string.Empty;
    public string DisplayStudyDate { get; set; } = string.Empty;
    public string Modality { get; set; } = string.Empty;
    public string DisplayModality { get; set; } = string.Empty;
    public int InstanceCount { get; set; }
    public bool ArchiveReady { get; set; }
    public bool VolumeReady { get; set; }
    public string VolumeBinUrl { get; set; } = string.Empty;
    public string FileManifestUrl { get; set; } = string.Empty;
    public long VolumeBinSizeBytes { get; set; }
    public IReadOnlyList<string> PhotoUrls { get; set; } = Array.Empty<string>();
    public bool PhotoExportReady { get; set; }
    public string ExportMode { get; set; } = string.Empty;
    public string PanoramicSource { get; set; } = string.Empty;
    public bool PanoramicReady { get; set; }
    public string PreviewUrl { get; set; } = string.Empty;
    public string PanoramicCprUrl { get; set; } = string.Empty;
    public string PanoramicRawNpyUrl { get; set; } = string.Empty;
    /// <summary>
    /// Has no default, so it stays at DateTime.MinValue unless the sender sets it.
    /// </summary>
    public DateTime TimestampUtc { get; set; }
}

public sealed class HeartbeatNotification
{
    public string EventType { get; set; } = "heartbeat";
    public string ServiceName { get; set; } = "DALRALIA-DicomWatch";
    public string Title { get; set; } = "服务心跳";
    public string Message { get; set; } = "DALRALIA-DicomWatch 值守服务运行正常";
    public string Status { get; set; } = "ok";
    /// <summary>
    /// Like the study timestamp, this stays at DateTime.MinValue unless set.
    /// </summary>
    public DateTime TimestampUtc { get; set; }
}
