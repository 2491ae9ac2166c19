/*
 * Routes for browsing media by category. /categories lists the MediaCategories definitions, and
 * /info-list checks the category, packs the query string into a MediaInfoQueryFilter and returns
 * MediaInfoListService's result unchanged.
 */
using EZ_DicomWatch.Data.Models;
using EZ_DicomWatch.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace EZ_DicomWatch.Api;

public static class MediaInfoEndpoints
{
    public static RouteGroupBuilder MapMediaInfoEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/media");

        // Exposes only the category, label and description of each definition.
        group.MapGet("/categories", () => Results.Ok(new
        {
            categories = MediaCategories.Definitions.Select(definition => new
            {
                category = definition.Category,
                label = definition.Label,
                description = definition.Description
            })
        }));

        group.MapGet("/info-list", async (
            MediaInfoListService mediaInfoService,
            [FromQuery] string? category,
            [FromQuery] string? patientName,
            [FromQuery] string? patientId,
            [FromQuery] string? studyDateFrom,
            [FromQuery] string? studyDateTo,
            [FromQuery] bool readyOnly = false,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 20,
            CancellationToken cancellationToken = default) =>
        {
            // A null or blank category skips the check; anything else must parse, and the 400
            // response lists the allowed values taken from the definitions.
            if (!string.IsNullOrWhiteSpace(category) &&
                !MediaCategories.TryParse(category, out _))
            {
                return Results.BadRequest(new
                {
                    error = "category 仅支持 ct、panoramic、photo、all",
                    allowed = MediaCategories.Definitions.Select(d => d.Category)
                });
            }

            var result = await mediaInfoService.QueryAsync(new MediaInfoQueryFilter
            {
                Category = category ?? "all",
                PatientName = patientName,
                PatientId = patientId,
                StudyDateFrom = studyDateFrom,
                StudyDateTo = studyDateTo,
                ReadyOnly = readyOnly,
                Page = page,
                PageSize = pageSize
            }, cancellationToken);

            return Results.Ok(result);
        });

        return group;
    }
}
