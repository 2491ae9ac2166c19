/*
 * Maps GET /api/watch/integrity. Each request runs an inspection of the watch directories, passing
 * the request's cancellation token, and returns the report with status 200.
 */
using EZ_DicomWatch.Services;
using Microsoft.AspNetCore.Http;

namespace EZ_DicomWatch.Api;

public static class WatchEndpoints
{
    public static RouteGroupBuilder MapWatchEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/watch");

        group.MapGet("/integrity", async (
            WatchDirectoryIntegrityService integrityService,
            CancellationToken cancellationToken) =>
        {
            var report = await integrityService.InspectWatchDirectoriesAsync(cancellationToken);
            return Results.Ok(report);
        });

        return group;
    }
}
