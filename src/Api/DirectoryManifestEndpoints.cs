/*
 * Serves one GET route, /api/directories/manifest, returning StudyArchiveService's directory
 * manifest as JSON.
 */
using System.Text.Json;
using EZ_DicomWatch.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EZ_DicomWatch.Api;

public static class DirectoryManifestEndpoints
{
    /// <summary>
    /// Web defaults make the properties serialise in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static RouteGroupBuilder MapDirectoryManifestEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/directories");

        group.MapGet("/manifest", (StudyArchiveService archiveService) =>
        {
            // Built synchronously on each request, with no caching at this level.
            var manifest = archiveService.BuildDirectoryManifest();
            return Results.Json(manifest, JsonOptions);
        });

        return group;
    }
}
