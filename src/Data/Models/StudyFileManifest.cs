/*
 * Describes one archived study for clients: patient and study fields, the archive location and
 * totals, and links to the package, volume, photo and panoramic outputs. It also holds a per-file
 * list with SHA-256 hashes and download links.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class StudyFileManifest
{
    public string StudyInstanceUid { get; set; } = string.Empty;
    public string PatientId { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string StudyDate { get; set; } = string.Empty;
    public string Modality { get; set; } = string.Empty;
    public string ArchiveDirectory { get; set; } = string.Empty;
    public int InstanceCount { get; set; }
    /// <summary>
    /// InstanceCount and TotalBytes are plain values; they are not derived from Files here.
    /// </summary>
    public long TotalBytes { get; set; }
    public string TransferMode { get; set; } = "lossless";
    public string PackageUrl { get; set; } = string.Empty;
    public string VolumeBinUrl { get; set; } = string.Empty;
    public string VolumeJsonUrl { get; set; } = string.Empty;
    public long VolumeBinSizeBytes { get; set; }
    public int VolumeDimX { get; set; }
    public int VolumeDimY { get; set; }
    public int VolumeDimZ { get; set; }
    /// <summary>
    /// Defaults to 2, the same as DefaultVolumeDownsample in the options class, but nothing here
    /// links the two.
    /// </summary>
    public int VolumeDownsampleFactor { get; set; } = 2;
    public string VolumeValueType { get; set; } = "hu_int16";
    public bool VolumeReady { get; set; }
    public string PhotoManifestUrl { get; set; } = string.Empty;
    public bool PhotoExportReady { get; set; }
    public int PhotoCount { get; set; }
    public string ExportMode { get; set; } = string.Empty;
    public string PanoramicSource { get; set; } = "";
    public bool PanoramicReady { get; set; }
    public string PreviewUrl { get; set; } = string.Empty;
    public string PanoramicCprUrl { get; set; } = string.Empty;
    public string PanoramicRawNpyUrl { get; set; } = string.Empty;
    public IReadOnlyList<ManifestFileEntry> Files { get; set; } = Array.Empty<ManifestFileEntry>();
}

public sealed class ManifestFileEntry
{
    public string SopInstanceUid { get; set; } = string.Empty;
    public string SeriesInstanceUid { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    /// <summary>
    /// Holds the file's hash as text, so a client can compare it with its own checksum of the
    /// downloaded file.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
}
