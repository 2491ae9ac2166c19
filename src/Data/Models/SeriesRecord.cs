/*
 * One series keyed by its UID and its study UID; only InstanceCount can change after construction.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class SeriesRecord
{
    public string SeriesInstanceUid { get; init; } = string.Empty;
    public string StudyInstanceUid { get; init; } = string.Empty;
    public string Modality { get; init; } = string.Empty;
    public int InstanceCount { get; set; }
}
