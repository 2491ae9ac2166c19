/*
 * Describes one DICOM instance by its SOP, series and study UIDs, file path, geometry text, image
 * size and ordering values. BitsAllocated starts at 16 when not set; the other numbers start at
 * zero.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class InstanceRecord
{
    public string SopInstanceUid { get; init; } = string.Empty;
    public string SeriesInstanceUid { get; init; } = string.Empty;
    public string StudyInstanceUid { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
    public string? ImagePositionPatient { get; init; }
    public string? ImageOrientationPatient { get; init; }
    public string? PixelSpacing { get; init; }
    public int Rows { get; init; }
    public int Columns { get; init; }
    public int BitsAllocated { get; init; } = 16;
    public int InstanceNumber { get; init; }
    public double? SliceLocation { get; init; }
}
