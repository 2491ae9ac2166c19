/*
 * Describes the exported photos of one study: patient fields, export mode, photo count and
 * per-file entries with size and download URL, plus whether a panoramic image is ready and its
 * source. Every property is settable, so a manifest can be filled in after construction.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class StudyPhotoManifest
{
    public string StudyInstanceUid { get; set; } = string.Empty;
    public string PatientId { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string? ExportMode { get; set; }
    public int PhotoCount { get; set; }
    public IReadOnlyList<PhotoManifestEntry>? Photos { get; set; }
    public bool PanoramicReady { get; set; }
    public string? PanoramicSource { get; set; }
    public DateTime GeneratedAtUtc { get; set; }
}

public sealed class PhotoManifestEntry
{
    public string FileName { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public long SizeBytes { get; set; }
}
