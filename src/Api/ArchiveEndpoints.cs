/*
 * Read-only download routes for archived studies and single instances. Study routes pass work to
 * StudyArchiveService for a JSON file manifest and to DicomPackageService, which writes a zip
 * straight into the response body. The instance route loads the instance from SqliteDatabase,
 * picks a path resolver by whether its study row exists, and then streams or serves the file.
 */
using System.Text.Json;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace EZ_DicomWatch.Api;

public static class ArchiveEndpoints
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static RouteGroupBuilder MapArchiveEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/studies");

        group.MapGet("/{studyUID}/file-manifest", async (
            string studyUID,
            StudyArchiveService archiveService) =>
        {
            var manifest = await archiveService.BuildStudyFileManifestAsync(studyUID);
            return manifest == null ? Results.NotFound() : Results.Json(manifest, JsonOptions);
        });

        group.MapGet("/{studyUID}/dicom.zip", async (
            HttpContext context,
            string studyUID,
            DicomPackageService packageService,
            [FromQuery] string compression = "store") =>
        {
            // Only these two names are accepted, compared ignoring case; the caller's original
            // string, not a normalised one, goes on to the service.
            if (!compression.Equals("store", StringComparison.OrdinalIgnoreCase) &&
                !compression.Equals("deflate", StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest(new { error = "compression 仅支持 store（无损，推荐）或 deflate（缩小体积，仍不修改 DICOM 内容）" });
            }

            // Takes at most the first 8 characters of the UID, so "1.2.840.10008" gives
            // study_1.2.840..zip, and a shorter UID is used whole.
            var fileName = $"study_{studyUID[..Math.Min(8, studyUID.Length)]}.zip";
            // Headers are set before the service starts writing to the body, because they can no
            // longer change once bytes are sent.
            context.Response.ContentType = "application/zip";
            context.Response.Headers.ContentDisposition = $"attachment; filename=\"{fileName}\"";

            var ok = await packageService.WriteStudyZipAsync(
                studyUID,
                context.Response.Body,
                compression,
                context.RequestAborted);

            // On success the zip is already in the body, so an empty result adds nothing further.
            return ok ? Results.Empty : Results.NotFound();
        });

        var instanceGroup = app.MapGroup("/api/instances");
        instanceGroup.MapGet("/{sopUID}/dicom", async (
            string sopUID,
            SqliteDatabase database,
            StudyArchiveService archiveService,
            DicomPackageService packageService) =>
        {
            var instance = await database.GetInstanceAsync(sopUID);
            if (instance == null)
                return Results.NotFound();

            var study = await database.GetStudyAsync(instance.StudyInstanceUid);
            // With a study row, the archive service resolves the path from the study and the
            // instance; without one, the package service resolves it from the instance alone.
            string? filePath = study != null
                ? archiveService.ResolveInstanceFilePath(study, instance)
                : await packageService.ResolveDicomFilePathAsync(instance);

            if (filePath == null || !System.IO.File.Exists(filePath))
                return Results.NotFound();

            var logicalName = DicomArchiveHelper.ToLogicalDicomFileName(filePath);
            // Archive paths are copied through OpenArchiveReadStream with no Range support, while
            // plain files get Range handling from Results.File; both download under the logical
            // name.
            if (DicomArchiveHelper.IsCompressedArchivePath(filePath))
            {
                return Results.Stream(async stream =>
                {
                    await using var source = DicomArchiveHelper.OpenArchiveReadStream(filePath);
                    await source.CopyToAsync(stream);
                }, "application/dicom", logicalName);
            }

            return Results.File(filePath, "application/dicom", logicalName, enableRangeProcessing: true);
        });

        return group;
    }
}
