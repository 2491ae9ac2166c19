/*
 * Times CbctVolumePreprocessor.BuildVolume on either a study's resolved instance files or the
 * DICOM-like files in one directory, and returns an anonymous report object. Both public entry
 * points gather the paths and an optional output folder under "_benchmark" in the archive root,
 * then pass them to BenchmarkPaths. BenchmarkPaths clamps the settings and does one untimed warmup
 * build. It then runs the timed builds, forcing garbage collection before each, and collects
 * per-run and best timings. When an output folder is given, each run's volume files and the final
 * report are also written there.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using EZ_DicomWatch.Configuration;
using EZ_DicomWatch.Data;
using EZ_DicomWatch.Dicom;
using Microsoft.Extensions.Logging;

namespace EZ_DicomWatch.Services;

/// <summary>HU/int16 体数据转换基准（读取 + 下采样 + 打包）。</summary>
public sealed class VolumeConversionBenchmarkService
{
    private readonly SqliteDatabase _database;
    private readonly InstancePathResolver _pathResolver;
    private readonly SettingsService _settingsService;
    private readonly ILogger<VolumeConversionBenchmarkService> _logger;

    public VolumeConversionBenchmarkService(
        SqliteDatabase database,
        InstancePathResolver pathResolver,
        SettingsService settingsService,
        ILogger<VolumeConversionBenchmarkService> logger)
    {
        _database = database;
        _pathResolver = pathResolver;
        _settingsService = settingsService;
        _logger = logger;
    }

    /// <summary>
    /// Returns null for an unknown study and an error object when no instance paths resolve.
    /// Otherwise it returns the report from BenchmarkPaths.
    /// </summary>
    public async Task<object?> BenchmarkStudyAsync(
        string studyInstanceUid,
        int? downsample = null,
        bool? parallel = null,
        int runs = 1,
        bool writeOutput = false,
        CancellationToken cancellationToken = default)
    {
        var study = await _database.GetStudyAsync(studyInstanceUid, cancellationToken);
        if (study is null)
        {
            return null;
        }

        var paths = await _pathResolver.ResolveStudyInstancePathsAsync(studyInstanceUid, cancellationToken);
        if (paths.Count == 0)
        {
            return new { error = "无可用 DICOM 切片路径", studyInstanceUid };
        }

        // Output goes to archive/_benchmark/<sanitized patient id>/<study date>.
        var outDir = writeOutput
            ? Path.Combine(_settingsService.ResolveArchiveDirectory(), "_benchmark", Sanitize(study.PatientId), study.StudyDate)
            : null;

        return BenchmarkPaths(
            paths,
            studyInstanceUid,
            study.PatientId,
            downsample,
            parallel,
            runs,
            outDir);
    }

    /// <summary>直接读取单个目录下的 DICOM 文件（不要求数据库已入库）。</summary>
    public object? BenchmarkDirectory(
        string directory,
        int? downsample = null,
        bool? parallel = null,
        int runs = 1,
        bool writeOutput = false)
    {
        if (!Directory.Exists(directory))
        {
            return new { error = "目录不存在", directory };
        }

        // Only top-level files are taken, filtered by IsLikelyDicomPath and ordered by full path
        // ignoring case, so repeated runs see the same order.
        var paths = Directory.EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly)
            .Where(DicomFileValidator.IsLikelyDicomPath)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (paths.Count == 0)
        {
            return new { error = "目录中无 DICOM 文件", directory };
        }

        // TrimEnd strips a trailing separator, so "C:\scans\ct1\" yields the folder name "ct1"
        // rather than an empty name.
        var outDir = writeOutput
            ? Path.Combine(_settingsService.ResolveArchiveDirectory(), "_benchmark", Sanitize(Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar))))
            : null;

        return BenchmarkPaths(
            paths,
            directory,
            Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar)),
            downsample,
            parallel,
            runs,
            outDir);
    }

    private object? BenchmarkPaths(
        IReadOnlyList<string> paths,
        string sourceLabel,
        string patientId,
        int? downsample,
        bool? parallel,
        int runs,
        string? writeOutputDirectory)
    {
        var options = _settingsService.GetEffectiveOptions();
        // A null downsample falls back to the settings default; either way it is clamped, e.g. 0
        // becomes 1 and 12 becomes 8.
        var ds = Math.Clamp(downsample ?? options.DefaultVolumeDownsample, 1, 8);
        var useParallel = parallel ?? options.ParallelVolumeBuild;
        // The run count is clamped too: 0 becomes 1 and 50 becomes 10.
        runs = Math.Clamp(runs, 1, 10);

        var runResults = new List<object>(runs);
        var totalSamples = new List<long>(runs);
        CbctVolumePreprocessor.VolumeBuildTiming? bestTiming = null;
        CbctVolumePreprocessor.VolumeResult? lastResult = null;

        // 预热一次，避免 JIT/缓存冷启动影响首轮统计
        try
        {
            // The warmup result is discarded and a warmup failure is only logged. The timed runs
            // below are not wrapped, so a persistent error throws from the loop.
            _ = CbctVolumePreprocessor.BuildVolume(paths, ds, useParallel);
        }
        catch (Exception warmupEx)
        {
            _logger.LogWarning(warmupEx, "volume benchmark warmup failed: {Source}", sourceLabel);
        }

        for (var i = 1; i <= runs; i++)
        {
            // Collecting twice around the finalizer wait clears the previous run's large arrays
            // before timing starts.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // Wall time covers the whole call, while Timing.TotalMs is the pipeline's own figure.
            // Both are reported per run.
            var wall = Stopwatch.StartNew();
            var result = CbctVolumePreprocessor.BuildVolume(paths, ds, useParallel);
            wall.Stop();

            lastResult = result;
            // The average in the report is taken from these pipeline totals, not from wall time.
            totalSamples.Add(result.Timing.TotalMs);

            long persistMs = 0;
            if (!string.IsNullOrWhiteSpace(writeOutputDirectory))
            {
                // Each run overwrites the same .bin/.json pair. Time spent persisting is measured
                // separately and is not part of the pipeline timings.
                Directory.CreateDirectory(writeOutputDirectory);
                var persist = Stopwatch.StartNew();
                var binPath = Path.Combine(writeOutputDirectory, CbctVolumePreprocessor.GetCacheBinFileName(ds));
                var jsonPath = Path.Combine(writeOutputDirectory, CbctVolumePreprocessor.GetCacheJsonFileName(ds));
                File.WriteAllBytes(binPath, result.BinData);
                File.WriteAllText(jsonPath, result.MetadataJson);
                persist.Stop();
                persistMs = persist.ElapsedMilliseconds;
            }

            // Best means lowest pipeline TotalMs, and that run's throughput figures go into the
            // report.
            if (bestTiming is null || result.Timing.TotalMs < bestTiming.TotalMs)
            {
                bestTiming = result.Timing;
            }

            runResults.Add(new
            {
                run = i,
                wallMs = wall.ElapsedMilliseconds,
                persistMs,
                pipeline = result.Timing
            });

            _logger.LogInformation(
                "volume benchmark run={Run}/{Runs} source={Source} total={TotalMs}ms header={HeaderMs} slice={SliceMs} pack={PackMs} parallel={Parallel} dim={DimX}x{DimY}x{DimZ}",
                i,
                runs,
                sourceLabel,
                result.Timing.TotalMs,
                result.Timing.HeaderLoadMs,
                result.Timing.SliceBuildMs,
                result.Timing.PackMs,
                result.Timing.Parallel,
                result.Timing.DimX,
                result.Timing.DimY,
                result.Timing.DimZ);
        }

        // Dimensions and size come from the last run. Because runs is at least 1 and failures
        // propagate, lastResult is set whenever this line is reached.
        var report = new
        {
            source = sourceLabel,
            patientId,
            sliceCount = paths.Count,
            downsampleFactor = ds,
            parallel = useParallel,
            runs,
            bestTotalMs = bestTiming?.TotalMs,
            bestThroughputSlicesPerSec = bestTiming?.ThroughputSlicesPerSec,
            bestThroughputMbPerSec = bestTiming?.ThroughputMbPerSec,
            averageTotalMs = totalSamples.Count == 0 ? 0 : totalSamples.Average(),
            outputDimensions = lastResult is null
                ? null
                : new { x = lastResult.Metadata.DimX, y = lastResult.Metadata.DimY, z = lastResult.Metadata.DimZ },
            binSizeMb = lastResult is null ? 0 : lastResult.BinData.Length / 1024.0 / 1024.0,
            writeOutputDirectory,
            runResults
        };

        // The report file name depends only on the factor, so each benchmark with the same factor
        // and folder overwrites the previous report.
        if (!string.IsNullOrWhiteSpace(writeOutputDirectory))
        {
            Directory.CreateDirectory(writeOutputDirectory);
            var reportPath = Path.Combine(writeOutputDirectory, $"volume_benchmark_ds{ds}.json");
            File.WriteAllText(reportPath, JsonSerializer.Serialize(report, JsonOptions));
        }

        return report;
    }

    /// <summary>
    /// Replaces each character that is invalid in file names with '_' and turns a blank result into
    /// "unknown".
    /// </summary>
    private static string Sanitize(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? "unknown" : value;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; indentation keeps the report
    /// file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}
