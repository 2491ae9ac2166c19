/*
 * Exposes per-study photo export and panoramic routes under /api/studies, each delegating to
 * StudyPhotoExportService and turning a null service result into 404. export-photos looks up the
 * study first and branches on its modality. Planar studies take the planar export path and the
 * rest take the panoramic path, each guarded by its own enable flag that yields 409 with
 * enabled=false when off. Panoramic routes read a projection query through ParseProjection, and
 * export-panoramic can also take arch calibration points from a JSON body. JSON responses use the
 * web serializer defaults, which give camelCase property names.
 */
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Dicom.PanoramicBuilder;
using EZ_DicomWatch.Services;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace EZ_DicomWatch.Api;

public static class PhotoEndpoints
{
    public static RouteGroupBuilder MapPhotoEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/studies");

        group.MapGet("/{studyUID}/photo-manifest", async (
            string studyUID,
            StudyPhotoExportService photoExportService) =>
        {
            var manifest = await photoExportService.TryGetManifestAsync(studyUID);
            return manifest is null
                ? Results.NotFound()
                : Results.Json(manifest, JsonOptions);
        });

        // The force query defaults to false and is forwarded unchanged to whichever export path
        // the modality selects.
        group.MapPost("/{studyUID}/export-photos", async (
            string studyUID,
            StudyPhotoExportService photoExportService,
            SqliteDatabase database,
            CancellationToken cancellationToken,
            [Microsoft.AspNetCore.Mvc.FromQuery] bool force = false) =>
        {
            var study = await database.GetStudyAsync(studyUID, cancellationToken);
            // A study missing from the database gives 404 before the export service is consulted,
            // because its modality decides the branch.
            if (study is null)
            {
                return Results.NotFound();
            }

            // The modality test comes before the panoramic flag check, so a planar study can still
            // be exported while panoramic export is disabled, and the reverse also holds.
            if (Dicom.PlanarPhotoModalities.IsPlanar(study.Modality))
            {
                if (!photoExportService.IsPlanarPhotoExportEnabled)
                {
                    return Results.Json(
                        new { enabled = false, error = "平面片照片导出已关闭（EnablePlanarPhotoExport=false）。" },
                        JsonOptions,
                        statusCode: StatusCodes.Status409Conflict);
                }

                var planarManifest = await photoExportService.ExportPlanarStudyAsync(
                    studyUID,
                    cancellationToken,
                    force);
                return planarManifest is null
                    ? Results.NotFound()
                    : Results.Json(planarManifest, JsonOptions);
            }

            if (!photoExportService.IsPanoramicExportEnabled)
            {
                return Results.Json(
                    new { enabled = false, error = "全景片导出已暂停（EnablePanoramicExport=false）。代码已保留，配置改为 true 可恢复。" },
                    JsonOptions,
                    statusCode: StatusCodes.Status409Conflict);
            }

            var manifest = await photoExportService.ExportStudyAsync(studyUID, cancellationToken, force);
            return manifest is null
                ? Results.NotFound()
                : Results.Json(manifest, JsonOptions);
        });

        // Always builds with PanoramicAlgorithm.Cpr; the optional JSON body only adds user arch
        // points, and the projection comes from the query string.
        group.MapPost("/{studyUID}/export-panoramic", async (
            string studyUID,
            StudyPhotoExportService photoExportService,
            HttpRequest request,
            CancellationToken cancellationToken,
            [Microsoft.AspNetCore.Mvc.FromQuery] string projection = "opg") =>
        {
            if (!photoExportService.IsPanoramicExportEnabled)
            {
                return Results.Json(
                    new { enabled = false, error = "全景片导出已暂停（EnablePanoramicExport=false）。代码已保留，配置改为 true 可恢复。" },
                    JsonOptions,
                    statusCode: StatusCodes.Status409Conflict);
            }

            IReadOnlyList<(double X, double Y)>? archPoints = null;
            // The body is read only when a positive Content-Length is present and the content type
            // mentions json, as in "application/json; charset=utf-8". A request without
            // Content-Length is treated as having no body.
            if (request.ContentLength is > 0 &&
                request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
            {
                var body = await request.ReadFromJsonAsync<ArchCalibrationBody>(cancellationToken);
                // A missing body or fewer than three points leaves archPoints null, and null is
                // passed to the export.
                archPoints = body?.ToPoints();
            }

            var result = await photoExportService.ExportPanoramicOnlyAsync(
                studyUID,
                PanoramicAlgorithm.Cpr,
                ParseProjection(projection),
                archPoints,
                cancellationToken);

            return result is null
                ? Results.NotFound(new { error = "无可用体数据，无法生成全景" })
                : Results.Json(result, JsonOptions);
        });

        group.MapGet("/{studyUID}/panoramic/arch-guide.jpg", async (
            string studyUID,
            StudyPhotoExportService photoExportService,
            CancellationToken cancellationToken) =>
        {
            // Both arch-guide routes call BuildArchGuideAsync. This one returns the Jpeg part as a
            // file named arch_guide.jpg, and the next returns the Meta part as JSON.
            var buildResult = await photoExportService.BuildArchGuideAsync(studyUID, cancellationToken);
            if (buildResult is null)
            {
                return Results.NotFound(new { error = "无法生成牙弓标定底图" });
            }

            return Results.File(buildResult.Value.Jpeg, "image/jpeg", "arch_guide.jpg");
        });

        group.MapGet("/{studyUID}/panoramic/arch-guide", async (
            string studyUID,
            StudyPhotoExportService photoExportService,
            CancellationToken cancellationToken) =>
        {
            var buildResult = await photoExportService.BuildArchGuideAsync(studyUID, cancellationToken);
            if (buildResult is null)
            {
                return Results.NotFound(new { error = "无法生成牙弓标定信息" });
            }

            return Results.Json(buildResult.Value.Meta, JsonOptions);
        });

        group.MapDelete("/{studyUID}/panoramic/arch-user", async (
            string studyUID,
            StudyPhotoExportService photoExportService,
            CancellationToken cancellationToken) =>
        {
            var cleared = await photoExportService.ClearUserArchPointsAsync(studyUID, cancellationToken);
            // The service reports whether anything was cleared; false maps to 404.
            return cleared ? Results.Ok(new { ok = true }) : Results.NotFound();
        });

        group.MapGet("/{studyUID}/panoramic", async (
            string studyUID,
            StudyPhotoExportService photoExportService,
            [Microsoft.AspNetCore.Mvc.FromQuery] string projection = "opg",
            CancellationToken cancellationToken = default) =>
        {
            // Returns a JPEG preview, where the export-panoramic route returns a JSON result; an
            // unrecognised projection falls back to OPG.
            var jpeg = await photoExportService.BuildPanoramicJpegPreviewAsync(
                studyUID,
                ParseProjection(projection),
                cancellationToken);
            return jpeg is null
                ? Results.NotFound(new { error = "需要体数据或至少 3 张切片才能生成全景片" })
                : Results.File(jpeg, "image/jpeg", "panoramic_cpr.jpg");
        });

        // The catch-all {*fileName} segment lets fileName contain slashes, so files in subfolders
        // can be requested. Resolving and checking the path is left to ResolvePhotoPathAsync,
        // whose null result becomes 404.
        group.MapGet("/{studyUID}/photos/{*fileName}", async (
            string studyUID,
            string fileName,
            StudyPhotoExportService photoExportService,
            [Microsoft.AspNetCore.Mvc.FromQuery] bool download = false,
            CancellationToken cancellationToken = default) =>
        {
            var path = await photoExportService.ResolvePhotoPathAsync(studyUID, fileName, cancellationToken)
                .ConfigureAwait(false);
            if (path is null)
            {
                return Results.NotFound();
            }

            var contentType = ResolvePhotoContentType(path);
            var downloadName = Path.GetFileName(path);
            // With download=true a download name is supplied, which makes the response an
            // attachment; otherwise the file is served inline. Range processing lets clients fetch
            // partial content of large files such as .npy or .raw volumes.
            return download
                ? Results.File(path, contentType, downloadName, enableRangeProcessing: true)
                : Results.File(path, contentType, enableRangeProcessing: true);
        });

        return group;
    }

    private static string ResolvePhotoContentType(string path)
    {
        // The extension is lower-cased first, so "IMG.JPG" maps to image/jpeg. Any extension not
        // listed, including none, falls back to application/octet-stream.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".json" => "application/json",
            ".npy" => "application/x-npy",
            ".raw" => "application/octet-stream",
            _ => "application/octet-stream",
        };
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Matching ignores case, and any unknown value falls back to Opg: "MIP" gives Mip, while "max"
    /// or "" gives Opg.
    /// </summary>
    private static ProjectionMode ParseProjection(string projection) => projection.ToLowerInvariant() switch
    {
        "mip" => ProjectionMode.Mip,
        "min" => ProjectionMode.Min,
        "mean" => ProjectionMode.Mean,
        "softmip" => ProjectionMode.SoftMip,
        _ => ProjectionMode.Opg,
    };
}

/// <summary>
/// Request body for export-panoramic, which accepts points under either an archPoints or a points
/// property.
/// </summary>
public sealed class ArchCalibrationBody
{
    public List<ArchPointDto>? ArchPoints { get; set; }
    public List<ArchPointDto>? Points { get; set; }

    public IReadOnlyList<(double X, double Y)>? ToPoints()
    {
        // ArchPoints wins whenever it is non-null, even if short. With two ArchPoints and five
        // Points, the result is null rather than falling back to Points.
        var raw = ArchPoints ?? Points;
        if (raw is null || raw.Count < 3)
        {
            return null;
        }

        // Keeps the client's point order as (X, Y) tuples.
        return raw.Select(p => (p.X, p.Y)).ToList();
    }
}

public sealed class ArchPointDto
{
    public double X { get; set; }
    public double Y { get; set; }
}
