/*
 * Exposes admin HTTP endpoints under /api/admin: a full data reset, a volume conversion benchmark
 * and a feature report. The reset and benchmark handlers first call IsAuthorized, which compares
 * the X-Admin-Token header with AdminApiToken from the effective settings, and answer 401 when it
 * fails. The actual work is delegated to DataResetService and VolumeConversionBenchmarkService.
 * The handlers only pick the branch and shape the JSON. Settings are fetched per request through
 * GetEffectiveOptions rather than captured when the routes are mapped.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Services;

namespace EZ_DicomWatch.Api;

public static class AdminEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names for the benchmark and feature responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static RouteGroupBuilder MapAdminEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/admin");
        // Clears the image list and archive through ResetAllAsync and echoes the paths and
        // deletion counts it reports. The request's cancellation token is handed to the reset.
        group.MapPost("/reset", async (HttpContext context, SettingsService settingsService, DataResetService resetService, CancellationToken cancellationToken) =>
        {
            if (!IsAuthorized(context, settingsService))
            {
                return Results.Json(new { error = "需要有效的 X-Admin-Token" }, statusCode: 401);
            }

            var result = await resetService.ResetAllAsync(cancellationToken);
            return Results.Ok(new
            {
                message = "已清空影像清单与归档目录。监控目录内历史 DICOM 不会转换，仅之后新添加的文件会入库。",
                result.DatabasePath,
                result.ArchiveDirectory,
                result.DeletedDatabaseRows,
                result.DeletedArchiveFiles
            });
        });

        // When omitted, runs defaults to 3 and write to false. Downsample and parallel stay null
        // and are forwarded as null, so the benchmark service picks their values.
        group.MapPost("/volume-benchmark", async (
            HttpContext context,
            SettingsService settingsService,
            VolumeConversionBenchmarkService benchmarkService,
            [FromQuery] string? studyUid = null,
            [FromQuery] string? directory = null,
            [FromQuery] int? downsample = null,
            [FromQuery] bool? parallel = null,
            [FromQuery] int runs = 3,
            [FromQuery] bool write = false,
            CancellationToken cancellationToken = default) =>
        {
            if (!IsAuthorized(context, settingsService))
            {
                return Results.Json(new { error = "需要有效的 X-Admin-Token" }, statusCode: 401);
            }

            // A non-blank directory takes precedence over studyUid: with both given, only the
            // directory is benchmarked, and that call gets no cancellation token.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                return Results.Json(
                    benchmarkService.BenchmarkDirectory(directory, downsample, parallel, runs, write),
                    JsonOptions);
            }

            // With neither input the request fails with 400 and sample query strings instead of
            // guessing a target.
            if (string.IsNullOrWhiteSpace(studyUid))
            {
                return Results.BadRequest(new
                {
                    error = "请提供 studyUid 或 directory",
                    examples = new
                    {
                        study = "POST /api/admin/volume-benchmark?studyUid={uid}&downsample=2&parallel=true&runs=3",
                        directory = "POST /api/admin/volume-benchmark?directory=C:\\DICOM\\SLC&downsample=2&runs=3"
                    }
                });
            }

            // A null report means no study matched the UID, which is mapped to 404.
            var report = await benchmarkService.BenchmarkStudyAsync(studyUid, downsample, parallel, runs, write, cancellationToken);
            return report == null
                ? Results.NotFound(new { error = "Study 不存在" })
                : Results.Json(report, JsonOptions);
        });

        // This handler does not call IsAuthorized, so the flags are returned without a token.
        // panoramicStatus is a readable message chosen from EnablePanoramicExport.
        group.MapGet("/features", (SettingsService settingsService) =>
        {
            var options = settingsService.GetEffectiveOptions();
            return Results.Json(new
            {
                enablePanoramicExport = options.EnablePanoramicExport,
                parallelVolumeBuild = options.ParallelVolumeBuild,
                fastVolumeArchiveIntegrityCheck = options.FastVolumeArchiveIntegrityCheck,
                defaultVolumeDownsample = options.DefaultVolumeDownsample,
                archiveMode = options.ArchiveMode,
                panoramicStatus = options.EnablePanoramicExport
                    ? "全景导出已启用"
                    : "全景导出已暂停（代码保留）。appsettings.json 中 EnablePanoramicExport=true 可恢复。"
            }, JsonOptions);
        });

        return group;
    }

    private static bool IsAuthorized(HttpContext context, SettingsService settingsService)
    {
        var token = settingsService.GetEffectiveOptions().AdminApiToken;
        // The blank-token check comes before the header comparison, so an unset token can never be
        // matched by an empty header and every guarded endpoint stays closed.
        if (string.IsNullOrWhiteSpace(token))
        {
            return false; // 未配置 AdminApiToken 时管理接口关闭
        }

        // Comparison is ordinal and case-sensitive. A header sent more than once is joined with
        // commas by StringValues.ToString and so does not equal a single token.
        return context.Request.Headers.TryGetValue("X-Admin-Token", out var provided) &&
               string.Equals(provided.ToString(), token, StringComparison.Ordinal);
    }
}
