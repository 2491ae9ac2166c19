/*
 * Checks two static entry points of the startup service in-process, with no service started. A
 * single-instance handle must block a second one until it is disposed. The delayed-start hook must
 * return at once for ordinary arguments and pause roughly one to six seconds only for the
 * autostart switch.
 */
using System.Diagnostics;
using EZ_DicomWatch.Services;

namespace EZ_DicomWatch.Tests;

public sealed class RandomStartupTests
{
    [Fact]
    public void SecondInstanceIsRefusedUntilTheFirstReleases()
    {
        Assert.True(RandomStartupService.TryAcquireSingleInstance(out var first));
        using (first)
        {
            Assert.False(RandomStartupService.TryAcquireSingleInstance(out var second));
            // The second handle is disposed even though acquiring failed, and a fresh acquire
            // after the first one is released must succeed again.
            second.Dispose();
        }

        Assert.True(RandomStartupService.TryAcquireSingleInstance(out var again));
        again.Dispose();
    }

    [Fact]
    public void OnlyTheAutostartEntryWaitsAFewSeconds()
    {
        var clock = Stopwatch.StartNew();
        // An ordinary configuration switch must not trigger the delay. Under 200 ms allows for
        // timer noise only.
        RandomStartupService.TryHandleDelayedStart(["--EZDicomWatch:HttpPort=1"]);
        Assert.True(clock.ElapsedMilliseconds < 200);

        clock.Restart();
        RandomStartupService.TryHandleDelayedStart(["--AutoStart"]);
        // With the autostart switch, the call blocks for a delay that must fall between about one
        // and six seconds.
        Assert.InRange(clock.ElapsedMilliseconds, 990, 6000);
    }
}
