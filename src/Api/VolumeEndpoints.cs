/*
 * Serves a study's volume from VolumeCacheService either as raw bytes, with single byte-range
 * support, or as its JSON metadata. Both handlers clamp downsample to 1..8 and ask GetOrBuildAsync
 * for the same study and factor. The bin handler writes to the response body itself and parses
 * Range with TryParseRange.
 */
using EZ_DicomWatch.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace EZ_DicomWatch.Api;

public static class VolumeEndpoints
{
    public static RouteGroupBuilder MapVolumeEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/api/studies");

        group.MapGet("/{studyUID}/volume.bin", ServeVolumeBinAsync);
        group.MapGet("/{studyUID}/volume.json", ServeVolumeJsonAsync);
        // 兼容旧路径
        group.MapGet("/{studyUID}/volume", ServeVolumeBinAsync);

        return group;
    }

    private static async Task<IResult> ServeVolumeBinAsync(
        HttpContext context,
        string studyUID,
        VolumeCacheService volumeCacheService,
        [FromQuery] int downsample = 2)
    {
        // Out-of-range values are pulled back in, so 0 becomes 1 and 16 becomes 8.
        downsample = Math.Clamp(downsample, 1, 8);

        var cached = await volumeCacheService.GetOrBuildAsync(studyUID, downsample,
            context.RequestAborted);

        // An empty buffer counts as not found, which also keeps TryParseRange from ever seeing a
        // length of zero.
        if (cached == null || cached.BinData.Length == 0)
            return Results.NotFound();

        var data = cached.BinData;
        context.Response.Headers.AcceptRanges = "bytes";
        context.Response.ContentType = "application/octet-stream";

        if (context.Request.Headers.TryGetValue("Range", out var rangeValues) &&
            TryParseRange(rangeValues.ToString(), data.Length, out var start, out var end))
        {
            // The length fits an int because the range lies inside a byte array; for example,
            // bytes 90-99 give 10.
            var length = (int)(end - start + 1);
            context.Response.StatusCode = StatusCodes.Status206PartialContent;
            context.Response.Headers.ContentRange = $"bytes {start}-{end}/{data.Length}";
            context.Response.ContentLength = length;

            await context.Response.Body.WriteAsync(
                data.AsMemory((int)start, length),
                context.RequestAborted);
            return Results.Empty;
        }

        context.Response.ContentLength = data.Length;
        await context.Response.Body.WriteAsync(data, context.RequestAborted);
        return Results.Empty;
    }

    private static async Task<IResult> ServeVolumeJsonAsync(
        string studyUID,
        VolumeCacheService volumeCacheService,
        [FromQuery] int downsample = 2)
    {
        downsample = Math.Clamp(downsample, 1, 8);

        var cached = await volumeCacheService.GetOrBuildAsync(studyUID, downsample);
        if (cached == null || string.IsNullOrEmpty(cached.MetadataJson))
            return Results.NotFound();

        return Results.Content(cached.MetadataJson, "application/json");
    }

    private static bool TryParseRange(string rangeHeader, long totalLength, out long start, out long end)
    {
        start = 0;
        end = 0;
        if (!rangeHeader.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            return false;

        // Only the first of several comma-separated ranges is used, so "bytes=0-9,20-29" serves
        // bytes 0-9.
        var range = rangeHeader["bytes=".Length..].Split(',')[0].Trim();
        var parts = range.Split('-', 2);
        if (parts.Length != 2) return false;

        if (string.IsNullOrEmpty(parts[0]))
        {
            // 后缀范围 bytes=-N：最后 N 个字节
            if (!long.TryParse(parts[1], out var suffixLength) || suffixLength <= 0) return false;
            // With 100 bytes, "bytes=-10" gives 90-99, and "bytes=-500" starts at 0, so the whole
            // buffer is returned as a 206.
            start = Math.Max(0, totalLength - suffixLength);
            end = totalLength - 1;
            return true;
        }

        // An unparsable start falls back to 0 instead of rejecting the header.
        if (!long.TryParse(parts[0], out start)) start = 0;
        // An open end such as "bytes=90-" runs to the last byte.
        if (string.IsNullOrEmpty(parts[1]))
            end = totalLength - 1;
        else if (!long.TryParse(parts[1], out end)) return false;

        // 起点超出文件或终点在起点之前：不按范围返回，改为返回整个文件
        if (start >= totalLength || end < start) return false;

        // By this point start is already in range; end is cut to the last byte, so with 100 bytes
        // "bytes=90-200" gives 90-99.
        start = Math.Clamp(start, 0, totalLength - 1);
        end = Math.Clamp(end, start, totalLength - 1);
        return true;
    }
}
