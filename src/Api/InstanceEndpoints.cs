/*
 * Serves per-instance data by SOP Instance UID under /api/instances: parsed metadata as JSON,
 * pixel data as raw bytes or PNG, and rendered JPEG slices. Every handler runs the same chain
 * first. It looks up the database row with GetInstanceAsync, then a file path with
 * InstancePathResolver, and answers 404 when either is missing. Only the render handler reaches
 * past the single file, loading every path of the instance's study to build a multiplanar slice.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Dicom;
using EZ_DicomWatch.Services;

namespace EZ_DicomWatch.Api;

/// <summary>
/// 影像实例查询和解析数据 API。
/// </summary>
public static class InstanceEndpoints
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static RouteGroupBuilder MapInstanceEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/instances");

        group.MapGet("/{sopUID}/metadata", async (
            string sopUID,
            SqliteDatabase database,
            InstancePathResolver pathResolver,
            DicomMetadataExtractor extractor) =>
        {
            var instance = await database.GetInstanceAsync(sopUID);
            if (instance == null)
            {
                return Results.NotFound();
            }

            var path = await pathResolver.ResolveInstancePathAsync(instance);
            if (path == null)
            {
                return Results.NotFound();
            }

            var metadata = await extractor.ExtractAsync(path);
            // A third 404 covers an extractor that returns null for the resolved file. Otherwise
            // the extracted MetadataJson string is written as is, so JsonOptions plays no part
            // here.
            return metadata == null ? Results.NotFound() : Results.Content(metadata.MetadataJson, "application/json");
        });

        group.MapGet("/{sopUID}/pixeldata", async (
            string sopUID,
            SqliteDatabase database,
            InstancePathResolver pathResolver,
            [FromQuery] string format = "raw",
            [FromQuery] double? windowCenter = null,
            [FromQuery] double? windowWidth = null) =>
        {
            var instance = await database.GetInstanceAsync(sopUID);
            if (instance == null)
            {
                return Results.NotFound();
            }

            var path = await pathResolver.ResolveInstancePathAsync(instance);
            if (path == null)
            {
                return Results.NotFound();
            }

            // Any format other than "png" (matched ignoring case) yields the raw pixel bytes, e.g.
            // format=RAW or format=jpg both return octet-stream. Window center and width reach
            // only the PNG export and are ignored for raw output.
            return format.Equals("png", StringComparison.OrdinalIgnoreCase)
                ? Results.File(PixelDataExporter.ExportJpegPixelData(path, windowCenter, windowWidth), "image/png")
                : Results.File(PixelDataExporter.ExportRawPixelData(path), "application/octet-stream");
        });

        group.MapGet("/{sopUID}/render", async (
            string sopUID,
            SqliteDatabase database,
            InstancePathResolver pathResolver,
            DicomImageRenderer renderer,
            [FromQuery] string plane = "axial",
            [FromQuery] int sliceIndex = 0,
            [FromQuery] double windowCenter = 500,
            [FromQuery] double windowWidth = 2000) =>
        {
            var instance = await database.GetInstanceAsync(sopUID);
            if (instance == null)
            {
                return Results.NotFound();
            }

            var filePath = await pathResolver.ResolveInstancePathAsync(instance);
            if (filePath == null)
            {
                return Results.NotFound();
            }

            byte[] jpeg;
            // The single-file shortcut applies only to axial slice 0. For example,
            // plane=axial&sliceIndex=3 and plane=coronal&sliceIndex=0 both take the study-wide MPR
            // branch, which first resolves all instance paths of the study.
            if (plane.Equals("axial", StringComparison.OrdinalIgnoreCase) && sliceIndex == 0)
            {
                jpeg = renderer.RenderInstanceToJpeg(filePath, windowCenter, windowWidth, 90);
            }
            else
            {
                var paths = await pathResolver.ResolveStudyInstancePathsAsync(instance.StudyInstanceUid);
                jpeg = renderer.RenderMprSlice(paths, plane, sliceIndex, windowCenter, windowWidth, 90);
            }

            return Results.File(jpeg, "image/jpeg");
        });

        return group;
    }
}
