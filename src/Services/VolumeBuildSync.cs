/*
 * Keeps one single-slot semaphore for each study UID and downsample factor. It is created on first
 * request and reused, so builds for one key run one at a time.
 */
using System.Collections.Concurrent;

namespace EZ_DicomWatch.Services;

internal static class VolumeBuildSync
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks =
        new(StringComparer.Ordinal);

    public static SemaphoreSlim Get(string studyInstanceUid, int downsampleFactor) =>
        Locks.GetOrAdd($"{studyInstanceUid}:ds{downsampleFactor}", _ => new SemaphoreSlim(1, 1));
}
