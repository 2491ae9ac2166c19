using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Dicom.PanoramicBuilder;

namespace EZ_DicomWatch.Services;

public sealed class StudyPhotoExportService
{
    public bool IsPlanarPhotoExportEnabled => throw new NotImplementedException();

    public bool IsPanoramicExportEnabled => throw new NotImplementedException();

    public Task<StudyPhotoManifest?> TryGetManifestAsync(string studyInstanceUid, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }

    public Task<StudyPhotoManifest?> ExportPlanarStudyAsync(string studyInstanceUid, CancellationToken cancellationToken, bool force = false)
    {
        throw new NotImplementedException();
    }

    public Task<StudyPhotoManifest?> ExportStudyAsync(string studyInstanceUid, CancellationToken cancellationToken, bool force = false)
    {
        throw new NotImplementedException();
    }

    public void SchedulePlanarPhotoExport(string studyInstanceUid)
    {
        throw new NotImplementedException();
    }

    public Task<PanoramicExportResult?> ExportPanoramicOnlyAsync(
        string studyInstanceUid,
        PanoramicAlgorithm algorithm,
        ProjectionMode projection,
        IReadOnlyList<(double X, double Y)>? archPoints,
        CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<byte[]?> BuildPanoramicJpegPreviewAsync(string studyInstanceUid, ProjectionMode projection, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<(byte[] Jpeg, ArchGuideMetadata Meta)?> BuildArchGuideAsync(string studyInstanceUid, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<bool> ClearUserArchPointsAsync(string studyInstanceUid, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<string?> ResolvePhotoPathAsync(string studyInstanceUid, string fileName, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public PanoramicExportStatus GetPanoramicExportStatus(StudyRecord study)
    {
        throw new NotImplementedException();
    }
}

public sealed class ArchGuideMetadata
{
}
