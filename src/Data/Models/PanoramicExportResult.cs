/*
 * Describes a study's panoramic output. PanoramicExportResult holds download links, patient names
 * and the entries of a finished export. PanoramicExportStatus reports readiness and which of the
 * three outputs exist, with links that may be null.
 */
namespace EZ_DicomWatch.Data.Models;

public sealed class PanoramicExportResult
{
    public string CprDownloadUrl { get; set; } = string.Empty;
    public string MipDownloadUrl { get; set; } = string.Empty;
    public string RawNpyDownloadUrl { get; set; } = string.Empty;
    public string PatientId { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string DisplayPatientName { get; set; } = string.Empty;
    public string FileType { get; set; } = "panoramic";
    public string FileTypeLabel { get; set; } = "全景片";
    public IReadOnlyList<PhotoManifestEntry> Entries { get; set; } = Array.Empty<PhotoManifestEntry>();
}

public sealed class PanoramicExportStatus
{
    /// <summary>
    /// Ready is set on its own; it is not computed here from the three Has flags.
    /// </summary>
    public bool Ready { get; init; }
    public bool HasCpr { get; init; }
    public bool HasMip { get; init; }
    public bool HasRawNpy { get; init; }
    public string FileTypeLabel { get; init; } = "全景片";
    public string? CprDownloadUrl { get; init; }
    public string? MipDownloadUrl { get; init; }
    public string? RawNpyDownloadUrl { get; init; }
    public string? ThumbnailUrl { get; init; }
    public string? PatientName { get; init; }
    public string? DisplayPatientName { get; init; }
}
