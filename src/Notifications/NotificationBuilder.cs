/*
 * Turns a stored study record and its optional photo manifest into the new-study notification
 * payload. It normalises the display text for patient name, study date and modality. It also
 * derives API paths for the volume binary, the file manifest and the photos. A manifest entry with
 * no download URL falls back to a path built from the study UID and the file name. The builder
 * holds no state, and the timestamp is taken in UTC at build time.
 */
using System.Globalization;
using EZ_DicomWatch.Data.Models;

namespace EZ_DicomWatch.Notifications;

public static class NotificationBuilder
{
    public static string FormatPatientName(string? patientName)
    {
        // DICOM person names separate components with carets, so "DOE^JOHN" becomes "DOE JOHN".
        // Trailing empty components collapse under Trim, and null gives an empty string.
        return (patientName ?? string.Empty).Replace('^', ' ').Trim();
    }

    public static string FormatStudyDate(string? studyDate)
    {
        var value = (studyDate ?? string.Empty).Trim();
        // A value of exactly eight digits in yyyyMMdd form is rewritten as yyyy-MM-dd. Anything
        // else, including an empty string, comes back trimmed but otherwise unchanged.
        return DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value;
    }

    public static string FormatModality(string? modality)
    {
        var value = (modality ?? string.Empty).Trim().ToUpperInvariant();
        return value.Length == 0 ? "未知" : value;
    }

    /// <summary>照片的下载地址（缺省时按文件名拼出 /api/studies/{uid}/photos/{name}）。</summary>
    public static string GetPhotoUrl(string studyInstanceUid, PhotoManifestEntry photo)
    {
        // A whitespace-only DownloadUrl counts as absent, so an entry named a.png in study S
        // yields /api/studies/S/photos/a.png.
        return string.IsNullOrWhiteSpace(photo.DownloadUrl) ? $"/api/studies/{studyInstanceUid}/photos/{photo.FileName}" : photo.DownloadUrl;
    }

    /// <summary>照片清单中的下载地址。</summary>
    public static IReadOnlyList<string> BuildPhotoUrls(string studyInstanceUid, StudyPhotoManifest? photoManifest)
    {
        // URLs that differ only in letter case are collapsed, keeping the first one seen, so
        // manifest order decides which URL becomes PreviewUrl.
        return (photoManifest?.Photos ?? Array.Empty<PhotoManifestEntry>())
            .Select(p => GetPhotoUrl(studyInstanceUid, p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>照片清单中某类文件（panoramic_cpr / panoramic_raw_npy）的下载地址（缺省时按文件名拼出）；没有时为空。</summary>
    public static string FindPhotoUrl(string studyInstanceUid, StudyPhotoManifest? photoManifest, string fileType)
    {
        // FileType is matched exactly and case-sensitively, and only the first entry of that type
        // is used.
        var photo = photoManifest?.Photos?.FirstOrDefault(p => p.FileType == fileType);
        return photo is null ? string.Empty : GetPhotoUrl(studyInstanceUid, photo);
    }

    public static StudyNotification BuildStudyNotification(
        StudyRecord study,
        bool archiveReady,
        long? volumeBinSizeBytes,
        int downsampleFactor,
        StudyPhotoManifest? photoManifest,
        string? previewUrl,
        string serviceName)
    {
        var uid = study.StudyInstanceUid;
        var displayName = FormatPatientName(study.PatientName);
        var displayDate = FormatStudyDate(study.StudyDate);
        var displayModality = FormatModality(study.Modality);
        var photoUrls = BuildPhotoUrls(uid, photoManifest);

        return new StudyNotification
        {
            EventType = "new_study",
            ServiceName = serviceName,
            Title = "新影像已入库",
            Message = $"{(displayName.Length > 0 ? displayName : "未知患者")} {displayDate} {displayModality}，共 {study.InstanceCount} 张影像",
            StudyInstanceUid = uid,
            PatientId = study.PatientId,
            PatientName = study.PatientName,
            DisplayPatientName = displayName,
            StudyDate = study.StudyDate,
            DisplayStudyDate = displayDate,
            Modality = study.Modality,
            DisplayModality = displayModality,
            InstanceCount = study.InstanceCount,
            ArchiveReady = archiveReady,
            VolumeReady = volumeBinSizeBytes.HasValue,
            VolumeBinUrl = volumeBinSizeBytes.HasValue ? $"/api/studies/{uid}/volume.bin?downsample={downsampleFactor}" : string.Empty,
            VolumeBinSizeBytes = volumeBinSizeBytes ?? 0,
            FileManifestUrl = $"/api/studies/{uid}/file-manifest",
            PhotoUrls = photoUrls,
            PhotoExportReady = photoUrls.Count > 0,
            ExportMode = photoManifest?.ExportMode ?? string.Empty,
            PanoramicSource = photoManifest?.PanoramicSource ?? string.Empty,
            PanoramicReady = photoManifest?.PanoramicReady ?? false,
            PreviewUrl = photoUrls.Count > 0 ? photoUrls[0] : previewUrl ?? string.Empty,
            PanoramicCprUrl = FindPhotoUrl(uid, photoManifest, "panoramic_cpr"),
            PanoramicRawNpyUrl = FindPhotoUrl(uid, photoManifest, "panoramic_raw_npy"),
            TimestampUtc = DateTime.UtcNow
        };
    }
}
