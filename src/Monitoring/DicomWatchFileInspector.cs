namespace EZ_DicomWatch.Monitoring;

public enum WatchFileReadiness
{
    Ready,
    UnstableCheckpointRequired,
    UnstableWaitingForStability,
    UnstableSizeChanged,
    Missing,
    NotDicom,
    Unreadable
}

public sealed class WatchFileInspection
{
    public WatchFileReadiness Readiness { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed class DicomWatchFileInspector
{
    public Task<WatchFileInspection> InspectAsync(string filePath, CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException();
    }
}
