/*
 * Turns a list of CBCT slice files into one downsampled HU volume packed as bytes, plus JSON
 * metadata and stage timings. BuildVolume first reads every header, checks that all slices share
 * one nonzero size, sorts them and keeps every ds-th, then reopens each kept file for pixels via
 * DicomPixelReader and copies a strided subset into one shared short array. ForEachSlice runs both
 * per-slice stages sequentially or in parallel; each z writes only its own block of voxels and its
 * own min/max entry, so no locking is needed. TryParseMetadata reads the JSON back with the same
 * options.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using FellowOakDicom;

namespace EZ_DicomWatch.Dicom;

/// <summary>
/// CBCT 切片 → HU int16 小端体数据（x 最快，其次 y，最后 z）。
/// 与 VolumeBuilder 一致，下采样同时跳过像素和切片（x、y、z 三个方向都按倍数取样）。
/// </summary>
public static class CbctVolumePreprocessor
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options are used
    /// for writing and for TryParseMetadata, so names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The factor is part of the name, so each downsample factor has its own .bin/.json pair.
    /// </summary>
    public static string GetCacheBinFileName(int downsampleFactor) => $"volume_cache_ds{downsampleFactor}.bin";

    public static string GetCacheJsonFileName(int downsampleFactor) => $"volume_cache_ds{downsampleFactor}.json";

    public static VolumeResult BuildVolume(IReadOnlyList<string> instancePaths, int downsampleFactor, bool parallel)
    {
        if (instancePaths.Count == 0)
        {
            throw new InvalidOperationException("没有可用于生成体数据的 DICOM 切片。");
        }

        // A factor of 0 or below is treated as 1, meaning no downsampling.
        var ds = Math.Max(1, downsampleFactor);
        var total = Stopwatch.StartNew();

        var stage = Stopwatch.StartNew();
        var headers = new DicomDataset[instancePaths.Count];
        // Headers only: SkipLargeTags leaves pixel data unread here; pixels are loaded later, only
        // for kept slices.
        ForEachSlice(headers.Length, parallel, i => headers[i] = DicomFile.Open(instancePaths[i], FileReadOption.SkipLargeTags).Dataset);
        var headerLoadMs = stage.ElapsedMilliseconds;

        var columns = headers[0].GetSingleValueOrDefault(DicomTag.Columns, 0);
        var rows = headers[0].GetSingleValueOrDefault(DicomTag.Rows, 0);
        // Every slice must match the first one's size and be nonzero, otherwise the build throws
        // naming the offending file.
        for (var i = 0; i < headers.Length; i++)
        {
            var c = headers[i].GetSingleValueOrDefault(DicomTag.Columns, 0);
            var r = headers[i].GetSingleValueOrDefault(DicomTag.Rows, 0);
            if (c != columns || r != rows || c == 0 || r == 0)
            {
                throw new InvalidOperationException(
                    $"切片尺寸不一致，无法生成体数据: {Path.GetFileName(instancePaths[i])} 为 {c}x{r}，首张切片为 {columns}x{rows}。");
            }
        }

        // 按 ImagePositionPatient 的 z 排序；缺少位置时按 InstanceNumber
        var byPosition = headers.All(h => h.Contains(DicomTag.ImagePositionPatient) && h.GetValues<double>(DicomTag.ImagePositionPatient).Length >= 3);
        // If even one header lacks a 3-value position, every slice is keyed by InstanceNumber
        // instead, with 0 when missing.
        var sortKeys = headers
            .Select(h => byPosition
                ? h.GetValues<double>(DicomTag.ImagePositionPatient)[2]
                : h.GetSingleValueOrDefault(DicomTag.InstanceNumber, 0))
            .ToArray();
        // OrderBy is stable, so equal keys keep input order. After sorting only every ds-th slice
        // is kept: 10 slices with ds = 3 keep sorted positions 0, 3, 6, 9, so dimZ = 4.
        var slices = Enumerable.Range(0, headers.Length)
            .OrderBy(i => sortKeys[i])
            .Where((_, index) => index % ds == 0)
            .ToArray();

        // Integer division drops leftover pixels: 512 columns with ds = 2 give dimX = 256; Max
        // keeps one voxel when ds exceeds the size.
        var dimX = Math.Max(1, columns / ds);
        var dimY = Math.Max(1, rows / ds);
        var dimZ = slices.Length;
        var sliceStride = dimX * dimY;
        var voxels = new short[sliceStride * dimZ];
        var sliceMin = new short[dimZ];
        var sliceMax = new short[dimZ];

        stage.Restart();
        // Each kept slice is reopened in full because the headers above skipped pixel data; a
        // pixel read failure is rethrown with the file name added.
        ForEachSlice(dimZ, parallel, z =>
        {
            var path = instancePaths[slices[z]];
            short[] hu;
            try
            {
                hu = DicomPixelReader.ReadHuValues(DicomFile.Open(path).Dataset);
            }
            catch (InvalidOperationException ex)
            {
                throw new InvalidOperationException($"切片 {Path.GetFileName(path)} 无法读取像素: {ex.Message}", ex);
            }

            short min = short.MaxValue;
            short max = short.MinValue;
            var offset = z * sliceStride;
            for (var y = 0; y < dimY; y++)
            {
                // Nearest sampling without averaging: voxel (x, y) takes source pixel (x·ds,
                // y·ds). With ds = 2 and 512 columns, x = 5, y = 3 reads index 3·2·512 + 10 =
                // 3082.
                var srcRow = y * ds * columns;
                for (var x = 0; x < dimX; x++)
                {
                    var value = hu[srcRow + x * ds];
                    voxels[offset + y * dimX + x] = value;
                    min = Math.Min(min, value);
                    max = Math.Max(max, value);
                }
            }

            sliceMin[z] = min;
            sliceMax[z] = max;
        });
        var sliceBuildMs = stage.ElapsedMilliseconds;

        stage.Restart();
        var binData = new byte[voxels.Length * sizeof(short)];
        Buffer.BlockCopy(voxels, 0, binData, 0, binData.Length);

        var first = headers[slices[0]];
        var pixelSpacing = first.Contains(DicomTag.PixelSpacing)
            ? first.GetValues<double>(DicomTag.PixelSpacing)
            : new[] { 1.0, 1.0 };
        // DICOM PixelSpacing lists row spacing first, so index 0 is the y spacing and index 1 the
        // x spacing; a single value serves both.
        var spacingY = pixelSpacing[0];
        var spacingX = pixelSpacing.Length > 1 ? pixelSpacing[1] : pixelSpacing[0];
        double sliceThickness;
        // With positions, thickness is the z span of the first and last kept slices divided by the
        // gaps between them, so thinning is already included: kept z from 0 to 99.5 mm over 200
        // slices gives 0.5 mm.
        if (byPosition && dimZ >= 2)
        {
            sliceThickness = Math.Abs(sortKeys[slices[^1]] - sortKeys[slices[0]]) / (dimZ - 1);
        }
        else
        {
            // Without positions, the tag spacing is multiplied by ds here; the fallback chain is
            // SpacingBetweenSlices, then SliceThickness, then the unscaled x pixel spacing.
            sliceThickness = ds * first.GetSingleValueOrDefault(DicomTag.SpacingBetweenSlices,
                first.GetSingleValueOrDefault(DicomTag.SliceThickness, spacingX));
        }

        var metadata = new VolumeMetadata
        {
            DimX = dimX,
            DimY = dimY,
            DimZ = dimZ,
            PixelSpacingX = spacingX * ds,
            PixelSpacingY = spacingY * ds,
            SliceThickness = sliceThickness,
            SourceInstanceCount = instancePaths.Count,
            BinSizeBytes = binData.Length,
            DownsampleFactor = ds,
            DownsampleAxes = "xyz",
            ValueType = "hu_int16",
            ByteOrder = "little_endian",
            VoxelOrder = "x_fastest_then_y_then_z",
            MinHu = sliceMin.Min(),
            MaxHu = sliceMax.Max()
        };
        var metadataJson = JsonSerializer.Serialize(metadata, JsonOptions);
        var packMs = stage.ElapsedMilliseconds;

        total.Stop();
        // The 1e-6 s floor keeps both throughput divisions finite for very fast runs.
        var seconds = Math.Max(total.Elapsed.TotalSeconds, 1e-6);
        return new VolumeResult
        {
            BinData = binData,
            MetadataJson = metadataJson,
            Metadata = metadata,
            Timing = new VolumeBuildTiming
            {
                TotalMs = total.ElapsedMilliseconds,
                HeaderLoadMs = headerLoadMs,
                SliceBuildMs = sliceBuildMs,
                PackMs = packMs,
                Parallel = parallel,
                DimX = dimX,
                DimY = dimY,
                DimZ = dimZ,
                ThroughputSlicesPerSec = instancePaths.Count / seconds,
                ThroughputMbPerSec = binData.Length / (1024.0 * 1024.0) / seconds
            }
        };
    }

    /// <summary>
    /// Malformed JSON yields null instead of an exception.
    /// </summary>
    public static VolumeMetadata? TryParseMetadata(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<VolumeMetadata>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void ForEachSlice(int count, bool parallel, Action<int> body)
    {
        if (!parallel)
        {
            for (var i = 0; i < count; i++)
            {
                body(i);
            }

            return;
        }

        try
        {
            Parallel.For(0, count, body);
        }
        catch (AggregateException ex)
        {
            // Parallel.For wraps failures in AggregateException; rethrowing the first inner
            // exception with its original stack gives callers the same exception types as the
            // sequential loop.
            ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw();
        }
    }

    public sealed class VolumeResult
    {
        public byte[] BinData { get; init; } = Array.Empty<byte>();
        public string MetadataJson { get; init; } = string.Empty;
        public VolumeMetadata Metadata { get; init; } = new();
        public VolumeBuildTiming Timing { get; init; } = new();
    }

    public sealed class VolumeMetadata
    {
        public int DimX { get; init; }
        public int DimY { get; init; }
        public int DimZ { get; init; }
        public double PixelSpacingX { get; init; }
        public double PixelSpacingY { get; init; }
        public double SliceThickness { get; init; }
        public int SourceInstanceCount { get; init; }
        public long BinSizeBytes { get; init; }
        public int DownsampleFactor { get; init; }
        public string DownsampleAxes { get; init; } = string.Empty;
        public string ValueType { get; init; } = string.Empty;
        public string ByteOrder { get; init; } = string.Empty;
        public string VoxelOrder { get; init; } = string.Empty;
        public short MinHu { get; init; }
        public short MaxHu { get; init; }
    }

    public sealed class VolumeBuildTiming
    {
        public long TotalMs { get; init; }
        public long HeaderLoadMs { get; init; }
        public long SliceBuildMs { get; init; }
        public long PackMs { get; init; }
        public bool Parallel { get; init; }
        public int DimX { get; init; }
        public int DimY { get; init; }
        public int DimZ { get; init; }
        public double ThroughputSlicesPerSec { get; init; }
        public double ThroughputMbPerSec { get; init; }
    }
}
