/*
 * HTTP routes for listing CT monitor directories and switching them on or off. Reads go straight
 * to CtMonitorDirectoryService, or to EffectiveWatchDirectoryProvider's snapshot of manual, auto
 * and effective directories. The rescan and enable/disable POSTs first pass IsAuthorized against
 * the configured admin token. Every directory record leaves the API through ToDto, so its JSON
 * shape is fixed in one place.
 */
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EZ_DicomWatch.Api;

public static class CtDirectoryEndpoints
{
    public static RouteGroupBuilder MapCtDirectoryEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/ct-directories");

        group.MapGet("/", async (CtMonitorDirectoryService directoryService, CancellationToken cancellationToken) =>
        {
            // Passes null as the first argument; the total and the enabled count are then worked
            // out from the returned list in memory.
            var all = await directoryService.ListAsync(null, cancellationToken);
            return Results.Ok(new
            {
                discoveryEnabled = directoryService.IsDiscoveryEnabled,
                total = all.Count,
                enabled = all.Count(r => r.Enable),
                directories = all.Select(ToDto)
            });
        });

        group.MapGet("/effective", async (EffectiveWatchDirectoryProvider watchProvider, CancellationToken cancellationToken) =>
        {
            var snapshot = await watchProvider.GetSnapshotAsync(cancellationToken);
            return Results.Ok(new
            {
                manualDirectories = snapshot.ManualDirectories,
                autoDirectories = snapshot.AutoDirectories.Select(ToDto),
                effectiveDirectories = snapshot.EffectiveDirectories
            });
        });

        group.MapPost("/rescan", async (
            HttpContext context,
            SettingsService settingsService,
            CtMonitorDirectoryService directoryService,
            CancellationToken cancellationToken) =>
        {
            // A failed check returns 401 with a JSON error body rather than a bare status; the
            // same guard is repeated in each POST route.
            if (!IsAuthorized(context, settingsService))
                return Results.Json(new { error = "需要有效的 X-Admin-Token" }, statusCode: StatusCodes.Status401Unauthorized);

            var result = await directoryService.RescanAsync(cancellationToken);
            return Results.Ok(new
            {
                message = "CT 目录扫描完成",
                registryFound = result.RegistryFound,
                configFound = result.ConfigFound,
                totalEnabled = result.TotalEnabled,
                directories = result.Directories.Select(ToDto)
            });
        });

        group.MapPost("/{id:long}/enable", async (
            long id,
            HttpContext context,
            SettingsService settingsService,
            CtMonitorDirectoryService directoryService,
            CancellationToken cancellationToken) =>
        {
            if (!IsAuthorized(context, settingsService))
                return Results.Json(new { error = "需要有效的 X-Admin-Token" }, statusCode: StatusCodes.Status401Unauthorized);

            // SetEnabledAsync returns null for an unknown id, which maps to 404; the {id:long}
            // route constraint keeps a non-numeric id from reaching this handler at all.
            var record = await directoryService.SetEnabledAsync(id, true, cancellationToken);
            return record == null ? Results.NotFound(new { error = "目录不存在" }) : Results.Ok(ToDto(record));
        });

        group.MapPost("/{id:long}/disable", async (
            long id,
            HttpContext context,
            SettingsService settingsService,
            CtMonitorDirectoryService directoryService,
            CancellationToken cancellationToken) =>
        {
            if (!IsAuthorized(context, settingsService))
                return Results.Json(new { error = "需要有效的 X-Admin-Token" }, statusCode: StatusCodes.Status401Unauthorized);

            var record = await directoryService.SetEnabledAsync(id, false, cancellationToken);
            return record == null ? Results.NotFound(new { error = "目录不存在" }) : Results.Ok(ToDto(record));
        });

        return group;
    }

    /// <summary>
    /// Renames the model's Enable, CreateTimeUtc and LastCheckTimeUtc to enabled, createdAtUtc and
    /// lastCheckAtUtc, so changing a name here changes the JSON of all four routes that return
    /// directories.
    /// </summary>
    private static object ToDto(CtMonitorDirectoryRecord record) => new
    {
        id = record.Id,
        softwareName = record.SoftwareName,
        softwareType = record.SoftwareType,
        monitorPath = record.MonitorPath,
        detectMethod = record.DetectMethod,
        enabled = record.Enable,
        status = record.Status,
        sourceFile = record.SourceFile,
        lastDcmCount = record.LastDcmCount,
        createdAtUtc = record.CreateTimeUtc,
        lastCheckAtUtc = record.LastCheckTimeUtc
    };

    private static bool IsAuthorized(HttpContext context, SettingsService settingsService)
    {
        // The token is read from the effective options on every call rather than being held by
        // this class.
        var expectedToken = settingsService.GetEffectiveOptions().AdminApiToken;
        // A missing or whitespace-only token turns the check off, and every caller passes.
        if (string.IsNullOrWhiteSpace(expectedToken))
            return true;

        // The X-Admin-Token header must match exactly and case-sensitively; a header sent with
        // several values is joined by ToString and so won't equal a single token.
        return context.Request.Headers.TryGetValue("X-Admin-Token", out var token) &&
               string.Equals(token.ToString(), expectedToken, StringComparison.Ordinal);
    }
}
