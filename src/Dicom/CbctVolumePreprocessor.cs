namespace EZ_DicomWatch.Dicom;

public static class CbctVolumePreprocessor
{
    public static string GetCacheBinFileName(int downsampleFactor) => $"volume_cache_ds{downsampleFactor}.bin";

    public static string GetCacheJsonFileName(int downsampleFactor) => $"volume_cache_ds{downsampleFactor}.json";

    public static VolumeResult BuildVolume(IReadOnlyList<string> instancePaths, int downsampleFactor, bool parallel)
    {
        throw new NotImplementedException();
    }

    public static VolumeMetadata? TryParseMetadata(string json)
    {
        throw new NotImplementedException();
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
