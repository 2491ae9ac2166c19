/*
 * Maps two network diagnostic routes under /api/network and a separate /health route. Every
 * handler calls NetworkStatusService.CheckNow on each request, so each response reflects the
 * moment of the request. /status always answers 200 with the full snapshot. /check answers 503
 * with the same body when the service is not ready for clients. /health reduces the snapshot to a
 * small summary.
 */
using EZ_DicomWatch.Services;
using Microsoft.AspNetCore.Http;

namespace EZ_DicomWatch.Api;

public static class NetworkEndpoints
{
    public static RouteGroupBuilder MapNetworkEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/network");

        group.MapGet("/status", (NetworkStatusService networkStatusService) =>
        {
            var result = networkStatusService.CheckNow();
            return Results.Ok(result);
        });

        // Same body as /status, but the status code carries readiness, so a probe that only reads
        // the HTTP code can tell a ready service from one that is not.
        group.MapGet("/check", (NetworkStatusService networkStatusService) =>
        {
            var result = networkStatusService.CheckNow();
            return result.IsReadyForClients ? Results.Ok(result) : Results.Json(result, statusCode: StatusCodes.Status503ServiceUnavailable);
        });

        return group;
    }

    /// <summary>
    /// The service instance is passed in by the caller instead of being injected per request, so it
    /// must already exist when the route is mapped. The route always returns 200, and readiness
    /// shows only in the status field as "ok" or "degraded".
    /// </summary>
    public static void MapHealthEndpoint(this WebApplication app, NetworkStatusService networkStatusService)
    {
        app.MapGet("/health", () =>
        {
            var snapshot = networkStatusService.CheckNow();
            return Results.Ok(new
            {
                status = snapshot.IsReadyForClients ? "ok" : "degraded",
                service = snapshot.ServiceName,
                serverAccessRole = snapshot.ServerAccessRole,
                serverAccessDisplayName = snapshot.ServerAccessDisplayName,
                roleDisplayName = snapshot.ServerAccessDisplayName,
                httpListening = snapshot.HttpListening,
                recommendedBaseUrl = snapshot.RecommendedBaseUrl,
                reachableBaseUrls = snapshot.ReachableBaseUrls,
                localIpAddresses = snapshot.LocalIpAddresses,
                connectedWebSocketClients = snapshot.ConnectedWebSocketClients,
                issueCount = snapshot.Issues.Count
            });
        });
    }
}
