/*
 * One study with patient fields, date, modality and UTC timestamps; every field is init-only
 * except InstanceCount, which can change after construction.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class StudyRecord
{
    public string StudyInstanceUid { get; init; } = string.Empty;
    public string PatientId { get; init; } = string.Empty;
    public string PatientName { get; init; } = string.Empty;
    public string StudyDate { get; init; } = string.Empty;
    public string Modality { get; init; } = string.Empty;
    public int InstanceCount { get; set; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
}
