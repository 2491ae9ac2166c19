/*
 * Answers study queries under /api/studies: a filtered, paged listing, one study by UID, and that
 * study's series and instances. The listing packs its query parameters into a StudyQueryFilter for
 * QueryStudiesAsync. The other routes call SqliteDatabase directly and serialize results with web
 * JSON defaults.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Data.Models;

namespace EZ_DicomWatch.Api;

/// <summary>
/// Study / Series / Instance 查询 API。
/// </summary>
public static class StudyEndpoints
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static RouteGroupBuilder MapStudyEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/studies");

        group.MapGet("/", async (
            SqliteDatabase database,
            [FromQuery] string? patientName,
            [FromQuery] string? patientId,
            [FromQuery] string? modality,
            [FromQuery] string? studyDateFrom,
            [FromQuery] string? studyDateTo,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 20) =>
        {
            var filter = new StudyQueryFilter
            {
                PatientName = patientName,
                PatientId = patientId,
                Modality = modality,
                StudyDateFrom = studyDateFrom,
                StudyDateTo = studyDateTo,
                Page = page,
                PageSize = Math.Clamp(pageSize, 1, 100)
            };

            var result = await database.QueryStudiesAsync(filter);
            return Results.Json(result, JsonOptions);
        });

        group.MapGet("/{studyUID}", async (string studyUID, SqliteDatabase database) =>
        {
            var study = await database.GetStudyAsync(studyUID);
            // A missing study maps to 404; otherwise the record is serialized with camelCase
            // names.
            return study == null ? Results.NotFound() : Results.Json(study, JsonOptions);
        });

        group.MapGet("/{studyUID}/series", async (string studyUID, SqliteDatabase database) =>
        {
            var study = await database.GetStudyAsync(studyUID);
            // The study is checked first so an unknown UID yields 404 rather than an empty series
            // array.
            if (study == null)
            {
                return Results.NotFound();
            }

            var series = await database.GetSeriesByStudyAsync(studyUID);
            return Results.Json(series, JsonOptions);
        });

        group.MapGet("/{studyUID}/instances", async (string studyUID, SqliteDatabase database) =>
        {
            var study = await database.GetStudyAsync(studyUID);
            // As with series, a study lookup guards the instance list so an unknown UID gives 404
            // instead of an empty array.
            if (study == null)
            {
                return Results.NotFound();
            }

            var instances = await database.GetInstancesByStudyAsync(studyUID);
            return Results.Json(instances, JsonOptions);
        });

        return group;
    }
}
