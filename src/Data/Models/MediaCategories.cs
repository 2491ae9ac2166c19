/*
 * Defines the media categories that a listing can filter on and the shapes of the listing request
 * and response. TryParse turns a caller's value into a lower-cased category and reports whether it
 * names one of the three kinds or the all marker. MediaInfoQueryFilter carries that value together
 * with patient, date, readiness and paging filters. The response returns one paged list and,
 * through Categories, can also return one page per category. MediaInfoItem holds the common study
 * fields plus nullable groups for volume, panoramic and photo output.
 */
namespace EZ_DicomWatch.Data.Models;

public static class MediaCategories
{
    public const string Ct = "ct";
    public const string Panoramic = "panoramic";
    public const string Photo = "photo";
    /// <summary>
    /// All is only a filter value; Definitions lists just the three concrete categories.
    /// </summary>
    public const string All = "all";

    public static readonly IReadOnlyList<MediaCategoryDefinition> Definitions =
    [
        new() { Category = Ct, Label = "CT", Description = "CBCT 三维体数据（volume.bin）" },
        new() { Category = Panoramic, Label = "全景片", Description = "原生全景 DICOM（DX/PX）或 CBCT 派生全景 JPEG" },
        new() { Category = Photo, Label = "CR照片", Description = "CR/口内等平面片转 JPEG（PhotoExport 专目录）" }
    ];

    public static bool TryParse(string? value, out string category)
    {
        // Null is read as All, and the value is trimmed and lower-cased, so " CT " yields "ct" and
        // true. An empty string yields false. An unknown value such as "xray" is still written to
        // category but returned with false, so callers must check the result before they use it.
        category = (value ?? All).Trim().ToLowerInvariant();
        return category is Ct or Panoramic or Photo or All;
    }
}

public sealed class MediaInfoItem
{
    public string Category { get; init; } = string.Empty;
    public string CategoryLabel { get; init; } = string.Empty;
    public string StudyInstanceUid { get; init; } = string.Empty;
    public string PatientId { get; init; } = string.Empty;
    public string PatientName { get; init; } = string.Empty;
    public string DisplayPatientName { get; init; } = string.Empty;
    public string StudyDate { get; init; } = string.Empty;
    public string DisplayStudyDate { get; init; } = string.Empty;
    public string Modality { get; init; } = string.Empty;
    public string DisplayModality { get; init; } = string.Empty;
    public string SourceType { get; init; } = string.Empty;
    public int InstanceCount { get; init; }
    public bool Ready { get; init; }
    public string? StatusMessage { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }

    /// <summary>
    /// These are nullable, so an item can leave the whole volume group unset rather than report
    /// zeros.
    /// </summary>
    public bool? VolumeReady { get; init; }
    public string? VolumeBinUrl { get; init; }
    public string? VolumeJsonUrl { get; init; }
    public string? FileManifestUrl { get; init; }
    public int? VolumeDimX { get; init; }
    public int? VolumeDimY { get; init; }
    public int? VolumeDimZ { get; init; }
    public long? VolumeBinSizeBytes { get; init; }
    public int? VolumeDownsampleFactor { get; init; }

    public string? ExportMode { get; init; }
    public string? PanoramicSource { get; init; }
    public bool? PanoramicReady { get; init; }
    public string? PanoramicCprUrl { get; init; }
    public string? PanoramicMipUrl { get; init; }
    public string? PanoramicRawNpyUrl { get; init; }

    public string? PhotoManifestUrl { get; init; }
    public bool? PhotoExportReady { get; init; }
    public int? PhotoCount { get; init; }
    public IReadOnlyList<string>? PhotoUrls { get; init; }

    public string? ThumbnailUrl { get; init; }
    public string? PreviewUrl { get; init; }
}

public sealed class MediaInfoListResponse
{
    public string Category { get; init; } = MediaCategories.All;
    public int TotalCount { get; init; }
    public IReadOnlyList<MediaInfoItem> Items { get; init; } = Array.Empty<MediaInfoItem>();
    public int Page { get; init; }
    public int PageSize { get; init; }
    /// <summary>
    /// Optional per-category pages, each with its own total and paging, alongside the flat Items
    /// list.
    /// </summary>
    public IReadOnlyList<MediaInfoCategoryPage>? Categories { get; init; }
}

public sealed class MediaCategoryDefinition
{
    public string Category { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}

public sealed class MediaInfoCategoryPage
{
    public string Category { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public IReadOnlyList<MediaInfoItem> Items { get; init; } = Array.Empty<MediaInfoItem>();
    public int TotalCount { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
}

public sealed class MediaInfoQueryFilter
{
    public string? Category { get; set; }
    public string? PatientName { get; set; }
    public string? PatientId { get; set; }
    public string? StudyDateFrom { get; set; }
    public string? StudyDateTo { get; set; }
    public bool ReadyOnly { get; set; }
    /// <summary>
    /// Paging defaults to page 1 with 20 items; the filter itself does not bound either value.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
